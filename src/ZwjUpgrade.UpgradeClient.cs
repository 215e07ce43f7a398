/*
 * Runs the per-device backup, upgrade and recovery session over a separate upgrade connection, as
 * a state machine kept on each UpdateDevInfo row. InitUpgradeClient opens the connection for a
 * row. All of its events go through one handler, and responses are routed by command code to the
 * step handlers. Each step sends a request. Its response handler finds the row with
 * LookForRow(e.Client), checks row.UpgradeStatus, sets the next status and sends the next request.
 * The steps shown here are: set device info, read the serial number, list backup file names page
 * by page, download the listed files one by one, then branch on _type and row.UpdateTypee. A
 * rejected or malformed reply usually moves the row to Failed.
 */
using System.Collections.Generic;
using Network;
using Log;
using System.Threading;
using System.Linq;
using Common;
using Common.Version;
using Resource = Common.Resource;

namespace Upgrade
{
    /// <summary>
    /// 中位机平滑升级管理
    /// </summary>
    public partial class ZwjUpgrade : IStepDownloadStepGuidFile
    {
        #region 初始化连接

        /// <summary>
        /// 创建连接
        /// </summary>
        /// <param name="row"></param>
        public void InitUpgradeClient(UpdateDevInfo row)
        {
            // An existing connection is disposed and cleared before a new one is made, so a row
            // never holds two upgrade connections at once.
            if (row.ClientUpgrade != null)
            {
                row.ClientUpgrade.Dispose();
                row.ClientUpgrade = null;
            }

            // The enum value doubles as the port number and is cast to ushort below. Recovery uses
            // the restore port; every other session type uses the backup port.
            UpdateZwjVersion verOtherSvr = UpdateZwjVersion.SVR_BACKUP_PORT;
            if (_type == Type.Recovery)
            {
                verOtherSvr = UpdateZwjVersion.SVR_BACKUP_RESTORE_PORT;
            }
            LogFile.LogHit(string.Format("设备{0} 创建升级连接，版本:{1}",
                row.DevId, verOtherSvr));

            row.ClientUpgrade = new UpgradeZwjClient(SvrIP, this, (ushort)verOtherSvr);
            // Every row's connection uses this same handler. The row is found again later from the
            // event's client object, not captured here.
            row.ClientUpgrade.OnLineMsg += new NetMsg(_clientUpgrade_OnLineMsg);
        }

        /// <summary>
        /// Passes online, offline and response events to their handlers and ignores other message
        /// types. Exceptions are logged here and not rethrown, so a failing step does not escape
        /// into the caller that raised the event.
        /// </summary>
        private void _clientUpgrade_OnLineMsg(NetEvent e)
        {
            try
            {
                switch (e.MsgType)
                {
                    case NetEvent.type.OnLine:
                        OnUpgradeClientOnLine(e);
                        break;
                    case NetEvent.type.OffLine:
                        OnUpdateClientOffline(e);
                        break;
                    case NetEvent.type.Resp:
                        OnUpgradeClientResp(e);
                        break;
                }
            }
            catch (System.Exception ex)
            {
                LogFile.LogErr(ex.ToString());
            }
        }

        /// <summary>
        /// 升级客户端响应
        /// </summary>
        /// <param name="e"></param>
        private void OnUpgradeClientResp(NetEvent e)
        {
            try
            {
                // The message must be a PacketResp so that Cmd can be read. Each step handler
                // casts e.Msg1 again to its own reply type.
                PacketResp resp = e.Msg1 as PacketResp;
                if (resp == null)
                {
                    if (e.Msg1 != null)
                    {
                        LogFile.LogErr(string.Format("OnUpgradeClientResp e.Msg1 is not Packet:{0}", e.Msg1.ToString()));
                    }
                    else
                    {
                        LogFile.LogErr("OnUpgradeClientResp e.Msg1 is not Packet");
                    }
                    return;
                }

                // The row is needed only for OldDev, whose DevID is passed to every step handler.
                UpdateDevInfo row = LookForRow(e.Client);
                if (row == null)
                {
                    LogFile.LogErr("OnUpgradeClientResp failed");
                    return;
                }

                /// 设备信息
                Device dev = row.OldDev;
                // Command codes 130 to 142 each map to one step handler. Any other code is logged
                // in hex; for example, 143 is logged as 0x8f.
                switch (resp.Cmd)
                {
                    case 130:
                        OnRespSetDevInfo(e, dev.DevID);
                        break;
                    case 131:
                        OnRespGetZwjSn(e, dev.DevID);
                        break;
                    case 132:
                        OnRespGetBackupFileName(e, dev.DevID);
                        break;
                    case 133:
                        OnRespGetZwjBackupFile(e, dev.DevID);
                        break;
                    case 134:
                        OnRespSetUpgradeFile(e, dev.DevID);
                        break;
                    case 135:
                        OnRespGetSvrBaclupFile(e, dev.DevID);
                        break;
                    case 136:
                        OnRespSetZwjBackupFile(e, dev.DevID);
                        break;
                    case 137:
                        OnRespSyncTestID(e, dev.DevID);
                        break;
                    case 138:
                        OnRespGetSvrFileVersion(e, dev.DevID);
                        break;
                    case 139:
                        OnRespSetCurSvrFileVersion(e, dev.DevID);
                        break;
                    case 140:
                        OnRespGetSvrBackupFileName(e, dev.DevID);
                        break;
                    case 141:
                        OnRespSetRemarkInfo(e, dev.DevID);
                        break;
                    case 142:
                        OnRespSetChlMove(e, dev.DevID);
                        break;
                    default:
                        LogFile.LogErr(string.Format("不识别命令：0x{0:x}", resp.Cmd));
                        break;
                }
            }
            catch (System.Exception ex)
            {
                LogFile.LogErr(ex.ToString());
            }
        }

