/*
 * Moves device backup files and upgrade images through the upgrade: it fetches each backup file
 * from the server in chunks, verifies it by CRC and writes it under the row's ZwjFileDir, then, by
 * the row's UpdateType and the recovery mode, zips it, sends it back over TFTP, or converts it
 * with a Python script. Server responses arrive in OnRespGetSvrBaclupFile, which writes the data
 * and calls RunGetSvrBaclupFile for the next chunk or file, so the two form a request/response
 * loop held together by CurrZwjFileIndex, Crc32 and RepeatedCount on the row. Conversion runs on a
 * background thread whose result always reaches OnChangeZwjFileFinish, which starts either the
 * channel move or the file restore. TFTP uploads are tracked in _dicTftpClient so their events can
 * be mapped back to a row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Threading;

using Common;
using Network;
using Common.Resource;
using UPGRADE_ZWJ;

namespace Upgrade
{
    public partial class ZwjUpgrade : IStepDownloadStepGuidFile
    {
        /// <summary>
        /// Tells the device where to fetch over TFTP, waits one second, then uploads update.img
        /// from TftpPath/release/update under its bare file name. Any exception, such as a bad
        /// DevIP or a missing image, marks the row Failed with the exception message.
        /// </summary>
        private void SendUpgradeTftpFile(UpdateDevInfo row)
        {
            try
            {
                _client.SendSetTftp(row.OldDevType, row.DevId, FtpUpgradeType.UpgradeType.IMAGE, TftpDir,
                    TFTP_PORT);

                LogFile.LogHit(String.Format("设备{0} 发送TFTP路径：{1},通知中位机开启TFTP服务", row.DevId,
                    TftpDir));

                Thread.Sleep(1000);
                string filePath = TftpPath + "/release/update/update.img";

                Tftp.Net.TftpClient client = new Tftp.Net.TftpClient(IPAddress.Parse(row.DevIP), TFTP_PORT);
                LogFile.LogHit("tftp发送文件:" + filePath);
                var upload = client.Upload(Path.GetFileName(filePath));
                // Block size is 32768 - 8 = 32760 bytes, sent in binary octet mode.
                upload.BlockSize = (Int16) (32768 - 8); // rfc 2348
                upload.TransferMode = Tftp.Net.TftpTransferMode.octet;
                // The row is stored under the transfer object so the progress, finish and error
                // handlers can find which device the upload belongs to.
                _dicTftpClient[upload] = row;
                upload.Start(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                upload.OnError += Upload_OnError;
                upload.OnFinished += Upload_OnFinished;
                upload.OnProgress += Upload_OnProgress;
            }
            catch (Exception exc)
            {
                LogFile.LogErr(exc.ToString());
                SetStatus(row, UpdateZwjStatus.type.Failed, string.Format("{0}:{1}", Common.Resource.Resource.sendUpgradeFileFailed, exc.Message));
            }
        }

        /// <summary>
        /// Uploads flash_&lt;DevId&gt;.tar.bz2 from the row's ZwjFileDir to the device, for example
        /// flash_12.tar.bz2 for device 12, using the same one-second wait and block settings as the
        /// image upload.
        /// </summary>
        private void SendZwjTftpFile(UpdateDevInfo row)
        {
            try
            {
                // Only for these three type-changing upgrades is the TFTP set-up sent under
                // NewDevType; every other path uses the type the device has now.
                if (row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_4X ||
                    row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_5X
                    || row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_4X_To_5X
                    )
                {
                    _client.SendSetTftp(row.NewDevType, row.DevId, FtpUpgradeType.UpgradeType.ZWJ, TftpDir,
                        TFTP_PORT);
                }
                else
                {
                    _client.SendSetTftp(row.OldDevType, row.DevId, FtpUpgradeType.UpgradeType.ZWJ, TftpDir,
                        TFTP_PORT);
                }
                LogFile.LogHit(String.Format("设备{0} 发送TFTP路径：{1},通知中位机开启TFTP服务", row.DevId,
                    TftpDir));

                Thread.Sleep(1000);
                string filePath = Path.Combine(row.ZwjFileDir, "flash" + "_" + row.DevId.ToString() + ".tar.bz2");

                Tftp.Net.TftpClient client = new Tftp.Net.TftpClient(IPAddress.Parse(row.DevIP), TFTP_PORT);
                LogFile.LogHit("tftp发送文件:" + filePath);
                var upload = client.Upload(Path.GetFileName(filePath));
                upload.BlockSize = (Int16) (32768 - 8); // rfc 2348
                upload.TransferMode = Tftp.Net.TftpTransferMode.octet;
                _dicTftpClient[upload] = row;
                upload.Start(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                upload.OnError += Upload_OnError;
                upload.OnFinished += Upload_OnFinished;
                upload.OnProgress += Upload_OnProgress;
            }
            catch (Exception exc)
            {
                SetStatus(row, UpdateZwjStatus.type.Failed, string.Format("{0}:{1}", Common.Resource.Resource.sendZwjFileFailde, exc.ToString()));
            }
        }

        /// <summary>
        /// Handles the device's reply to a backup-file chunk request. Replies are ignored unless a
        /// row matches the client and that row is in BackupZwjFile state, so late replies after a
        /// state change do nothing.
        /// </summary>
        protected void OnRespGetZwjBackupFile(NetEvent e, UInt16 sDevID)
        {
            try
            {
                UpdateDevInfo row = LookForRow(e.Client);
                if (row == null)
                {
                    LogFile.LogErr("OnRespGetZwjBackupFile failed");
                    return;
                }
                LogFile.LogDebug(String.Format("设备{0}平滑升级获取中位机文件数据回应", sDevID));
                if (row.UpgradeStatus != UpdateZwjStatus.type.BackupZwjFile)
                {
                    LogFile.LogErr(String.Format("OnRespGetZwjBackupFile 当前状态为:{0}", row.UpgradeStatus));
                    return;
                }

                PacketGetZwjBackupFileResp resp = e.Msg1 as PacketGetZwjBackupFileResp;
                if (resp == null)
                {
                    if (e.Msg1 != null)
                    {
                        LogFile.LogErr(String.Format("OnRespGetZwjBackupFile e.Msg1 is not Packet:{0}", e.Msg1.ToString()));
                    }
                    else
                    {
                        LogFile.LogErr("OnRespGetZwjBackupFile e.Msg1 is not Packet");
                    }
                    SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Resource1.failed,
                        UpdateZwjStatus.Text(row.UpgradeStatus)));
                    return;
                }
                // A non-zero Result restarts the current file from the first part at offset 0;
                // three restarts are allowed before the row is marked Failed.
                if (resp.Result > 0)
                {
                    LogFile.LogErr(String.Format("设备{0}平滑升级获取中位机文件数据回应:{1}", sDevID, resp.Result));
                    if (row.RepeatedCount++ < 3)
                    {
                        LogFile.LogHit(String.Format("设备{0} 第{1}次重复获取文件", sDevID, row.RepeatedCount));
                        RunGetBackupFile(row, sDevID, CmdDefine.DATA_TYPE.DATA_TYPE_第一部分, 0);
                    }
                    else
                    {
                        SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Resource1.failed,
                        UpdateZwjStatus.Text(row.UpgradeStatus)));
                    }
                    return;
                }
                if (resp.DataType == CmdDefine.DATA_TYPE.DATA_TYPE_第一部分
                    && row.CurrZwjFileIndex < row.ListZwjFileName.Count)
                {
                    // Example: FileLen 1000, Offset 800, FileDataLen 200 gives 1000, so the second
                    // part is requested; with FileDataLen 100 the next first-part request starts
                    // at offset 900.
                    if (resp.Offset + resp.FileDataLen >= row.ListZwjFileName[row.CurrZwjFileIndex].FileLen)
                    {
                        RunGetBackupFile(row, sDevID, CmdDefine.DATA_TYPE.DATA_TYPE_第二部分, 0);
                    }
                    else
                    {
                        RunGetBackupFile(row, sDevID, CmdDefine.DATA_TYPE.DATA_TYPE_第一部分,
                            resp.Offset + resp.FileDataLen);
                    }
                }
                else
                {
                    // A second-part reply, or an index already past the list, ends the current
                    // file, so the index moves on and the retry count restarts.
                    row.CurrZwjFileIndex++;
                    row.RepeatedCount = 0;
                    RunGetBackupFile(row, sDevID, CmdDefine.DATA_TYPE.DATA_TYPE_第一部分, 0);
                }
            }
            catch (Exception exc)
            {
                LogFile.LogErr(exc.ToString());
            }


        }

        protected void OnRespSetUpgradeFile(NetEvent e, UInt16 sDevID)
        {
            
        }

        /// <summary>
        /// Sends one chunk request to the server for the current backup file, or, once the index
        /// has passed the last file, picks the next step by UpdateType. Nothing is sent while the
        /// upgrade client is missing or disconnected, and the row's status is left unchanged.
        /// </summary>
        protected void RunGetSvrBaclupFile(UpdateDevInfo row, UInt16 sDevID,
                                        CmdDefine.DATA_TYPE dataType, UInt32 nOffset)
        {
            try
            {
                if (row.ClientUpgrade == null || !row.ClientUpgrade.Connected)
                {
                    LogFile.LogErr(String.Format("_clientUpgrade disconnect, RunGetSvrBaclupFile failed"));
                    return;
                }
                if (row.CurrZwjFileIndex < row.ListZwjFileName.Count)
                {
                    SetStatus(row, UpdateZwjStatus.type.GetSvrFile, "");
                    // Progress counts finished files, for example index 2 of 8 files gives 2 * 100
                    // / 8 = 25.
                    this.UpdateProgress(row, row.CurrZwjFileIndex * 100 / row.ListZwjFileName.Count);

                    String sFileName = StrChg.ByteToStr(row.ListZwjFileName[row.CurrZwjFileIndex].FileName, true);
                    if (nOffset == 0)
                    {
                        LogFile.LogHit(String.Format("设备{0}平滑升级发送从服务器获取中位机文件{1}数据", sDevID, sFileName));
                    }
                    else
                    {
                        LogFile.LogDebug(String.Format("设备{0}平滑升级发送从服务器获取中位机文件{1}数据,offset:{2}", sDevID, sFileName, nOffset));
                    }
                    PacketGetSvrBackupFile packet = new PacketGetSvrBackupFile((byte)row.OldDevType);
                    packet.DevID = sDevID;
                    packet.DataType = dataType;
                    // The row's GUID text is turned into bytes through StrChg.Str16ToBuf; the file
                    // name and length come from the list entry, so the server is asked for exactly
                    // the listed file.
                    packet.Guid = StrChg.Str16ToBuf(row.GUID).ToArray();
                    packet.Offset = nOffset;
                    packet.FileLen = row.ListZwjFileName[row.CurrZwjFileIndex].FileLen;
                    packet.FileName = row.ListZwjFileName[row.CurrZwjFileIndex].FileName;
                    row.ClientUpgrade.SendCmd(packet);
                }
                else
                {
                    // Every listed file is on disk; from here the row leaves the GetSvrFile state
                    // through one of the branches below.
                    UpdateProgress(row, 100);
                     if (row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_1X_To_2X)//4S1X转换
                    {
                        if (!CompressZwjFlashFile(row, sDevID))
                        {
                            SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Resource1.failed, UpdateZwjStatus.Text(row.UpgradeStatus)));
                            return;
                        }

                        SetStatus(row, UpdateZwjStatus.type.SetTftp, string.Empty);
                        _client.SendSetTftp(row.OldDevType, sDevID, FtpUpgradeType.UpgradeType.IMAGE, TftpDir,
                            TFTP_PORT);
                        LogFile.LogHit(String.Format("设备{0} 发送TFTP路径：{1}", sDevID, TftpDir));
                    }
                    else if (row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_To_8X)
                    {
                        RunChangeEsFile(row);
                    }
                    else if (row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_4X
                        || row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_5X
                        || row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_4X_To_5X)
                    {
                        SetStatus(row, UpdateZwjStatus.type.SendTftpZwjFile, string.Empty);
                        SendZwjTftpFile(row);
                    }
                    else
                    {
                        // In recovery mode, devices whose old version is 4S_4X, 4S_5X, 4S_N, 4S_8X
                        // or 6S_0X get the archive sent straight over TFTP, and 4S_2X only has the
                        // TFTP path set. All other cases, including every non-recovery run, go to
                        // file conversion with progress reset to 0.
                        if (_type == Type.Recovery
                            && (GetZwjOldVerType(row) == ZWjVersion.ZWJ_4S_2X
                                || GetZwjOldVerType(row) == ZWjVersion.ZWJ_4S_8X
                                || GetZwjOldVerType(row) == ZWjVersion.ZWJ_6S_0X
                                || GetZwjOldVerType(row) == ZWjVersion.ZWJ_4S_4X
                                || GetZwjOldVerType(row) == ZWjVersion.ZWJ_4S_5X
                                || GetZwjOldVerType(row) == ZWjVersion.ZWJ_4S_N))
                        {
                            if (GetZwjOldVerType(row) == ZWjVersion.ZWJ_4S_4X
                            || GetZwjOldVerType(row) == ZWjVersion.ZWJ_4S_5X
                             || GetZwjOldVerType(row) == ZWjVersion.ZWJ_4S_N
                             || GetZwjOldVerType(row) == ZWjVersion.ZWJ_4S_8X
                             || GetZwjOldVerType(row) == ZWjVersion.ZWJ_6S_0X)
                            {
                                SetStatus(row, UpdateZwjStatus.type.SendTftpZwjFile, string.Empty);
                                SendZwjTftpFile(row);
                            }
                            else
                            {
                                SetStatus(row, UpdateZwjStatus.type.SetTftp, string.Empty);
                                _client.SendSetTftp(row.OldDevType, sDevID, FtpUpgradeType.UpgradeType.ZWJ, TftpDir, TFTP_PORT);
                                LogFile.LogHit(String.Format("设备{0} 发送TFTP路径：{1}", sDevID, TftpDir));
                            }
                        }
                        else
                        {
                            UpdateProgress(row, 0);
                            //转换升级文件
                            RunChangeZwjFile(row);
                        }
                    }
                }
            }
            catch (System.Exception exc)
            {
                LogFile.LogErr(exc.ToString());
            }
        }

        /// <summary>
        /// Zips the flash folder from ZwjFileDir into flash_&lt;id&gt;.zip under TftpPath with
        /// 7za.exe from the application folder. It waits for the tool with no time limit and
        /// succeeds only on exit code 0; any launch error returns false.
        /// </summary>
        private bool CompressZwjFlashFile(UpdateDevInfo row, UInt16 sDevID)
        {
            try
            {
                string archivePath =  TftpPath + "\\flash" + "_" + sDevID.ToString() + ".zip";
                string file = Path.Combine(row.ZwjFileDir, "flash");

                Process proc = new Process();
                proc.StartInfo.FileName = Application.StartupPath + "\\7za.exe";
                proc.StartInfo.Arguments = " a -tzip \"" + archivePath + "\" \"" + file + "\"";
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                LogFile.LogHit(String.Format("设备{0} 压缩文件:{1}", sDevID, proc.StartInfo.Arguments));
                proc.Start();
                proc.WaitForExit();
                return proc.ExitCode == 0;
            }
            catch (System.Exception exc)
            {
                LogFile.LogErr(exc.ToString());
                return false;
            }
        }

        /// <summary>
        /// Handles the server's reply to a chunk request; it acts only when a row matches the
        /// client and the row is in GetSvrFile state, so replies that arrive after a failure or a
        /// later step are dropped.
        /// </summary>
        protected void OnRespGetSvrBaclupFile(NetEvent e, UInt16 sDevID)
        {
            try
            {
                UpdateDevInfo row = LookForRow(e.Client);
                if (row == null)
                {
                    LogFile.LogErr("OnRespGetSvrBaclupFile failed");
                    return;
                }
                if (row.UpgradeStatus != UpdateZwjStatus.type.GetSvrFile)
                {
                    LogFile.LogErr(String.Format("OnRespGetSvrBaclupFile 当前状态为:{0}", row.UpgradeStatus));
                    return;
                }

                PacketGetSvrBackupFileResp resp = e.Msg1 as PacketGetSvrBackupFileResp;
                if (resp == null)
                {
                    if (e.Msg1 != null)
                    {
                        LogFile.LogErr(String.Format("OnRespGetSvrBaclupFile e.Msg1 is not Packet:{0}", e.Msg1.ToString()));
                    }
                    else
                    {
                        LogFile.LogErr("OnRespGetSvrBaclupFile e.Msg1 is not Packet");
                    }
                    SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Resource1.failed,
                        UpdateZwjStatus.Text(row.UpgradeStatus)));
                    return;
                }
                if (resp.Result > 0)
                {
                    LogFile.LogErr(string.Format("设备{0}平滑升级从服务器获取中位机文件数据回应:{1},offset:{2}",
                                            sDevID, resp.Result, resp.Offset));
                    // On retry the CRC is reset and the file is asked for again from offset 0, so
                    // the checksum covers the restarted data only; the three-retry limit matches
                    // the device-side handler.
                    if (row.RepeatedCount++ < 3)
                    {
                        LogFile.LogErr(String.Format("设备{0} 第{1}次重复获取文件", sDevID, row.RepeatedCount));
                        row.Crc32.Reset();
                        RunGetSvrBaclupFile(row, sDevID, CmdDefine.DATA_TYPE.DATA_TYPE_第一部分, 0);
                    }
                    else
                    {
                        SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Resource1.failed,
                        UpdateZwjStatus.Text(row.UpgradeStatus)));
                    }
                    return;
                }
                if (resp.DataType == CmdDefine.DATA_TYPE.DATA_TYPE_第一部分
                    && row.CurrZwjFileIndex < row.ListZwjFileName.Count)
                {
                    // The CRC is updated before the chunk is written, so a chunk that fails to
                    // save has still been counted, but the row fails at once in that case.
                    row.Crc32.CalcCrc32(resp.FileData, 0);
                    if (!SaveZwjFile(row, resp))//打开第一个文件
                    {
                        SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Resource1.failed,
                            UpdateZwjStatus.Text(row.UpgradeStatus)));
                        return;
                    }
                    // The next offset uses the received FileData length, not a length field, so a
                    // short chunk leads to a request for the rest at the right place.
                    if (resp.Offset + resp.FileData.Length >= row.ListZwjFileName[row.CurrZwjFileIndex].FileLen)
                    {
                        RunGetSvrBaclupFile(row, sDevID, CmdDefine.DATA_TYPE.DATA_TYPE_第二部分, 0);
                    }
                    else
                    {
                        RunGetSvrBaclupFile(row, sDevID, CmdDefine.DATA_TYPE.DATA_TYPE_第一部分,
                            (uint)(resp.Offset + resp.FileData.Length));
                    }
                }
                else 
                {
                    // The second-part reply carries the expected CRC32 in its first four bytes,
                    // read by BitConverter in the machine's byte order.
                    UInt32 crc32 = BitConverter.ToUInt32(resp.FileData, 0);
                    if (row.Crc32.Get() != crc32)
                    {
                        LogFile.LogErr(string.Format("设备{0} 从服务器获取中位机文件CRC32校验失败，获取到的CRC32为{1},计算的CRC32为:{2}",
                            sDevID, crc32, row.Crc32.Get()));
                        SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Resource1.failed,
                            UpdateZwjStatus.Text(row.UpgradeStatus)));
                        return;
                    }

                    // Only after the CRC matches is the file closed, the index advanced and both
                    // the CRC and the retry count reset for the next file.
                    ReleaseTempFile(row);
                    row.CurrZwjFileIndex++;
                    row.Crc32.Reset();
                    row.RepeatedCount = 0;
                    //接收下一个文件
                    RunGetSvrBaclupFile(row, sDevID, CmdDefine.DATA_TYPE.DATA_TYPE_第一部分, 0);
                }
            }
            catch (System.Exception exc)
            {
                LogFile.LogErr(exc.ToString());
            }
        }

        /// <summary>
        /// Writes one chunk at its own offset in the current file, opening the file on the first
        /// chunk. It returns false when the index has passed the list, when the name would place
        /// the file outside ZwjFileDir, or on any I/O error.
        /// </summary>
        private bool SaveZwjFile(UpdateDevInfo row, PacketGetSvrBackupFileResp resp)
        {
            try
            {
                if (row.CurrZwjFileIndex >= row.ListZwjFileName.Count)
                {
                    LogFile.LogErr(String.Format("设备{0} 保存中位机文件失败，当前文件序号{1},文件总数:{2}",
                        row.DevId, row.CurrZwjFileIndex, row.ListZwjFileName.Count));
                    return false;
                }
                if (row.FileWriter == null)
                {
                    ReleaseTempFile(row);
                    String filePath = Path.Combine(row.ZwjFileDir,
                        StrChg.ByteToStr(row.ListZwjFileName[row.CurrZwjFileIndex].FileName, true).TrimStart('/').TrimStart('\\'));
                    if (!IsPathUnderDir(row.ZwjFileDir, filePath))
                    {
                        LogFile.LogErr(String.Format("设备{0} 保存中位机文件失败，文件路径不在目录{1}内:{2}",
                            row.DevId, row.ZwjFileDir, filePath));
                        return false;
                    }
                    System.IO.DirectoryInfo di = new DirectoryInfo(Path.GetDirectoryName(filePath));
                    di.Create();
                    // OpenOrCreate does not truncate an existing file; each chunk overwrites its
                    // own byte range through the Seek below, so a retry from offset 0 writes over
                    // the same bytes.
                    row.FStream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                    row.FileWriter = new MyBinaryWriter(row.FStream);
                    row.FileReader = new MyBinaryReader(row.FStream);
                    LogFile.LogDebug(String.Format("设备{0} 平滑升级开始接收文件:{1}", row.DevId, filePath));
                }

                LogFile.LogDebug(String.Format("设备{0} 平滑升级开始写文件, offset:{1}, lenght:{2}", row.DevId, resp.Offset, resp.FileData.Length));
                row.FileWriter.Seek((long)resp.Offset, SeekOrigin.Begin);
                row.FileWriter.Write(resp.FileData);
            }
            catch (System.Exception exc)
            {
                LogFile.LogErr("保存中位机文件失败");
                LogFile.LogErr(exc.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Both paths are made absolute, resolving "." and ".." parts, and an empty argument stands
        /// for the current directory. A separator is appended to the base, so with base C:\a the
        /// path C:\a\b\f passes but C:\ab\f does not. Case is ignored in the comparison.
        /// </summary>
        private static bool IsPathUnderDir(string baseDir, string path)
        {
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Starts the step after download from file index 0 with a fresh CRC. Recovery skips
        /// conversion and begins restoring at once; otherwise a version of 0 fails, a version
        /// already equal to ZwjBinVer restores without converting, and any older version is
        /// converted on a background thread.
        /// </summary>
        protected void RunChangeZwjFile(UpdateDevInfo row)
        {
            try
            {
                row.CurrZwjFileIndex = 0;
                row.Crc32.Reset();
                ReleaseTempFile(row);
                if (_type == Type.Recovery)
                {
                    row.RepeatedCount = 0;
                    RunSetZwjBackupFile(row, row.DevId, CmdDefine.END_FLAG.END_FLAG_中间包, 0);
                }
                else
                {
                    LogFile.LogHit(String.Format("设备{0}平滑升级转换中位机文件", row.DevId));
                    SetStatus(row, UpdateZwjStatus.type.ChangeFile, "");

                    int iCurrZwjVer = CheckZwjFileVer(row);
                    if (iCurrZwjVer == 0)
                    {
                        LogFile.LogErr(string.Format("设备{0} 要转换的中位机文件版本为0", row.DevId));
                        SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Resource1.failed,
                            UpdateZwjStatus.Text(row.UpgradeStatus)));
                        return;
                    }
                    else if (iCurrZwjVer == row.ZwjBinVer)
                    {
                        LogFile.LogHit(string.Format("设备{0} 中位机文件版本都为{1}，不需要转换", row.DevId, iCurrZwjVer));
                        row.RepeatedCount = 0;
                        RunSetZwjBackupFile(row, row.DevId, CmdDefine.END_FLAG.END_FLAG_中间包, 0);
                    }
                    else
                    {
                        Thread thread = new Thread(new ParameterizedThreadStart(RunChangeZwjFileThread));
                        thread.IsBackground = true;
                        thread.Start(row);
                    }
                }
            }
            catch (System.Exception exc)
            {
                LogFile.LogErr(exc.ToString());
            }
        }
        
        /// <summary>
        /// Reads the first four bytes of the first listed file as a little-endian Int32 version.
        /// Returns 0 when there are no files, when that version is newer than ZwjBinVer, or on any
        /// error; 0 is the caller's failure signal.
        /// </summary>
        private int CheckZwjFileVer(UpdateDevInfo row)
        {
            FileStream fStream = null;
            BinaryReader fReader = null;
            try
            {
                if (row.ListZwjFileName.Count <= 0)
                {
                    LogFile.LogErr(String.Format("设备{0} 平滑升级检查中位机文件版本失败，文件数量为0", row.DevId));
                    return 0;
                }
                fStream = new System.IO.FileStream(row.ZwjFileDir + StrChg.ByteToStr(row.ListZwjFileName[0].FileName, true), FileMode.Open, FileAccess.Read);
                fReader = new System.IO.BinaryReader(fStream);
                int iCurrZwjVer = fReader.ReadInt32();//4字节版本 BIN_VER
                // int and uint are both widened to long here, so the comparison holds even for
                // large ZwjBinVer values.
                if (iCurrZwjVer > row.ZwjBinVer)
                {
                    LogFile.LogErr(string.Format("设备{0} 平滑升级不支持中位机文件版本{1}转换为{2}",
                        row.DevId, iCurrZwjVer, row.ZwjBinVer));
                    return 0;
                }
                LogFile.LogHit(string.Format("设备{0} 平滑升级，中位机文件版本{1}升级到{2}", row.DevId, iCurrZwjVer, row.ZwjBinVer));
                return iCurrZwjVer;
            }
            catch (System.Exception exc)
            {
                LogFile.LogErr(exc.ToString());
                return 0;
            }
            finally
            {
                if (fReader != null) fReader.Close();
                if (fStream != null) fStream.Close();
            }
        }

        /// <summary>
        /// Runs the conversion off the calling thread. bFlag starts false and is set true only
        /// after the Done marker is found and, for a type change, the move list has been read; the
        /// finally block passes it to OnChangeZwjFileFinish on every exit, including early returns
        /// and exceptions.
        /// </summary>
        private void RunChangeZwjFileThread(object objRow)
        {
            bool bFlag = false;
            UpdateDevInfo row = (UpdateDevInfo)objRow;
            UInt16 sDevID = row.DevId;
            try
            {
                BTS.RefreshLanguage(BTS.Language, null);
                using (new FuncTime("转换中位机文件", 10, true))
                {
                    if (!ChangeFileToNext(row))//转换下一代中位机文件版本,(改变中位机文件的测试ID，单元号，版本等信息)
                    {
                        return;
                    }
                }

                Thread.Sleep(1000);
                //获取down文件是否存在
                string sDonePath = System.IO.Path.Combine(row.ZwjFileDir, "Done");
                if (System.IO.File.Exists(sDonePath))
                {
                    if (row.OldDevType != row.NewDevType && !GetMoveChl(row, sDevID))
                    {
                        return;
                    }
                    LogFile.LogHit(String.Format("设备{0} 删除文件:{1}", row.DevId, sDonePath));
                    System.IO.File.Delete(sDonePath);
                    bFlag = true;
                }
                else
                {
                    LogFile.LogErr(string.Format("设备{0} {1}文件不存在，转换文件版本失败", row.DevId, sDonePath));
                    bFlag = false;
                    return;
                }
            }
            catch (System.Exception exc)
            {
                LogFile.LogErr(String.Format("设备{0} 转换升级文件异常", row.DevId));
                LogFile.LogErr(exc.ToString());
            }
            finally
            {
                OnChangeZwjFileFinish(row, sDevID, bFlag);
            }
        }

        /// <summary>
        /// Runs convertall.py with Python 3.4 at a fixed install path. Its arguments are the quoted
        /// script path, the quoted ZwjFileDir, the target bin version, and NewTestID when the
        /// device type changes or 0 when it does not, for example "...convertall.py" "D:\bak" 5 0.
        /// In client-debug mode the script is taken from one folder above the exe.
        /// </summary>
        private bool ChangeFileToNext(UpdateDevInfo row)
        {
            string convertTestAllPath = BTS.ExePath() + "\\pyzwjupdate\\convertall.py";
            if (TestSimuIni.IsBTSClientDebug())
            {
                convertTestAllPath = BTS.ExePath() + "\\..\\pyzwjupdate\\convertall.py";
            }
            String sCmd = @"""" + convertTestAllPath + @"""" + @" """ + row.ZwjFileDir + @""" " + row.ZwjBinVer.ToString();
            if (row.OldDevType != row.NewDevType)
            {
                sCmd = sCmd + @" " + row.NewTestID.ToString();
            }
            else
            {
                sCmd += " 0";
            }

            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = @"C:\Python34\python.exe";
            info.Arguments = sCmd;
            info.WorkingDirectory = "";
            info.WindowStyle = ProcessWindowStyle.Hidden;
            info.CreateNoWindow = true;
            //启动py调用进行升级文件的转换
            Process proc = Process.Start(info);
            LogFile.LogHit(String.Format("设备{0} 平滑升级执行命令:{1} {2}",
                row.DevId, info.FileName, info.Arguments));
            if (proc == null)
            {
                LogFile.LogErr(string.Format("设备{0} 调用Python转换中位机文件失败", row.DevId));
                return false;
            }
            // The wait is 1,200,000 ms, 20 minutes; on timeout the process is killed and false
            // returned. A true result means only that the script ended in time, and the Done file
            // check decides success.
            bool bRet = proc.WaitForExit(1200000);
            if (!bRet)
            {
                LogFile.LogErr(string.Format("设备{0} 平滑升级执行命令失败", row.DevId));
                proc.Kill();
            }
            proc.Dispose();
            return bRet;
        }

        /// <summary>
        /// Builds ListMoveChl from dataSerial.txt in ZwjFileDir, one entry per valid line. A line
        /// must split on '-' into five fields: unit, channel, aux number, test ID and sequence ID,
        /// for example 2-5-0-1001-7. Lines with another field count, a zero or unparsable unit,
        /// channel or test ID, or an unparsable aux or sequence ID are logged and skipped, so the
        /// list may end up shorter than the file or empty while the method still returns true.
        /// </summary>
        private bool GetMoveChl(UpdateDevInfo row, UInt16 sDevID)
        {
            System.IO.StreamReader fReader = null;
            try
            {
                row.ListMoveChl.Clear();
                fReader = new StreamReader(Path.Combine(row.ZwjFileDir, "dataSerial.txt"), Encoding.Default);
                string s;
                int iLine = 0;
                while ((s = fReader.ReadLine()) != null)
                {
                    iLine++;
                    string[] sValues = s.Split('-');
                    if (sValues.Count() != 5)
                    {
                        LogFile.LogErr(string.Format("设备{0} dataSerial文件第{1}行参数错误:{2}", sDevID, iLine, s));
                        continue;
                    }

                    byte bUnitID = 0;
                    byte.TryParse(sValues[0], out bUnitID);

                    if (bUnitID == 0)
                    {
                        LogFile.LogErr(string.Format("设备{0} dataSerial文件第{1}行参数单元号为0:{2}", sDevID, iLine, s));
                        continue;
                    }

                    int iChlID = 0;
                    int.TryParse(sValues[1], out iChlID);

                    if (iChlID == 0)
                    {
                        LogFile.LogErr(string.Format("设备{0} dataSerial文件第{1}行参数通道号为0:{2}", sDevID, iLine, s));
                        continue;
                    }

                    byte bAuxNo = 0;
                    if (!byte.TryParse(sValues[2], out bAuxNo))
                    {
                        LogFile.LogErr(string.Format("设备{0} dataSerial文件第{1}行参数辅助通道号解析失败:{2}", sDevID, iLine, s));
                        continue;
                    }

                    UInt32 uiTestID = 0;
                    UInt32.TryParse(sValues[3], out uiTestID);
                    if (uiTestID == 0)
                    {
                        LogFile.LogErr(string.Format("设备{0} dataSerial文件第{1}行参数测试ID为0:{2}", sDevID, iLine, s));
                        continue;
                    }
                    UInt32 uiSeqID = 0;
                    if (!UInt32.TryParse(sValues[4], out uiSeqID))
                    {
                        LogFile.LogErr(string.Format("设备{0} dataSerial文件第{1}行参数SeqID解析失败:{2}", sDevID, iLine, s));
                        continue;
                    }

                    PacketSetChlMove.MoveChlInfo moveChlInfo = new PacketSetChlMove.MoveChlInfo();
                    moveChlInfo.MoveFromDevType = (byte)row.OldDevType;
                    // For Plus device types the unit comes from the high byte of the device ID
                    // rather than from the file, for example ID 0x0203 gives DevID 3 and UnitID 2;
                    // otherwise the unit number on the line is used.
                    if (DevType.IsPlus(row.OldDevType))
                    {
                        moveChlInfo.MoveFromDevID = (byte)sDevID;
                        moveChlInfo.MoveFromUnitID = (byte)(sDevID >> 8);
                    }
                    else
                    {
                        moveChlInfo.MoveFromDevID = (byte)sDevID;
                        moveChlInfo.MoveFromUnitID = bUnitID;
                    }
                    moveChlInfo.MoveFromChlID = (byte)iChlID;
                    moveChlInfo.MoveFromTestID = uiTestID;
                    moveChlInfo.MoveFromSeqID = uiSeqID;

                    moveChlInfo.MoveToDevType = (byte)row.NewDevType;
                    if (DevType.IsPlus(row.NewDevType))
                    {
                        moveChlInfo.MoveToDevID = (byte)sDevID;
                        moveChlInfo.MoveToUnitID = (byte)(sDevID >> 8);
                    }
                    else 
                    {
                        moveChlInfo.MoveToDevID = (byte)sDevID;
                        moveChlInfo.MoveToUnitID = bUnitID;
                    }
                    moveChlInfo.MoveToChlID = (byte)iChlID;
                    // Every moved channel keeps its channel number but goes to the single
                    // NewTestID, the same ID passed to the conversion script.
                    moveChlInfo.MoveToTestID = row.NewTestID;

                    row.ListMoveChl.Add(moveChlInfo);
                }
            }
            catch (System.Exception exc)
            {
                LogFile.LogErr(exc.ToString());
                return false;
            }
            finally
            {
                if (fReader != null) fReader.Close();
            }
            return true;
        }

        /// <summary>
        /// Receives the conversion result on the worker thread. A failure marks the row Failed; a
        /// success resets index, CRC and progress, then starts the channel move from pack 0 when
        /// the device type changes, or otherwise restores the backup files from offset 0 with the
        /// retry count cleared.
        /// </summary>
        private void OnChangeZwjFileFinish(UpdateDevInfo row, UInt16 sDevID, bool bResult)
        {
            try
            {
                if (!bResult)
                {
                    SetStatus(row, UpdateZwjStatus.type.Failed, string.Format(Resource1.failed,
                        UpdateZwjStatus.Text(row.UpgradeStatus)));
                    return;
                }

                row.CurrZwjFileIndex = 0;
                row.Crc32.Reset();
                ReleaseTempFile(row);
                UpdateProgress(row, 0);

                if (row.OldDevType != row.NewDevType)
                {
                    row.CurrMoveChlPackIndex = 0;
                    RunSetChlMove(row, sDevID);
                }
                else
                {
                    row.RepeatedCount = 0;
                    RunSetZwjBackupFile(row, sDevID, CmdDefine.END_FLAG.END_FLAG_中间包, 0);
                }
            }
            catch (System.Exception exc)
            {
                LogFile.LogErr(exc.ToString());
            }
        }
    }
}
