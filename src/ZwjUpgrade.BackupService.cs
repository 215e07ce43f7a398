/*
 * Drives a device's backup and recovery exchanges over row.ClientUpgrade as request/response
 * pairs. Each Run method checks the connection, usually records an UpgradeStatus on the
 * UpdateDevInfo row, and sends one packet. The matching OnResp handler finds the row by its
 * client, and most handlers drop replies whose status no longer matches, then either mark the row
 * Failed or call the next Run method. Server version names and backup file names are fetched page
 * by page, sending the count already received as the cursor until an empty page arrives.
 * Channel-move entries go out in packets of 50, after which backup files are streamed in chunks of
 * up to 1000 bytes, each closed by an END packet carrying its CRC32. File index, retry count, open
 * streams and CRC live on the row, the version list and chosen version on the instance, and
 * exceptions inside the exchanges are only logged.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Network;
using Common;
using UPGRADE_ZWJ;
using System.Linq;


namespace Upgrade
{
    public partial class ZwjUpgrade : IStepDownloadStepGuidFile
    {

        #region 设置中位机备份文件

        /// <summary>
        /// Returns true when dir + fileName resolves to a path under dir. The two strings are
        /// joined with no separator, the same way the caller builds the path it opens. For example,
        /// dir "C:\bk" with "/flash/a" gives "C:\bk\flash\a", which passes, while dir "C:\bk" with
        /// "flash" gives "C:\bkflash", which fails the prefix test.
        /// </summary>
        private static bool IsZwjFileInDir(string dir, string fileName)
        {
            // Any segment that trims to "..", such as in "a/../b" or "..\x", is rejected. This
            // check runs before the empty-dir shortcut, so it applies even when no directory is
            // set.
            if (fileName.Split('/', '\\').Any(p => p.Trim() == ".."))
            {
                return false;
            }
            // With no directory there is no base to compare against, so every name without ".." is
            // accepted.
            if (string.IsNullOrEmpty(dir))
            {
                return true;
            }
            // A single trailing separator is forced onto the base, so a sibling folder whose name
            // only starts with the same text, such as "C:\bk2" against "C:\bk", does not match.
            // The comparison ignores case.
            string baseDir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(dir + fileName).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sends one backup-file packet for the file at row.CurrZwjFileIndex. MIDDLE reads up to
        /// 1000 bytes from offset nOffset and adds them to the running CRC. END sends the CRC of
        /// the whole file. START and FINISH send only the header fields. OnRespSetZwjBackupFile
        /// picks the next flag and offset from each reply, so the two methods together form the
        /// transfer loop.
        /// </summary>
        protected void RunSetZwjBackupFile(UpdateDevInfo row, UInt16 sDevID, CmdDefine.END_FLAG endFlag, UInt32 nOffset)
        {
            try
            {
                //assert
                if (row.ClientUpgrade == null || !row.ClientUpgrade.Connected)
                {
                    LogFile.LogErr(
                        string.Format("_clientUpgrade disconnect, RunSetZwjBackupFile failed")
                        );
                    return;
                }

                // The status is set before the packet is sent, because OnRespSetZwjBackupFile
                // ignores replies unless the row is in SetZwjFile.
                SetStatus(row, UpdateZwjStatus.type.SetZwjFile);

                PacketSetZwjBackupFile msg = new PacketSetZwjBackupFile((byte)row.OldDevType);
                msg.DevID = sDevID;
                // row.GUID is a hex-style string that StrChg converts to the byte form the packet
                // carries.
                msg.Guid = StrChg.Str16ToBuf(row.GUID).ToArray();
                msg.FileEndFlag = endFlag;
                msg.Offset = nOffset;

                string strInfo = string.Empty;
                // The index can reach the list size after the last file is acknowledged. A MIDDLE
                // or END request at that point fails the row instead of indexing past the list.
                if (endFlag == CmdDefine.END_FLAG.MIDDLE)
                {
                    //assert
                    if (row.CurrZwjFileIndex >= row.ListZwjFileName.Count)
                    {
                        LogFile.LogHit(
                            string.Format("设备{0} 平滑升级发送中位机文件，当前文件序号:{1},文件总数:{2}",
                            sDevID, row.CurrZwjFileIndex, row.ListZwjFileName.Count));
                       
                        SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Common.Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                        return;
                    }

                    // 调整进度条
                    if (row.FileWriter == null)
                    {
                        // A null FileWriter means no file is open, so this is the first chunk of a
                        // new file. Progress is the share of files already finished: index 3 of 12
                        // gives 3*100/12 = 25.
                        UpdateProgress(row, row.CurrZwjFileIndex * 100 / row.ListZwjFileName.Count);

                        // Any stream left over from the previous file is released before a new one
                        // is opened on the same row fields.
                        ReleaseTempFile(row);

                        // 读取文件
                        strInfo = StrChg.ByteToStr(row.ListZwjFileName[row.CurrZwjFileIndex].FileName, true);
                        // The name from the server is decoded and appended directly to ZwjFileDir,
                        // matching how IsZwjFileInDir builds its path.
                        string sFile = row.ZwjFileDir + strInfo;

                        // If the name escapes the backup directory, the whole transfer is failed
                        // rather than skipping that file.
                        if (!IsZwjFileInDir(row.ZwjFileDir, strInfo))
                        {
                            LogFile.LogErr(
                            string.Format("设备{0} 文件{1}不在目录{2}内", sDevID, strInfo, row.ZwjFileDir)
                            );
                            SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Common.Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                            return;
                        }
                        
                        if (!File.Exists(sFile))
                        {
                            // If the exact name is missing, the same name with a ".0" suffix is
                            // tried, and only its absence fails the transfer.
                            sFile = row.ZwjFileDir + strInfo + ".0";
                            if(File.Exists(sFile))
                            {
                                LogFile.LogHit(
                            string.Format("设备{0} 文件{1}不存在，添加.0后缀", sDevID, strInfo)
                            );
                                // The list entry is rewritten to the suffixed name. Later chunks,
                                // the END packet and the device then all see that name: "/flash/a"
                                // becomes "/flash/a.0".
                                row.ListZwjFileName[row.CurrZwjFileIndex].FileName = StrChg.StrToByte(strInfo+".0");
                            }
                            else
                            {
                                LogFile.LogErr(
                            string.Format("设备{0} 文件{1}不存在", sDevID, strInfo)
                            );
                                SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Common.Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                                return;
                            }

                           
                        }

                        LogFile.LogHit(
                            string.Format("设备{0} 平滑升级开始发送文件:{1}", sDevID, sFile)
                            );


                        // Reader and writer share one FileStream, so the Seek below positions the
                        // reader for each chunk. The stream stays open on the row across replies
                        // until ReleaseTempFile is called.
                        row.FStream = new FileStream(sFile, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                        row.FileWriter = new MyBinaryWriter(row.FStream);
                        row.FileReader = new MyBinaryReader(row.FStream);
                    }
                    row.FStream.Seek(nOffset, SeekOrigin.Begin);
                    // The chunk is at most 1000 bytes. The last chunk is shortened to what
                    // remains: for a 2500-byte file at offset 2000, len becomes 2500 - 2000 = 500.
                    int len = 1000;

                    if (row.FStream.Length < nOffset + 1000)
                    {
                        len = (int)(row.FStream.Length - nOffset);
                    }

                    byte[] byData = row.FileReader.ReadBytes(len);

                    // The CRC accumulates chunk by chunk across one file. The reply handler resets
                    // it before each file starts, so END carries the CRC of exactly the bytes
                    // sent.
                    row.Crc32.CalcCrc32(byData, 0);

                    // The name is decoded again on every chunk. Otherwise strInfo would be empty
                    // in the log below for chunks after the first, since the file is only opened
                    // once.
                    strInfo = StrChg.ByteToStr(row.ListZwjFileName[row.CurrZwjFileIndex].FileName, true);

                    msg.FileName = row.ListZwjFileName[row.CurrZwjFileIndex].FileName;
                    msg.FileData = byData;
                }
                else if (endFlag == CmdDefine.END_FLAG.END)
                {
                    //assert
                    if (row.CurrZwjFileIndex >= row.ListZwjFileName.Count)
                    {
                        LogFile.LogErr(
                            string.Format("设备{0} 平滑升级发送中位机文件，当前文件序号:{1},文件总数:{2}",
                            sDevID, row.CurrZwjFileIndex, row.ListZwjFileName.Count));
                        SetStatus(row, UpdateZwjStatus.type.Failed,  string.Format(Common.Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                        return;
                    }

                    // END carries no file data. Its payload is the four bytes of the CRC
                    // accumulated over all the MIDDLE chunks of this file.
                    LogFile.LogDebug(
                   string.Format("设备{0} 平滑升级发送文件{1}完成", sDevID, StrChg.ByteToStr(row.ListZwjFileName[row.CurrZwjFileIndex].FileName, true))
                    );
					msg.FileName = row.ListZwjFileName[row.CurrZwjFileIndex].FileName;
                    msg.FileData = BitConverter.GetBytes(row.Crc32.Get());
                }


                LogFile.LogDebug(
                   string.Format("设备{0} 平滑升级发送中位机文件{1},offset:{2},endFlag:{3}, length:{4}", 
                   sDevID, strInfo, nOffset, endFlag, msg.FileData.Count())
                   );
                // Sending is the last step. Any failure above returns or throws before a packet
                // leaves, so no reply will arrive to continue the loop.
                row.ClientUpgrade.SendCmd(msg);
            }
            catch (System.Exception ex)
            {
                LogFile.LogErr(ex.ToString());
            }
        }


        /// <summary>
        /// Advances the file transfer from each reply. A MIDDLE reply leads to the next chunk or to
        /// END. An END reply moves to the next file or sends FINISH. A reply with any other flag is
        /// treated as completion of all files.
        /// </summary>
        protected void OnRespSetZwjBackupFile(NetEvent e, UInt16 sDevID)
        {
            try
            {
                UpdateDevInfo row = LookForRow(e.Client);
                if (row == null)
                {
                    LogFile.LogErr("OnRespSetZwjBackupFile failed");
                    return;
                }

                LogFile.LogDebug(
                        string.Format("设备{0}平滑升级发送中位机文件数据回应", sDevID)
                        );

                // Replies that arrive after the row has left SetZwjFile, for example after a
                // failure, are logged and dropped.
                if (row.UpgradeStatus != UpdateZwjStatus.type.SetZwjFile)
                {
                    LogFile.LogErr(
                        string.Format("设备{0} OnRespSetZwjBackupFile 当前状态为:{1}", sDevID, row.UpgradeStatus)
                        );
                    return;
                }


                PacketSetZwjBackupFileResp msg = e.Msg1 as PacketSetZwjBackupFileResp;
                if (msg == null)
                {
                    if (e.Msg1 != null)
                    {
                        LogFile.LogErr(
                            string.Format("OnRespSetZwjBackupFile e.Msg1 is not Packet:{0}", e.Msg1.ToString())
                            );
                    }
                    else
                    {
                        LogFile.LogErr("OnRespSetZwjBackupFile e.Msg1 is not Packet");
                    }

                    SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Common.Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                    return;
                }

                if (msg.Result > 0)
                {
                    // A non-zero Result makes the current file restart from START at offset 0 with
                    // a fresh CRC. RepeatedCount is compared before it is incremented: values 0, 1
                    // and 2 retry (logged as 1, 2, 3), and the fourth error fails the row.
                    LogFile.LogHit(
                        string.Format("设备{0}平滑升级发送中位机文件数据回应:{1}", sDevID, msg.Result));

                    // 摄像机丢帧处理, 重新发送
                    if (row.RepeatedCount++ < 3)
                    {
                        LogFile.LogHit(string.Format("设备{0} 第{1}次重复发送文件", sDevID, row.RepeatedCount));
                        row.Crc32.Reset();
                        RunSetZwjBackupFile(row, sDevID, CmdDefine.END_FLAG.START, 0);
                    }
                    else
                    {
                        SetStatus(row, UpdateZwjStatus.type.Failed,  string.Format(Common.Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                    }
                    return;
                }

                // The next offset comes from the device's reply (its Offset plus FileDataLen), not
                // from local state, so the device's acknowledged position drives the stream.
                if (msg.FileEndFlag == CmdDefine.END_FLAG.MIDDLE)
                {

                    // A MIDDLE reply needs the open stream to know the file length. Without one
                    // the position cannot be judged, so the row is failed.
                    if (row.FStream == null)
                    {
                        LogFile.LogErr(
                        string.Format("设备{0} 平滑升级发送文件数据回应 _fileStream = null", sDevID)
                        );
                        SetStatus(row, UpdateZwjStatus.type.Failed,  string.Format(Common.Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                        return;
                    }

                    // 发完最后一部分
                    if (msg.Offset + msg.FileDataLen >= row.FStream.Length)
                    {
                        // Once Offset + FileDataLen reaches the length, the file has been fully
                        // read, so the stream is released before END, which only sends the CRC.
                        // For a 2500-byte file, the reply for offset 2000 with 500 bytes gives
                        // 2500 >= 2500.
                        ReleaseTempFile(row);

                        RunSetZwjBackupFile(row, sDevID, CmdDefine.END_FLAG.END, 0);
                    }
                    else
                    {
                        RunSetZwjBackupFile(row, sDevID, CmdDefine.END_FLAG.MIDDLE, (msg.Offset + msg.FileDataLen));
                    }
                }
                else if (msg.FileEndFlag == CmdDefine.END_FLAG.END)
                {
                    // The device acknowledged END for this file, so the transfer moves to the next
                    // list entry.
                    row.CurrZwjFileIndex++;

                    //过滤TestID文件
                    if (row.CurrZwjFileIndex < row.ListZwjFileName.Count)
                    {
                        string strFileName = StrChg.ByteToStr(row.ListZwjFileName[row.CurrZwjFileIndex].FileName, true);
                        // Only the entry reached by this advance is compared, case-sensitively and
                        // against the full path. A match at index 0 is started elsewhere without
                        // this check, and only one entry is skipped per advance.
                        if (strFileName == "/flash/CycleData/TestIDMgr")
                        {
                            LogFile.LogHit(string.Format("设备{0} 过滤文件:{1}",
                            sDevID, strFileName));

                            row.CurrZwjFileIndex++;
                        }
                    }

                    if (row.CurrZwjFileIndex < row.ListZwjFileName.Count)
                    {
                        // Each new file starts with a fresh CRC and a fresh retry budget, so
                        // failures on earlier files do not use up retries for later ones.
                        row.Crc32.Reset();
                        row.RepeatedCount = 0;
                        RunSetZwjBackupFile(row, sDevID, CmdDefine.END_FLAG.START, 0);
                    }
                    else
                    {
                        // With no files left, FINISH is sent. Its reply arrives with a flag other
                        // than MIDDLE or END and lands in the completion branch below.
                        RunSetZwjBackupFile(row, sDevID, CmdDefine.END_FLAG.FINISH, 0);
                    }
                }
                else
                {
                    // 直接设置为最大进度，防止界面看上去一直停留在某个进度上
                    UpdateProgress(row, 100);

                    LogFile.LogHit(
                        string.Format("设备{0} 平滑升级所有中位机文件发送完成:{1}", row.DevId, msg.FileEndFlag)
                        );

                    // 释放本地已经读取的中位机备份文件
                    ReleaseTempFile(row);

                    // The waiting state depends on the operation type: a smooth upgrade waits for
                    // a second restart, anything else waits for a normal restart.
                    if (_type == Type.UpgradeSmooth)
                    {
                        SetStatus(row, UpdateZwjStatus.type.WaitZwjSecondRestart);
                    }
                    else
                    {
                        SetStatus(row, UpdateZwjStatus.type.WaitRestart);
                    }
                }
            }
            catch (System.Exception ex)
            {
                LogFile.LogErr(ex.ToString());
            }
        }
        #endregion // 设置中位机备份文件

        #region 同步TestID
        protected void OnRespSyncTestID(NetEvent e, UInt16 sDevID)
        {
        }
        #endregion // 同步TestID

        #region 获取服务器端版本
        /// <summary>
        /// Requests the next page of server backup version names. nGottonFileCount is the number
        /// already collected, which the server uses as the paging cursor.
        /// </summary>
        protected void RunGetSvrFileVersion(UpdateDevInfo row, UInt16 sDevID, UInt32 nGottonFileCount)
        {
            try
            {
                if (row.ClientUpgrade == null || !row.ClientUpgrade.Connected)
                {
                    LogFile.LogErr(
                        string.Format("_clientUpgrade disconnect, RunGetSvrBaclupFile failed")
                        );
                    return;
                }

                LogFile.LogHit(
                    string.Format("设备{0} 发送获取服务器备份版本信息，当前已获取数量:{1}", sDevID, nGottonFileCount)
                    );


                PacketGetSvrFileVersion msg = new PacketGetSvrFileVersion((byte)row.OldDevType);
                msg.GottonVersionNum = nGottonFileCount;
                row.ClientUpgrade.SendCmd(msg);
            }
            catch (System.Exception ex)
            {
                LogFile.LogErr(ex.ToString());
            }
        }


        /// <summary>
        /// Collects version names page by page into _listVersionName. When an empty page arrives,
        /// it asks the user to choose one. Unlike the other handlers it checks no status, and an
        /// error Result is only logged without failing the row.
        /// </summary>
        protected void OnRespGetSvrFileVersion(NetEvent e, UInt16 sDevID)
        {
            try
            {
                UpdateDevInfo row = LookForRow(e.Client);
                if (row == null)
                {
                    LogFile.LogErr("OnRespGetSvrFileVersion failed");
                    return;
                }

                LogFile.LogDebug(
                        string.Format("设备{0}平滑升级发送获取服务器备份版本信息回应", sDevID)
                        );

                PacketGetSvrFileVersionResp msg = e.Msg1 as PacketGetSvrFileVersionResp;
                if (msg == null)
                {
                    if (e.Msg1 != null)
                    {
                        LogFile.LogErr(
                            string.Format("OnRespGetSvrFileVersion e.Msg1 is not Packet:{0}", e.Msg1.ToString())
                            );
                    }
                    else
                    {
                        LogFile.LogErr("OnRespGetSvrFileVersion e.Msg1 is not Packet");
                    }
                    return;
                }

                if (msg.Result > 0)
                {
                    LogFile.LogHit(
                        string.Format("设备{0}平滑升级发送中位机文件数据回应:{1}", sDevID, msg.Result));
                    return;
                }

                // An empty page means every name has been received, so the full list is offered
                // for selection.
                if (msg.ListVersion.Count <= 0)
                {
                    SelVersion dlg = new SelVersion();
                    dlg.ListVersion = _listVersionName;
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        //  检测兼容性
                        int nIndex = dlg.Version.ToUpper().IndexOf("4S_");
                        // The compatibility check applies only when "4S_" appears after the start
                        // of the chosen name. A name without it (-1), or one starting with it (0),
                        // goes straight to the recovery steps. For "X_4S_Y", nIndex is 2 and
                        // aimVersion is "4S_Y".
                        if (nIndex > 0)
                        {
                            string cur_version = row.OldVerStr;
                            // If the chosen name already contains the device's current version
                            // string, the compatibility check and the confirmation are both
                            // skipped.
                            if (dlg.Version.IndexOf(cur_version) < 0)
                            {
                                string aimVersion = dlg.Version.Substring(nIndex);
                                // An incompatible target is refused outright. The UI is re-enabled
                                // and nothing is sent, so the row keeps its current status.
                                if (!CheckZwjVer(cur_version, aimVersion))
                                {
                                    _parent.ShowMessageBox(Common.Resource.Resource.CompatibleError, false);
                                    _parent.SetEnable(true);
                                    return;
                                }
                                else
                                {
                                    // For a compatible but different version, the user must
                                    // confirm. Declining re-enables the UI and abandons the
                                    // recovery.
                                    if (!_parent.ShowMessageBox(Common.Resource.Resource.zwjRecoverCheck, true))
                                    {
                                        _parent.SetEnable(true);
                                        return;
                                    }
                                }
                            }

                        }

                        _isRunningUpdate = true;
                        // The chosen name must be stored before the call below, because
                        // RunSetCurSvrFileVersion reads it from _RecoverSvrVersion rather than
                        // taking it as an argument.
                        _RecoverSvrVersion = dlg.Version;
                        SetStatus(row, UpdateZwjStatus.type.Wait);


                        // The UI is disabled once the recovery starts. Only the refusal paths
                        // above re-enable it in this file.
                        _parent.SetEnable(false);                     

                        RunSetCurSvrFileVersion(row);
                    }

                }
                else
                {
                    // The cursor sent next is the list's total size, so it includes any names
                    // already in _listVersionName before this exchange.
                    foreach (byte[] content in msg.ListVersion)
                    {
                        _listVersionName.Add(StrChg.ByteToStr(content, true));
                    }

                    RunGetSvrFileVersion(row, sDevID, (UInt32)_listVersionName.Count);
                }
            }
            catch (System.Exception ex)
            {
                LogFile.LogErr(ex.ToString());
            }
        }


        /// <summary>
        /// Tells the device which server backup version to recover, using _RecoverSvrVersion set
        /// from the selection dialog. The reply goes to OnRespSetCurSvrFileVersion.
        /// </summary>
        public void RunSetCurSvrFileVersion(UpdateDevInfo row)
        {
            try
            {
                if (row.ClientUpgrade == null || !row.ClientUpgrade.Connected)
                {
                    LogFile.LogErr(
                        string.Format("_clientUpgrade disconnect, RunGetZwjSn failed")
                        );
                    return;
                }
                // The status set here is what OnRespSetCurSvrFileVersion requires before it
                // accepts a reply.
                SetStatus(row, UpdateZwjStatus.type.SetCurSvrFileVer);
                UInt16 sDevID = row.DevId;
                LogFile.LogHit(
                    string.Format("设备{0}平滑升级发送设置服务器备份文件版本", sDevID)
                    );

                PacketSetCurSvrFileVersion msg = new PacketSetCurSvrFileVersion((byte)row.OldDevType);
                msg.DevID = sDevID;
                msg.FileVersion = StrChg.StrToByte(_RecoverSvrVersion);                
                row.ClientUpgrade.SendCmd(msg);
            }
            catch (System.Exception ex)
            {
                LogFile.LogErr(ex.ToString());
            }
        }


        /// <summary>
        /// After the device accepts the version, the backup file name list is reset and fetched
        /// again from the server.
        /// </summary>
        protected void OnRespSetCurSvrFileVersion(NetEvent e, UInt16 sDevID)
        {
            try
            {
                UpdateDevInfo row = LookForRow(e.Client);
                if (row == null)
                {
                    LogFile.LogErr("OnRespSetCurSvrFileVersion failed");
                    return;
                }

                if (row.UpgradeStatus != UpdateZwjStatus.type.SetCurSvrFileVer)
                {
                    LogFile.LogErr(
                        string.Format("设备{0} OnRespSetCurSvrFileVersion 当前状态为:{1}", sDevID, row.UpgradeStatus)
                        );
                    return;
                }

                
                PacketSetCurSvrFileVersionResp msg = e.Msg1 as PacketSetCurSvrFileVersionResp;
                if (msg == null)
                {
                    if (e.Msg1 != null)
                    {
                        LogFile.LogErr(
                            string.Format("OnRespSetCurSvrFileVersion e.Msg1 is not Packet:{0}", e.Msg1.ToString())
                            );
                    }
                    else
                    {
                        LogFile.LogErr("OnRespSetCurSvrFileVersion e.Msg1 is not Packet");
                    }

                    SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Common.Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                    return;
                }

                if (msg.Result > 0)
                {
                    LogFile.LogHit(
                        string.Format("设备{0}平滑升级设置要恢复的文件版本回应:{1}", sDevID, msg.Result));

                    SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Common.Resource.Resource1.failed, (UpdateZwjStatus.Text(row.UpgradeStatus))));
					
                    return;
                }

                // Every branch resets the same cursor fields and starts name paging. Only a
                // Recovery for the six listed version types also releases any open temp file
                // first. GetZwjOldVerType is called again for each comparison.
                if (_type == Type.Recovery)
                {
                    if (GetZwjOldVerType(row) == ZWjVersion.ZWJ_4S_2X ||
                        GetZwjOldVerType(row) == ZWjVersion.ZWJ_4S_8X ||
                        GetZwjOldVerType(row) == ZWjVersion.ZWJ_6S_0X ||
                        GetZwjOldVerType(row) == ZWjVersion.ZWJ_4S_4X ||
                        GetZwjOldVerType(row) == ZWjVersion.ZWJ_4S_5X ||
                        GetZwjOldVerType(row) == ZWjVersion.ZWJ_4S_N)
                    {
                        ReleaseTempFile(row);

                        // The list is cleared and the cursor zeroed because name paging appends
                        // with AddRange. Old entries would otherwise be resent.
                        row.CurrXwjIndex = 0;
                        row.CurrZwjFileType = UpdateDevInfo.ZwjFileType.DevInfo;
                        row.GottonFileCount = 0;
                        row.ListZwjFileName.Clear();

                        UpdateProgress(row, 0);
                       

                        RunGetSvrBackupFileName(row, sDevID);
                    }
                    else
                    {
                        row.CurrXwjIndex = 0;
                        row.CurrZwjFileType = UpdateDevInfo.ZwjFileType.DevInfo;
                        row.GottonFileCount = 0;
                        row.ListZwjFileName.Clear();

                        UpdateProgress(row, 0);
                       

                        RunGetSvrBackupFileName(row, sDevID);
                    }
                }
                else
                {
                    row.CurrXwjIndex = 0;
                    row.CurrZwjFileType = UpdateDevInfo.ZwjFileType.DevInfo;
                    row.GottonFileCount = 0;
                    row.ListZwjFileName.Clear();

                    UpdateProgress(row, 0);
                   

                    RunGetSvrBackupFileName(row, sDevID);
                }
            }
            catch (System.Exception ex)
            {
                LogFile.LogErr(ex.ToString());
            }
        }
        #endregion // 获取服务器端版本

        #region 从服务器获取中位机文件名称

        /// <summary>
        /// Asks the server for the next page of backup file names, sending GottonFileCount as the
        /// cursor. Replies are handled by OnRespGetSvrBackupFileName, which calls back here until a
        /// page comes back empty.
        /// </summary>
        private void RunGetSvrBackupFileName(UpdateDevInfo row, UInt16 sDevID)
        {
            try
            {
                //assert
                if (row.ClientUpgrade == null || !row.ClientUpgrade.Connected)
                {
                    LogFile.LogErr(
                        string.Format("_clientUpgrade disconnect, RunGetSvrBackupFileName failed")
                        );
                    return;
                }

                SetStatus(row, UpdateZwjStatus.type.GetZwjFileNameFromSvr);

                // The first file type is logged at Hit level. Other types are logged at Debug with
                // a one-based lower-unit number (CurrXwjIndex + 1).
                if (row.CurrZwjFileType == UpdateDevInfo.ZwjFileType.DevInfo)
                {
                    LogFile.LogHit(
                        string.Format("设备{0}平滑升级发送获取中位机文件名称", sDevID)
                        );
                }
                else
                {
                    LogFile.LogDebug(
                       string.Format("设备{0}平滑升级发送获取中位机文件名称,文件类型:{1},下位机号:{2}", sDevID, row.CurrZwjFileType, row.CurrXwjIndex + 1)
                       );
                }

                PacketGetSvrBackupFileName msg = new PacketGetSvrBackupFileName((byte)row.OldDevType);
                msg.DevID = sDevID;
                msg.GottonFileNameNum = row.GottonFileCount;


                row.ClientUpgrade.SendCmd(msg);
            }
            catch (System.Exception ex)
            {
                LogFile.LogErr(ex.ToString());
            }
        }


        /// <summary>
        /// Appends each page of file names to row.ListZwjFileName and asks for more. An empty page
        /// ends paging and starts the server backup download.
        /// </summary>
        protected void OnRespGetSvrBackupFileName(NetEvent e, UInt16 sDevID)
        {
            try
            {
                UpdateDevInfo row = LookForRow(e.Client);
                if (row == null)
                {
                    LogFile.LogErr("OnRespGetSvrBaclupFile failed");
                    return;
                }

                if (row.UpgradeStatus != UpdateZwjStatus.type.GetZwjFileNameFromSvr)
                {
                    LogFile.LogErr(
                        string.Format("OnRespGetSvrBackupFileName 当前状态为:{0}", row.UpgradeStatus)
                        );
                    return;
                }


                PacketGetSvrBackupFileNameResp msg = e.Msg1 as PacketGetSvrBackupFileNameResp;
                if (msg == null)
                {
                    if (e.Msg1 != null)
                    {
                        LogFile.LogErr(
                            string.Format("OnRespGetSvrBackupFileName e.Msg1 is not Packet:{0}", e.Msg1.ToString())
                            );
                    }
                    else
                    {
                        LogFile.LogErr("OnRespGetSvrBackupFileName e.Msg1 is not Packet");
                    }

                    SetStatus(row, UpdateZwjStatus.type.Failed,  string.Format(Common.Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                    return;
                }

                if (msg.Result > 0)
                {
                    LogFile.LogHit(
                        string.Format("设备{0}平滑升级从服务器获取中位机文件名称回应:{1}", sDevID, msg.Result));

                    SetStatus(row, UpdateZwjStatus.type.Failed,  string.Format(Common.Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));

                    return;
                }

                // For example, pages of 20, then 10, then none send cursors 0, 20 and 30, and
                // leave 30 names in the list.
                if (msg.ListFileInfo.Count > 0)
                {
                    string trace = string.Empty;
                    // The names are joined with "、" only for the log line, and the trailing
                    // separator is trimmed.
                    foreach (PacketGetBackupFileNameResp.FileInfo info in msg.ListFileInfo)
                         trace += StrChg.ByteToStr(info.FileName, true)+"、";
                   
                    LogFile.LogHit(
                        string.Format("设备{0}平滑升级获取中位机文件名称回应：{1}", sDevID, trace.TrimEnd('、'))
                        );

                    row.ListZwjFileName.AddRange(msg.ListFileInfo);
                    // The cursor advances by the page size just appended, keeping it equal to the
                    // list length while the list starts cleared.
                    row.GottonFileCount += (UInt32)msg.ListFileInfo.Count();
                    RunGetSvrBackupFileName(row, sDevID);
                }
                else
                {
                    // Index and retry count are reset because the download walks the list from the
                    // first entry.
                    UpdateProgress(row, 0);
                    row.CurrZwjFileIndex = 0;
                    row.RepeatedCount = 0;

                    RunGetSvrBaclupFile(row, sDevID, CmdDefine.DATA_TYPE.VERSION, 0);
                }
            }
            catch (System.Exception ex)
            {
                LogFile.LogErr(ex.ToString());
            }
        }
        #endregion // 从服务器获取中位机文件名称
        #region  设置备注
        /// <summary>
        /// Sends the device's old version string, as bytes, as the remark. The reply goes to
        /// OnRespSetRemarkInfo.
        /// </summary>
        private void RunSetRemarkInfo(UpdateDevInfo row, UInt16 sDevID)
        {
            try
            {
                //assert
                if (row.ClientUpgrade == null || !row.ClientUpgrade.Connected)
                {
                    LogFile.LogErr(
                        string.Format("_clientUpgrade disconnect, RunSetRemarkInfo failed")
                        );
                    return;
                }

                SetStatus(row, UpdateZwjStatus.type.Remark);

                LogFile.LogHit(
                        string.Format("设备{0}平滑升级发送备注信息", sDevID)
                        );

                PacketSetRemarkInfo msg = new PacketSetRemarkInfo((byte)row.OldDevType);
                msg.DevID = sDevID;
                msg.Remark = StrChg.StrToByte(row.OldVerStr);


                row.ClientUpgrade.SendCmd(msg);
            }
            catch (System.Exception ex)
            {
                LogFile.LogErr(ex.ToString());
            }
        }

        /// <summary>
        /// After the remark is accepted, the device serial number is obtained: read from the cached
        /// device for four version types, or requested from the device otherwise.
        /// </summary>
        protected void OnRespSetRemarkInfo(NetEvent e, UInt16 sDevID)
        {
            try
            {              

                UpdateDevInfo row = LookForRow(e.Client);
                if (row == null)
                {
                    LogFile.LogErr(
                            string.Format("OnRespSetRemarkInfo failed")
                            );
                    return;
                }

                // This log runs before the status check, so it also appears for stale replies that
                // are then dropped.
                LogFile.LogHit(
                        string.Format("设备{0}平滑升级发送备注信息回应", sDevID)
                        );



                if (row.UpgradeStatus != UpdateZwjStatus.type.Remark)
                {
                    LogFile.LogErr(
                        string.Format("OnRespSetRemarkInfo 当前状态为:{0}", row.UpgradeStatus)
                        );
                    return;
                }

                PacketSetRemarkInfoResp msg = e.Msg1 as PacketSetRemarkInfoResp;
                if (msg == null)
                {
                    if (e.Msg1 != null)
                    {
                        LogFile.LogErr(
                            string.Format("OnRespSetRemarkInfo e.Msg1 is not Packet:{0}", e.Msg1.ToString())
                            );
                    }
                    else
                    {
                        LogFile.LogErr("OnRespSetRemarkInfo e.Msg1 is not Packet");
                    }
                    SetStatus(row, UpdateZwjStatus.type.Failed,  string.Format(Common.Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                    return;
                }

                if (msg.Result > 0)
                {
                    LogFile.LogHit(
                        string.Format("设备{0}平滑升级发送备注信息回应:{1}", sDevID, msg.Result));

                    SetStatus(row, UpdateZwjStatus.type.Failed,  string.Format(Common.Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                    return;
                }

                // For these four old versions the serial is taken from the device record already
                // held by _client instead of sending another request.
                if (row.OldZwjVer == ZWjVersion.ZWJ_4S_8X || row.OldZwjVer == ZWjVersion.ZWJ_6S_0X || row.OldZwjVer == ZWjVersion.ZWJ_4S_4X || row.OldZwjVer == ZWjVersion.ZWJ_4S_5X)
                {
                    // A missing device record fails the row, because there is no other source for
                    // the serial on this path.
                    Device dev = _client.LookForDev(row.OldDevType, sDevID);
                    if (dev == null)
                    {
                        LogFile.LogHit(string.Format("查找设备{0}失败", sDevID));
                        SetStatus(row, UpdateZwjStatus.type.Failed,  string.Format(Common.Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                        return; 
                    }
                    // OldZwjPN is set before OnAfterGetSn runs, so that code sees the row in this
                    // state.
                    SetStatus(row, UpdateZwjStatus.type.OldZwjPN);
                    OnAfterGetSn(row, sDevID, dev.DevInfoPlus.DeviceInfo.SN.ToStringUtf8());
                }
                else
                {
                    RunGetZwjSn(row, sDevID);
                }
            }
            catch (System.Exception ex)
            {
                LogFile.LogErr(ex.ToString());
            }
        }
        #endregion  // 设置备注
        #region 通道迁移
        /// <summary>
        /// Sends the channel-move list in packets of 50, one per call. OnRespSetChlMove calls back
        /// here after each accepted packet. Once all packets are sent, or there are none, the
        /// backup file transfer starts at START, offset 0.
        /// </summary>
        protected void RunSetChlMove(UpdateDevInfo row, UInt16 sDevID)
        {
            try
            {
                if (row.ClientUpgrade == null || !row.ClientUpgrade.Connected)
                {
                    LogFile.LogErr(
                        string.Format("RunSetChlMove disconnect, RunGetSvrBaclupFile failed")
                        );
                    return;
                }

                // ChlMove is set on every call, including the one that moves on to the file
                // transfer, where RunSetZwjBackupFile then replaces it.
                SetStatus(row, UpdateZwjStatus.type.ChlMove);

                if (row.ListMoveChl.Count <= 0)
                {                  
                    LogFile.LogHit(
                        string.Format("设备{0} 平滑升级没有要迁移的通道", sDevID)
                        );
                    UpdateProgress(row, 0);
                    row.RepeatedCount = 0;
                    RunSetZwjBackupFile(row, sDevID, CmdDefine.END_FLAG.START, 0);
                    return;
                }

                // The packet count is rounded up: 120 channels give 120 / 50 = 2, plus 1 for the
                // remainder, so 3 packets.
                int totalCount = row.ListMoveChl.Count / 50;
                if (row.ListMoveChl.Count % 50 != 0)
                {
                    totalCount++;
                }
                

                // CurrMoveChlPackIndex counts packets already sent and is not reset in this
                // method. Once it reaches the total, this call starts the file transfer instead of
                // sending.
                if (row.CurrMoveChlPackIndex >= totalCount)
                {
                    LogFile.LogHit(
                        string.Format("设备{0} 平滑升级迁移通道信息发送完成", sDevID)
                        );
                    UpdateProgress(row, 0);
                    row.RepeatedCount = 0;
                    RunSetZwjBackupFile(row, sDevID, CmdDefine.END_FLAG.START, 0);
                }
                else
                {
                    PacketSetChlMove msg = new PacketSetChlMove((byte)row.OldDevType);
                    // The packet carries the zero-based index before the increment, and the row
                    // then records one more packet sent.
                    msg.Index = row.CurrMoveChlPackIndex++;

                    // The end flag is set on the packet that brings the sent count up to the
                    // total: with 3 packets, Index 2 carries ChlEndFlag 1.
                    if (row.CurrMoveChlPackIndex >= totalCount)
                    {
                        msg.ChlEndFlag = 1;
                    }
                    // The start offset is computed from the incremented counter minus 1, so it
                    // equals the old index times 50. For Index 2, this sends entries 100 to 119 of
                    // the 120.
                    int start = (row.CurrMoveChlPackIndex -1)* 50;
                    for (int i = start; i < Math.Min(start + 50, row.ListMoveChl.Count); ++i)
                    {
                        msg.ListMoveChlInfo.Add(row.ListMoveChl[i]);
                    }                   

                    row.ClientUpgrade.SendCmd(msg);

                    LogFile.LogHit(
                        string.Format("设备{0} 平滑升级发送迁移通道信息第{1}包，结束标志:{2}", sDevID, row.CurrMoveChlPackIndex, msg.ChlEndFlag)
                        );
                }
            }
            catch (System.Exception ex)
            {
                LogFile.LogErr(ex.ToString());
            }
        }


        /// <summary>
        /// Each accepted channel-move packet triggers the next RunSetChlMove call, so packets go
        /// out one at a time, each waiting for its reply.
        /// </summary>
        protected void OnRespSetChlMove(NetEvent e, UInt16 sDevID)
        {
            try
            {
                UpdateDevInfo row = LookForRow(e.Client);
                if (row == null)
                {
                    LogFile.LogErr("OnRespGetSvrBaclupFile failed");
                    return;
                }

                LogFile.LogHit(
                        string.Format("设备{0}平滑升级发送迁移通道信息回应", sDevID)
                        );


                // Replies that arrive after the row has left ChlMove are logged and ignored, which
                // stops the packet loop.
                if (row.UpgradeStatus != UpdateZwjStatus.type.ChlMove)
                {
                    LogFile.LogErr(
                        string.Format("OnRespSetChlMove 当前状态为:{0}", row.UpgradeStatus)
                        );
                    return;
                }

                PacketSetChlMoveResp msg = e.Msg1 as PacketSetChlMoveResp;
                if (msg == null)
                {
                    if (e.Msg1 != null)
                    {
                        LogFile.LogErr(
                            string.Format("OnRespSetChlMove e.Msg1 is not Packet:{0}", e.Msg1.ToString())
                            );
                    }
                    else
                    {
                        LogFile.LogErr("OnRespSetChlMove e.Msg1 is not Packet");
                    }
                    SetStatus(row, UpdateZwjStatus.type.Failed,  string.Format(Common.Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                    return;
                }

                // A rejected packet fails the row without a retry, unlike the file transfer.
                if (msg.Result > 0)
                {
                    LogFile.LogHit(
                        string.Format("设备{0}平滑升级发送通道迁移信息回应:{1}", sDevID, msg.Result));

                    SetStatus(row, UpdateZwjStatus.type.Failed,  string.Format(Common.Resource.Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                    return;
                }

               

                // After the last packet is acknowledged, this call finds the counter at the total
                // and moves on to the backup file transfer.
                RunSetChlMove(row, sDevID);
               
            }
            catch (System.Exception ex)
            {
                LogFile.LogErr(ex.ToString());
            }
        }
        #endregion
    }
}
