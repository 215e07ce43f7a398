// Replaces the battery-test client's Common utility library: string/byte conversions, CRC-32,
// struct marshalling, ini file, log file, paths and small helpers used by the upgrade module.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Common
{
    public static class StrChg
    {
        // Bytes up to the first 0 as text (bTrim: also trims blanks).
        public static string ByteToStr(byte[] buf, bool bTrim)
        {
            if (buf == null) return string.Empty;
            int len = Array.IndexOf(buf, (byte)0);
            string s = Encoding.UTF8.GetString(buf, 0, len < 0 ? buf.Length : len);
            return bTrim ? s.Trim() : s;
        }

        public static byte[] StrToByte(string s)
        {
            return Encoding.UTF8.GetBytes(s ?? string.Empty);
        }

        public static string BufToStr16(byte[] buf, bool bSpace)
        {
            if (buf == null) return string.Empty;
            return string.Join(bSpace ? " " : "", buf.Select(b => b.ToString("X2")));
        }

        public static List<byte> Str16ToBuf(string s)
        {
            var hex = new string((s ?? "").Where(Uri.IsHexDigit).ToArray());
            var list = new List<byte>();
            for (int i = 0; i + 1 < hex.Length; i += 2)
                list.Add(Convert.ToByte(hex.Substring(i, 2), 16));
            return list;
        }

        // The address as the server sends it: first octet in the lowest byte.
        public static string GetIpFromUint32(uint ip)
        {
            return string.Join(".", BitConverter.GetBytes(ip));
        }
    }

    // Standard CRC-32 (IEEE 802.3, reflected, polynomial 0xEDB88320).
    public class Crc32
    {
        private static readonly uint[] Table = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        private uint _crc = 0xFFFFFFFF;

        public void Reset() { _crc = 0xFFFFFFFF; }

        // Adds the bytes of buf from index start on.
        public void CalcCrc32(byte[] buf, int start)
        {
            for (int i = start; i < buf.Length; i++) _crc = Table[(_crc ^ buf[i]) & 0xFF] ^ (_crc >> 8);
        }

        public uint Get() { return _crc ^ 0xFFFFFFFF; }
    }

    public static class StructChange
    {
        public static byte[] StructToBytes(object obj)
        {
            int size = Marshal.SizeOf(obj);
            byte[] buf = new byte[size];
            IntPtr p = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(obj, p, false);
                Marshal.Copy(p, buf, 0, size);
            }
            finally { Marshal.FreeHGlobal(p); }
            return buf;
        }

        public static object BytesToStruct(byte[] buf, Type type)
        {
            int size = Marshal.SizeOf(type);
            if (buf == null || buf.Length < size) return null;
            IntPtr p = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(buf, 0, p, size);
                return Marshal.PtrToStructure(p, type);
            }
            finally { Marshal.FreeHGlobal(p); }
        }
    }

    public static class EncodeDecodeBase
    {
        public static uint DecodeUInt32(List<byte> buf, ref int pos, bool bBigEndian)
        {
            uint v = 0;
            for (int i = 0; i < 4; i++)
            {
                uint b = buf[pos + i];
                v |= bBigEndian ? b << (8 * (3 - i)) : b << (8 * i);
            }
            pos += 4;
            return v;
        }
    }

    public static class ValueValidate
    {
        public static uint MakeDevUid(byte devType, int devID) { return ((uint)devType << 16) | (ushort)devID; }

        public static ushort MakeUint16(byte high, byte low) { return (ushort)((high << 8) | low); }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BinGuidInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] btGuid;
        public byte btFlag;
        public uint nCreateTime;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] btReserve;
    }

    // GUID block of a middle-machine image: the image enables it with the byte 1 at the given offset.
    public class BinGuid
    {
        public bool EnableGuid(byte[] buf, int offset)
        {
            return buf != null && offset < buf.Length && buf[offset] == 1;
        }

        public BinGuidInfo GetGuid()
        {
            return new BinGuidInfo
            {
                btGuid = Guid.NewGuid().ToByteArray(),
                btFlag = 1,
                nCreateTime = (uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds,
                btReserve = new byte[6],
            };
        }
    }

    public class MyBinaryReader : BinaryReader
    {
        public MyBinaryReader(Stream s) : base(s) { }
    }

    public class MyBinaryWriter : BinaryWriter
    {
        public MyBinaryWriter(Stream s) : base(s) { }

        public long Seek(long offset, SeekOrigin origin) { return BaseStream.Seek(offset, origin); }
    }

    // Ini files in the user's Documents folder.
    public static class IniFile
    {
        private static string PathOf(string file)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), file);
        }

        public static string ReadDocuments(string file, string section, string key, string def)
        {
            string path = PathOf(file);
            if (!File.Exists(path)) return def;
            string cur = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) cur = line.Substring(1, line.Length - 2);
                else if (cur == section && line.StartsWith(key + "=")) return line.Substring(key.Length + 1);
            }
            return def;
        }

        public static void WriteDocuments(string file, string section, string key, string value)
        {
            string path = PathOf(file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            int sec = lines.FindIndex(l => l.Trim() == "[" + section + "]");
            if (sec < 0)
            {
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            else
            {
                int end = lines.FindIndex(sec + 1, l => l.Trim().StartsWith("["));
                if (end < 0) end = lines.Count;
                int at = lines.FindIndex(sec + 1, end - sec - 1, l => l.Trim().StartsWith(key + "="));
                if (at < 0) lines.Insert(end, key + "=" + value);
                else lines[at] = key + "=" + value;
            }
            File.WriteAllLines(path, lines);
        }
    }

    // Appends to the log file BTS.ExePath()/Log/Upgrade.log.
    public static class LogFile
    {
        private static readonly object _lock = new object();

        public static string FilePath { get { return Path.Combine(BTS.ExePath(), "Log", "Upgrade.log"); } }

        private static void Write(string level, string msg)
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // Shared for writing, so that a handle left open by an aborted thread does not block the next write.
                using (var w = new StreamWriter(new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
                    w.Write("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, msg, Environment.NewLine);
            }
        }

        public static void LogDebug(string msg) { Write("DEBUG", msg); }

        public static void LogHit(string msg) { Write("HIT", msg); }

        public static void LogErr(string msg) { Write("ERR", msg); }
    }

    // Logs how long the enclosed work took when it exceeds the given seconds.
    public class FuncTime : IDisposable
    {
        private readonly string _name;
        private readonly int _seconds;
        private readonly bool _log;
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        public FuncTime(string name, int seconds, bool log)
        {
            _name = name;
            _seconds = seconds;
            _log = log;
        }

        public void Dispose()
        {
            if (_log && _watch.Elapsed.TotalSeconds >= _seconds)
                LogFile.LogHit(string.Format("{0}: {1:0.0} s", _name, _watch.Elapsed.TotalSeconds));
        }
    }

    public static class BTS
    {
        public static string Language { get; set; } = "en";

        public static string ExePath() { return AppDomain.CurrentDomain.BaseDirectory; }

        public static void RefreshLanguage(string language, object form) { RefreshLanguage(language, form, false); }

        // Sets the UI culture of the calling thread (worker threads call it before they format texts).
        public static void RefreshLanguage(string language, object form, bool bAll)
        {
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(language);
        }

        public static string ZwjUpgradeTempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ZwjUpgrade");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    // TestSimu.ini beside the program: [ZwjBinVer] <version>=<device type number>.
    public static class TestSimuIni
    {
        private static string PathOf() { return Path.Combine(BTS.ExePath(), "TestSimu.ini"); }

        public static bool IsBTSClientDebug() { return Debugger.IsAttached; }

        public static DevType.type ZwjBinVerDevType(uint zwjBinVer)
        {
            if (File.Exists(PathOf()))
            {
                foreach (var line in File.ReadAllLines(PathOf()))
                {
                    var kv = line.Split('=');
                    byte t;
                    if (kv.Length == 2 && kv[0].Trim() == zwjBinVer.ToString() && byte.TryParse(kv[1].Trim(), out t))
                        return (DevType.type)t;
                }
            }
            return DevType.type.undefine;
        }
    }

    public static class ProgramImage
    {
        public static System.Drawing.Icon Icon { get; } = System.Drawing.Icon.FromHandle(new System.Drawing.Bitmap(16, 16).GetHicon());
    }
}

namespace Common.Log
{
    public enum Leaver { one, two, three }
}

namespace Common.Version
{
    // Ports of the server's backup service.
    public enum UpdateZwjVersion : ushort { SVR_BACKUP_PORT = 8899, SVR_BACKUP_RESTORE_PORT = 8898 }
}

namespace Log
{
    // Writes an operation record into the log file.
    public static class LogAction
    {
        public enum LogType { Upgrade }

        public static void WriteLine(LogType type, string user, string action, List<Common.Channel> chls, string detail)
        {
            Common.LogFile.LogHit(string.Format("[{0}] {1} {2} [{3}] {4}", type, user, action,
                string.Join(",", (chls ?? new List<Common.Channel>()).Select(c => c.ToString())), detail));
        }
    }
}
