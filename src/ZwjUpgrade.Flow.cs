/*
 * Runs the upgrade, smooth migration, backup and recovery flows for the devices returned by
 * GetSelectRows. Each Start method checks the connection and the selection, marks the rows Wait
 * and hands off to NextZwj, which starts per-row upgrade clients up to the concurrency limit.
 * StartUpgrade first loads the package on a background thread and routes both success and error
 * into OnFinishLoad, which validates the rows, asks for confirmation and starts the queue. The
 * loaded image lives in _zwjBuf, and in _bootBuf for BTS8500, and both are cleared whenever the
 * flow is cancelled or fails so the next start reads the file again. SetStatus is the hub:
 * reaching Finish or Failed starts the next waiting row, releases the row's upgrade client and,
 * for some upgrade types, schedules a device restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Common;
using Network;
using Common.Resource;
using BTSZip;

namespace Upgrade
{
    public partial class ZwjUpgrade : IStepDownloadStepGuidFile
    {
        /// <summary>
        /// Smooth migration: for each selected row it records the target device type, reads the new
        /// device's version if that device is already known, and snapshots the old device's
        /// channels into ListAllMoveChl before NextZwj starts the work. Returns silently while a
        /// run is active, and throws when not connected or when nothing is selected.
        /// </summary>
        private void StartSmooth8X()
        {
            if (IsRunningUpdate)
                return;

            if (!Client.Connected)
                throw new Exception(Resource.noConnectSvr);

            List<UpdateDevInfo> list = GetSelectRows();
            if (list.Count <= 0)
                throw new Exception(Resource.notSelectZwj);

            // Declining the confirmation re-enables the parent and leaves every row unchanged.
            if (!_parent.ShowMessageBox(Resource.upgrade3XTip, true))
            {
                _parent.SetEnable(true);
                return;
            }
  
            _parent.SetEnable(false);

            foreach (UpdateDevInfo info in list)
            {
                SetStatus(info, UpdateZwjStatus.type.Wait, "");
                info.UpdateTypee = UpdateDevInfo.UpdateType.ZWJ_To_8X;
      
                info.NewDevType = NewDevType;

                GetAllRunningChl(info);

                // When no device of the new type with this id exists yet, NewVerStr keeps its
                // previous value.
                Device newDev = _client.LookForDev(_newDevType, info.DevId);
                if (newDev != null)
                    info.NewVerStr = newDev.ZwjVer;

                // Cleared first so that starting again does not append the same channels twice.
                info.ListAllMoveChl.Clear();
                List<Channel> listChl = _client.LookForChls(info.OldDevType, info.DevId);
                foreach (Channel chl in listChl)
                {
                    // Channels whose work type fails WorkType.AllowContinue are left out of the
                    // migration list.
                    if (!WorkType.AllowContinue(chl.WorkTypee))
                        continue;

                    // The copy carries only identity and range fields, stamped with the current
                    // server IP; no other channel state goes into the migration list.
                    Channel moveChl = new Channel();
                    moveChl.SvrIP = Client.SvrIP;
                    moveChl.DevType = chl.DevType;
                    moveChl.DevID = chl.DevID;
                    moveChl.UnitID = chl.UnitID;
                    moveChl.ChlID = chl.ChlID;
                    moveChl.RealChlID = chl.RealChlID;
                    moveChl.ChgCurrRange = chl.ChgCurrRange;
                    moveChl.VoltRange = chl.VoltRange;

                    // One new Channel is added per source parallel channel, so the counts match,
                    // but each one holds only its charge-current range.
                    foreach (Channel chl2Parall in chl.ParallChls)
                    {
                        Channel parall = new Channel();
                        parall.ChgCurrRange = chl2Parall.ChgCurrRange;
                        moveChl.ParallChls.Add(parall);
                    }

                    // Auxiliary channels are copied with their type, device, unit and channel ids.
                    foreach (AuxChl auxChl in chl.ListAuxChl)
                    {
                        AuxChl newAux = new AuxChl();
                        newAux.DevType = auxChl.DevType;
                        newAux.DevID = auxChl.DevID;
                        newAux.UnitID = auxChl.UnitID;
                        newAux.ChlID = auxChl.ChlID;
                        newAux.RealChlID = chl.RealChlID;
                        moveChl.ListAuxChl.Add(newAux);
                    }

                    info.ListAllMoveChl.Add(moveChl);
                }

            }
            // Every row was set to Wait above, which is the status NextZwj looks for.
            NextZwj();
        }

        /// <summary>
        /// Backup runs through the same Wait queue as an upgrade. Count is set to 1 before the
        /// running check, so it is set even when the method returns early.
        /// </summary>
        private void StartBackupData()
        {
            Count = 1;
            if (IsRunningUpdate)
                return;

            if (!Client.Connected)
                throw new Exception(Resource.noConnectSvr);

            List<UpdateDevInfo> list = GetSelectRows();
            if (list.Count <= 0)
                throw new Exception(Resource.notSelectZwj);

            // The whole selection is checked before any status changes, so one failing row aborts
            // the backup for all rows.
            foreach (UpdateDevInfo info in list)
            {
                if (info.UpgradeStatus == UpdateZwjStatus.type.ChlRunning
                   || info.UpgradeStatus == UpdateZwjStatus.type.ChlWorking)
                    throw new Exception(Resource.chlWorkingWhenBackup);

                string ver = info.OldVerStr;
                ZWjVersion verType = GetZwjVerType(ver);
                int nSubVer = GetBinSubVer(ver);
                // A 4S 2.x version whose sub version from GetBinSubVer is below 11 cannot be
                // backed up: 10 throws, 11 passes.
                if (verType == ZWjVersion.ZWJ_4S_2X && nSubVer < 11)
                    throw new Exception(string.Format(ResourceN.ZwjBackupEnable,
                        info.OldDevType, info.DevId, ver));
            }

            // The parent is disabled only after every check has passed, so a throw above leaves it
            // enabled.
            _parent.SetEnable(false);

            foreach (UpdateDevInfo row in list)
            {
                SetStatus(row, UpdateZwjStatus.type.Wait, "");
            }

            NextZwj();
        }

        /// <summary>
        /// Recovery follows the same checks as backup but needs exactly one selected row, which it
        /// starts directly.
        /// </summary>
        private void StartRecovery()
        {
            Count = 1;
            if (IsRunningUpdate)
                return;

            if (!Client.Connected)
                throw new Exception(Resource.noConnectSvr);

            List<UpdateDevInfo> list = GetSelectRows();
            if (list.Count <= 0)
                throw new Exception(Resource.notSelectZwj);

            if (list.Count > 1)
                throw new Exception(Resource.selectOneZwjRecovery);

            foreach (UpdateDevInfo info in list)
            {
                if (info.UpgradeStatus == UpdateZwjStatus.type.ChlRunning
             || info.UpgradeStatus == UpdateZwjStatus.type.ChlWorking)
                    throw new Exception(Resource.chlNotFinishWhenRecoveryZwj);

                string ver = info.OldVerStr;
                ZWjVersion verType = GetZwjVerType(ver);
                int nSubVer = GetBinSubVer(ver);
                // Same sub-version limit as backup: 4S 2.x rows below 11 are refused.
                if (verType == ZWjVersion.ZWJ_4S_2X && nSubVer < 11)
                    throw new Exception(string.Format(ResourceN.ZwjRecoveryEnable,
                        info.OldDevType, info.DevId, ver));

            }

            LogFile.LogHit(string.Format("设备{0} 开始恢复数据", list[0].DevId));
            // Unlike the other flows, the single row goes straight to InitUpgradeClient without
            // being set to Wait or passing through NextZwj.
            InitUpgradeClient(list[0]);
        }
        /// <summary>
        /// Entry point of a normal, smooth or reserved upgrade. With bLoadUpgradeFile it reads
        /// _UpgradeFilePath on a background thread and continues in OnFinishLoad from there.
        /// Otherwise OnFinishLoad runs at once on the calling thread and uses whatever buffers are
        /// already loaded.
        /// </summary>
        public void StartUpgrade(bool bLoadUpgradeFile = true)
        {
            if (IsRunningUpdate)
                return;

            if (!Client.Connected)
                throw new Exception(Resource.noConnectSvr);

            List<UpdateDevInfo> list = GetSelectRows();
            if (list.Count <= 0)
                throw new Exception(Resource.notSelectZwj);

            if (bLoadUpgradeFile)
            {
                Thread thread = new Thread(RunLoadUpgradeFileThread);
                thread.IsBackground = true;
                thread.Start(_UpgradeFilePath);
            }
            else
            {
                OnFinishLoad(null);
            }
        }

        /// <summary>
        /// Background loader. Every exception is logged and its message is passed to OnFinishLoad,
        /// so a missing or invalid file ends in the same error handling as a failed check.
        /// </summary>
        private void RunLoadUpgradeFileThread(object objUpgradeFilePath)
        {
            try
            {
                //防止线程没有语言
                BTS.RefreshLanguage(BTS.Language, null, false);
                Load_UpgradeFile((string)objUpgradeFilePath);
                OnFinishLoad(null);
            }
            catch (Exception ex)
            {
                LogFile.LogErr(ex.ToString());
                OnFinishLoad(ex.Message);
            }
        }

        /// <summary>
        /// Returns early when _zwjBuf already holds data, so a new file is read only after a cancel
        /// or failure has set _zwjBuf back to null.
        /// </summary>
        private void Load_UpgradeFile(string strUpgradeFilePath)
        {
            //防重入
            if (null != _zwjBuf && _zwjBuf.Count() > 0)
                return;

            // NONE means a plain binary image whose device type comes from its embedded version.
            // The listed 4S and 6S types are archives. Any other type is only logged and leaves
            // _zwjBuf as it was.
            if (UpgradeFile4SVer == ZWjVersion.NONE)
            {
                _zwjBuf = Load_BinFile(strUpgradeFilePath, true);
            }
            else if (UpgradeFile4SVer == ZWjVersion.ZWJ_4S_2X
                || UpgradeFile4SVer == ZWjVersion.ZWJ_4S_8X
                || UpgradeFile4SVer == ZWjVersion.ZWJ_6S_0X
                || UpgradeFile4SVer == ZWjVersion.ZWJ_4S_4X
                || UpgradeFile4SVer == ZWjVersion.ZWJ_4S_5X
                || UpgradeFile4SVer == ZWjVersion.ZWJ_4S_N)
                Load_4S_2XFile(strUpgradeFilePath);
            else
                LogFile.LogErr(string.Format("暂不支持的文件类型:{0}", UpgradeFile4SVer));
        }

        /// <summary>
        /// Reads and header-checks the file through LoadZwjFile, then decodes a UInt32 at byte
        /// offset 512 into _ZwjBinVer. Returns null only when LoadZwjFile returns null.
        /// </summary>
        private byte[] Load_BinFile(string strUpgradeFilePath, bool bLoadDevType)
        {
            byte[] buf = LoadZwjFile(strUpgradeFilePath);
            if (null == buf)
                return null;
            int nPos = 512;
            _ZwjBinVer = EncodeDecodeBase.DecodeUInt32(buf.ToList(), ref nPos, false);

            // With bLoadDevType false, as for the boot image, NewDevType is left alone, but
            // _ZwjBinVer has still been overwritten by this file's value.
            if (!bLoadDevType)
                return buf;

            NewDevType = GetNewDevType(_ZwjBinVer);

            return buf;
        }

        /// <summary>
        /// Extracts the archive into TftpPath, picks NewDevType from UpgradeFile4SVer, and loads
        /// the extracted update.img into _zwjBuf. The relative paths below assume the archive
        /// layout that extraction produces.
        /// </summary>
        private void Load_4S_2XFile(string strUpgradeFilePath)
        {
            DecompressionUpgradeFile(TftpPath, strUpgradeFilePath);

            if (UpgradeFile4SVer == ZWjVersion.ZWJ_4S_2X)
                NewDevType = DevType.type.BTS8500;
            else if (UpgradeFile4SVer == ZWjVersion.ZWJ_4S_8X || UpgradeFile4SVer == ZWjVersion.ZWJ_6S_0X)
                NewDevType = DevType.type.BTS8550;
            else if (UpgradeFile4SVer == ZWjVersion.ZWJ_4S_4X)
                NewDevType = DevType.type.BTS8510;
            else if (UpgradeFile4SVer == ZWjVersion.ZWJ_4S_5X)
                NewDevType = DevType.type.BTS8560;
            else if (UpgradeFile4SVer == ZWjVersion.ZWJ_4S_N)
                NewDevType = DevType.type.BTSOther;
            else
                throw new Exception(string.Format("暂不支持的升级文件版本:{0}", UpgradeFile4SVer));


            // If update.img is missing, the FileStream constructor throws before the try, and the
            // exception reaches RunLoadUpgradeFileThread.
            string updateFile = Path.Combine(TftpPath, "release/update/update.img");
            FileStream fsReadData = new FileStream(updateFile, FileMode.Open, FileAccess.Read);
            BinaryReader br = new BinaryReader(fsReadData);
            try
            {
                long lngFileLength = fsReadData.Length;

                if (lngFileLength <= 0)
                    throw new Exception(Resource.upgradeFileEmpty);

                // The whole image is read at once. Its length is cast to int for ReadBytes.
                _zwjBuf = br.ReadBytes((int)lngFileLength);
            }
            finally
            {
                // Closing the BinaryReader also closes fsReadData, which it wraps.
                br.Close();
            }

            // Only BTS8500 needs the separate boot image. Load_BinFile applies the same header
            // check to it and replaces _ZwjBinVer with the boot file's version.
            if (NewDevType == DevType.type.BTS8500)
            {
                updateFile = Path.Combine(TftpPath, "release/cross_update/u-boot.bin");
                _bootBuf = Load_BinFile(updateFile, false);
            }

            StreamReader file = null;
            try
            {
                // checkv.img is optional. When it is absent, _Zwj4SBinVer keeps its previous
                // value, and a read error is logged instead of failing the load.
                updateFile = Path.Combine(TftpPath, "release/checkv.img");
                if (File.Exists(updateFile))
                {
                    file = new StreamReader(updateFile, Encoding.Default);

                    // Only the first line is used as the package's version string.
                    _Zwj4SBinVer = file.ReadLine();
                }
            }
            catch (Exception ex)
            {
                LogFile.LogErr(string.Format("Load4SCheckv {0}", ex.ToString()));
            }
            finally
            {
                if (null != file) file.Close();
            }
        }

        /// <summary>
        /// Runs after loading, on the loader thread or on the caller's. Passing a non-empty strErr
        /// turns the load failure into an exception so that it reaches the shared catch, which
        /// clears the buffers, re-enables the parent and shows the message.
        /// </summary>
        private void OnFinishLoad(string strErr)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(strErr))
                    throw new Exception(strErr);

                List<UpdateDevInfo> list = GetSelectRows();
                // Normal upgrade: any row whose channels are running or working blocks the entire
                // batch.
                if (Typee == Type.UpgradeNormal)
                {
                    foreach (UpdateDevInfo info in list)
                    {
                        if (info.UpgradeStatus == UpdateZwjStatus.type.ChlRunning
                       || info.UpgradeStatus == UpdateZwjStatus.type.ChlWorking)
                            throw new Exception(Resource.chlNotFinishWhenUpgradeZwj);

                        // When the device type changes, an online device already registered under
                        // the new type with the same id would clash, so the batch is refused.
                        if (info.OldDevType != NewDevType)
                        {
                            Device oldDev = Client.LookForDev(NewDevType, info.DevId);
                            if (oldDev != null && oldDev.IsOnline)
                                throw new Exception(string.Format(ResourceN.devExist,
                                  info.OldDevType, info.DevId, NewDevType, info.DevId));
                        }
                    }
                }
                else if (Typee == Type.UpgradeSmooth)
                {
                    // A binary version of 100 is refused for smooth upgrades.
                    if (_ZwjBinVer == 100)
                        throw new Exception(Resource.binFileCanNotUpgrade);

                    foreach (UpdateDevInfo info in list)
                    {
                        if (info.UpgradeStatus == UpdateZwjStatus.type.ChlRunning
                            || info.UpgradeStatus == UpdateZwjStatus.type.ChlWorking)
                            throw new Exception(Resource.chlWorkingWhenUpgradeSmooth);

                        // Compares enum values: a row whose old type orders above the new type
                        // cannot be upgraded smoothly.
                        if (NewDevType < info.OldDevType)
                            throw new Exception(string.Format(Resource2.UpgradeUnable, info.OldDevType, NewDevType));

                        if (info.OldDevType != NewDevType)
                        {
                            Device oldDev = Client.LookForDev(NewDevType, info.DevId);
                            if (oldDev != null && oldDev.IsOnline)
                                throw new Exception(string.Format(ResourceN.devExist,
                                  info.OldDevType, info.DevId, NewDevType, info.DevId));
                        }
                    }
                }


                // Every row gets the package's target type and versions before
                // CompareUpgradeVersionTypes runs, which reads the row together with the package
                // details.
                foreach (UpdateDevInfo row in list)
                {
                    row.NewDevType = NewDevType;
                    row.ZwjBinVer = ZwjBinVer;
                    row.Zwj4SBinVer = Zwj4SBinVer;
                }

                bool bBack = false;
                // bBack is shared across rows: if the comparison sets it for any row, the rollback
                // prompt below covers the whole batch.
                foreach (UpdateDevInfo row in list)
                {
                    CompareUpgradeVersionTypes(row, ref bBack, UpgradeFile4SVer, _Zwj4SBinVer, _UpgradeFilePath);
                }

                // Direct upgrade types are read from each row's UpdateTypee after the comparison.
                // A single matching row is enough to show the tip once.
                if (Typee == Type.UpgradeNormal)
                {
                    bool bShowTip = false;
                    foreach (UpdateDevInfo row in list)
                    {
                        UpdateDevInfo.UpdateType ut = row.UpdateTypee;

                        if (ut == UpdateDevInfo.UpdateType.ZWJ_8X_To_8X
                            || ut == UpdateDevInfo.UpdateType.ZWJ_4S_1X_To_2X
                            || ut == UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_2X)
                        {
                            bShowTip = true;
                            break;
                        }
                    }

                    // Cancelling clears both buffers, so the next StartUpgrade reloads the file.
                    if (bShowTip && !_parent.ShowMessageBox(Resource.UpgradeDirectTip, true))
                    {
                        _zwjBuf = null;
                        _bootBuf = null;
                        _parent.SetEnable(true);
                        return;
                    }
                }



                if (bBack)
                {
                    // A reserved upgrade only logs the rollback and does not ask.
                    if (Typee == Type.reserve)
                        LogFile.LogHit(string.Format("预约升级版本回退"));
                    else if (!_parent.ShowMessageBox(Resource.zwjVerBackTip, true))
                    {
                        _zwjBuf = null;
                        _bootBuf = null;
                        _parent.SetEnable(true);
                        return;
                    }
                }

                // From here on every selected row is committed: all are set to Wait.
                _parent.SetEnable(false);

                foreach (UpdateDevInfo row in list)
                {
                    SetStatus(row, UpdateZwjStatus.type.Wait, "");
                }

                // A reserved run moves to reserveWait and lets the parent decide when to start,
                // while any other type starts the queue immediately.
                if (Typee == Type.reserve)
                {
                    Typee = Type.reserveWait;
                    _parent.OnReserveStart();
                }
                else
                {
                    NextZwj();
                }

            }
            catch (Exception ex)
            {
                // Any failure in the checks above drops the loaded buffers so that a later start
                // reads the file again.
                _zwjBuf = null;
                _bootBuf = null;
                LogFile.LogHit(ex.ToString());
                _parent.SetEnable(true);
                _parent.ShowMessageBox(ex.Message, false);
            }
        }

        /// <summary>
        /// Allows 1.x to 2.x only from 4S_1.2.26: the first three version parts must be "4S_1"
        /// (case-insensitive), "2" and "26". The package must also have produced a non-blank checkv
        /// version.
        /// </summary>
        public void Check1XTo2XVersion(string[] strOldSubVers, Device dev, UpdateDevInfo updateInfo)
        {
            // Fewer than three parts cannot be compared, and the check fails before any indexing.
            if (strOldSubVers.Count() < 3)
            {
                LogFile.LogErr("升级前版本信息解析错误");
                throw new Exception(string.Format(ResourceN.ZwjUpgradeEnable, dev.DevType, dev.DevID, "4S_1", "4S_2"));
            }
            if (strOldSubVers[0].ToUpper() != "4S_1"
                || strOldSubVers[1] != "2"
                || strOldSubVers[2] != "26")
            {
                LogFile.LogErr("1.X升级2.X旧只能为4S_1.2.26.XXXX");
                throw new Exception(string.Format(ResourceN.Zwj1xTo2xErr, dev.DevType, dev.DevID,
                    (strOldSubVers[0] + "." + strOldSubVers[1] + "." + strOldSubVers[2]), "4S_2"));
            }

            if (string.IsNullOrWhiteSpace(updateInfo.Zwj4SBinVer))
            {
                LogFile.LogErr("升级包解压后checkv.img文件信息为空");
                throw new Exception(string.Format(ResourceN.ZwjUpgradeEnable, dev.DevType, dev.DevID, "4S_1", updateInfo.NewVerInfo.Version));
            }
        }

        /// <summary>
        /// Allows 2.x to 4.x only when the old version is at least 2.15.9 and the new one is at
        /// least 4.0.0.8. Non-numeric version parts make int.Parse throw.
        /// </summary>
        public void Check2XTo4XVersion(string[] strOldSubVers, Device dev, UpdateDevInfo updateInfo)
        {
            if (strOldSubVers.Count() < 3)
            {
                LogFile.LogErr("升级前版本信息解析错误");
                throw new Exception(string.Format(ResourceN.ZwjUpgradeEnable, dev.DevType, dev.DevID, "4S_2", "4S_4"));
            }
            string[] newVers = updateInfo.NewVerInfo.Version.Split('_');
            if (newVers.Count() < 2)
            {
                LogFile.LogErr("升级后版本信息解析错误");
                throw new Exception(string.Format(ResourceN.ZwjUpgradeEnable, dev.DevType, dev.DevID, "4S_2", "4S_4"));
            }
            string[] newSubVers = newVers[1].Split('.');
            if (newSubVers.Count() < 4)
            {
                LogFile.LogErr("升级后版本信息解析错误");
                throw new Exception(string.Format(ResourceN.ZwjUpgradeEnable, dev.DevType, dev.DevID, "4S_2", "4S_4"));
            }
            string newVer = newVers[0] + "_" + newSubVers[0];

            if (strOldSubVers[0].ToUpper() != "4S_2" || newVer.ToUpper() != "4S_4")
            {
                throw new Exception(string.Format(ResourceN.ZwjUpgradeEnable, dev.DevType, dev.DevID, strOldSubVers[0], newVer));
            }

            // The old parts are indexed from 1 because part 0 holds the "4S_2" prefix.
            int oldTwo = int.Parse(strOldSubVers[1]);
            int oldThree = int.Parse(strOldSubVers[2]);
            //老版本为2.15.9前 不能直接升级到4.X
            if (oldTwo <= 15)
            {
                // Tracing the check: 15.9 passes, 15.8 throws, 14.x throws, and any second part of
                // 16 or more skips it.
                if (oldTwo != 15 || oldThree < 9)
                {
                    throw new Exception(string.Format(ResourceN.Zwj2xTo4xOldErr, dev.DevType, dev.DevID, (strOldSubVers[0] + "." + strOldSubVers[1] + "." + strOldSubVers[2]), "4.X"));
                }
            }

            int newTwo = int.Parse(newSubVers[1]);
            int newThree = int.Parse(newSubVers[2]);
            int newFour = int.Parse(newSubVers[3]);
            //升级后的版本必须大于等于4.0.0.8
            if (newTwo < 1)
            {
                if (newTwo != 0 || newThree < 1)
                {
                    if (newTwo != 0 || newThree != 0 || newFour < 8)
                    {
                        throw new Exception(string.Format(ResourceN.Zwj2xTo4xNewErr, dev.DevType, dev.DevID, "2.X", (newVer + "." + newSubVers[1] + "." + newSubVers[2] + "." + newSubVers[3])));
                    }
                }
            }
        }
        /// <summary>
        /// Allows 4.x to 5.x only from an old version of at least 4.3.1. Apart from its "4S_5"
        /// prefix, the new version is only checked for parsing into four parts.
        /// </summary>
        public void Check4XTo5XVersion(string[] strOldSubVers, Device dev, UpdateDevInfo updateInfo)
        {
            if (strOldSubVers.Count() < 3)
            {
                LogFile.LogErr("升级前版本信息解析错误");
                throw new Exception(string.Format(ResourceN.ZwjUpgradeEnable, dev.DevType, dev.DevID, "4S_4", "4S_5"));
            }
            string[] newVers = updateInfo.NewVerInfo.Version.Split('_');
            if (newVers.Count() < 2)
            {
                LogFile.LogErr("升级后版本信息解析错误");
                throw new Exception(string.Format(ResourceN.ZwjUpgradeEnable, dev.DevType, dev.DevID, "4S_4", "4S_5"));
            }
            string[] newSubVers = newVers[1].Split('.');
            if (newSubVers.Count() < 4)
            {
                LogFile.LogErr("升级后版本信息解析错误");
                throw new Exception(string.Format(ResourceN.ZwjUpgradeEnable, dev.DevType, dev.DevID, "4S_4", "4S_5"));
            }
            string newVer = newVers[0] + "_" + newSubVers[0];

            if (strOldSubVers[0].ToUpper() != "4S_4" || newVer.ToUpper() != "4S_5")
            {
                throw new Exception(string.Format(ResourceN.ZwjUpgradeEnable, dev.DevType, dev.DevID, strOldSubVers[0], newVer));
            }

            int oldTwo = int.Parse(strOldSubVers[1]);
            int oldThree = int.Parse(strOldSubVers[2]);
            //老版本为4.3.1前 不能直接升级到5.X
            if (oldTwo <= 3)
            {
                // Tracing: 3.1 passes, 3.0 throws, 2.x throws, and 4.x or later skips the check.
                if (oldTwo != 3 || oldThree < 1)
                {
                    throw new Exception(string.Format(ResourceN.Zwj4xTo5xErr, dev.DevType, dev.DevID, (strOldSubVers[0] + "." + strOldSubVers[1] + "." + strOldSubVers[2]), "5.X"));
                }
            }
        }

        /// <summary>
        /// Extracts every archive entry into strZWjAcceptCatalog one index at a time. The using
        /// block disposes the extractor even if an extraction throws.
        /// </summary>
        public void DecompressionUpgradeFile(string strZWjAcceptCatalog, string strUpgradeFilePath)
        {
            LogFile.LogHit(string.Format("解压升级文件{0}到{1}", strUpgradeFilePath, strZWjAcceptCatalog));
            using (SevenZipExtractor
                  szp = new SevenZipExtractor(strUpgradeFilePath))
            {
                int n = szp.ArchiveFileData.Count;
                for (int i = 0; i < n; ++i)
                    szp.ExtractFiles(strZWjAcceptCatalog, szp.ArchiveFileData[i].Index);
            }
        }

        /// <summary>
        /// Reads an entire binary image and checks its header bytes, throwing on a file of 28 bytes
        /// or fewer and on a bad header. The finally block closes both the reader and the stream on
        /// every path.
        /// </summary>
        public byte[] LoadZwjFile(string strUpgradeFilePath)
        {
            FileStream fsReadData = null;
            BinaryReader br = null;
            try
            {
                fsReadData = new FileStream(strUpgradeFilePath, FileMode.Open, FileAccess.Read);
                br = new BinaryReader(fsReadData);
                long lngFileLength = fsReadData.Length;

                if (lngFileLength <= 28)
                    throw new Exception(Resource.upgradeFileEmpty);

                byte[] buf = br.ReadBytes((int)lngFileLength);

                // Checks the bytes at offsets 3, 7, 11, 15, 19 and 27, skipping 23. Each must be
                // 0xea or 0xe5, otherwise the file is rejected.
                for (int nPos = 3; nPos < 28; nPos += 4)
                {
                    if (nPos == 23) continue;

                    if (buf[nPos] != 0xea && buf[nPos] != 0xe5)
                        throw new Exception(Resource.upgradeFileInvalid);
                }

                return buf;

            }
            finally
            {
                if (br != null) br.Close();
                if (fsReadData != null) fsReadData.Close();
            }
        }
        /// <summary>
        /// Central status setter. It writes the status and tooltip, adjusts progress, logs real
        /// changes, and on Finish or Failed advances the queue and disposes the row's upgrade
        /// client.
        /// </summary>
        public void SetStatus(UpdateDevInfo row, UpdateZwjStatus.type t, string strToolTip = "")
        {
            // Depends on enum order: any status ranked after Failed is ignored unless a run is
            // active. The log line shows the row's current status, not the one requested.
            if (t > UpdateZwjStatus.type.Failed && !_isRunningUpdate)
            {
                LogFile.LogErr(string.Format("设置设备{0} 状态为{1}失败，当前未启动升级", row.DevId, row.UpgradeStatus));
                return;
            }

            bool bRecord = false;
            // bRecord is set only on an actual change, so repeated calls with the same status do
            // not log again or start a second restart thread.
            if (row.UpgradeStatus != t)
                bRecord = true;

            row.UpgradeStatus = t;
            row.ToolTip = strToolTip;


            // Failed, ChlRunning and ChlWorking keep the last progress value. Finish sets 100, and
            // any other status resets it to 0.
            if (t != UpdateZwjStatus.type.Failed
                && t != UpdateZwjStatus.type.ChlRunning
                && t != UpdateZwjStatus.type.ChlWorking)
            {
                if (t == UpdateZwjStatus.type.Finish)
                {
                    row.Progress = 100;
                    CheckFinish();
                }
                else
                    row.Progress = 0;
            }


            if (bRecord)
                LogFile.LogHit(string.Format("设备{0} 设置状态为{1} {2}", row.DevId, row.UpgradeStatus, strToolTip));

            // NextZwj runs before the client is disposed, so the freed slot is filled by the next
            // Wait row. GetUpgradingCount is expected not to count this row any more.
            if (t == UpdateZwjStatus.type.Finish || t == UpdateZwjStatus.type.Failed)
            {
                NextZwj();
                if (row.ClientUpgrade != null)
                {
                    row.ClientUpgrade.Dispose();
                    row.ClientUpgrade = null;
                }
            }

            // _isFailed is set and never cleared here, so one failed row marks the whole run as
            // failed in CheckFinish.
            if (t == UpdateZwjStatus.type.Failed)
            {
                _isFailed = true;
                CheckFinish();
            }

            Refresh();

            // These upgrade types need the device restarted afterwards. That happens on a
            // background thread so the caller is not blocked by the delay.
            if (bRecord && t == UpdateZwjStatus.type.Finish)
            {
                if (row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_4X
                    || row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_4X_To_5X
                    || row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_To_8X)
                {
                    Thread thread = new Thread(RunThreadRestartDev);
                    thread.IsBackground = true;
                    thread.Start(row);
                }
            }
        }

        /// <summary>
        /// Waits five seconds, then sends the restart under the row's new device type. Errors are
        /// logged only, so a failed restart does not change the row's status.
        /// </summary>
        void RunThreadRestartDev(object objRow)
        {
            try
            {
                Thread.Sleep(5000);
                UpdateDevInfo row = (UpdateDevInfo)objRow;
                _client.SendRestartZwj(row.NewDevType, row.DevId);
            }
            catch (Exception ex) { LogFile.LogErr(ex.ToString()); }
        }

        /// <summary>
        /// Raises OnUpgradeResult carrying _fixID, but only when a handler is attached. The error
        /// code is logged whenever bSuccess is false.
        /// </summary>
        protected void SendUpgradeResult(bool bSuccess, string strErrCode = "")
        {
            if (!bSuccess)
                LogFile.LogErr(strErrCode);

            if (OnUpgradeResult != null)
            {
                EventUpgradeResult ev = new EventUpgradeResult();
                ev.FixID = _fixID;
                ev.Success = bSuccess;
                ev.ErrCode = strErrCode;
                OnUpgradeResult(this, ev);
            }
        }

        protected void UpdateProgress(UpdateDevInfo row, int nProgress)
        {
            // Only the upper bound is clamped: 130 becomes 100, while a negative value is stored
            // as it is.
            if (nProgress > 100)
                nProgress = 100;

            row.Progress = nProgress;
            Refresh();
        }

        /// <summary>
        /// Starts Wait rows until the number of upgrading rows reaches _count. It is called again
        /// from SetStatus whenever a row finishes or fails.
        /// </summary>
        public void NextZwj()
        {
            // Set before any row starts, so SetStatus accepts statuses after Failed for the rows
            // launched below.
            _isRunningUpdate = true;

            Refresh();


            // Both reserve states become reserveRunning once the queue actually starts.
            if (Typee == Type.reserve) Typee = Type.reserveRunning; else if (Type.reserveWait == Typee) Typee = Type.reserveRunning;

            List<UpdateDevInfo> list = GetSelectRows();
            // The count includes rows already in progress. With _count 3 and one row upgrading, at
            // most two more Wait rows start here.
            int n = GetUpgradingCount();
            foreach (UpdateDevInfo row in list)
            {
                if (n >= _count)
                    break;

                if (row.UpgradeStatus == UpdateZwjStatus.type.Wait)
                {
                    ++n;
                    LogFile.LogHit(string.Format("设备{0} 启动升级", row.DevId));
                    InitUpgradeClient(row);
                    Thread.Sleep(200);//太密集会抢死
                }
            }

            CheckFinish();
        }


        /// <summary>
        /// Dispatches on the row's UpdateTypee, which OnFinishLoad's version comparison has
        /// settled. 8X rows get the image directly over the client connection, older 4S 2.x rows
        /// are pointed at the TFTP directory, most other known types go to RunSetDevInfo, and
        /// unknown types fail.
        /// </summary>
        public void RunUpgradeDirect(UpdateDevInfo row)
        {
            List<Channel> listChl = _client.LookForChls(row.OldDevType, row.DevId);

            if (row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_8X_To_8X)
            {
                //升级,先发绑定
                _client.SendResetChlStatus(listChl, true);

                //8000的boot过小且使用tftp无法立刻升级，因此连接后直接UDP 升级
                var buf = new byte[_zwjBuf.Count()];
                // Each device works on its own copy, so writing a GUID into it leaves _zwjBuf
                // unchanged for the next device.
                Array.Copy(_zwjBuf, buf, _zwjBuf.Count());
                BinGuid guid = new BinGuid();
                // When EnableGuid accepts the buffer at offset 348, a new GUID structure is
                // converted to bytes and 27 of them are written at offset 4096 of the copy.
                if (guid.EnableGuid(buf, 348))
                {
                    var objGuid = guid.GetGuid();
                    Array.Copy(StructChange.StructToBytes(objGuid), 0, buf, 4096, 27);
                    LogFile.LogHit(string.Format("设备{0}-{1}自动生成GUID:{2}", row.OldDevType, row.DevId, StrChg.BufToStr16(objGuid.btGuid, false)));
                }

                SetStatus(row, UpdateZwjStatus.type.SendFile, string.Empty);
                _client.SendUpdateZwj((byte)row.OldDevType, row.DevId, buf);
            }
            else if (row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_1X_To_2X
                || row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_2X)
            {
                // A 2.x to 2.x row whose old sub version is 11 or higher uses RunSetDevInfo. Lower
                // sub versions, and every 1.x row, take the TFTP path.
                if (row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_2X && GetZwjOldSubVer(row) >= 11)
                {
                    RunSetDevInfo(row, row.OldDevType, false);
                }
                else
                {
                    if (row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_1X_To_2X)
                    {
                        //升级,先发绑定
                        _client.SendResetChlStatus(listChl, true);
                    }

                    // The status is set before the TFTP directory and port are sent to the device.
                    SetStatus(row, UpdateZwjStatus.type.SetTftp, string.Empty);
                    _client.SendSetTftp(row.OldDevType, row.DevId, FtpUpgradeType.UpgradeType.zwjFolder, TftpDir, TFTP_PORT);
                    LogFile.LogHit(string.Format("设备{0} 发送TFTP路径：{1}", row.DevId, TftpDir));
                }
            }
            else if (row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_4X_To_4X
                || row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_4X)
            {
                RunSetDevInfo(row, row.OldDevType, false);
            }
            else if (row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_5X
               || row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_4X_To_5X
                || row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_5X_To_5X)
            {
                RunSetDevInfo(row, row.OldDevType, false);
            }
            else if (row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_N_To_N)
            {
                RunSetDevInfo(row, row.OldDevType, false);
            }
            else if (row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_4S_8X_To_8X
               || row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_6S_0X_To_0X)
            {
                RunSetDevInfo(row, row.OldDevType, false);
            }
            else
            {
                // Marking the row Failed also starts the next Wait row and sets the run's failed
                // flag through SetStatus.
                SetStatus(row, UpdateZwjStatus.type.Failed, Resource.unableUpdateToNewVersion);
            }

            return;
        }
    }
}
