// Stand-in middle machine (not a real device): its identity, channels and flash files, the firmware it
// installs (checked from the image it was given) and its restart as the type the new version names.
// Firmware image of the stand-in: "<version>\n<MD5 of the payload, hex>\n<payload>".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Common;

namespace StandIn
{
    public class Machine
    {
        public Device Device { get; } = new Device { IsOnline = true };
        public List<Channel> Channels { get; } = new List<Channel>();
        public string IP { get; set; }
        public string Serial { get; set; } = string.Empty;
        public string Remark { get; set; } = string.Empty;
        public DateTime LastDf { get; set; } = DateTime.MinValue;
        public string FlashDir { get; set; }
        // Files received over TFTP, by name.
        public Dictionary<string, byte[]> Received { get; } = new Dictionary<string, byte[]>();
        private TftpReceiver _tftp;

        // A package fetched from the PC, waiting for the boot loader (1X to 2X): image and version.
        public Tuple<byte[], string> Pending { get; set; }
        private byte[] _archive;

        public bool Is1X { get { return Device.ZwjVer == "" || Device.ZwjVer.StartsWith("4S_1"); } }

        public string ArchiveName { get { return string.Format("flash_{0}.tar.bz2", Device.DevID); } }

        // The files the machine backs up: a 1X machine its flash files ("/flash/<path in the flash folder>");
        // later machines one archive flash_<id>.tar.bz2 of the flash folder.
        public Dictionary<string, byte[]> FlashFiles()
        {
            if (FlashDir == null || !Directory.Exists(FlashDir)) return new Dictionary<string, byte[]>();
            if (!Is1X)
            {
                if (_archive == null) _archive = Tar("-cjf", "-", Path.GetFileName(FlashDir));
                return new Dictionary<string, byte[]> { { ArchiveName, _archive } };
            }
            return Directory.GetFiles(FlashDir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .ToDictionary(f => "/flash/" + f.Substring(FlashDir.Length + 1).Replace('\\', '/'), File.ReadAllBytes);
        }

        // Unpacks a flash archive (its top folder is the flash folder) over the flash folder; false when it is not one.
        public bool RestoreFlash(byte[] archive)
        {
            string tmp = Path.GetTempFileName();
            File.WriteAllBytes(tmp, archive);
            try { return Tar("-xjf", tmp) != null; }
            finally
            {
                File.Delete(tmp);
                _archive = null;
            }
        }

        // Runs tar beside the flash folder; its output, or null when it failed.
        private byte[] Tar(params string[] args)
        {
            var psi = new System.Diagnostics.ProcessStartInfo("tar", string.Join(" ", args.Select(a => "\"" + a + "\"")))
                { WorkingDirectory = Path.GetDirectoryName(FlashDir), UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = System.Diagnostics.Process.Start(psi))
            {
                var output = new MemoryStream();
                p.StandardOutput.BaseStream.CopyTo(output);
                p.WaitForExit();
                return p.ExitCode == 0 ? output.ToArray() : null;
            }
        }

        public static string Version(byte[] image)
        {
            int nl = Array.IndexOf(image, (byte)'\n');
            return nl <= 0 ? string.Empty : Encoding.ASCII.GetString(image, 0, nl).Trim();
        }

        // 0 when the image is whole; the machine's error codes otherwise (201 MD5, 204 no version).
        public static uint CheckImage(byte[] image)
        {
            if (image == null || Version(image) == string.Empty) return 204;
            int nl1 = Array.IndexOf(image, (byte)'\n'), nl2 = Array.IndexOf(image, (byte)'\n', nl1 + 1);
            if (nl2 < 0) return 201;
            string md5 = Encoding.ASCII.GetString(image, nl1 + 1, nl2 - nl1 - 1).Trim();
            using (var h = MD5.Create())
            {
                string actual = BitConverter.ToString(h.ComputeHash(image, nl2 + 1, image.Length - nl2 - 1)).Replace("-", "");
                return string.Equals(md5, actual, StringComparison.OrdinalIgnoreCase) ? 0u : 201u;
            }
        }

        // The device type a version names by its prefix (4S_1: the type its bin version names, else unchanged).
        public DevType.type TypeOf(string version, uint binVer = 0)
        {
            switch (version.Length >= 4 ? version.Substring(0, 4).ToUpper() : "")
            {
                case "4S_2": return DevType.type.BTS8500;
                case "4S_4": return DevType.type.BTS8510;
                case "4S_5": return DevType.type.BTS8560;
                case "4S_8":
                case "6S_0": return DevType.type.BTS8550;
                case "4S_N": return DevType.type.BTSOther;
                case "4S_1":
                    if (binVer == 4) return DevType.type.SCZT_V2;
                    if (binVer == 5 || binVer == 6) return DevType.type.SCZT_V3;
                    if (binVer >= 7 && binVer <= 11) return DevType.type.SCZT_V4;
                    return Device.DevType;
                default: return DevType.type.undefine;
            }
        }

        // 4X-and-later machines: TFTP receiver, device information with serial number and lower machines.
        public bool Is4XOrLater { get { return Device.DevType >= DevType.type.BTS8510 && Device.DevType < DevType.type.CLOUD; } }


        public void OpenTftp()
        {
            if (_tftp == null) _tftp = new TftpReceiver(this);
        }

        public void CloseTftp()
        {
            _tftp?.Dispose();
            _tftp = null;
        }

        // Device information that 4X-and-later machines report (serial number, lower machines).
        public void ReportDevInfo()
        {
            if (!Is4XOrLater)
            {
                Device.DevInfoPlus = null;
                return;
            }
            var info = new BTSPLUS.TDeviceInfo { SN = Google.ProtocolBuffers.ByteString.CopyFromUtf8(Serial) };
            foreach (var x in Xwj)
            {
                var xwj = new BTSPLUS.TXwjInfo { XwjNo = x.Key };
                foreach (var t in x.Value) xwj.DataTypeList.Add(new BTSPLUS.TAuxDataInfo { DataType = t });
                info.XwjInfoList.Add(xwj);
            }
            Device.DevInfoPlus = new BTSPLUS.TRespGetDeviceInfo { DeviceInfo = info };
        }

        // Lower machines (number -> the aux data types they measure), as 4X-and-later machines report them.
        public Dictionary<uint, List<BTSPLUS.TDataType>> Xwj { get; } = new Dictionary<uint, List<BTSPLUS.TDataType>>();

        // Writes the ES file of a running test (flash_N/ES/<realChlID>.8X): a 100-byte head ("Upgrade8xFile",
        // version 1, test ID, step index, CRC, length, test GUID), the ES data and its CRC again.
        public void WriteEs(int realChlID, uint testID, uint stepIndex, bool badCrc)
        {
            byte[] es = Encoding.ASCII.GetBytes(string.Format("ES {0}-{1} test {2} step {3}", Device.DevID, realChlID, testID, stepIndex));
            var crc = new Crc32();
            crc.CalcCrc32(es, 0);
            var file = new MemoryStream();
            var w = new BinaryWriter(file);
            w.Write(Encoding.ASCII.GetBytes("Upgrade8xFile"));
            w.Write((byte)1);
            w.Write(testID);
            w.Write(stepIndex);
            w.Write(crc.Get());
            w.Write((uint)es.Length);
            w.Write(new byte[16 + 54]);
            w.Write(es);
            w.Write(badCrc ? ~crc.Get() : crc.Get());
            Directory.CreateDirectory(Path.Combine(FlashDir, "ES"));
            File.WriteAllBytes(Path.Combine(FlashDir, "ES", realChlID + ".8X"), file.ToArray());
            _archive = null;
        }

        // A TFTP server for write requests on the machine's address, port 69.
        private class TftpReceiver : IDisposable
        {
            private readonly UdpClient _udp;
            private readonly Machine _m;

            public TftpReceiver(Machine m)
            {
                _m = m;
                _udp = new UdpClient();
                _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _udp.Client.Bind(new IPEndPoint(IPAddress.Parse(m.IP), 69));
                new Thread(Run) { IsBackground = true }.Start();
            }

            private void Run()
            {
                try
                {
                    while (true)
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] req = _udp.Receive(ref from);
                        if (req.Length < 4 || req[1] != 2) continue;
                        var parts = Encoding.ASCII.GetString(req, 2, req.Length - 2).Split('\0');
                        int blk = 512;
                        for (int i = 2; i + 1 < parts.Length; i += 2)
                            if (parts[i].ToLowerInvariant() == "blksize") blk = int.Parse(parts[i + 1]);
                        Receive(parts[0], from, blk, parts.Length > 3 && parts[2].ToLowerInvariant() == "blksize");
                    }
                }
                catch (Exception) { }
            }

