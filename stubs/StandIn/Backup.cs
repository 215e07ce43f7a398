// Stand-in server: its middle-machine backup service (the UpgradeZwjClient side, packets Cmd 130-142).
// Backups are kept per device ID under a name "<yyyyMMddHHmmss>_<version the machine ran>", each file
// with the CRC the machine gave for it; recovery hands out the backup set as current and writes its
// files back to the machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using Network;
using UPGRADE_ZWJ;

namespace StandIn
{
    public class BackupSet
    {
        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();
        public Dictionary<string, uint> Crcs { get; } = new Dictionary<string, uint>();
    }

    public partial class Server
    {
        private const int ChunkSize = 4096;
        private const int NamesPerPage = 8;
        private const int VersionsPerPage = 4;

        // device ID -> backup name -> files
        public Dictionary<ushort, Dictionary<string, BackupSet>> Backups { get; } = new Dictionary<ushort, Dictionary<string, BackupSet>>();
        // device ID -> the backup handed out (the last one made, or the one set by recovery)
        public Dictionary<ushort, string> CurrentBackup { get; } = new Dictionary<ushort, string>();
        // the device each backup connection works for, and the file it is writing back
        private readonly Dictionary<OnLine, ushort> _connDev = new Dictionary<OnLine, ushort>();
        private readonly Dictionary<OnLine, MemoryStream> _writeBack = new Dictionary<OnLine, MemoryStream>();

        public void AttachBackup(UpgradeZwjClient client)
        {
            Attach(client);
            client.SetConnected(true);
            // Connecting takes a moment: OnLine comes after the caller has attached its handler.
            Later(20, () => Post(client, new NetEvent { MsgType = NetEvent.type.OnLine }));
        }

        public BackupSet BackupOf(ushort devID, string name)
        {
            Dictionary<string, BackupSet> sets;
            if (!Backups.TryGetValue(devID, out sets)) Backups[devID] = sets = new Dictionary<string, BackupSet>();
            BackupSet set;
            if (!sets.TryGetValue(name, out set)) sets[name] = set = new BackupSet();
            return set;
        }

        // A backup of the machine's present files, as the devices file names it.
        private void AddBackup(Machine m, string name)
        {
            var set = BackupOf(m.Device.DevID, name);
            foreach (var f in m.FlashFiles())
            {
                set.Files[f.Key] = f.Value;
                set.Crcs[f.Key] = Crc(f.Value);
            }
            CurrentBackup[m.Device.DevID] = name;
        }

        private static uint Crc(byte[] data)
        {
            var crc = new Crc32();
            crc.CalcCrc32(data, 0);
            return crc.Get();
        }

        private void OnBackupPacket(UpgradeZwjClient from, object packet)
        {
            var p = (Packet)packet;
            if (p.DevID != 0) _connDev[from] = p.DevID;
            else if (_connDev.ContainsKey(from)) p.DevID = _connDev[from];
            Machine m = FindMachine((DevType.type)p.DevType, p.DevID);
            // Packets up to 133 and 141 go on to the machine, the others are the server's own.
            bool toMachine = p.Cmd <= 133 || p.Cmd == 141;
            PacketResp resp = toMachine && (m == null || !m.Device.IsOnline) ? new PacketResp { Result = 1 } : Answer(from, m, p);
            resp.Cmd = p.Cmd;
            Post(from, new NetEvent { MsgType = NetEvent.type.Resp, Msg1 = resp, DevType = p.DevType, DevID = p.DevID });
        }

