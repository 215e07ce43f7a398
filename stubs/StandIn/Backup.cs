// Stand-in server: its middle-machine backup service (the UpgradeZwjClient side, packets Cmd 130-142).
// Backups are kept per device ID and per version (a backup run stores the machine's flash files under
// the version the machine runs).
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Network;
using UPGRADE_ZWJ;

namespace StandIn
{
    public partial class Server
    {
        private const int ChunkSize = 4096;
        private const int NamesPerPage = 8;

        // device ID -> version -> file name -> bytes
        public Dictionary<ushort, Dictionary<string, Dictionary<string, byte[]>>> Backups { get; } = new Dictionary<ushort, Dictionary<string, Dictionary<string, byte[]>>>();
        // device ID -> the version whose backup is handed out (the last one made, or the one set by recovery)
        public Dictionary<ushort, string> CurrentBackup { get; } = new Dictionary<ushort, string>();

        public void AttachBackup(UpgradeZwjClient client)
        {
            Attach(client);
            client.SetConnected(true);
            // Connecting takes a moment: OnLine comes after the caller has attached its handler.
            System.Threading.Tasks.Task.Delay(20).ContinueWith(t => Post(client, new NetEvent { MsgType = NetEvent.type.OnLine }));
        }

        private Dictionary<string, byte[]> BackupOf(ushort devID, string version)
        {
            Dictionary<string, Dictionary<string, byte[]>> byVersion;
            if (!Backups.TryGetValue(devID, out byVersion)) Backups[devID] = byVersion = new Dictionary<string, Dictionary<string, byte[]>>();
            Dictionary<string, byte[]> files;
            if (!byVersion.TryGetValue(version, out files)) byVersion[version] = files = new Dictionary<string, byte[]>();
            return files;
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
            Machine m = FindMachine((DevType.type)p.DevType, p.DevID);
            // Packets up to 133 and 141 go on to the machine, the others are the server's own.
            bool toMachine = p.Cmd <= 133 || p.Cmd == 141;
            PacketResp resp = toMachine && (m == null || !m.Device.IsOnline) ? new PacketResp { Result = 1 } : Answer(m, packet);
            resp.Cmd = p.Cmd;
            Post(from, new NetEvent { MsgType = NetEvent.type.Resp, Msg1 = resp, DevType = p.DevType, DevID = p.DevID });
        }

        private PacketResp Answer(Machine m, object packet)
        {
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
                // All flash files are device information; the other file types hold none.
                var files = names.FileType == 1 ? m.FlashFiles() : new Dictionary<string, byte[]>();
                var r = new PacketGetBackupFileNameResp { TotalFileInfoNum = (uint)files.Count };
                r.ListFileInfo.AddRange(files.Skip((int)names.GottonFileInfoNum).Take(NamesPerPage)
                    .Select(f => new PacketGetBackupFileNameResp.FileInfo { FileName = StrChg.StrToByte(f.Key), FileLen = (uint)f.Value.Length }));
                return r;
            }
            var get = packet as PacketGetZwjBackupFile;
            if (get != null)
            {
                // The machine uploads the part of the file to the server's backup of its version.
                string name = StrChg.ByteToStr(get.FileName, true);
                byte[] data;
                var r = new PacketGetZwjBackupFileResp { DataType = get.DataType, Offset = get.Offset };
                if (!m.FlashFiles().TryGetValue(name, out data) || data.Length != get.FileLen)
                {
                    r.Result = 2;
                    return r;
                }
                var store = BackupOf(m.Device.DevID, m.Device.ZwjVer);
                CurrentBackup[m.Device.DevID] = m.Device.ZwjVer;
                if (get.DataType == CmdDefine.DATA_TYPE.DATA_TYPE_第一部分)
                {
                    int n = (int)Math.Min(ChunkSize, Math.Max(0, data.Length - (int)get.Offset));
                    byte[] old;
                    store.TryGetValue(name, out old);
                    var merged = new byte[Math.Max(old == null ? 0 : old.Length, (int)get.Offset + n)];
                    if (old != null && get.Offset > 0) Array.Copy(old, merged, Math.Min(old.Length, merged.Length));
                    Array.Copy(data, get.Offset, merged, get.Offset, n);
                    store[name] = merged;
                    r.FileDataLen = (uint)n;
                }
                else
                {
                    byte[] stored;
                    r.Result = (byte)(store.TryGetValue(name, out stored) && Crc(stored) == Crc(data) ? 0 : 3);
                }
                return r;
            }
            var svr = packet as PacketGetSvrBackupFile;
            if (svr != null)
            {
                // The server sends a file of the current backup: data parts, then its CRC.
                string version;
                byte[] stored = null;
                CurrentBackup.TryGetValue(svr.DevID, out version);
                if (version != null) BackupOf(svr.DevID, version).TryGetValue(StrChg.ByteToStr(svr.FileName, true), out stored);
                var r = new PacketGetSvrBackupFileResp { DataType = svr.DataType, Offset = svr.Offset };
                if (stored == null) r.Result = 2;
                else if (svr.DataType == CmdDefine.DATA_TYPE.DATA_TYPE_第一部分)
                    r.FileData = stored.Skip((int)svr.Offset).Take(ChunkSize).ToArray();
                else
                    r.FileData = BitConverter.GetBytes(Crc(stored));
                return r;
            }
            return new PacketResp { Result = 1 };
        }
    }
}