            private void Receive(string name, IPEndPoint peer, int blk, bool oack)
            {
                using (var tid = new UdpClient(new IPEndPoint(IPAddress.Parse(_m.IP), 0)))
                {
                    tid.Client.ReceiveTimeout = 5000;
                    byte[] first = oack ? new byte[] { 0, 6 }.Concat(Encoding.ASCII.GetBytes("blksize\0" + blk + "\0")).ToArray() : new byte[] { 0, 4, 0, 0 };
                    tid.Send(first, first.Length, peer);
                    var data = new MemoryStream();
                    ushort expect = 1;
                    while (true)
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] pkt = tid.Receive(ref from);
                        if (pkt.Length < 4 || pkt[1] != 3) continue;
                        ushort block = (ushort)((pkt[2] << 8) | pkt[3]);
                        if (block == expect)
                        {
                            data.Write(pkt, 4, pkt.Length - 4);
                            expect++;
                        }
                        bool last = block == expect - 1 && pkt.Length - 4 < blk;
                        // The file is there before the last ACK lets the sender go on.
                        if (last) lock (_m.Received) _m.Received[name] = data.ToArray();
                        tid.Send(new byte[] { 0, 4, pkt[2], pkt[3] }, 4, from);
                        if (last) break;
                    }
                }
            }

            public void Dispose() { _udp.Close(); }
        }
    }
}
