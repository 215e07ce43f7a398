/*
 * Moves a device's channel mappings onto its new device type during an upgrade, with a timeout
 * watchdog that resends each step or marks the upgrade failed. The send methods read the old
 * device's rows from bts612_chlmap. They send a mapping packet or a server-side reset, then call
 * StartTimeOutThread. RunThreadTimeOut sleeps for a time chosen by the row's status and calls
 * OnTimeOut only if the status has not moved on; OnTimeOut resends up to three times and then sets
 * Failed. A response handler aborts the pending timeout thread and advances the status. All steps
 * share state on the UpdateDevInfo row: UpgradeStatus, RunTimeOutCount and ThreadTimeOut.
 */
using BTSPLUS;
using Common;
using Common.Resource;
using Google.ProtocolBuffers;
using Network;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Upgrade
{
    public partial class ZwjUpgrade : Common.IStepDownloadStepGuidFile
    {
        /// <summary>
        /// Watchdog body for one row; it takes an object so it can be a parameterized thread entry
        /// point. The wait depends on the status at entry: 20 s for single-command steps and 600 s
        /// for restart waits. Move and TempMap scale with the work, e.g. 3 entries in DicMoveChl
        /// give 40 × 1000 × 3 = 120000 ms. An empty dictionary gives a zero sleep, so the timeout
        /// check runs at once.
        /// </summary>
        protected void RunThreadTimeOut(object objRow)
        {
            UpdateDevInfo row = (UpdateDevInfo)objRow;
            try
            {
                LogFile.LogDebug(string.Format("start timeout {0} {1}", row.DevId, row.UpgradeStatus));
                BTS.RefreshLanguage(BTS.Language, null,false);
                if (row.UpgradeStatus == UpdateZwjStatus.type.SendMap)
                {
                    Thread.Sleep(20 * 1000);
                    // Recheck after waking: if a response advanced the status during the sleep,
                    // this timeout is stale and must not resend or fail the row.
                    if (row.UpgradeStatus != UpdateZwjStatus.type.SendMap)
                    {
                        return;
                    }
                    this.OnTimeOut(objRow);
                }
                else if (row.UpgradeStatus == UpdateZwjStatus.type.ResetMap)
                {
                    Thread.Sleep(20 * 1000);
                    if (row.UpgradeStatus != UpdateZwjStatus.type.ResetMap)
                    {
                        return;
                    }
                    this.OnTimeOut(objRow);
                }
                else if (row.UpgradeStatus == UpdateZwjStatus.type.ChlParal)
                {
                    Thread.Sleep(20 * 1000);
                    if (row.UpgradeStatus != UpdateZwjStatus.type.ChlParal)
                    {
                        return;
                    }
                    this.OnTimeOut(objRow);
                }
                else if (row.UpgradeStatus == UpdateZwjStatus.type.Move)
                {
                    // The wait grows with the count because OnTimeOut sends one move per entry
                    // with a 1 s pause between them.
                    Thread.Sleep(40 * 1000*row.DicMoveChl.Count);
                    if (row.UpgradeStatus != UpdateZwjStatus.type.Move)
                    {
                        return;
                    }
                    this.OnTimeOut(objRow);
                }
                else if (row.UpgradeStatus == UpdateZwjStatus.type.TempMap)
                {
                    Thread.Sleep(40 * 1000*row.DicMap.Count);
                    if (row.UpgradeStatus != UpdateZwjStatus.type.TempMap)
                    {
                        return;
                    }
                    this.OnTimeOut(objRow);
                }               
                else if (row.UpgradeStatus == UpdateZwjStatus.type.WaitRestart)
                {
                    Thread.Sleep(600 * 1000);
                    if (row.UpgradeStatus != UpdateZwjStatus.type.WaitRestart)
                    {
                        return;
                    }
                    this.OnTimeOut(objRow);
                }
                else if (row.UpgradeStatus == UpdateZwjStatus.type.WaitZwjSecondRestart)
                {
                    Thread.Sleep(600 * 1000);
                    if (row.UpgradeStatus != UpdateZwjStatus.type.WaitZwjSecondRestart)
                    {
                        return;
                    }
                    this.OnTimeOut(objRow);
                }
                else if (row.UpgradeStatus == UpdateZwjStatus.type.AdapterMap)
                {
                    Thread.Sleep(20 * 1000);
                    if (row.UpgradeStatus != UpdateZwjStatus.type.AdapterMap)
                    {
                        return;
                    }
                    this.OnTimeOut(objRow);
                }
                else
                {
                    LogFile.LogErr(string.Format("RunThreadTimeOut 当前流程无超时检查:{0}", row.UpgradeStatus));
                }
            }
            catch (ThreadAbortException)
            {
                Common.LogFile.LogDebug(string.Format("{0} {1}", row.DevId, row.UpgradeStatus));
            }
            catch (Exception ex)
            {
                Common.LogFile.LogErr("RunThreadTimeOut " + ex.ToString());
            }
        }
        /// <summary>
        /// Acts on the status read now, not at thread start. Each retryable step checks
        /// RunTimeOutCount before incrementing it. With the count reset to 0 before the first send,
        /// timeouts at counts 0, 1 and 2 resend, and the fourth timeout, at count 3, sets Failed.
        /// That gives at most one original send plus three resends.
        /// </summary>
        private void OnTimeOut(object objRow)
        {
            UpdateDevInfo row = (UpdateDevInfo)objRow;

            UpdateZwjStatus.type type = row.UpgradeStatus;
            switch (type)
            {
                case UpdateZwjStatus.type.SendMap:
                    if (row.RunTimeOutCount >= 3)
                    {
                        LogFile.LogErr("发送映射命令重发3次，认为发送失败");
                        this.SetStatus(row, UpdateZwjStatus.type.Failed, Resource.failedSendMap);
                        return;
                    }
                    row.RunTimeOutCount++;
                    LogFile.LogHit(string.Format("第{0}次重发映射", row.RunTimeOutCount));
                    // The resend goes to the same path as the first send, chosen by whether the
                    // new device type is a Plus type.
                    if (DevType.IsPlus(row.NewDevType))
                    {
                        RunSend8XMap(row);
                    }
                    else
                    {
                        RunSend4XMap(row);
                    }
                    break;

                case UpdateZwjStatus.type.ResetMap:
                    if (row.RunTimeOutCount >= 3)
                    {
                        LogFile.LogErr("重置映射命令重发3次，认为发送失败");
                        this.SetStatus(row, UpdateZwjStatus.type.Failed, Resource.failedSetMapDb);
                        return;
                    }
                    row.RunTimeOutCount++;
                    LogFile.LogHit(string.Format("第{0}次重置映射", row.RunTimeOutCount));
                    // RunSendMapToSvr starts its own timeout thread, so none is started here; the
                    // same holds for the SendMap branch.
                    this.RunSendMapToSvr(row);
                    break;
                case UpdateZwjStatus.type.Move:
                    if (row.RunTimeOutCount >= 3)
                    {

                        LogFile.LogErr("迁移命令重发3次，认为发送失败");
                        this.SetStatus(row, UpdateZwjStatus.type.Failed, Resource.failedMove);
                        return;
                    }
                    row.RunTimeOutCount++;
                    LogFile.LogHit(string.Format("第{0}次重发迁移", row.RunTimeOutCount));
                    // DevSourceID and DevDestID are per-iteration scratch fields on the row that
                    // RunSendMove reads. The 1 s sleep spaces the commands out, and the timeout is
                    // restarted once after all of them.
                    foreach (var item in row.DicMoveChl)
                    {
                        row.DevSourceID = item.Key;
                        row.DevDestID = item.Value.DevID;
                        this.RunSendMove(row);
                        System.Threading.Thread.Sleep(1000);
                    }
                    this.StartTimeOutThread(row);
                    break;
                case UpdateZwjStatus.type.ChlParal:
                    if (row.RunTimeOutCount >= 3)
                    {

                        LogFile.LogErr("通道并联命令重发3次，认为发送失败");
                        this.SetStatus(row, UpdateZwjStatus.type.Failed, Resource.failedSetParal);
                        return;
                    }
                    row.RunTimeOutCount++;
                    LogFile.LogHit(string.Format("第{0}次重发迁移", row.RunTimeOutCount));
                    foreach (var item in row.DicParalChl)
                    {
                        this.RunSendSingleChlParal(item.Key, item.Value);
                        System.Threading.Thread.Sleep(1000);
                    }
                    this.StartTimeOutThread(row);
                    break;
                case UpdateZwjStatus.type.TempMap:
                    if (row.RunTimeOutCount >= 3)
                    {

                        LogFile.LogErr("温箱映射命令重发3次，认为发送失败");
                        this.SetStatus(row, UpdateZwjStatus.type.Failed, Resource.failedSetTempMap);
                        return;
                    }
                    row.RunTimeOutCount++;
                    LogFile.LogHit(string.Format("第{0}次重发温箱映射", row.RunTimeOutCount));
                    // Unlike the move and parallel loops, the temperature map resends go out back
                    // to back with no pause between them.
                    foreach (var item in row.DicMap)
                    {
                        this.RunSendSingleTempMap(((byte)row.NewDevType), row.DevId, item.Value);
                    }
                    this.StartTimeOutThread(row);
                    break;
                case UpdateZwjStatus.type.AdapterMap:
                    if (row.RunTimeOutCount >= 3)
                    {
                        LogFile.LogErr("适配器映射命令重发3次，认为发送失败");
                        this.SetStatus(row, UpdateZwjStatus.type.Failed, Resource.SendAdapterMapFailed);
                        return;
                    }
                    row.RunTimeOutCount++;
                    LogFile.LogHit(string.Format("第{0}次重发适配器映射", row.RunTimeOutCount));
                    this.RunAdapterMap(row);
                    break;
                // Restart waits have no resend: one timeout of 600 s is final.
                case UpdateZwjStatus.type.WaitRestart:
                    LogFile.LogErr("等待中位机重启超时，认为升级失败");
                    this.SetStatus(row, UpdateZwjStatus.type.Failed, Resource.failedWaitZwjRestart);
                    return;

                case UpdateZwjStatus.type.WaitZwjSecondRestart:
                    LogFile.LogErr("等待中位机重新启动并连接服务器超时，升级失败");
                    this.SetStatus(row, UpdateZwjStatus.type.Failed, Resource.failedWaitZwjRestart);
                    return;

                default:
                    LogFile.LogErr(string.Format("RunTimeOut 当前流程无超时检查:{0}", row.UpgradeStatus));
                    break;
            }
        }

        #region 通信处理 数据库
        /// <summary>
        /// Resets the new device's channel mapping on the server. It sends the old device's rows as
        /// the mapping to set, and the rows already stored under the new device's uid as the
        /// mapping to delete. If the old device has no mapping, there is nothing to carry over and
        /// the flow jumps straight to the temperature map step.
        /// </summary>
        private void RunSendMapToSvr(UpdateDevInfo row)
        {
            // Both queries sort by unit, map channel and aux map channel, so both lists reach the
            // packet in the same stable order.
            string strCmdTrans = "select * from bts612_chlmap where dev_uid = " + ValueValidate.MakeDevUid((byte)row.OldDevType, row.DevId) + " order by unit_id asc ,chl_map_id asc, aux_chl_map_id asc";
            DataView dataView = MySqlHelper.Execute(this._client.SvrIP, strCmdTrans, false);
            if (dataView.Count <= 0)
            {
                LogFile.LogHit(string.Format("设备{0}无通道映射", row.DevId));
                SetStatus(row, UpdateZwjStatus.type.TempMap, "");
                this.RunTempMap(row);
                return;
            }
            List<PacketSetChlMapDb.ChlMap> listMap=new List<PacketSetChlMapDb.ChlMap>();

            for (int index = 0; index < dataView.Count; ++index)
            {
                PacketSetChlMapDb.ChlMap item = new PacketSetChlMapDb.ChlMap();
                item.UnitIDMap = Sql.ParseByte(dataView, index, "unit_id");
                item.ChlIDMap = Sql.ParseByte(dataView, index, "chl_map_id");
                item.AuxChlIDMap = Sql.ParseByte(dataView, index, "aux_chl_map_id");
                item.RealChlID = Sql.ParseByte(dataView, index, "real_chl_id");
                listMap.Add(item);
            }

            // The same table is read again, this time keyed by the new device type and the same
            // DevId; an empty result just sends an empty delete list.
            strCmdTrans = "select * from bts612_chlmap where dev_uid = " + ValueValidate.MakeDevUid((byte)row.NewDevType, row.DevId) + " order by unit_id asc ,chl_map_id asc, aux_chl_map_id asc";
            dataView = MySqlHelper.Execute(this._client.SvrIP, strCmdTrans, false);
            List<PacketDelChlMap.ChlMap> listDelMap = new List<PacketDelChlMap.ChlMap>();

            for (int index = 0; index < dataView.Count; ++index)
            {
                PacketDelChlMap.ChlMap item = new PacketDelChlMap.ChlMap();
                item.UnitIDMap = Sql.ParseByte(dataView, index, "unit_id");
                item.ChlIDMap = Sql.ParseByte(dataView, index, "chl_map_id");
                item.AuxChlIDMap = Sql.ParseByte(dataView, index, "aux_chl_map_id");
                item.RealChlID = Sql.ParseByte(dataView, index, "real_chl_id");
                listDelMap.Add(item);
            }

            this._client.SendSetChlMapDb(row.NewDevType, row.DevId, listDelMap,listMap);
            // Arms the ResetMap watchdog; OnRespSendMapToSvr cancels it when the server answers.
            StartTimeOutThread(row);
        }


        /// <summary>
        /// Handles the server's answer to the mapping reset. Replies are ignored when no upgrade is
        /// running, when it has finished, when the device row is unknown, or when the row is no
        /// longer in ResetMap, e.g. a late reply after a timeout already failed it.
        /// </summary>
        private void OnRespSendMapToSvr(NetEvent e, bool bResult)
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
            if (row.UpgradeStatus != UpdateZwjStatus.type.ResetMap)
            {
                return;
            }
            // The pending watchdog must be stopped before the status changes, or it could wake and
            // resend a step that already succeeded.
            if ((row.ThreadTimeOut != null) && row.ThreadTimeOut.IsAlive)
            {
                row.ThreadTimeOut.Abort();
            }
            if (bResult)
            {
                // RunTimeOutCount is reset so the next step gets its own three resends; this
                // handler always continues with the 4X send.
                SetStatus(row, UpdateZwjStatus.type.SendMap, "");
                row.RunTimeOutCount = 0;
                this.RunSend4XMap(row);
            }
            else
            {
                SetStatus(row, UpdateZwjStatus.type.Failed, Common.Resource.Resource.failedSetMapDb);
            }
        }
        #endregion

        #region 通信处理 4X
        /// <summary>
        /// Sends the old device's mapping to the device in the old packet format. It first calls
        /// two MySql helpers that take both device types, so they run on every attempt, including
        /// resends. With no mapping rows it moves to the temperature map step instead of sending.
        /// </summary>
        private void RunSend4XMap(UpdateDevInfo row)
        {
            //总线类型映射
            MySql.ZwjUpgradeMoveBusIndexMap(this._client.SvrIP, row.NewDevType, row.OldDevType, row.DevId);

            //扩展适配器地址映射
            MySql.ZwjUpgradeMoveExternalAdapterMapMap(this._client.SvrIP, row.NewDevType, row.OldDevType, row.DevId);

            string strCmdTrans = "select * from bts612_chlmap where dev_uid = " + ValueValidate.MakeDevUid((byte)row.OldDevType, row.DevId) + " order by unit_id asc ,chl_map_id asc, aux_chl_map_id asc";
            DataView dataView = MySqlHelper.Execute(this._client.SvrIP, strCmdTrans, false);
            if (dataView.Count <= 0)
            {
                LogFile.LogHit(string.Format("设备{0}无通道映射", row.DevId));
                SetStatus(row, UpdateZwjStatus.type.TempMap, "");
                this.RunTempMap(row);
            }
            else
            {
                PacketSendChlMap70 requestPkt = new PacketSendChlMap70();
                requestPkt.DevType = ((byte)row.NewDevType);
                requestPkt.DevID = ((byte)row.DevId);
                // The packet carries row.GuidMove rather than a fresh Guid, so every resend of
                // this step uses the same value.
                requestPkt.Guid = row.GuidMove;
                for (int index = 0; index < dataView.Count; ++index)
                {
                    PacketSendChlMap70.ChlMap item = new PacketSendChlMap70.ChlMap();
                    item.UnitIDMap = Sql.ParseByte(dataView, index, "unit_id");
                    item.ChlIDMap = Sql.ParseByte(dataView, index, "chl_map_id");
                    item.AuxChlIDMap = Sql.ParseByte(dataView, index, "aux_chl_map_id");
                    item.RealChlID = Sql.ParseByte(dataView, index, "real_chl_id");
                    requestPkt.ListMap.Add(item);
                }
                this._client.SendCmd(requestPkt);
                StartTimeOutThread(row);
            }
        }

        #endregion

        #region 通信处理 ES文件转换
        /// <summary>
        /// Converts the downloaded flash archive for the new device through the native CrossUpgrade
        /// call, then prepares the per-channel data and starts the Plus mapping send. The archive
        /// is ZwjFileDir/flash_{DevId}.tar.bz2 and the output goes under ZwjFileDir/8X. Any
        /// exception, including one thrown by GetMoveChl, ends in Failed with an empty reason.
        /// </summary>
        private void RunChangeEsFile(UpdateDevInfo row)
        {
            try
            {
                SetStatus(row, UpdateZwjStatus.type.ChangeFile, string.Empty);
                string strsrcFilePath = Path.Combine(row.ZwjFileDir, string.Format("flash_{0}.tar.bz2", row.DevId));
                // The paths are passed to native code as UTF-16 strings in unmanaged memory; the
                // finally block frees all three even if the call throws.
                IntPtr pSrc = Marshal.StringToHGlobalUni(strsrcFilePath);
                string strZipPath = Path.Combine(row.ZwjFileDir, "8X");
                DirectoryInfo diZip = new DirectoryInfo(strZipPath);
                // DirectoryInfo.Create does nothing if the directory already exists, so a rerun
                // reuses the same output folder.
                diZip.Create();
                IntPtr pZip = Marshal.StringToHGlobalUni(strZipPath);
                IntPtr pNewVer = Marshal.StringToHGlobalUni(row.NewVerStr);
                LogFile.LogHit(string.Format("转换文件{0}到目录{1},版本:{2}", strsrcFilePath, strZipPath, row.NewVerStr));
                UInt32 ret;
                try
                {
                    ret = (UInt32)CrossUpgrade(pSrc, pNewVer, pZip);
                }
                finally
                {
                    Marshal.FreeHGlobal(pSrc);
                    Marshal.FreeHGlobal(pZip);
                    Marshal.FreeHGlobal(pNewVer);
                }
                // A nonzero return is a failure code. If DicLogsPlus knows the code, its detail
                // text is appended, giving a reason such as the code followed by "--" and the
                // text.
                if (ret != 0)
                {
                    string strReason = ret.ToString();
                    if (DevLog.GetInstance().DicLogsPlus.ContainsKey(ret))
                    {
                        DevLogItem item = DevLog.GetInstance().DicLogsPlus[ret];
                        strReason += "--" + item.DetailLogContent;
                    }
                    LogFile.LogErr(string.Format("升级失败:{0}", strReason));
                    SetStatus(row, UpdateZwjStatus.type.Failed, strReason);
                    return;
                }
                // The moved channel data must be gathered from the converted files before the
                // mapping send, because that send does not wait for it.
                GetMoveChl(row);
                SetStatus(row, UpdateZwjStatus.type.SendMap, string.Empty);
                row.RunTimeOutCount = 0;
                this.RunSend8XMap(row);
            }
            catch (Exception ex)
            {
                LogFile.LogHit(string.Format("设备{0}转换状态文件失败：{1}", row.DevId, ex.ToString()));
                SetStatus(row, UpdateZwjStatus.type.Failed, string.Empty);
            }
        }

        #endregion

        #region 通道迁移

        /// <summary>
        /// Collects, for each channel in ListAllMoveChl, the test ID, step index and ES data from
        /// its converted file, and stores the result in row.ListMove8XInfo, replacing any earlier
        /// list. Files sit in 8X/flash_{DevId}/ES and are matched by name: 12.8X belongs to real
        /// channel 12. A channel with no file is logged and left out. A channel whose file fails
        /// LoadSingleEs is left out too, and only LoadSingleEs logs why.
        /// </summary>
        private void GetMoveChl(UpdateDevInfo row)
        {
            //先获得转换后的文件
            Dictionary<UInt32, string> dicRealChlESFile = new Dictionary<UInt32, string>();
            DirectoryInfo diES = new DirectoryInfo(Path.Combine(row.ZwjFileDir, "8X", string.Format("flash_{0}", row.DevId), "ES"));
            // Names that do not parse as an unsigned number are skipped. GetFiles throws if the ES
            // directory is missing, and RunChangeEsFile catches that as a failure.
            foreach (FileInfo fi in diES.GetFiles("*.8X"))
            {
                UInt32 nID = 0;
                if (UInt32.TryParse(Path.GetFileNameWithoutExtension(fi.Name), out nID))
                {
                    dicRealChlESFile[nID] = fi.FullName;
                }
            }
            List<Tuple<Channel, uint, UInt32, byte[]>> listMove8XInfo = new List<Tuple<Channel, uint, UInt32, byte[]>>();
            foreach (Channel chl in row.ListAllMoveChl)
            {
                if (dicRealChlESFile.ContainsKey((uint)chl.RealChlID))
                {
                    byte[] esData = null;
                    uint nTestID = 0;
                    uint nStepIndex = 0;
                    if (this.LoadSingleEs(dicRealChlESFile[(uint)chl.RealChlID], ref esData, ref nTestID, ref nStepIndex))
                    {
                        listMove8XInfo.Add(new Tuple<Channel, uint, UInt32, byte[]>(chl, nTestID, nStepIndex, esData));
                        LogFile.LogHit(string.Format("通道{0},真实通道号:{1},从ES文件中读取测试ID为{2},工步序号为:{3}", chl.ToString(), chl.RealChlID, nTestID, nStepIndex));
                    }
                }
                else
                {
                    LogFile.LogErr(string.Format("通道{0},真实通道号:{1},找不到转换后的ES文件", chl.ToString(), chl.RealChlID));
                }
            }
            row.ListMove8XInfo = listMove8XInfo;
        }

        /// <summary>
        /// Reads one converted ES file laid out as a header of SIZE_ES_HEAD bytes, then nDataLen
        /// data bytes, then a trailing UInt32 CRC. It returns true only when the flag and version
        /// match and the test ID, step index, CRC and length are all nonzero. The trailing CRC must
        /// equal the header's, and the CRC computed over the data must match too. The ref outputs
        /// for test ID and step index are set only on success.
        /// </summary>
        private bool LoadSingleEs(string strPath, ref byte[] es, ref UInt32 nTestID, ref UInt32 nStepIndex)
        {
            FileStream fileStream = null;
            BinaryReader reader = null;
            try
            {
                fileStream = new FileStream(strPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                reader = new BinaryReader(fileStream);
                // If the file is shorter than the header, the read returns fewer bytes, and the
                // failure surfaces as an exception caught below as false.
                byte[] data = reader.ReadBytes(SIZE_ES_HEAD);
                EsHead esHead = (EsHead)StructChange.BytesToStruct(data, typeof(EsHead));
                string szFlag = StrChg.ByteToStr(esHead.szFlag, true);
                if (szFlag != "Upgrade8xFile")
                {
                    LogFile.LogErr(string.Format("{0} 文件标识错误:{1}", strPath, szFlag));
                    return false;
                }
                if (esHead.btVer != ES_VER1)
                {
                    LogFile.LogErr(string.Format("{0} 暂不支持文件版本:{1}", strPath, esHead.btVer));
                    return false;
                }
                if (esHead.nTestID == 0)
                {
                    LogFile.LogErr(string.Format("{0} 测试ID为0", strPath));
                    return false;
                }
                if (esHead.nStepIndex == 0)
                {
                    LogFile.LogErr(string.Format("{0} 工步序号为0", strPath));
                    return false;
                }
                if (esHead.nCrc32 == 0)
                {
                    LogFile.LogErr(string.Format("{0} CRC32为0", strPath));
                    return false;
                }
                if (esHead.nDataLen == 0)
                {
                    LogFile.LogErr(string.Format("{0} ES数据长度0", strPath));
                    return false;
                }
                // A file cut short inside the data makes the following ReadUInt32 throw
                // EndOfStreamException, which also ends in false. es may already hold data when
                // false is returned, so callers must use it only on true.
                es = reader.ReadBytes((int)esHead.nDataLen);
                UInt32 nCrc32Reaad = reader.ReadUInt32();
                if (nCrc32Reaad != esHead.nCrc32)
                {
                    LogFile.LogErr(string.Format("{0} 头信息中CRC32为:{1},文件末尾CRC32为:{2}", strPath, esHead.nCrc32, nCrc32Reaad));
                    return false;
                }
                // Checking the trailer alone would not catch corrupted data bytes, so the CRC is
                // also recomputed over the data.
                Crc32 crc = new Crc32();
                crc.CalcCrc32(es, 0);
                nCrc32Reaad = crc.Get();
                if (nCrc32Reaad != esHead.nCrc32)
                {
                    LogFile.LogErr(string.Format("{0} 计算CRC32为:{1},文件中CRC32为:{2}", strPath, esHead.nCrc32, nCrc32Reaad));
                    return false;
                }
                nTestID = esHead.nTestID;
                nStepIndex = esHead.nStepIndex;
                return true;
            }
            catch (Exception ex)
            {
                LogFile.LogErr(ex.ToString());
                return false;
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }
        #endregion

        #region 通信处理 新通信协议

        /// <summary>
        /// Sends the old device's channel mapping to a Plus device as a protobuf aux map. Rows are
        /// grouped by unit and map channel; a group whose first row is a normal channel becomes one
        /// main channel with the rest as its aux channels. The map goes out only if the device is
        /// online and all needed aux units and data types exist on it. If no group yields aux
        /// channels, the flow goes to the temperature map step.
        /// </summary>
        private void RunSend8XMap(UpdateDevInfo row)
        {
            //总线类型映射
            MySql.ZwjUpgradeMoveBusIndexMap(this._client.SvrIP, row.NewDevType, row.OldDevType, row.DevId);

            string strCmdTrans = "select * from bts612_chlmap where dev_uid = " + ValueValidate.MakeDevUid((byte)row.OldDevType, row.DevId) + " order by unit_id asc ,chl_map_id asc, aux_chl_map_id asc";
            DataView dataView = MySqlHelper.Execute(this._client.SvrIP, strCmdTrans, false);
            if (dataView.Count <= 0)
            {
                LogFile.LogHit(string.Format("设备{0}无通道映射", row.DevId));
                SetStatus(row, UpdateZwjStatus.type.TempMap, "");
                this.RunTempMap(row);
            }
            else
            {
                //读取映射表 unit_id<<8|chl_map_id
                Dictionary<UInt16, List<ChlBase>> mapDb = new Dictionary<UInt16, List<ChlBase>>();
                // Since rows arrive ordered by aux_chl_map_id within each unit and map channel,
                // each group's first entry is its lowest aux map entry, taken below as the main
                // channel.
                for (int i = 0; i < dataView.Count; ++i)
                {
                    byte byUnitID = Sql.ParseByte(dataView, i, "unit_id");
                    UInt16 nMapFlag = ValueValidate.MakeUint16(Sql.ParseByte(dataView, i, "chl_map_id"), byUnitID);
                    if (!(mapDb.ContainsKey(nMapFlag)))
                    {
                        mapDb[nMapFlag] = new List<ChlBase>();
                    }
                    ChlBase chl = new ChlBase();
                    chl.ChlType = (ChlType.type)Sql.ParseByte(dataView, i, "chl_type");
                    chl.RealChlID = Sql.ParseInt32(dataView, i, "real_chl_id");
                    mapDb[nMapFlag].Add(chl);
                }
                TPacketSetAuxMap.Builder mapBuilders = TPacketSetAuxMap.CreateBuilder();
                mapBuilders.IsTotalMap = 1;
                //构造辅助通道映射列表
                foreach (var item in mapDb)
                {
                    // Groups with a single row have no aux channels, and groups not led by a
                    // normal channel have no main channel to attach to, so both are skipped.
                    if (item.Value.Count <= 1)
                    {
                        continue;
                    }
                    if (item.Value[0].ChlType != ChlType.type.ChlNormal)
                    {
                        continue;
                    }
                    TAuxChlMap.Builder builder = TAuxChlMap.CreateBuilder();
                    // Channel IDs in the packet are the stored real_chl_id plus one, e.g.
                    // real_chl_id 0 goes out as 1.
                    builder.MainChlID = (uint)(item.Value[0].RealChlID + 1);
                    List<TAuxChl> listChl = new List<TAuxChl>();
                    for (int i = 1; i < item.Value.Count; ++i)
                    {
                        List<TAuxChl> listTemp = GetPlusAuxChl((uint)(item.Value[i].RealChlID + 1), item.Value[i].ChlType);
                        foreach (var tempItem in listTemp)
                        {
                            listChl.Add(tempItem);
                        }
                    }
                    if (listChl.Count <= 0)
                    {
                        continue;
                    }
                    //给辅助通道重新编号
                    var listByType = from table in listChl
                                     group table by table.DataType into newTable
                                     select newTable;// 按类型分组，重新设置辅助通道TypeIndex,类型从1开始编号
                    // Each data type's aux channels get TypeIndex 1, 2, … in list order: types A,
                    // B, A become A1, A2, B1. They are added to the builder grouped by type, not
                    // in their original order.
                    foreach (var tables in listByType)
                    {
                        List<TAuxChl> groupTable = tables.ToList();
                        for (int i = 0; i < groupTable.Count; ++i)
                        {
                            TAuxChl.Builder chlBuilder = groupTable[i].ToBuilder();
                            chlBuilder.TypeIndex = (uint)(i + 1);
                            builder.AuxChlList.Add(chlBuilder.Build());
                        }
                    }
                    mapBuilders.AuxMapSetList.Add(builder.Build());
                }
                // Checked only after the map is built, because the device's reported aux units are
                // needed to validate it.
                var device = _client.LookForDev(row.NewDevType, row.DevId);
                if (device == null || !device.IsOnline)
                {
                    LogFile.LogErr(string.Format("设备{0}-{1}不在线", row.NewDevType, row.DevId));
                    SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Resource2.devNotOnline, row.NewDevType, row.DevId));
                    return;
                }
                //判断是否超出新机的辅助通道总数
                List<string> listXwjInfo = new List<string>();// XWJ-PlusChltype
                // Keys have the form "unit-type", one for every data type each aux unit on the new
                // device reports.
                foreach (var xwjInfo in device.DevInfoPlus.DeviceInfo.XwjInfoList)
                {
                    foreach (var auxDataInfo in xwjInfo.DataTypeList)
                    {
                        string strKey = string.Format("{0}-{1}", xwjInfo.XwjNo, auxDataInfo.DataType);
                        listXwjInfo.Add(strKey);
                    }
                }
                List<string> listNotExist = new List<string>();
                foreach (var table in mapBuilders.AuxMapSetList)
                {
                    foreach (var chl in table.AuxChlList)
                    {
                        // Every 8 aux channel IDs form one unit: IDs 1–8 give unit 1 and ID 9
                        // gives unit 2. Each missing "unit-type" key is recorded once.
                        int XWJNo = (int)(chl.AuxChlID - 1) / 8 + 1;
                        string strKey = string.Format("{0}-{1}", XWJNo, chl.DataType);
                        if (!listXwjInfo.Contains(strKey) && !listNotExist.Contains(strKey))
                        {
                            listNotExist.Add(strKey);
                        }
                    }
                }
                if (listNotExist.Count > 0)
                {
                    string strMsg = string.Empty;
                    foreach (var item in listNotExist)
                    {
                        strMsg += "、" + item;
                    }
                    // The missing keys are joined with "、" and the leading one is trimmed, so keys
                    // 2-5 and 3-1 show as "2-5、3-1" in the failure message.
                    string strReslut = string.Format(Resource1.xwjOfflineOnNewDev, strMsg.Trim(new char[] { '、' }));
                    SetStatus(row, UpdateZwjStatus.type.Failed, strReslut);
                    return;
                }
                // A new Guid is made for every attempt, so unlike the 4X send, a resend does not
                // repeat the earlier value.
                mapBuilders.Guid = ByteString.CopyFrom(Guid.NewGuid().ToByteArray());
                if (mapBuilders.AuxMapSetCount > 0)
                {
                    this._client.SendSetMapPlus(row.NewDevType, row.DevId, mapBuilders.Build());
                    StartTimeOutThread(row);
                }
                else
                {                    
                    LogFile.LogHit(string.Format("设备{0}无辅助通道映射", row.DevId));
                    SetStatus(row, UpdateZwjStatus.type.TempMap, "");
                    this.RunTempMap(row);
                }
                
            }
        }
        #endregion
    }
}