        /// <summary>
        /// 升级客户端掉线
        /// </summary>
        /// <param name="e"></param>
        protected void OnUpdateClientOffline(NetEvent e)
        {
            // A dropped connection counts as a failure only while an update is running and not
            // finished, and only for a row whose status lies from OldZwjInfo up to but not
            // including Finish. This relies on the declared order of UpdateZwjStatus.type values.
            if (_isRunningUpdate)
            {
                // 如果未完成升级，则需要提示服务不在线
                if (!_isUpdateFinished)
                {
                    UpdateDevInfo row = LookForRow(e.Client);
                    if (row != null && row.UpgradeStatus >= UpdateZwjStatus.type.OldZwjInfo
                        && row.UpgradeStatus < UpdateZwjStatus.type.Finish)
                    {
                        string text = string.Format("设备类型:{0},设备{1},当前状态{2},升级连接掉线，升级失败",
                            row.OldDevType, row.DevId, row.UpgradeStatus);
                        SendUpgradeResult(false, text);
                        LogFile.LogErr(text);
                        // UpgradeStatus is read for the message before SetStatus changes it, so
                        // the text names the step that was in progress when the link dropped.
                        SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus) + " - " + Resource.Resource.svrOffline));
                    }
                }
            }

            // Refresh runs on every offline event, including ones that do not fail a row.
            Refresh();
        }

        /// <summary>
        /// 升级客户端上线
        /// </summary>
        /// <param name="e"></param>
        protected void OnUpgradeClientOnLine(NetEvent e)
        {
            UpdateDevInfo row = LookForRow(e.Client);
            if (row != null)
            {
                // In recovery mode the session moves on only when exactly one row is selected.
                // Otherwise the connection stays online and no request is sent.
                if (_type == Type.Recovery)
                {
                    if (GetSelectRows().Count != 1)
                    {
                        return;
                    }

                    RunSetDevInfo(row, row.OldDevType, false);
                }
                else
                {
                    // Outside recovery mode, the first request is chosen by RunNextZwj from the
                    // session type.
                    RunNextZwj(row);
                }
            }
            else
            {
                LogFile.LogErr("OnUpgradeClientOnLine failed");
            }
        }
        #endregion

        /// <summary>
        /// 执行下一个上位机
        /// </summary>
        /// <param name="row"></param>
        private void RunNextZwj(UpdateDevInfo row)
        {
            try
            {
                // A row without an old device is failed at once, and no action log is written.
                Device dev = row.OldDev;
                if (dev == null)
                {
                    SetStatus(row, UpdateZwjStatus.type.Failed, Resource.Resource.devNull);
                    return;
                }

                // The target device type is copied to the row before any branch, because later
                // steps look up the new device by row.NewDevType.
                row.NewDevType = _newDevType;
                // Backup, smooth upgrade and Smooth8X start with the set-device-info step
                // (OnRespSetDevInfo handles the reply). Recovery starts by setting the current
                // server file version. Any other type goes straight to RunUpgradeDirect.
                if (Typee == Type.BackupData || Typee == Type.UpgradeSmooth
                    || Typee == Type.Smooth8X)
                {
                    RunSetDevInfo(row, dev.DevType, false);
                }
                else if (Typee == Type.Recovery)
                {
                    RunSetCurSvrFileVersion(row);
                }
                else
                {
                    RunUpgradeDirect(row);
                }

                // The action log is written after whichever first request was sent, with an empty
                // channel list.
                LogAction.WriteLine(LogAction.LogType.Upgrade, User, string.Format("{0}-{1}", dev.DevType, dev.DevID), new List<Channel>(), NewUpgradeVer);
            }
            catch (System.Exception ex)
            {
                LogFile.LogErr(string.Format("RunNextZwj {0}", ex.ToString()));
            }
        }

        #region 设置设备信息
        /// <summary>
        /// 设置设备信息响应
        /// </summary>
        protected void OnRespSetDevInfo(NetEvent e, ushort sDevID)
        {
            try
            {
                // The row is taken from the connection that replied, not from sDevID. sDevID is
                // used only for logging and device lookup.
                UpdateDevInfo row = LookForRow(e.Client);
                if (row == null)
                {
                    LogFile.LogErr(string.Format("OnRespSetDevInfo failed 设备{0}", sDevID));
                    return;
                }

                // The status check applies unless this is recovery with no update running. In that
                // case a reply is accepted in any status.
                if (_isRunningUpdate || _type != Type.Recovery)
                {
                    if (!(row.UpgradeStatus == UpdateZwjStatus.type.OldZwjInfo || row.UpgradeStatus == UpdateZwjStatus.type.NewZwjInfo))
                    {
                        LogFile.LogErr(string.Format("OnRespSetDevInfo 设备{0} 当前状态为:{1}", sDevID, row.UpgradeStatus));
                        return;
                    }
                }

                UPGRADE_ZWJ.PacketSetDevInfoResp respSetDevInfo = e.Msg1 as UPGRADE_ZWJ.PacketSetDevInfoResp;
                if (respSetDevInfo == null)
                {
                    if (e.Msg1 != null)
                    {
                        LogFile.LogErr(string.Format("OnRespSetDevInfo e.Msg1 is not Packet:{0}", e.Msg1.ToString()));
                    }
                    else
                    {
                        LogFile.LogErr("OnRespSetDevInfo e.Msg1 is not Packet");
                    }

                    SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                    return;
                }

                // A Result of 0 means success; any positive value fails the step.
                if (respSetDevInfo.Result > 0)
                {
                    LogFile.LogHit(string.Format("设备{0}平滑升级设置设备信息回应:{1}",
                        sDevID, respSetDevInfo.Result));

                    SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                    return;
                }

                LogFile.LogHit(string.Format("设备{0}平滑升级设置设备信息回应,最大测试ID:{1}",
                    sDevID, respSetDevInfo.MaxTestID));

                // The same reply serves two passes. In the OldZwjInfo pass, MaxTestID is stored as
                // OldTestID and the remark step follows. In the other pass, the next free test ID
                // is computed.
                if (row.UpgradeStatus == UpdateZwjStatus.type.OldZwjInfo)
                {
                    row.OldTestID = respSetDevInfo.MaxTestID;

                    /// 一拖四和6S平滑升级，需要备注设备信息，获取序列号
                    RunSetRemarkInfo(row, sDevID);
                }
                else
                {
                    // The new test ID is one past the device's current maximum; a MaxTestID of 57
                    // gives NewTestID 58.
                    row.NewTestID = respSetDevInfo.MaxTestID + 1;
                    // For these old versions and update types, the serial number is read from the
                    // device's extended info held by _client instead of being requested over the
                    // upgrade connection.
                    if (row.OldZwjVer == ZWjVersion.ZWJ_4S_8X || row.OldZwjVer == ZWjVersion.ZWJ_6S_0X 
                        || row.OldZwjVer == ZWjVersion.ZWJ_4S_4X || row.OldZwjVer == ZWjVersion.ZWJ_4S_5X
                        || row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_4X || row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_5X
                        || row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_4X_To_5X)
                    {
                        DevType.type type;
                        // Recovery looks the device up under its old type, and upgrades look it up
                        // under the new type, since that is the type the device is listed under at
                        // this point.
                        if (_type == Type.Recovery)
                        {
                            type = row.OldDevType;
                        }
                        else
                        {
                            type = row.NewDevType;
                        }

                        Device dev = _client.LookForDev(type, sDevID);
                        if (dev == null)
                        {
                            LogFile.LogHit(string.Format("查找设备{0}失败", sDevID));
                            SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                            return;
                        }

                        // This sets the same status RunGetZwjSn would set: OldZwjPN after the
                        // Remark step, otherwise NewZwjPN. OnAfterGetSn uses that status to tell
                        // the first serial number pass from the second.
                        if (row.UpgradeStatus == UpdateZwjStatus.type.Remark)
                        {
                            SetStatus(row, UpdateZwjStatus.type.OldZwjPN, "");
                        }
                        else
                        {
                            SetStatus(row, UpdateZwjStatus.type.NewZwjPN, "");
                        }

                        // The extended info may not have arrived yet. This loop polls up to 100
                        // times at 100 ms intervals, about 10 seconds, on the calling thread, then
                        // fails the row.
                        if (dev.DevInfoPlus == null)
                        {
                            for (int i = 0; i < 100; i++)
                            {
                                Thread.Sleep(100);
                                if (dev.DevInfoPlus != null)
                                {
                                    break;
                                }
                            }

                            if (dev.DevInfoPlus == null)
                            {
                                LogFile.LogErr("dev.DevInfoPlus == null");
                                SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                                return;
                            }
                        }

                        // Only a BTSPLUS.TRespGetDeviceInfo carries the DeviceInfo.SN field read
                        // below. Any other kind of extended info fails the step.
                        if (!(dev.DevInfoPlus is BTSPLUS.TRespGetDeviceInfo))
                        {
                            LogFile.LogErr("dev.DevInfoPlus not TRespGetDeviceInfo");
                            SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                            return;
                        }

                        OnAfterGetSn(row, sDevID, dev.DevInfoPlus.DeviceInfo.SN.ToStringUtf8());
                    }
                    else
                    {
                        // All other versions ask for the serial number over the upgrade
                        // connection; OnRespGetZwjSn handles the reply.
                        RunGetZwjSn(row, sDevID);
                    }
                }
            }
            catch (System.Exception ex)
            {
                LogFile.LogErr(string.Format("OnRespSetDevInfo failed:{0}", ex.ToString()));
            }
        }
        #endregion

        #region 获取中位机序列号
        /// <summary>
        /// 请求序列号
        /// </summary>
        protected void RunGetZwjSn(UpdateDevInfo row, ushort sDevID)
        {
            try
            {
                // With no connected upgrade client, the request is dropped after logging and the
                // row's status is left unchanged.
                if (row.ClientUpgrade == null || false == row.ClientUpgrade.Connected)
                {
                    LogFile.LogErr(string.Format("_clientUpgrade disconnect, RunGetZwjSn failed, 设备{0}", sDevID));
                    return;
                }

                // After Remark the row enters the first serial number pass (OldZwjPN); otherwise
                // it enters the second (NewZwjPN).
                if (row.UpgradeStatus == UpdateZwjStatus.type.Remark)
                {
                    SetStatus(row, UpdateZwjStatus.type.OldZwjPN, "");
                }
                else
                {
                    SetStatus(row, UpdateZwjStatus.type.NewZwjPN, "");
                }

                LogFile.LogHit(string.Format("设备{0}平滑升级发送获取中位机序列号", sDevID));

                // The old device type is passed as a byte to the packet constructor; the new type
                // is not used for this request.
                UPGRADE_ZWJ.PacketGetZwjSn packetGetZwjSn = new UPGRADE_ZWJ.PacketGetZwjSn((byte)row.OldDevType);
                packetGetZwjSn.DevID = sDevID;
                row.ClientUpgrade.SendCmd(packetGetZwjSn);
            }
            catch (System.Exception ex)
            {
                LogFile.LogErr(string.Format("RunGetZwjSn failed:{0}", ex.ToString()));
            }
        }

        /// <summary>
        /// 获取中位机序列号响应
        /// </summary>
        protected void OnRespGetZwjSn(NetEvent e, ushort sDevID)
        {
            try
            {
                UpdateDevInfo row = LookForRow(e.Client);
                if (row == null)
                {
                    LogFile.LogErr(string.Format("设备{0} OnRespGetZwjSn failed", sDevID));
                    return;
                }

                // As in OnRespSetDevInfo, recovery with no update running skips the status check.
                if (_isRunningUpdate || _type != Type.Recovery)
                {
                    if (!(row.UpgradeStatus == UpdateZwjStatus.type.OldZwjPN || row.UpgradeStatus == UpdateZwjStatus.type.NewZwjPN))
                    {
                        LogFile.LogErr(string.Format("设备{0} OnRespGetZwjSn 当前状态为:{1}", sDevID, row.UpgradeStatus));
                        return;
                    }
                }

                UPGRADE_ZWJ.PacketGetZwjSnResp resp = e.Msg1 as UPGRADE_ZWJ.PacketGetZwjSnResp;
                if (resp == null)
                {
                    if (e.Msg1 != null)
                    {
                        LogFile.LogErr(string.Format("设备{0} OnRespGetZwjSn e.Msg1 is not Packet:{1}", sDevID, e.Msg1.ToString()));
                    }
                    else
                    {
                        LogFile.LogErr(string.Format("设备{0} OnRespGetZwjSn e.Msg1 is not Packet", sDevID));
                    }

                    SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                    return;
                }

                if (resp.Result > 0)
                {
                    LogFile.LogHit(string.Format("设备{0}平滑升级获取中位机序列号回应:{1}", sDevID, resp.Result));
                    SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                    return;
                }

                // The serial number bytes are converted with StrChg.ByteToStr and passed on as a
                // string, so both ways of getting the number meet in OnAfterGetSn.
                string strSN = StrChg.ByteToStr(resp.SN, true);
                LogFile.LogHit(string.Format("设备{0}平滑升级获取中位机序列号回应,序列号:{1}", sDevID, strSN));

                OnAfterGetSn(row, sDevID, strSN);
            }
            catch (System.Exception ex)
            {
                LogFile.LogErr(string.Format("RunGetZwjSn failed:{0}", ex.ToString()));
            }
        }

        /// <summary>
        /// 获取序列号后
        /// </summary>
        /// <param name="row"></param>
        protected void OnAfterGetSn(UpdateDevInfo row, ushort sDevID, string strSn)
        {
            try
            {
                // In recovery outside a running update, the serial number is stored, the version
                // name list is cleared, and the server file version list is requested from index
                // 0. The temporary file is then released.
                if (!_isRunningUpdate && _type == Type.Recovery)
                {
                    row.ZwjSn = strSn;
                    _listVersionName.Clear();

                    RunGetSvrFileVersion(row, sDevID, 0);
                    ReleaseTempFile(row);
                }
                else if (row.UpgradeStatus == UpdateZwjStatus.type.OldZwjPN)
                {
                    /// 记录序列号，开始获取中位机备份文件名称
                    row.ZwjSn = strSn;
                    row.CurrXwjIndex = 0;
                    row.CurrZwjFileType = UpdateDevInfo.ZwjFileType.DevInfo;
                    row.GottonFileCount = 0;
                    row.ListZwjFileName.Clear();
                    UpdateProgress(row, 0);
                    RunGetBackupFileName(row);
                }
                else
                {
                    ///  检查序列号是否与前一个一致,判断是否更换了中位机
                    if (row.UpdateTypee != UpdateDevInfo.UpdateType.ZWJ_To_8X
                        && row.UpdateTypee != UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_4X
                        && row.UpdateTypee != UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_5X
                        && row.UpdateTypee != UpdateDevInfo.UpdateType.ZWJ_4S_4X_To_5X
                        && strSn != row.ZwjSn)
                    {
                        LogFile.LogErr(string.Format("设备{0} 原来中位机序列为:{1},当前中位机序列号为:{2},中位机序列号不一致，不是同一台中位机",
                        sDevID, row.ZwjSn, strSn));

                        SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                        return;
                    }

                    // A smooth 4X-to-5X upgrade goes to the map reset step instead of downloading
                    // the server backup file. The timeout counter is cleared first.
                    if (_type == Type.UpgradeSmooth && row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_4X_To_5X)
                    {
                        SetStatus(row, UpdateZwjStatus.type.ResetMap, "");
                        row.RunTimeOutCount = 0;
                        RunSendMapToSvr(row);
                        return;
                    }

                    // Before the server backup file is downloaded from offset 0 as TYPE_BIN, the
                    // file index, CRC, temporary file and repeat counter are reset, so no partial
                    // data from an earlier attempt is carried over.
                    row.CurrZwjFileIndex = 0;
                    row.Crc32.Reset();
                    ReleaseTempFile(row);
                    row.RepeatedCount = 0;
                    RunGetSvrBaclupFile(row, sDevID, UPGRADE_ZWJ.CmdDefine.DATA_TYPE.TYPE_BIN, 0);
                }
            }
            catch (System.Exception ex)
            {
                LogFile.LogErr(ex.ToString());
            }
        }
        #endregion

        #region 获取中位机备份文件名称
        /// <summary>
        /// 获取重位机备份文件名称
        /// </summary>
        protected void RunGetBackupFileName(UpdateDevInfo row)
        {
            try
            {
                if (row.ClientUpgrade == null || false == row.ClientUpgrade.Connected)
                {
                    LogFile.LogErr(string.Format("_clientUpgrade disconnect, RunGetBackupFileName failed"));
                    return;
                }

                // OnRespGetBackupFileName accepts a reply only in this status, so the status must
                // be set before the request is sent.
                SetStatus(row, UpdateZwjStatus.type.GetZWJFileName, "");
                if (row.CurrZwjFileType == UpdateDevInfo.ZwjFileType.DevInfo)
                {
                    LogFile.LogHit(string.Format("设备{0}平滑升级发送获取中位机文件名称", row.DevId));
                }
                else
                {
                    LogFile.LogDebug(string.Format("设备{0}平滑升级发送获取中位机文件名称,文件类型:{1},下位机号:{2}", 
                        row.DevId, row.CurrZwjFileType, row.CurrXwjIndex + 1));
                }

                UPGRADE_ZWJ.PacketGetBackupFileName packetGetBackupFileName = new UPGRADE_ZWJ.PacketGetBackupFileName((byte)row.OldDevType);
                packetGetBackupFileName.DevID = row.DevId;
                packetGetBackupFileName.Guid = StrChg.Str16ToBuf(row.GUID).ToArray();
                packetGetBackupFileName.FileType = (byte)row.CurrZwjFileType;
                // This is the number of names already received for the current file type and unit.
                // It is 0 on the first request and grows with each page added in
                // OnRespGetBackupFileName.
                packetGetBackupFileName.GottonFileInfoNum = row.GottonFileCount;
                // Per-unit listings send a 1-based unit number: CurrXwjIndex 0 is sent as UnitID 1
                // and 31 as UnitID 32. ChlID is fixed at 0xff.
                if (row.CurrZwjFileType == UpdateDevInfo.ZwjFileType.TestSingleChlInfo)
                {
                    packetGetBackupFileName.UnitID = (byte)(row.CurrXwjIndex + 1);
                    packetGetBackupFileName.ChlID = 0xff;
                }
                row.ClientUpgrade.SendCmd(packetGetBackupFileName);
            }
            catch (System.Exception ex)
            {
                LogFile.LogErr(ex.ToString());
            }
        }

        /// <summary>
        /// 获取设备备份文件名称响应
        /// </summary>
        protected void OnRespGetBackupFileName(NetEvent e, ushort sDevID)
        {
            try
            {
                UpdateDevInfo row = LookForRow(e.Client);
                if (row == null)
                {
                    LogFile.LogErr("OnRespGetBackupFileName failed");
                    return;
                }

                // This check has no recovery exception: any reply arriving outside GetZWJFileName
                // is ignored.
                if (row.UpgradeStatus != UpdateZwjStatus.type.GetZWJFileName)
                {
                    LogFile.LogErr(string.Format("OnRespGetBackupFileName 当前状态为:{0}", row.UpgradeStatus));
                    return;
                }

                UPGRADE_ZWJ.PacketGetBackupFileNameResp respGetBackupFileName = e.Msg1 as UPGRADE_ZWJ.PacketGetBackupFileNameResp;
                if (respGetBackupFileName == null)
                {
                    if (e.Msg1 != null)
                    {
                        LogFile.LogErr(string.Format("OnRespGetBackupFileName e.Msg1 is not Packet:{0}", e.Msg1.ToString()));
                    }
                    else
                    {
                        LogFile.LogErr("OnRespGetBackupFileName e.Msg1 is not Packet");
                    }

                    SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                    return;
                }

                if (respGetBackupFileName.Result > 0)
                {
                    LogFile.LogHit(string.Format("设备{0}平滑升级获取中位机文件名称回应:{1}",
                        sDevID, respGetBackupFileName.Result));

                    SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                    return;
                }

                /// 输出日志
                if (respGetBackupFileName.ListFileInfo.Count > 0)
                {
                    string strFiles = string.Empty;
                    foreach (UPGRADE_ZWJ.PacketGetBackupFileNameResp.FileInfo item in respGetBackupFileName.ListFileInfo)
                    {
                        strFiles += StrChg.ByteToStr(item.FileName, true) + "、";
                    }
                    LogFile.LogHit(string.Format("设备{0}平滑升级获取中位机文件名称回应：{1}", sDevID, strFiles.TrimEnd('、')));
                }

                /// 添加到文件列表
                row.ListZwjFileName.AddRange(respGetBackupFileName.ListFileInfo);
                // Each page's entries are appended to the row's file list, and the running count
                // grows by the page size.
                row.GottonFileCount += (uint)respGetBackupFileName.ListFileInfo.Count();
                /// 总数大于0，但是当前获取数量为0，需要等待计算中位机端压缩压缩大文件，需要5秒
                if (respGetBackupFileName.TotalFileInfoNum > 0 && row.GottonFileCount == 0)
                {
                    LogFile.LogHit(string.Format("文件总数{0},当前已获取文件数{1},等待中位机压缩文件", respGetBackupFileName.TotalFileInfoNum, row.GottonFileCount));
                    new Thread(RunThreadGetBackupFileName) { IsBackground = true }.Start(row);
                    return;
                }

                /// 获取完所有文件信息
                if (row.GottonFileCount >= respGetBackupFileName.TotalFileInfoNum)
                {
                    // The count is reset here so the next type or unit starts paging from zero.
                    row.GottonFileCount = 0;

                    /// 检查是否获取到所有信息
                    if (row.CurrZwjFileType == UpdateDevInfo.ZwjFileType.TestSingleChlInfo)
                    {
                        /// 获取检测类型备份文件
                        row.CurrXwjIndex++;

                        if (row.CurrXwjIndex < 32)
                        {
                            UpdateProgress(row, (row.CurrXwjIndex + 4) * 100 / 36);
                            RunGetBackupFileName(row);
                        }
                        else
                        {
                            // After the last unit, downloading starts from the first listed file
                            // at offset 0.
                            UpdateProgress(row, 0);

                            /// 重置文件下标
                            row.CurrZwjFileIndex = 0;
                            row.RepeatedCount = 0;
                            RunGetBackupFile(row, sDevID, UPGRADE_ZWJ.CmdDefine.DATA_TYPE.TYPE_BIN, 0);
                        }
                    }
                    else if (row.CurrZwjFileType == UpdateDevInfo.ZwjFileType.DevInfo
                        || row.CurrZwjFileType == UpdateDevInfo.ZwjFileType.MapInfo
                        || row.CurrZwjFileType == UpdateDevInfo.ZwjFileType.TestIDInfo)
                    {
                        #region 设备信息、地图信息、测试ID
                        /// 获取设备信息备份文件
                        /// 获取地图信息备份文件
                        /// 获取测试ID备份文件

                        //// 一拖二直接获取协议、检测配置,已经获取了设备信息、地图信息、测试ID
                        ZWjVersion verOld = GetZwjOldVerType(row);
                        if (verOld == ZWjVersion.ZWJ_4S_2X || verOld == ZWjVersion.ZWJ_4S_8X
                            || verOld ==ZWjVersion.ZWJ_6S_0X || verOld == ZWjVersion.ZWJ_4S_4X 
                            || verOld == ZWjVersion.ZWJ_4S_5X || verOld == ZWjVersion.ZWJ_4S_N)
                        {
                            UpdateProgress(row, 0);

                            row.CurrZwjFileIndex = 0;
                            row.RepeatedCount = 0;
                            RunGetBackupFile(row, sDevID, UPGRADE_ZWJ.CmdDefine.DATA_TYPE.TYPE_BIN, 0);
                        }
                        else
                        {
                            // For other versions, progress comes from the file type's numeric
                            // value. The type then advances to the next declared ZwjFileType
                            // value, so this relies on the enum's order.
                            UpdateProgress(row, (int)row.CurrZwjFileType * 100 / 36);
                            row.CurrZwjFileType++;
                            RunGetBackupFileName(row);
                        }
                        #endregion
                    }
                    else
                    {
                        // A file type outside the handled ones ends the listing as a failure.
                        SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                        LogFile.LogErr(string.Format("OnRespGetBackupFileName file type error:{0}", row.CurrZwjFileType));
                    }
                }
                else
                {
                    // The reported total has not been reached, so the next page is requested with
                    // the updated count.
                    RunGetBackupFileName(row);
                }
            }
            catch (System.Exception ex)
            {
                LogFile.LogErr(ex.ToString());
            }
        }

        /// <summary>
        /// 等待5秒
        /// </summary>
        /// <param name="objRow"></param>
        private void RunThreadGetBackupFileName(object objRow)
        {
            try
            {
                // The language refresh runs on this new thread before the wait and the next
                // request.
                BTS.RefreshLanguage(BTS.Language, null, true);

                UpdateDevInfo row = (UpdateDevInfo)objRow;
                // Waits 5000 ms, then sends the listing request again with the unchanged row
                // state.
                Thread.Sleep(5000);
                RunGetBackupFileName(row);
            }
            catch (System.Exception ex)
            {
                LogFile.LogErr(string.Format("RunThreadGetBackupFileName {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// 设置备份文件
        /// </summary>
        protected void RunGetBackupFile(UpdateDevInfo row, ushort sDevID,
            UPGRADE_ZWJ.CmdDefine.DATA_TYPE dataType, uint nOffset)
        {
            try
            {
                if (row.ClientUpgrade == null || false == row.ClientUpgrade.Connected)
                {
                    LogFile.LogErr(string.Format("_clientUpgrade disconnect, RunGetBackupFile failed"));
                    return;
                }

                // Files are downloaded in list order by CurrZwjFileIndex. Once the index passes
                // the end of the list, the post-backup branch below runs.
                if (row.CurrZwjFileIndex < row.ListZwjFileName.Count)
                {
                    SetStatus(row, UpdateZwjStatus.type.BackupZwjFile, "");
                    // Progress is the share of files started so far; index 3 of 12 files gives 3 *
                    // 100 / 12 = 25.
                    UpdateProgress(row, row.CurrZwjFileIndex * 100 / row.ListZwjFileName.Count);

                    // Only the first request for a file (TYPE_BIN at offset 0) is logged at Hit
                    // level. Later requests for other data types or offsets go to the debug log.
                    if (dataType == UPGRADE_ZWJ.CmdDefine.DATA_TYPE.TYPE_BIN && nOffset == 0)
                    {
                        LogFile.LogHit(string.Format("设备{0}平滑升级发送获取中位机文件{1}数据",
                            sDevID, StrChg.ByteToStr(row.ListZwjFileName[row.CurrZwjFileIndex].FileName, true)));
                    }
                    else
                    {
                        /// 输出调试日志
                        LogFile.LogDebug(string.Format("设备{0}平滑升级发送获取中位机文件{1}数据,dataType:{2},offset:{3}",
                            sDevID, StrChg.ByteToStr(row.ListZwjFileName[row.CurrZwjFileIndex].FileName, true), dataType, nOffset));
                    }

                    UPGRADE_ZWJ.PacketGetZwjBackupFile packetGetZwjBackupFile = new UPGRADE_ZWJ.PacketGetZwjBackupFile((byte)row.OldDevType);
                    packetGetZwjBackupFile.DevID = sDevID;
                    packetGetZwjBackupFile.DataType = dataType;
                    packetGetZwjBackupFile.Guid = StrChg.Str16ToBuf(row.GUID).ToArray();
                    packetGetZwjBackupFile.Offset = nOffset;
                    // Length and name are copied from the listing entry, so the request names the
                    // file exactly as the unit reported it.
                    packetGetZwjBackupFile.FileLen = row.ListZwjFileName[row.CurrZwjFileIndex].FileLen;
                    packetGetZwjBackupFile.FileName = row.ListZwjFileName[row.CurrZwjFileIndex].FileName;
                    row.ClientUpgrade.SendCmd(packetGetZwjBackupFile);
                }
                else
                {
                    // With every listed file downloaded, the next step depends on the session type
                    // and the row's update type.
                    UpdateProgress(row, 100);

                    /// 备份所有数据，结束
                    if (_type == Type.BackupData)
                    {
                        // A backup-only session ends here with the row marked finished.
                        SetStatus(row, UpdateZwjStatus.type.Finish, string.Empty);
                    }
                    else if (row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_1X_To_2X)
                    {
                        /// 一拖二平滑升级获取备份文件
                        row.CurrZwjFileIndex = 0;
                        row.Crc32.Reset();
                        ReleaseTempFile(row);
                        row.RepeatedCount = 0;
                        RunGetSvrBaclupFile(row, sDevID, UPGRADE_ZWJ.CmdDefine.DATA_TYPE.TYPE_BIN, 0);
                    }
                    else if (row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_To_8X)
                    {
                        /// 判断新通道是否存在
                        Device dev = _client.LookForDev(row.NewDevType, sDevID);

                        /// 先获取，验证是否是下位机通这在线
                        if (dev != null && dev.IsOnline)
                        {
                            RunCheckXwjInfo(row);
                        }
                        else
                        {
                            SetStatus(row, UpdateZwjStatus.type.WaitChangeZwj, "");
                        }
                    }
                    else if (row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_2X)
                    {
                        /// 2400_2400平滑升级，设置通道表、地图表、检测配置

                        /// 设置TFTP路径
                        SetStatus(row, UpdateZwjStatus.type.SetTftp, string.Empty);
                        // The TFTP directory and port are sent through _client to the device under
                        // its old type. This step has no upgrade-connection request.
                        _client.SendSetTftp(row.OldDevType, sDevID, FtpUpgradeType.UpgradeType.ZWJ, TftpDir, TFTP_PORT);
                        LogFile.LogHit(string.Format("设备{0} 发送TFTP路径：{1}", sDevID, TftpDir));
                    }
                    else if (row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_4X || row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_5X)
                    {
                        /// 2400拖4升级有备份8400通道表、地图表、PCD文件，发送TFTP路径
                        SetStatus(row, UpdateZwjStatus.type.SetTftp, string.Empty);
                        // Same TFTP step as the 2X-to-2X branch, for 2X-to-4X and 2X-to-5X.
                        _client.SendSetTftp(row.OldDevType, sDevID, FtpUpgradeType.UpgradeType.ZWJ,
                            TftpDir, TFTP_PORT);
                        LogFile.LogHit(string.Format("设备{0} 发送TFTP路径：{1}", sDevID, TftpDir));
                    }
                    else if (row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_4X_To_4X 
                        || row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_4X_To_5X
                        || row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_5X_To_5X
                        || row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_8X_To_8X 
                        || row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_6S_0X_To_0X
                        || row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_N_To_N)
                    {
                        // These same-series update types skip the TFTP path step and send the
                        // upgrade file through the TFTP send step.
                        SetStatus(row, UpdateZwjStatus.type.SendTftpUpgradeFile, string.Empty);
                        SendUpgradeTftpFile(row);
                    }
                    else
                    {
                        // Any other update type takes the direct path. Progress is reset; for the
                        // 4S_2X old version only, all of the device's channel statuses are reset
                        // first. The upgrade buffer is then sent through _client.
                        UpdateProgress(row, 0);

                        /// 一拖四老协议通道重置全部，重设检测配置
                        List<Common.Channel> listChls = _client.LookForChls(row.OldDevType, sDevID);
                        if (row.OldZwjVer == ZWjVersion.ZWJ_4S_2X)
                        {
                            _client.SendResetChlStatus(listChls, true);
                        }
                        SetStatus(row, UpdateZwjStatus.type.SendFile, string.Empty);
                        _client.SendUpdateZwj((byte)row.OldDevType, sDevID, _zwjBuf);
                    }
                }
            }
            catch (System.Exception ex)
            {
                LogFile.LogErr(ex.ToString());
            }
        }
        #endregion
    }
}
