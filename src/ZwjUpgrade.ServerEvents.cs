/*
 * Drives a per-device upgrade job, one UpdateDevInfo row per device, from three kinds of
 * callbacks. TFTP transfer callbacks find the row through _dicTftpClient, track the send progress,
 * and when a file has gone out they send the TFTP path to the device and start a timeout thread
 * for the row. _client_OnLineMsg routes network events to handlers that record IPs, versions,
 * GUIDs, progress and failures on the rows. Device online and offline events move each row on
 * after a restart: asking for the new version, checking channels, sending device info or
 * re-sending the map. The _isRunningUpdate and _isUpdateFinished flags decide which handlers act.
 * StartThread runs a separate polling loop that fills _dicLastRecDf.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BTSCS;
using Common;
using Common.Resource;
using UPGRADE_ZWJ;
using Network;
using Tftp.Net;
namespace Upgrade
{
    public partial class ZwjUpgrade :IStepDownloadStepGuidFile  
    {
        /// <summary>
        /// Progress is written only for transfers mapped in _dicTftpClient whose row is in one of
        /// the two TFTP send states. Any other callback is only logged.
        /// </summary>
        private void Upload_OnProgress(ITftpTransfer transfer, TftpTransferProgress progress)
        {
            LogFile.LogDebug(string.Format("TFTP发送进度：{0} {1}, 总大小:{2},当前大小:{3}", transfer.Filename, progress, progress.TotalBytes, progress.TransferredBytes));
            if (_dicTftpClient.ContainsKey(transfer))
            {
                if (_dicTftpClient[transfer].UpgradeStatus == UpdateZwjStatus.type.SendTftpUpgradeFile ||
                    _dicTftpClient[transfer].UpgradeStatus == UpdateZwjStatus.type.SendTftpZwjFile)
                {
                    // Multiplying by 100.0 makes the division floating point before the cast. For
                    // example, 1536 of 2048 bytes gives 75.
                    _dicTftpClient[transfer].Progress = (int)(progress.TransferredBytes * 100.0 / progress.TotalBytes);
                    Refresh();
                }
            }
        }

        /// <summary>
        /// An upgrade-file row passes through SetTftp, is sent the TFTP path as UpgradeTFTP
        /// addressed by OldDevType, moves to WaitRestart and gets a timeout thread. A zwj-file row
        /// is sent the path as UpgradeZWJ instead. A row in any other state only logs an error.
        /// </summary>
        private void Upload_OnFinished(ITftpTransfer transfer)
        {
            LogFile.LogHit(string.Format("TFTP发送完成：{0}", transfer.Filename));
            if (_dicTftpClient.ContainsKey(transfer))
            {
                if (_dicTftpClient[transfer].UpgradeStatus == UpdateZwjStatus.type.SendTftpUpgradeFile)
                {
                    // The row is set to SetTftp and then WaitRestart within this one call, so
                    // after the method returns the row is already waiting for the device to
                    // restart.
                    SetStatus(_dicTftpClient[transfer], UpdateZwjStatus.type.SetTftp, string.Empty);
                    LogFile.LogHit(string.Format("设备{0} 发送TFTP路径：{1}", _dicTftpClient[transfer].DevId, TftpDir));
                    _client.SendSetTftp(_dicTftpClient[transfer].OldDevType, _dicTftpClient[transfer].DevId,
                                        FtpUpgradeType.UpgradeType.UpgradeTFTP, TftpDir, TFTP_PORT);
                    SetStatus(_dicTftpClient[transfer], UpdateZwjStatus.type.WaitRestart, string.Empty);
                    StartTimeOutThread(_dicTftpClient[transfer]);
                }
                else if (_dicTftpClient[transfer].UpgradeStatus == UpdateZwjStatus.type.SendTftpZwjFile)
                {
                    SetStatus(_dicTftpClient[transfer], UpdateZwjStatus.type.SetTftp, string.Empty);
                    // The three 4S conversion types restart twice. WaitZwjSecondRestart is handled
                    // in OnUpdateDev, which sends the map again after the second restart; every
                    // other type simply waits for one restart.
                    if (_dicTftpClient[transfer].UpdateTypee==UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_4X||_dicTftpClient[transfer].UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_5X||_dicTftpClient[transfer].UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_4X_To_5X)
                    {
                        SetStatus(_dicTftpClient[transfer], UpdateZwjStatus.type.WaitZwjSecondRestart, string.Empty);
                    }
                    else
                    {
                        SetStatus(_dicTftpClient[transfer], UpdateZwjStatus.type.WaitRestart, string.Empty);
                    }
                    
                    LogFile.LogHit(string.Format("设备{0} 发送TFTP路径：{1}", _dicTftpClient[transfer].DevId, TftpDir));
                    // The same three types are addressed by NewDevType in the TFTP command; every
                    // other type is still addressed by its OldDevType.
                    if (_dicTftpClient[transfer].UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_4X || _dicTftpClient[transfer].UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_5X || _dicTftpClient[transfer].UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_4X_To_5X)
                    {
                        _client.SendSetTftp(_dicTftpClient[transfer].NewDevType  , _dicTftpClient[transfer].DevId,
                                        FtpUpgradeType.UpgradeType.UpgradeZWJ, TftpDir, TFTP_PORT);
                    }
                    else
                    {
                        _client.SendSetTftp(_dicTftpClient[transfer].OldDevType, _dicTftpClient[transfer].DevId,
                                        FtpUpgradeType.UpgradeType.UpgradeZWJ, TftpDir, TFTP_PORT);
                    }
                    // The timeout thread starts only after the path command has been sent and the
                    // waiting status has been set.
                    StartTimeOutThread(_dicTftpClient[transfer]);
                }
                else
                {
                    LogFile.LogErr(string.Format("设备{0} 当前升级状态为{1},忽略此消息", _dicTftpClient[transfer].DevId, _dicTftpClient[transfer].UpgradeStatus));
                }
            }
            else
            {
                LogFile.LogErr("TFTP发送错误找不到对应升级任务");
            }
        }
        
        /// <summary>
        /// A TFTP error fails the row only while it is sending one of the two files. The failure
        /// text joins the matching resource message and the error with a colon.
        /// </summary>
        private void Upload_OnError(ITftpTransfer transfer, TftpTransferError error)
        {
            LogFile.LogHit(string.Format("TFTP客户端错误日志：{0} {1}", transfer.Filename, error.ToString()));
            if (_dicTftpClient.ContainsKey(transfer))
            {
                if (_dicTftpClient[transfer].UpgradeStatus == UpdateZwjStatus.type.SendTftpUpgradeFile)
                {
                    SetStatus(_dicTftpClient[transfer], UpdateZwjStatus.type.Failed,
                                        string.Format("{0}:{1}", Resource.sendUpgradeFileFailed, error));
                }
                else if (_dicTftpClient[transfer].UpgradeStatus == UpdateZwjStatus.type.SendTftpZwjFile)
                {
                    SetStatus(_dicTftpClient[transfer], UpdateZwjStatus.type.Failed,
                                        string.Format("{0}:{1}", Resource.sendZwjFileFailde, error));
                }
                else
                {
                    LogFile.LogErr(string.Format("设备{0} 当前升级状态为{1},忽略此消息", _dicTftpClient[transfer].DevId, _dicTftpClient[transfer].UpgradeStatus));
                }
            }
            else
            {
                LogFile.LogErr("TFTP发送错误找不到对应升级任务");
            }
        }
        

        /// <summary>
        /// The thread is marked background so the polling loop does not keep the process alive.
        /// </summary>
        public void StartThread()
        {
            _threadTimer = new Thread(RunThread);
            _threadTimer.IsBackground = true;
            _threadTimer.Start();
        }

        /// <summary>
        /// Refreshes the language once, then loops for as long as the thread lives. Every 2000 ms
        /// it asks for the last record times, but only while _client.AllowGetLastDfTime is true.
        /// The replies come back as evtMsgRespGetLastRecDfTime and fill _dicLastRecDf.
        /// AbandonedMutexException ends the thread quietly; any other exception is logged and also
        /// ends the loop.
        /// </summary>
        private void RunThread()
        {
            try
            {
                //语种初始化
                BTS.RefreshLanguage(BTS.Language, null, false);
                while (true)
                {
                    if (_client.AllowGetLastDfTime)
                    {
                        _client.SendGetLastRecDfTime();
                    }

                    Thread.Sleep(2000);
                }
            }
            catch (AbandonedMutexException)
            {

            }
            catch (Exception ex)
            {
                LogFile.LogErr(ex.ToString());
            }
        }

        /// <summary>
        /// Routes each NetEvent type to its handler; types that are not listed are ignored. Paired
        /// save and map events share a handler and differ only by a bool, which is true for the
        /// server-side variants. The channel-parallel events also pass the result of
        /// Client.ResultSuccess on Msg1. All three move-style device events go to OnRespMove with
        /// false. Any exception from a handler is logged here and does not reach the caller.
        /// </summary>
        protected void _client_OnLineMsg(NetEvent e)
        {
            try
            {
                switch (e.MsgType)
                {
                    case NetEvent.type.evtUpdate:
                        Refresh();
                        break;
                    case NetEvent.type.evtOffLine:
                        OnServerOffline(e);
                        break;
                    case NetEvent.type.evtSetDevType:
                        OnUpdateDev(e);
                        break;
                    case NetEvent.type.evtMsgRespGetZwjIP:
                        OnRespGetZwjIP(e);
                        break;
                    case NetEvent.type.evtMsgRespGetZwjVer:
                        OnRespGetZwjVer(e);
                        break;
                    case NetEvent.type.evtDevInfoPlusUpdate:
                        OnDevInfoPlus(e);
                        break;
                    case NetEvent.type.evtMsgRespGetZwjSn:
                        OnRespZwjSn(e);
                        break;
                    case NetEvent.type.evtSendUpdateZwj:
                        OnSendUpdateZwj(e);
                        break;
                    case NetEvent.type.evtSendUpdataZwjTimeOut:
                        OnSendUpdataZwjTimeOut(e);
                        break;
                    case NetEvent.type.evtSetTftp:
                        OnRespSetTftp(e);
                        break;
                    case NetEvent.type.evtZwjVerPlusChanged:
                        OnUpdateZwjVerPlus(e);
                        break;
                    case NetEvent.type.evtSendUpdataZwjProgress:
                        OnUpdateProgress(e);
                        break;
                    case NetEvent.type.evtSendSaveMapToDev:
                        OnRespSendMapToSvr(e, false);
                        break;
                    case NetEvent.type.evtSendZwjSaveMapToSvr:
                        OnRespSendMapToSvr(e, true);
                        break;
                    case NetEvent.type.evtReportDevMap:
                        OnRespSendMap(e, false);
                        break;
                    case NetEvent.type.evtSaveDevMapToSvr:
                        OnRespSendMap(e, true);
                        break;
                    case NetEvent.type.evtGetDevTempMap:
                        OnRespTempMap(e);
                        break;

                    case NetEvent.type.evtDigFormSaveMapTodev:
                        OnRespSendAdapterMap(e, false);
                        break;
                    case NetEvent.type.evtDigFormSaveMapToSvr:
                        OnRespSendAdapterMap(e, true);
                        break;
                    case NetEvent.type.evtMsgRespGetLastRecDfTime:
                        OnRespGetLastDfTime(e);
                        break;
                    case NetEvent.type.evtConfigZwjChlParalFinished:
                        OnRespChlParal(e, true, Client.ResultSuccess((uint)e.Msg1));
                        break;
                    case NetEvent.type.evtConfigDevChlParalFinished:
                        OnRespChlParal(e, false, Client.ResultSuccess((uint)e.Msg1));
                        break;
                    case NetEvent.type.evtSetZwjChlGroupFinished:
                        OnRespMove(e, true);
                        break;
                    case NetEvent.type.evtDevChlMoveFinished:
                        OnRespMove(e, false);
                        break;
                    case NetEvent.type.evtDevChlRepalceFinished:
                        OnRespMove(e, false);
                        break;
                    case NetEvent.type.evtUnitGrpMoveFinished:
                        OnRespMove(e, false);
                        break;
                    
                }
            }
            catch (Exception ex)
            {
                LogFile.LogErr(ex.ToString());
            }
        }

        /// <summary>
        /// Msg1 carries the IP as a uint, which is turned into a string for the row. Events for
        /// devices with no row are ignored.
        /// </summary>
        private void OnRespGetZwjIP(NetEvent e)
        {
            var row = LookForRow(e.DevType, e.DevID);
            if (row != null)
            {
                uint uiIP = (uint)e.Msg1;
                row.DevIP = StrChg.GetIpFromUint32(uiIP);
            }
        }
        /// <summary>
        /// Needs both the device known to _client and a row for the same type and ID. The GUID
        /// comes from the device, not from the event.
        /// </summary>
        private void OnRespZwjSn(NetEvent e)
        {
            Device device = _client.LookForDev((DevType.type)e.DevType, e.DevID);

            if (device == null)
            {
                return;
            }
            var row = LookForRow(e.DevType, e.DevID);
            if (row == null)
            {
                return; }
            SetZwjGuid(row, device.ZwjGuid);

        }
        /// <summary>
        /// Acts only while an update is running. The row is found by device ID alone. The GUID is
        /// applied only when the event's type equals the row's new device type, so an event still
        /// carrying the old type is ignored.
        /// </summary>
        private void OnDevInfoPlus(NetEvent e)
        {
            //绑定GuId
            if (!_isRunningUpdate) 
            {
                return; 
            }
            Device device = _client.LookForDev((DevType.type)e.DevType, e.DevID);
            if (device == null)
            {
                return;
            }
            var row = LookForRow(e.DevID, true);
            if (row == null)
            {
                return;
            }
            if (row.NewDevType == e.DevTypee)
            {
                SetZwjGuid(row, device.ZwjGuid);
            }
            
        }
        /// <summary>
        /// Blank GUIDs are ignored. The first GUID seen is stored as is. A later, different GUID is
        /// logged, the old value is kept in GuidTip and the row takes the new GUID. For ZWJ_To_8X
        /// rows a different GUID changes nothing. Refresh runs for every non-blank GUID, even when
        /// nothing changed.
        /// </summary>
        private void SetZwjGuid(UpdateDevInfo row,string strGuid)
        {
            if (string.IsNullOrWhiteSpace(strGuid))
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(row.GUID))
            {
                row.GUID = strGuid;
            }
            else
            {
                if (row.GUID != strGuid && row.UpdateTypee != UpdateDevInfo.UpdateType.ZWJ_To_8X)
                {
                    LogFile.LogHit(string.Format("设备{0}原GUID为{1},升级后GUID为{2}", row.DevId, row.GUID, strGuid));
                    row.GuidTip = string.Format(Resource1.guidChanged, row.GUID);
                    row.GUID = strGuid;
                }
            }
            Refresh();
        }
        /// <summary>
        /// Only replies tagged with this instance in Msg2 are handled; GetNewZwjVer sends its
        /// requests with this as the tag. Before an update starts, the reply gives the old version
        /// and the GUID, and running channels mark the row busy. During an update it gives the new
        /// version, queues another request if the version has not changed yet, then updates the
        /// GUID and calls CheckFinish.
        /// </summary>
        private void OnRespGetZwjVer(NetEvent e)
        {
            var ver = e.Msg1 as byte[];
            if (e.Msg2 != this)
            {
                return; }
            if (ver != null)
            {
                if (!_isRunningUpdate)
                {
                    var row = LookForRow(e.DevType, e.DevID);
                    if (row != null)
                    {
                        string strVer = StrChg.ByteToStr(ver, true);
                        row.OldVerStr = strVer;
                        Device dev = _client.LookForDev((DevType.type)e.DevType, e.DevID);
                        if (dev != null)
                        {
                            row.GUID = dev.ZwjGuid;
                        }
                        // SetStatus runs once for each matching channel. Several busy channels
                        // therefore set the same status more than once, and a row with no matching
                        // channel keeps its status.
                        if (_type == Type.SmoothInZwj)
                        {
                            ZWjVersion zwjType = GetZwjVerType(strVer);
                            foreach (var chl in _client.LookForChls((DevType.type)e.DevType, e.DevID))
                            {
                                // For the DigDev version type, a channel counts as busy when
                                // WorkType.AllowUpdate rejects its work type. For other version
                                // types, a channel counts as busy when it is running.
                                if (zwjType == ZWjVersion.DigDev)
                                {
                                    if (!WorkType.AllowUpdate(chl.WorkTypee))
                                    {
                                        SetStatus(row, UpdateZwjStatus.type.ChlRunning, "");
                                    }
                                }
                                else
                                {
                                    if (chl.IsRunning)
                                    {
                                        SetStatus(row, UpdateZwjStatus.type.ChlWorking, "");
                                    }
                                }
                            }
                        }
                        else if (_type == Type.UpgradeSmooth || _type == Type.Recovery || _type == Type.BackupData || _type == Type.Smooth8X)
                        {
                            foreach (var chl in _client.LookForChls((DevType.type)e.DevType, e.DevID))
                            {
                                if (chl.IsRunning)
                                {
                                    SetStatus(row, UpdateZwjStatus.type.ChlWorking, "");
                                }
                            }
                        }
                    }
                }
                else
                {
                    var row = LookForRow(e.DevID, true);
                    if (row != null)
                    {
                        // This relies on the order of the enum: any status before WaitRestart
                        // means the device has not been through the upgrade restart yet, so the
                        // version cannot be the new one.
                        if (row.UpgradeStatus < UpdateZwjStatus.type.WaitRestart)
                        {
                            LogFile.LogErr(string.Format("设备{0}当前状态为{1}", e.DevID, row.UpgradeStatus));
                        }
                        else
                        {
                            row.NewVerStr = StrChg.ByteToStr(ver, true);
                            // If the device still reports its old version, another request is
                            // queued on a thread-pool thread. bZero is false, so the retry count
                            // keeps growing and the requests stop after ten.
                            if (row.NewVerStr == row.OldVerStr)
                            {
                                new Action<UpdateDevInfo, bool>(GetNewZwjVer).BeginInvoke(row, false, null, null);
                            }
                        }
                    }
                    // row may be null at this point, which is why both lookups are checked before
                    // the GUID is set.
                    Device dev = _client.LookForDev((DevType.type)e.DevType, e.DevID);
                    if (dev != null && row != null)
                    {
                        SetZwjGuid(row, dev.ZwjGuid);
                    }
                    CheckFinish();
                }
                Refresh();
            }

        }
	
    	/// <summary>
    	/// Acts only while an update is running and not yet finished. Only reports with XwjCount 0
    	/// are handled. A value from 0 to 100 is shown as progress. A value above 100 is a failure
    	/// code: 200 to 204 pick a resource message, for example 201 gives upgradeMd5Err. Any other
    	/// value above 100 still fails the row, with an empty message.
    	/// </summary>
    	private void OnUpdateProgress(NetEvent e)
        {
            if (!_isRunningUpdate)
            {
                return; 
            }
            if (_isUpdateFinished)
            {
                return; 
            }
            uint XwjCount = (uint)e.Msg1;
            uint XwjIndex = (uint)e.Msg2;
            uint progress = (uint)e.Msg3;
            
            LogFile.LogDebug(string.Format("XwjCount:{0},XwjIndex:{1},progress:{2}",XwjCount,XwjIndex,progress));
            if (XwjCount != 0)
            {
                return; }
            

            var row = LookForRow(e.DevType, e.DevID);
            if (row == null)
            {
                return; 
            }
            if (progress > 100)
            {
                string msg = string.Empty;
                switch (progress)
                {
                    case 200:
                        msg = Resource.upgradeTypeErr;
                        break;
                    case 201:
                        msg = Resource.upgradeMd5Err;
                        break;
                    case 202:
                        msg = Resource.upgreadTftpErr;
                        break;
                    case 203:
                        msg = Resource.upgradeRecorveErr;
                        break;
                    case 204:
                        msg = Resource.upgradeVerErr;
                        break;
                    default:
                        break;
                }
                SendUpgradeResult(false, string.Format("设备类型:{0},设备号:{1},当前状态{2},中位机返回升级失败 {3}", row.OldDevType, row.DevId, row.UpgradeStatus, msg));
                SetStatus(row, UpdateZwjStatus.type.Failed, msg);
                CheckFinish();
            }
            else
            {
                UpdateProgress(row, (int)progress);
            }
        }

        /// <summary>
        /// Returns the live dictionary, not a copy. OnRespGetLastDfTime writes to it on the event
        /// path.
        /// </summary>
        public Dictionary<uint, DateTime> DicLastRecDf
        {
            get
            {
                return _dicLastRecDf;
            }
        }

        /// <summary>
        /// Each entry is keyed by MakeDevUid of the device type and ID. A time of zero or less is
        /// stored as DateTime.MinValue. Any other value counts seconds from the epoch written in
        /// the code, converted to local time; for example, 3600 gives one hour after the local
        /// epoch. Devices missing from a reply keep their earlier entries.
        /// </summary>
        private void OnRespGetLastDfTime(NetEvent e)
        {
            ProtocLastRecDfResp resp = e.Msg1 as ProtocLastRecDfResp;
            if (resp == null)
            {
                return; 
            }
            foreach (TZwjLastDfTime info in resp.DevsList)
            {
                if (info.Time <= 0)
                {
                    _dicLastRecDf[ValueValidate.MakeDevUid((byte)info.DevType, info.DevID)] = DateTime.MinValue;
                    continue;
                }
                _dicLastRecDf[ValueValidate.MakeDevUid((byte)info.DevType, info.DevID)] = TimeZone.CurrentTimeZone.ToLocalTime(
                    new DateTime(1970, 1, 1)).AddSeconds(info.Time);
            }
        }

        /// <summary>
        /// Always refreshes. Only an update that is still running is stopped. Each selected row
        /// whose status lies from OldZwjInfo up to, but not including, Failed is reported and
        /// failed. Then the job is marked finished, reservation types become reserveFinish, Release
        /// runs, and the user is either shown a message box or the message is logged, depending on
        /// NoMessageBox.
        /// </summary>
        private void OnServerOffline(NetEvent e)
        {
            Refresh();
            if (_isRunningUpdate && !_isUpdateFinished)
            {
                foreach (UpdateDevInfo row in GetSelectRows())
                {
                    // Rows before OldZwjInfo, and rows already at Failed or beyond, keep their
                    // status.
                    if (row.UpgradeStatus >= UpdateZwjStatus.type.OldZwjInfo && row.UpgradeStatus < UpdateZwjStatus.type.Failed)
                    {
                        SendUpgradeResult(false, string.Format("设备类型:{0},设备号:{1},当前状态{2},服务器掉线，升级失败", row.OldDevType, row.DevId, row.UpgradeStatus));
                        SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus) + " - " + Resource.svrOffline));
                    }
                }
                _isUpdateFinished = true;
                if (Typee >= Type.ReserveDownload)
                {
                    Typee = Type.reserveFinish;
                }
                Release();
                if (!NoMessageBox)
                {
                    _parent.ShowMessageBox(Resource.svrDisconnect, false);
                }
                else
                {
                    LogFile.LogErr(Resource.svrDisconnect);
                }
            }
        }
        
        /// <summary>
        /// Msg1 is the online flag. An offline event fails the row unless it is waiting for a
        /// restart or already at WaitChangeZwj, Finish or Failed. An online event moves the row on
        /// according to its status and upgrade type.
        /// </summary>
        private void OnUpdateDev(NetEvent e)
        {
            if (!_isRunningUpdate)
            {
                return; 
            }
            if (_isUpdateFinished)
            {
                return; 
            }
            var row = LookForRow(e.DevID, true);
            if (row == null)
            {
                return; 
            }
            var status = row.UpgradeStatus;
            if (!(bool)e.Msg1)
            {
                if (status == UpdateZwjStatus.type.WaitRestart)
                {
                    // 需求变更:升级重启后上线,重新接收版本号
                }
                else if (status == UpdateZwjStatus.type.WaitZwjSecondRestart)
                { 
                    //等待zwj2次重启,不改变状态
                }

                else if (status != UpdateZwjStatus.type.WaitChangeZwj &&
                         status != UpdateZwjStatus.type.Finish &&
                         status != UpdateZwjStatus.type.Failed)
                {
                    LogFile.LogErr(string.Format("设备{0}升级状态{1}时掉线，升级失败", e.DevID, status));
                    SetStatus(row, UpdateZwjStatus.type.Failed, Resource.devOffline);
                }
                return;
            }
            // An online event under a type other than the row's new type is ignored, unless this
            // is a Recovery job or the new type is zwj.
            if (e.DevType != (byte)row.NewDevType && _type != Type.Recovery && row.NewDevType != DevType.type.devtypeZwj)
            {
                return;
            }
            // When the new type is zwj, the row finishes only if it is in WaitRestart and the
            // event carries the old device type.
            if (row.NewDevType == DevType.type.devtypeZwj)    //zwj，只要上线就认为升级完成了
            {
                if (status == UpdateZwjStatus.type.WaitRestart && e.DevType == (int)row.OldDevType)
                    {
                        SetStatus(row, UpdateZwjStatus.type.Finish, "");
                    }
            }
            else
            {
                if (status == UpdateZwjStatus.type.WaitRestart ||
                    status == UpdateZwjStatus.type.WaitChangeZwj)
                {
                    // The version request runs through BeginInvoke because GetNewZwjVer sleeps for
                    // two seconds. Passing true resets the retry count. No request is made for
                    // Recovery jobs, rows without an OldDev, or events with DevType 25 or more.
                    if (_type != Type.Recovery && row.OldDev != null && e.DevType < 25)
                    {
                        new Action<UpdateDevInfo, bool>(GetNewZwjVer).BeginInvoke(row, true, null, null);
                    }
                    // SmoothInZwj, Recovery and reservation jobs need no further steps after the
                    // device comes back online.
                    if (_type == Type.SmoothInZwj || _type == Type.Recovery || _type >= Type.ReserveDownload)
                    {
                        SetStatus(row, UpdateZwjStatus.type.Finish, "");
                        return;
                    }
                    if (row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_To_8X)  //8X平滑升级
                    {
                        RunCheckXwjInfo(row);
                        return;
                    }
                    // These types continue by sending the new device info, which sets the row to
                    // NewZwjInfo. Any other type finishes here.
                    if (row.UpdateTypee == UpdateDevInfo.UpdateType.Zwj_To_Zwj ||
                        row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_4X
                        || row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_5X
                        || row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_4X_To_5X)
                    {
                        RunSetDevInfo(row, row.NewDevType,true);
                    }
                    else
                    {
                        SetStatus(row, UpdateZwjStatus.type.Finish, "");
                    }
                }
                else if (UpdateZwjStatus.type.WaitZwjSecondRestart == status)
                {
                    if(row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_4X
                        || row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_5X
                        || row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_4X_To_5X)
                    {
                        // RunTimeOutCount is cleared before the map is sent again, so the retries
                        // for this step start from zero.
                        SetStatus(row, UpdateZwjStatus.type.ResetMap, "");//升级后重设定图
                        row.RunTimeOutCount = 0;
                        RunSendMapToSvr(row);
                    }
                    else
                    {
                        SetStatus(row, UpdateZwjStatus.type.Finish, ""); //zwj2次重启后完成
                    }
                }
            }
        }

        /// <summary>
        /// Retry counts are kept per device ID in dicDevGetZWJcount, and bZero resets the count.
        /// Each call waits 2000 ms and then sends at most one request, tagged with this, as long as
        /// the count is below 10 and the object is not closed. For example, with a count of 9 the
        /// tenth request is sent and 10 is stored; later calls send nothing and store the count
        /// unchanged.
        /// </summary>
        private void GetNewZwjVer(UpdateDevInfo updateInfo, bool bZero = false)
        {
            var id = updateInfo.DevId;
            if (bZero)
            {
                dicDevGetZWJcount[id] = 0;
            }
            int count = 0;
            if (dicDevGetZWJcount.ContainsKey(id))
            {
                count = dicDevGetZWJcount[id];
            }
            if (count < 10 && !_isClosed)
            {
                Thread.Sleep(2000);
                _client.SendGetZwjVer(updateInfo.NewDevType, id,this);
                LogFile.LogHit(string.Format("设备{0},获取zwj版本,次数{1}", id, count + 1));
                count++;
            }
            dicDevGetZWJcount[id] = count;
        }

        /// <summary>
        /// Msg1 is the result code, Msg2 the index of the current packet and Msg3 the total number
        /// of packets. A non-zero code fails the row. Refresh and CheckFinish run only when
        /// something has changed.
        /// </summary>
        private void OnSendUpdateZwj(NetEvent e)
        {
            byte resultCode = (byte)e.Msg1;
			int curPacketIdx = (int)e.Msg2;
			int totalPackNum = (int)e.Msg3;
            bool bchanged = false;
            UpdateDevInfo row = LookForRow(e.DevType, e.DevID);
            if (row != null)
            {
                if (resultCode != 0)
                {
                    SendUpgradeResult(false, string.Format("设备类型:{0},设备号:{1},当前状态{2},发送升级包中位机返回失败:{3}，升级失败", row.OldDevType, row.DevId, row.UpgradeStatus, resultCode));
                    SetStatus(row, UpdateZwjStatus.type.Failed, Resource.sendUpgradePackageFailed);
                    bchanged = true;
                }
                else
                {
                    // Integer percentage: for example, packet 37 of 120 gives 30. _dicProgress,
                    // keyed by the device UID, makes the row update only when this percentage
                    // changes.
                    int progress = curPacketIdx*100/totalPackNum;
                    uint uid = ValueValidate.MakeDevUid(e.DevType, e.DevID);
                    if (!_dicProgress.ContainsKey(uid) || _dicProgress[uid] != progress)
                    {
                        UpdateProgress(row, curPacketIdx*100/totalPackNum);
                        bchanged = true;
                    }
                    _dicProgress[uid] = progress;
                    // Sending counts as done only once the index is more than the total plus one
                    // while the row is in SendFile. SmoothInZwj and reservation jobs then move on
                    // to the next device through NextZwj.
                    if (curPacketIdx > totalPackNum + 1 && row.UpgradeStatus == UpdateZwjStatus.type.SendFile)
                    {
                        SetStatus(row, UpdateZwjStatus.type.WaitRestart, "");
                        if (_type == Type.SmoothInZwj || _type >= Type.ReserveDownload)
                        {
                            NextZwj();
                        }
                        bchanged = true;
                    }
                }
            }
            if (bchanged)
            {
                Refresh();
            }
            if (bchanged)
            {
                CheckFinish();
            }
        }

        /// <summary>
        /// Checks every channel in ListAllMoveChl against the channel with the same real ID on the
        /// new device type. A channel is missing if the lookup returns null. It does not match if
        /// the voltage range differs, or if the charge current ranges differ by more than the
        /// absolute range divided by 10000. For example, a range of 50000 allows a difference of 5,
        /// so 50006 fails. Missing channels are reported before mismatched ones; if all channels
        /// pass, the new device info is sent.
        /// </summary>
        public void RunCheckXwjInfo(UpdateDevInfo row)
        {
            LogFile.LogErr("检查下位机信息是否匹配");
            List<Channel> listNoChl = new List<Channel>();
            List<Channel> listNoRange = new List<Channel>();
            foreach (Channel chl in row.ListAllMoveChl)
            {
                ChlBase chlBase = _client.LookForChlByRealChlID((byte)row.NewDevType, row.DevId, chl.RealChlID);
                if (chlBase == null)
                {
                    listNoChl.Add(chl);
                    continue;
                }
                const float debiasVal = 10000f;
                float compareChgCurRangVal = Math.Abs(chl.ChgCurrRange) / debiasVal;  //差异绝对值相对于量程比较
                if (((Channel)chlBase).VoltRange != chl.VoltRange || 
                    Math.Abs(((Channel)chlBase).ChgCurrRange - chl.ChgCurrRange) > compareChgCurRangVal)
                {
                    listNoRange.Add(chl);
                }
            }
            if (listNoChl.Count > 0)
            {
                string chlStr = string.Empty;
                foreach (Channel chl in listNoChl)
                {
                    // Each entry is written as unit-channel, followed by the 、 separator; TrimEnd
                    // then removes the last separator, giving a list such as 1-2、1-3.
                    chlStr += string.Format("{0}-{1}", chl.UnitIDDisplay, chl.ChlIDDisplay) + "、";
                }
                string strDetail = string.Format(Resource1.noChlOnNewDev, chlStr.TrimEnd('、'));
                SetStatus(row, UpdateZwjStatus.type.Failed, strDetail);
            }
            else if (listNoRange.Count > 0)
            {
                string chlStr = string.Empty;
                foreach (Channel chl in listNoRange)
                {
                    chlStr += string.Format("{0}-{1}", chl.UnitIDDisplay, chl.ChlIDDisplay) + "、";
                }
                string strDetail = string.Format(Resource1.UpgradeChlRangeDiff, chlStr.TrimEnd('、'));
                SetStatus(row, UpdateZwjStatus.type.Failed, strDetail);
            }
            else
            {
                RunSetDevInfo(row, row.NewDevType, true);
            }
        }

        /// <summary>
        /// Does nothing if the row has no ClientUpgrade. The status is set only while an update is
        /// running. The packet is built for the given device type, carries the new-or-old flag, and
        /// goes out through the row's own ClientUpgrade connection rather than _client.
        /// </summary>
        public void RunSetDevInfo(UpdateDevInfo row, DevType.type devType, bool bNewDev)
        {
            if (row.ClientUpgrade == null)
            {
                LogFile.LogErr(String.Format("ClientUpgrade == null"));
                return;
            }
            if (_isRunningUpdate)
            {
                if (bNewDev)
                {
                    SetStatus(row, UpdateZwjStatus.type.NewZwjInfo, "");
                }
                else
                {
                    SetStatus(row, UpdateZwjStatus.type.OldZwjInfo, "");
                }
            }
            LogFile.LogHit(string.Format("设备{0}平滑升级发送设置{1}设备信息", row.DevId, bNewDev ? "新" : "旧"));
            PacketSetDevInfo packet = new PacketSetDevInfo((byte)devType);
            packet.DevID = row.DevId;
            packet.IsNewDev = bNewDev;
            row.ClientUpgrade.SendCmd(packet);
        }

        /// <summary>
        /// A reply that never arrives for a packet fails the row and reports it; rows that are not
        /// found are ignored.
        /// </summary>
        private void OnSendUpdataZwjTimeOut(NetEvent e)
        {
            var row = LookForRow(e.DevType, e.DevID);
            if (row != null)
            {
                SendUpgradeResult(false, string.Format("设备类型:{0},设备号:{1},当前状态{2},发送升级数据包回应超时，升级失败", row.OldDevType, row.DevId, row.UpgradeStatus));
                SetStatus(row, UpdateZwjStatus.type.Failed, Resource.sendUpgradePackageTimeout);
            }
        }

        /// <summary>
        /// A non-zero e.Result fails the row. A zero result sets progress to 100, and a row still
        /// in SetTftp moves on. For ZWJ_4S_1X_To_2X the row sends _bootBuf to the old device and
        /// enters SendFile, which OnSendUpdateZwj then tracks; any other type goes to WaitRestart.
        /// CheckFinish runs even when no row matches.
        /// </summary>
        private void OnRespSetTftp(NetEvent e)
        {
            uint result = e.Result;
            UpdateDevInfo row = LookForRow(e.DevType, e.DevID);
            if (row != null)
            {
                if (result != 0)
                {
                    SendUpgradeResult(false, string.Format("设备类型:{0},设备号:{1},当前状态{2},发送升级包中位机返回失败:{3}，升级失败", row.OldDevType, row.DevId, row.UpgradeStatus, result));
                    SetStatus(row, UpdateZwjStatus.type.Failed, Resource.sendUpgradePackageFailed);
                }
                else
                {
                    UpdateProgress(row, 100);
                    if (row.UpgradeStatus == UpdateZwjStatus.type.SetTftp)
                    {
                        if (row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_1X_To_2X)
                        {
                            var dev = row.OldDev;
                            if (dev != null)
                            {
                                byte[] buff = _bootBuf;
                                _client.SendUpdateZwj((byte)dev.DevType, dev.DevID, buff);
                                SetStatus(row, UpdateZwjStatus.type.SendFile, "");
                            }
                            else
                            {
                                // Without the old device there is nowhere to send the boot buffer,
                                // so the row fails with the devNull message.
                                SetStatus(row, UpdateZwjStatus.type.Failed, Resource.devNull);
                            }
                        }
                        else
                        {
                            SetStatus(row, UpdateZwjStatus.type.WaitRestart, "");
                        }
                    }
                }
            }
            CheckFinish();
        }
        
        /// <summary>
        /// Ignores events with DevType below 25. During an update, rows at WaitRestart or later
        /// take their new version from the device list. ZWJ_4S_N_To_N rows read it from the old
        /// type and ID; every other type reads it from the new type with the old ID.
        /// </summary>
        private void OnUpdateZwjVerPlus(NetEvent e)
        {
            if (e.DevType < 25)
            {
                return;
            }
            UpdateDevInfo row = LookForRow(e.DevID, true);
            if (row == null)
            {
                return;
            }
            if (_isRunningUpdate)
            {
                if (row.UpgradeStatus >= UpdateZwjStatus.type.WaitRestart)
                {
                    Device olddev = row.OldDev;
                    if (olddev != null)
                    { 
                        if(row.UpdateTypee==UpdateDevInfo.UpdateType.ZWJ_4S_N_To_N)
                        {
                            var device = _client.LookForDev(olddev.DevType, olddev.DevID);
                            if (device != null)
                            {
                                row.NewVerStr = device.ZwjVer;
                            }
                        }
                        else
                        {
                            var newdev = _client.LookForDev(row.NewDevType, olddev.DevID);
                            if (newdev != null)
                            {
                                row.NewVerStr = newdev.ZwjVer;
                            }
                        }
                             
                    }
                }
                Refresh();
            }
        }

        /// <summary>
        /// Every call creates a new background thread for the row, stores it in row.ThreadTimeOut
        /// and passes the row to RunThreadTimeOut as the start argument.
        /// </summary>
        private void StartTimeOutThread(UpdateDevInfo row)
        {
            row.ThreadTimeOut = new Thread(RunThreadTimeOut);
            row.ThreadTimeOut.IsBackground = true;
            row.ThreadTimeOut.Start(row);
        }
    }
}
