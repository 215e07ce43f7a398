// Stand-in server: the answers to the main client's commands, computed from the machines' state,
// and the machines' firmware installs and restarts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BTSCS;
using Common;
using Network;

namespace StandIn
{
    public partial class Server
    {
        private static NetEvent Event(NetEvent.type type, Machine m)
        {
            return new NetEvent { MsgType = type, DevType = (byte)m.Device.DevType, DevID = m.Device.DevID };
        }

        partial void OnCommand(OnLine from, string cmd, object[] args, ref bool handled)
        {
            Machine m = args.Length >= 2 && args[0] is DevType.type ? FindMachine((DevType.type)args[0], (ushort)args[1]) : null;
            handled = true;
            if (from is UpgradeZwjClient)
            {
                OnBackupPacket((UpgradeZwjClient)from, args[0]);
                return;
            }
            switch (cmd)
            {
                // The server answers the IP and version from its record of the device.
                case "GetZwjIP":
                    if (m == null) return;
                    var ev = Event(NetEvent.type.evtMsgRespGetZwjIP, m);
                    ev.Msg1 = BitConverter.ToUInt32(System.Net.IPAddress.Parse(m.IP).GetAddressBytes(), 0);
                    ev.Msg2 = args[2];
                    Post(from, ev);
                    return;
                case "GetZwjVer":
                    if (m == null) return;
                    ev = Event(NetEvent.type.evtMsgRespGetZwjVer, m);
                    ev.Msg1 = StrChg.StrToByte(m.Device.ZwjVer);
                    ev.Msg2 = args[2];
                    Post(from, ev);
                    return;
                case "GetLastRecDfTime":
                    var resp = new ProtocLastRecDfResp();
                    lock (Machines)
                        foreach (var mm in Machines)
                            resp.DevsList.Add(new TZwjLastDfTime { DevType = (uint)mm.Device.DevType, DevID = mm.Device.DevID,
                                Time = mm.LastDf == DateTime.MinValue ? 0 : (long)(mm.LastDf.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds });
                    Post(from, new NetEvent { MsgType = NetEvent.type.evtMsgRespGetLastRecDfTime, Msg1 = resp });
                    return;
                case "SetTftp":
                    if (m == null) return;
                    SetTftp(m, (FtpUpgradeType.UpgradeType)args[2], (string)args[3]);
                    return;
                case "UpdateZwj":
                    if (m == null) return;
                    UpdateZwj(m, (byte[])args[2]);
                    return;
                case "RestartZwj":
                    if (m == null) return;
                    Restart(m, m.Device.ZwjVer, m.Device.DevType);
                    return;
                case "ResetChlStatus":
                    return;
            }
            handled = false;
            OnMapCommand(cmd, args, ref handled);
        }

        partial void OnMapCommand(string cmd, object[] args, ref bool handled);

        // evtSetTftp answer, then what the machine does with the PC's TFTP folder or its own TFTP port.
        private void SetTftp(Machine m, FtpUpgradeType.UpgradeType type, string dir)
        {
            string folder = Path.Combine(BTS.ZwjUpgradeTempDir(), dir ?? "");
            bool ok = m.Device.IsOnline && (type == FtpUpgradeType.UpgradeType.IMAGE || type == FtpUpgradeType.UpgradeType.ZWJ && m.Is4XOrLater
                || type == FtpUpgradeType.UpgradeType.UpgradeTFTP || type == FtpUpgradeType.UpgradeType.UpgradeZWJ || Directory.Exists(folder));
            if (ok && (type == FtpUpgradeType.UpgradeType.IMAGE || type == FtpUpgradeType.UpgradeType.ZWJ && m.Is4XOrLater)) m.OpenTftp();
            var ev = Event(NetEvent.type.evtSetTftp, m);
            ev.Result = ok ? 0u : 1u;
            Post(null, ev);
            // A machine answers what it did with the folder or the received file only after doing it; a 1X machine
            // given IMAGE takes the package at once, as its new boot loader follows the answer.
            if (ok && type == FtpUpgradeType.UpgradeType.IMAGE && m.Is1X) AfterSetTftp(m, type, folder);
            else if (ok) Later(WorkMs, () => AfterSetTftp(m, type, folder));
        }

        private const int WorkMs = 200;

        private void AfterSetTftp(Machine m, FtpUpgradeType.UpgradeType type, string folder)
        {
            switch (type)
            {
                case FtpUpgradeType.UpgradeType.UpgradeTFTP:
                    byte[] img;
                    lock (m.Received) m.Received.TryGetValue("update.img", out img);
                    Install(m, img, img == null ? null : Machine.Version(img));
                    break;
                case FtpUpgradeType.UpgradeType.UpgradeZWJ:
                    // The flash archive received over TFTP replaces the machine's flash files.
                    byte[] flash;
                    lock (m.Received) m.Received.TryGetValue(m.ArchiveName, out flash);
                    if (flash == null || !m.RestoreFlash(flash))
                    {
                        Progress(m, 203);
                        break;
                    }
                    Restart(m, m.Device.ZwjVer, m.Device.DevType);
                    break;
                case FtpUpgradeType.UpgradeType.IMAGE:
                case FtpUpgradeType.UpgradeType.ZWJ:
                case FtpUpgradeType.UpgradeType.zwjFolder:
                    if (m.Is4XOrLater || type == FtpUpgradeType.UpgradeType.IMAGE && !m.Is1X) break;
                    // A 2X machine being recovered fetches its own files from the PC's TFTP folder (<dir>/<id>/).
                    string own = Path.Combine(folder, m.Device.DevID.ToString(), m.ArchiveName);
                    if (File.Exists(own))
                    {
                        if (m.RestoreFlash(File.ReadAllBytes(own))) Restart(m, m.Device.ZwjVer, m.Device.DevType);
                        else Progress(m, 203);
                        break;
                    }
                    // A 1X or 2X machine fetches the package the PC's TFTP folder holds; a 1X machine installs it
                    // only after its new boot loader came (UpdateZwj); given IMAGE (1X to 2X) it also needs its packed flash there.
                    string checkv = Path.Combine(folder, "release/checkv.img"), update = Path.Combine(folder, "release/update/update.img");
                    if (!File.Exists(checkv) || !File.Exists(update)
                        || type == FtpUpgradeType.UpgradeType.IMAGE && !File.Exists(Path.Combine(folder, string.Format("flash_{0}.zip", m.Device.DevID))))
                    {
                        Progress(m, 202);
                        break;
                    }
                    m.Pending = Tuple.Create(File.ReadAllBytes(update), File.ReadLines(checkv).First().Trim());
                    if (!m.Is1X) Install(m, m.Pending.Item1, m.Pending.Item2);
                    break;
            }
        }

        private void Progress(Machine m, uint progress)
        {
            var ev = Event(NetEvent.type.evtSendUpdataZwjProgress, m);
            ev.Msg1 = 0u;
            ev.Msg2 = 0u;
            ev.Msg3 = progress;
            Post(null, ev);
        }

        // Checks the image, reports progress (or the error code), then restarts with the version.
        private void Install(Machine m, byte[] image, string version)
        {
            uint err = image == null ? 202 : Machine.CheckImage(image);
            DevType.type newType = err == 0 ? m.TypeOf(version) : DevType.type.undefine;
            if (err == 0 && (newType == DevType.type.undefine || Machine.Version(image) != version)) err = 200;
            if (err != 0)
            {
                Progress(m, err);
                return;
            }
            Progress(m, 50);
            Progress(m, 100);
            Restart(m, version, newType);
        }

        // 1X machines take the image packet by packet (1 KiB each, plus start and end packets) and restart.
        private void UpdateZwj(Machine m, byte[] buf)
        {
            int total = buf == null ? 0 : (buf.Length + 1023) / 1024;
            bool ok = buf != null && buf.Length >= 516;
            for (int i = 1; i <= total + 2; i++)
            {
                var ev = Event(NetEvent.type.evtSendUpdateZwj, m);
                ev.Msg1 = (byte)(ok ? 0 : 1);
                ev.Msg2 = i;
                ev.Msg3 = total;
                Post(null, ev);
                if (!ok) return;
            }
            if (m.Pending != null)
            {
                Later(WorkMs, () => Install(m, m.Pending.Item1, m.Pending.Item2));
                return;
            }
            int pos = 512;
            uint binVer = EncodeDecodeBase.DecodeUInt32(buf.ToList(), ref pos, false);
            Later(WorkMs, () => Restart(m, string.Format("4S_1.{0:D2}.00", binVer), m.TypeOf("4S_1", binVer)));
        }

        // Offline at once, online a second later as the new type with the new version (a new device when the type changes).
        private void Restart(Machine m, string version, DevType.type newType)
        {
            m.CloseTftp();
            m.Device.IsOnline = false;
            var off = Event(NetEvent.type.evtSetDevType, m);
            off.Msg1 = false;
            Post(null, off);
            Later(RestartMs, () => ComeBack(m, version, newType));
        }

        public int RestartMs { get; set; } = 1000;

        private void ComeBack(Machine m, string version, DevType.type newType)
        {
            Machine now = m;
            if (newType != m.Device.DevType)
            {
                now = new Machine { IP = m.IP, Serial = m.Serial, Remark = m.Remark, FlashDir = m.FlashDir, LastDf = m.LastDf };
                now.Device.DevType = newType;
                now.Device.DevID = m.Device.DevID;
                now.Device.ZwjGuid = m.Device.ZwjGuid;
                foreach (var c in m.Channels)
                {
                    bool plus = DevType.IsPlus(newType);
                    var copy = new Channel { SvrIP = IP, DevType = newType, DevID = c.DevID, UnitID = plus ? 0 : c.UnitID, ChlID = plus ? c.RealChlID + 1 : c.ChlID, RealChlID = c.RealChlID,
                        ChgCurrRange = c.ChgCurrRange, VoltRange = c.VoltRange, ChgParalRange = c.ChgParalRange, TestID = c.TestID };
                    copy.ListAuxChl.AddRange(c.ListAuxChl);
                    now.Channels.Add(copy);
                }
                lock (Machines) Machines.Add(now);
            }
            now.Device.ZwjVer = version;
            now.Pending = null;
            now.ReportDevInfo();
            now.Device.IsOnline = true;
            var on = Event(NetEvent.type.evtSetDevType, now);
            on.Msg1 = true;
            Post(null, on);
            if (DevType.IsPlus(newType)) Post(null, Event(NetEvent.type.evtZwjVerPlusChanged, now));
        }
    }
}