        private PacketResp Answer(OnLine from, Machine m, Packet packet)
        {
            string version;
            CurrentBackup.TryGetValue(packet.DevID, out version);
            if (packet is PacketSetDevInfo)
            {
                return new PacketSetDevInfoResp { MaxTestID = m.Channels.Select(c => c.TestID).DefaultIfEmpty(0u).Max() };
            }
            if (packet is PacketSetRemarkInfo)
            {
                m.Remark = StrChg.ByteToStr(((PacketSetRemarkInfo)packet).Remark, true);
                return new PacketSetRemarkInfoResp();
            }
            if (packet is PacketGetZwjSn)
            {
                return new PacketGetZwjSnResp { SN = StrChg.StrToByte(m.Serial) };
            }
            var names = packet as PacketGetBackupFileName;
            if (names != null)
            {
                // All flash files are device information; the other file types hold none. A listing from the
                // start begins a new backup.
                var files = names.FileType == 1 ? m.FlashFiles() : new Dictionary<string, byte[]>();
                if (names.FileType == 1 && names.GottonFileInfoNum == 0)
                    CurrentBackup[m.Device.DevID] = DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + m.Device.ZwjVer;
                var r = new PacketGetBackupFileNameResp { TotalFileInfoNum = (uint)files.Count };
                r.ListFileInfo.AddRange(files.Skip((int)names.GottonFileInfoNum).Take(NamesPerPage)
                    .Select(f => new PacketGetBackupFileNameResp.FileInfo { FileName = StrChg.StrToByte(f.Key), FileLen = (uint)f.Value.Length }));
                return r;
            }
            var get = packet as PacketGetZwjBackupFile;
            if (get != null)
            {
                // The machine uploads the part of the file, then its CRC, to the backup being made.
                string name = StrChg.ByteToStr(get.FileName, true);
                byte[] data;
                var r = new PacketGetZwjBackupFileResp { DataType = get.DataType, Offset = get.Offset };
                if (version == null || !m.FlashFiles().TryGetValue(name, out data) || data.Length != get.FileLen)
                {
                    r.Result = 2;
                    return r;
                }
                var set = BackupOf(m.Device.DevID, version);
                if (get.DataType == CmdDefine.DATA_TYPE.DATA_TYPE_第一部分)
                {
                    int n = (int)Math.Min(ChunkSize, Math.Max(0, data.Length - (int)get.Offset));
                    byte[] old;
                    set.Files.TryGetValue(name, out old);
                    var merged = new byte[Math.Max(old == null ? 0 : old.Length, (int)get.Offset + n)];
                    if (old != null && get.Offset > 0) Array.Copy(old, merged, Math.Min(old.Length, merged.Length));
                    Array.Copy(data, get.Offset, merged, get.Offset, n);
                    set.Files[name] = merged;
                    r.FileDataLen = (uint)n;
                }
                else
                {
                    set.Crcs[name] = Crc(data);
                    byte[] stored;
                    r.Result = (byte)(set.Files.TryGetValue(name, out stored) && Crc(stored) == Crc(data) ? 0 : 3);
                }
                return r;
            }
            var svr = packet as PacketGetSvrBackupFile;
            if (svr != null)
            {
                // A file of the current backup: data parts, then the CRC kept for it.
                byte[] stored = null;
                string name = StrChg.ByteToStr(svr.FileName, true);
                if (version != null) BackupOf(svr.DevID, version).Files.TryGetValue(name, out stored);
                var r = new PacketGetSvrBackupFileResp { DataType = svr.DataType, Offset = svr.Offset };
                if (stored == null) r.Result = 2;
                else if (svr.DataType == CmdDefine.DATA_TYPE.DATA_TYPE_第一部分)
                    r.FileData = stored.Skip((int)svr.Offset).Take(ChunkSize).ToArray();
                else
                    r.FileData = BitConverter.GetBytes(BackupOf(svr.DevID, version).Crcs[name]);
                return r;
            }
            if (packet is PacketGetSvrFileVersion)
            {
                Dictionary<string, BackupSet> sets;
                var r = new PacketGetSvrFileVersionResp();
                if (Backups.TryGetValue(packet.DevID, out sets))
                    r.ListVersion.AddRange(sets.Keys.OrderBy(k => k).Skip((int)((PacketGetSvrFileVersion)packet).GottonVersionNum).Take(VersionsPerPage).Select(StrChg.StrToByte));
                return r;
            }
            var cur = packet as PacketSetCurSvrFileVersion;
            if (cur != null)
            {
                Dictionary<string, BackupSet> sets;
                string name = StrChg.ByteToStr(cur.FileVersion, true);
                if (!Backups.TryGetValue(cur.DevID, out sets) || !sets.ContainsKey(name)) return new PacketSetCurSvrFileVersionResp { Result = 1 };
                CurrentBackup[cur.DevID] = name;
                return new PacketSetCurSvrFileVersionResp();
            }
            var list = packet as PacketGetSvrBackupFileName;
            if (list != null)
            {
                var r = new PacketGetSvrBackupFileNameResp();
                if (version == null) r.Result = 1;
                else r.ListFileInfo.AddRange(BackupOf(list.DevID, version).Files.Skip((int)list.GottonFileNameNum).Take(NamesPerPage)
                    .Select(f => new PacketGetBackupFileNameResp.FileInfo { FileName = StrChg.StrToByte(f.Key), FileLen = (uint)f.Value.Length }));
                return r;
            }
            var write = packet as PacketSetZwjBackupFile;
            if (write != null) return WriteBack(from, m, write);
            return new PacketResp { Result = 1 };
        }

        // Writing files back to a 1X machine: data parts, the file's CRC (checked, then the file is written
        // to the machine's flash), and after the last file FINISH, upon which the machine restarts.
        private PacketResp WriteBack(OnLine from, Machine m, PacketSetZwjBackupFile w)
        {
            var r = new PacketSetZwjBackupFileResp { FileEndFlag = w.FileEndFlag, Offset = w.Offset, FileDataLen = (uint)w.FileData.Length };
            MemoryStream buf;
            if (!_writeBack.TryGetValue(from, out buf) || w.FileEndFlag == CmdDefine.END_FLAG.MIDDLE && w.Offset == 0) _writeBack[from] = buf = new MemoryStream();
            switch (w.FileEndFlag)
            {
                case CmdDefine.END_FLAG.MIDDLE:
                    buf.Position = w.Offset;
                    buf.Write(w.FileData, 0, w.FileData.Length);
                    break;
                case CmdDefine.END_FLAG.END:
                    string name = StrChg.ByteToStr(w.FileName, true);
                    if (m == null || m.FlashDir == null || w.FileData.Length < 4 || BitConverter.ToUInt32(w.FileData, 0) != Crc(buf.ToArray()))
                    {
                        r.Result = 3;
                        break;
                    }
                    string path = Path.Combine(m.FlashDir, name.Substring(name.StartsWith("/flash/") ? 7 : 0).TrimStart('/'));
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, buf.ToArray());
                    _writeBack.Remove(from);
                    break;
                case CmdDefine.END_FLAG.FINISH:
                    // The machine restarts a moment after it answered.
                    if (m != null) Later(100, () => Restart(m, m.Device.ZwjVer, m.Device.DevType));
                    break;
            }
            return r;
        }
    }
}
