/*
 * Moves channel test data to a new device and continues history data. RunSingleMoveTestData reads
 * a channel's test data from the database, waits for a step GUID file download, then sends a move
 * request for a remapped channel. OnRespMove drops each answered channel from the row's pending
 * DicMoveChl, collects failures in the shared _listFailedMoveChl, and marks the row Finish when
 * none remain. RunHisContinue8X remaps channels, runs _hisContinue tasks on a background thread,
 * then marks the row Finish.
 */
namespace Upgrade
{
    using Common;
    using Common.Resource;
    using Network;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;

    public partial class ZwjUpgrade : IStepDownloadStepGuidFile
    {
        private delegate void DelegateChangeZwjFileFinish(UpdateDevInfo row, ushort sDevID, bool bResult);

        public delegate void StartUpFTPDelegate();

        /// <summary>
        /// Pack = 1 removes padding, so the marshalled header is 100 bytes: 13 + 1 + four 4-byte
        /// uints (16) + 16 + 54.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct EsHead
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
            public byte[] szFlag;
            public byte btVer;
            public uint nTestID;
            public uint nStepIndex;
            public uint nCrc32;
            public uint nDataLen;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] testGuid; // 16 guid
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 54)]
            private byte[] szReverse;
        }

        /// <summary>
        /// The last three members are aliases, so UpgradeNormal equals 0, ReserveDownload equals 7
        /// and normalFinish equals 10; a switch cannot list an alias beside the member it copies.
        /// </summary>
        public enum Type
        {
            undefine = -1,
            UpgradeDirect = 0, // 直接覆盖
            UpgradeSmooth,  // 平滑升级支持
            BackupData,     // 备份数据
            Recovery,       // 还原
            Smooth8X,   // 历史数据接续
            SmoothInZwj,
            HisContinue,
            reserve,
            reserveWait,
            reserveRunning,
            reserveFinish,

            UpgradeNormal = UpgradeDirect,
            ReserveDownload = reserve,
            normalFinish = reserveFinish,
        }

        /// <summary>
        /// The testID from GetCurrTestID feeds the curve, GUID download and XML lookups, and step
        /// is filled by DBC decoding and StepFromProto before it is passed on.
        /// </summary>
        private void RunSingleMoveTestData(Common.DevType.type newDevType, Common.Channel chl, int index, byte[] guid)
        {
            MySql.GetChlRange(_client.SvrIP, chl);
            uint testID = MySql.GetCurrTestID(chl);
            CurveRealBase curve = MySql.GetCurveDataLogInfo(_client.SvrIP, chl.DevType ,chl.DevID, chl.UnitID, chl.ChlID, testID);
            
            List<SqlStep> listStep = MySql.GetStepInfo(_client.SvrIP, (byte)chl.DevType, chl.DevID, chl.UnitID, chl.ChlID, 0);
            Step step = MySql.GetStepChlInfo(_client.SvrIP, (byte)chl.DevType, chl.DevID, chl.UnitID, chl.ChlID, 0, -1);
            DBC.Net.DBCDecode.GetChlDBCdata(_client.SvrIP, (byte)chl.DevType, chl.DevID, chl.UnitID, chl.ChlID, step.ListDbc, step.Smbus, step.CusVarGroup, 0, -1);

            Proto.ProtoStep.StepFromProto(listStep, chl.ChgParalRange, chl.DevType, step, true);

            var downloadMgr = new DownloadStepGuidFileManager(step, chl, this, testID, true);

            // Polls every 100 ms up to 3000 times, about 300 seconds; on timeout it logs and still
            // sends the move.
            int nDelay = 0;
            while (!downloadMgr.IsDownloadFinish)
            {
                Thread.Sleep(100);
                ++nDelay;
                if (nDelay >= 300 * 10)
                {
                    LogFile.LogErr($"下载GUID文件超时");
                    break;
                }
            }

            StepStartXmlInfo info = Common.MySql.GetXmlInfoFromSql(this._client.SvrIP, (byte)chl.DevType, chl.DevID, chl.UnitID, chl.ChlID, testID, 0);


            // 使用历史文件名发送移植
            var newChl = new Channel();

            newChl.DevType = newDevType;
            newChl.DevID = chl.DevID;
            newChl.UnitID = chl.UnitID;
            // Plus device types renumber the channel from RealChlID, e.g. RealChlID 3 becomes
            // ChlID 4; other types keep ChlID.
            if (Common.DevType.IsPlus(newDevType))
            {
                newChl.ChlID = (byte)(chl.RealChlID + 1);
            }
            else
            {
                newChl.ChlID = chl.ChlID;
            }

            newChl.Barcode = Common.MySql.GetBarcode(chl, chl.TestID);
            _client.SendUpgradeMove(chl, newChl, step, index, guid, info);
        }

        /// <summary>
        /// Ignores responses unless an update is running and unfinished, the row is in Move state
        /// and Msg3 names a pending channel, so a repeated response is dropped.
        /// </summary>
        protected void OnRespMove(NetEvent e, bool bSuccess)
        {
            if (!_isRunningUpdate)
            {
                return;
            }
            
            if (_isUpdateFinished)
            {
                return;
            }

            UpdateDevInfo row = LookForRow(e.DevID, true);
            if (row == null)
            {
                return;
            }

            if (row.UpgradeStatus != UpdateZwjStatus.type.Move)
            {
                return;
            }

			int index = (int)e.Msg3;

			if (!row.DicMoveChl.ContainsKey(index))
			{
				return;
			}

            // _listFailedMoveChl is a field, not per row, and is not cleared here, so the message
            // lists every failure gathered so far.
            if (!bSuccess)
            {
                _listFailedMoveChl.Add(row.DicMoveChl[index]);
            }

            row.DicMoveChl.Remove(index);

            // The last pending answer aborts a live timeout thread and reports Finish; e.g. failed
            // channels A and B give Resource.moveFailedChl followed by A,B, none give an empty
            // message.
            if (row.DicMoveChl.Count <= 0)
            {
                if (row.ThreadTimeOut != null && row.ThreadTimeOut.IsAlive)
                {
                    row.ThreadTimeOut.Abort();
                }

                string strMsg = string.Empty;

                foreach (var chl in _listFailedMoveChl)
                {
                    strMsg += chl.ToString() + ",";
                }

                if (!string.IsNullOrWhiteSpace(strMsg))
                {
                    strMsg = Resource.moveFailedChl + strMsg.TrimEnd(',');
                }
                
                SetStatus(row, UpdateZwjStatus.type.Finish, strMsg);
            }
        }

        /// <summary>
        /// Initializes tasks from ListMove8XInfo before rewriting ListAllMoveChl in place to the
        /// new device type, unit 0 and ChlID RealChlID + 1.
        /// </summary>
        private void RunHisContinue8X(UpdateDevInfo row)
        {
            _hisContinue.InitAllTask(row.ListMove8XInfo);

			//  更改为历史接续的通道信息
			foreach (var chl in row.ListAllMoveChl)
			{
				ChlBase thisChl = chl as ChlBase;
				thisChl.DevType = _newDevType;
				thisChl.UnitID = 0;
				thisChl.ChlID = (byte)(thisChl.RealChlID + 1);
			}


			new Thread(RunHisContinueThread) { IsBackground = true }.Start(row);
        }

        /// <summary>
        /// The finally block reports completion also when RunAllTask throws, so the row still
        /// reaches Finish.
        /// </summary>
        private void RunHisContinueThread(object objRow)
        {
            try
            {
                _hisContinue.RunAllTask();
            }
            catch (Exception ex)
            {
                LogFile.LogErr(ex.ToString());
            }
            finally
            {
                OnHisContinue8XFinish(objRow);
            }
        }


        /// <summary>
        /// Logs tasks with a load error or any status other than Finished, but only tasks with
        /// status Failed go into the ChlContinueFailed message passed to Finish.
        /// </summary>
        private void OnHisContinue8XFinish(object objRow)
        {            
            foreach (var item in _hisContinue.ListTask)
            {
                if (!string.IsNullOrWhiteSpace(item.LoadErrCode))
                {
                    LogFile.LogErr($"通道{item.Chl}, {item.LoadErrCode},无法历史数据接续");
                }
                else if (item.ContinueStatus != HisContinueMultLoading.TaskItem.Status.Finished)
                {
                    LogFile.LogErr($"通道{item.Chl}, 历史数据接续失败");
                }
            }


            var failedList = _hisContinue.ListTask.Where(table => table.ContinueStatus == HisContinueMultLoading.TaskItem.Status.Failed);

            string strMsg = string.Empty;
            if (failedList.Count() > 0)
            {
                strMsg = string.Format(Resource1.ChlContinueFailed,
                    string.Join(",", failedList.Select(p => p.ToString())));
            }
            SetStatus(objRow as UpdateDevInfo, UpdateZwjStatus.type.Finish, strMsg);
        }
    }
}
