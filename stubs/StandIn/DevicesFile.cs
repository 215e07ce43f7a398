// Stand-in server's state, read from a small ini-style devices file (see stubs/devices.ini):
// [server] settings, one [machine TYPE ID] section per middle machine, optional [channel TYPE ID UNIT CHL]
// sections, and [table NAME] sections ("columns = a, b" then "row = 1, 2"; TYPE:ID in a row is that device's uid).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Common;

namespace StandIn
{
    public partial class Server
    {
        public string BaseDir { get; private set; } = Directory.GetCurrentDirectory();

        public static Server Start(string ip, string devicesFile)
        {
            var server = new Server(ip) { BaseDir = Path.GetDirectoryName(Path.GetFullPath(devicesFile)) };
            server.Load(File.ReadAllLines(devicesFile));
            return server;
        }

        private static IEnumerable<Tuple<string, Dictionary<string, string>, List<string>>> Sections(IEnumerable<string> lines)
        {
            string head = null;
            var keys = new Dictionary<string, string>();
            var rows = new List<string>();
            foreach (var raw in lines.Concat(new[] { "[end]" }))
            {
                string line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("["))
                {
                    if (head != null) yield return Tuple.Create(head, keys, rows);
                    head = line.Trim('[', ']').Trim();
                    keys = new Dictionary<string, string>();
                    rows = new List<string>();
                    continue;
                }
                int eq = line.IndexOf('=');
                string k = line.Substring(0, eq).Trim(), v = line.Substring(eq + 1).Trim();
                if (k == "row") rows.Add(v); else keys[k] = v;
            }
        }

        // The machine works on a copy of its flash folder, named flash_<id> (the devices file's folder stays as it is).
        private static string WorkingCopy(string dir, ushort id)
        {
            string copy = Path.Combine(Path.GetTempPath(), "StandIn", Guid.NewGuid().ToString("N"), "flash_" + id);
            foreach (var f in dir != null ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories) : new string[0])
            {
                string target = Path.Combine(copy, f.Substring(dir.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(f, target);
            }
            Directory.CreateDirectory(copy);
            return copy;
        }

        private static string Get(Dictionary<string, string> keys, string key, string def = "")
        {
            string v;
            return keys.TryGetValue(key, out v) ? v : def;
        }

        private static DevType.type ParseType(string s) { return (DevType.type)Enum.Parse(typeof(DevType.type), s); }

        private void Load(IEnumerable<string> lines)
        {
            foreach (var sec in Sections(lines))
            {
                var head = sec.Item1.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var keys = sec.Item2;
                switch (head[0])
                {
                    case "server":
                        AllowGetLastDfTime = Get(keys, "AllowGetLastDfTime", "1") == "1";
                        AllowNegativeRange = Get(keys, "AllowNegativeRange", "1") == "1";
                        break;
                    case "machine":
                        LoadMachine(ParseType(head[1]), ushort.Parse(head[2]), keys);
                        break;
                    case "channel":
                        var owner = FindMachine(ParseType(head[1]), ushort.Parse(head[2]));
                        var chl = owner.Channels.First(c => c.UnitID == int.Parse(head[3]) && c.ChlID == int.Parse(head[4]));
                        SetChannel(chl, keys);
                        // es = testID:stepIndex[:badcrc] writes the channel's ES file into the machine's flash.
                        var es = Get(keys, "es").Split(':');
                        if (es.Length >= 2) owner.WriteEs(chl.RealChlID, uint.Parse(es[0]), uint.Parse(es[1]), es.Length > 2);
                        break;
                    case "table":
                        LoadTable(head[1], Get(keys, "columns"), sec.Item3);
                        break;
                }
            }
        }

        private void LoadMachine(DevType.type type, ushort id, Dictionary<string, string> keys)
        {
            var m = new Machine { IP = Get(keys, "ip"), Serial = Get(keys, "sn") };
            m.Device.DevType = type;
            m.Device.DevID = id;
            m.Device.ZwjVer = Get(keys, "version");
            m.Device.ZwjGuid = Get(keys, "guid");
            m.Device.IsOnline = Get(keys, "online", "1") == "1";
            string lastDf = Get(keys, "lastdf");
            if (lastDf != "") m.LastDf = DateTime.Now.AddSeconds(double.Parse(lastDf));
            m.FlashDir = WorkingCopy(Get(keys, "flash") == "" ? null : Path.Combine(BaseDir, Get(keys, "flash")), id);
            // xwj = 1:T_TEMP+T_VOLT, 2:T_TEMP (lower machines and their aux data types)
            foreach (var x in Get(keys, "xwj").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = x.Split(':');
                m.Xwj[uint.Parse(p[0])] = p[1].Split('+').Select(t => (BTSPLUS.TDataType)Enum.Parse(typeof(BTSPLUS.TDataType), t.Trim())).ToList();
            }
            var running = Get(keys, "running").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
            int count = int.Parse(Get(keys, "channels", "0"));
            for (int i = 1; i <= count; i++)
            {
                var chl = new Channel { SvrIP = IP, DevType = type, DevID = id, UnitID = DevType.IsPlus(type) ? 0 : 1, ChlID = i, RealChlID = i - 1,
                    WorkTypee = running.Contains(i) ? WorkType.type.work : WorkType.type.close };
                SetChannel(chl, keys);
                m.Channels.Add(chl);
            }
            m.ReportDevInfo();
            lock (Machines) Machines.Add(m);
            // Backups the server already holds: copies of the machine's present files under the names given.
            foreach (var name in Get(keys, "backups").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) AddBackup(m, name.Trim());
        }

        // Channel keys: work (WorkType), range, volt, paral, real, testid, online, auxonline, locked, caling,
        // aux ("Temp:1, Volt:2" = aux type and channel).
        private static void SetChannel(Channel chl, Dictionary<string, string> keys)
        {
            chl.IsOnline = Get(keys, "online", chl.IsOnline ? "1" : "0") == "1";
            chl.IsAuxOnline = Get(keys, "auxonline", chl.IsAuxOnline ? "1" : "0") == "1";
            chl.Locked = Get(keys, "locked", chl.Locked ? "1" : "0") == "1";
            chl.IsCaling = Get(keys, "caling", chl.IsCaling ? "1" : "0") == "1";
            if (keys.ContainsKey("work")) chl.WorkTypee = (WorkType.type)Enum.Parse(typeof(WorkType.type), keys["work"]);
            chl.ChgCurrRange = float.Parse(Get(keys, "range", chl.ChgCurrRange.ToString()));
            chl.VoltRange = float.Parse(Get(keys, "volt", chl.VoltRange.ToString()));
            chl.ChgParalRange = float.Parse(Get(keys, "paral", chl.ChgParalRange.ToString()));
            chl.RealChlID = int.Parse(Get(keys, "real", chl.RealChlID.ToString()));
            chl.TestID = uint.Parse(Get(keys, "testid", chl.TestID.ToString()));
            if (!keys.ContainsKey("aux")) return;
            chl.ListAuxChl.Clear();
            foreach (var a in keys["aux"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = a.Split(':');
                chl.ListAuxChl.Add(new AuxChl { DevType = chl.DevType, DevID = chl.DevID, UnitID = chl.UnitID,
                    ChlType = (ChlType.type)Enum.Parse(typeof(ChlType.type), p[0].Trim()), ChlID = int.Parse(p[1]), RealChlID = int.Parse(p[1]) - 1 });
            }
        }

        private void LoadTable(string name, string columns, List<string> rows)
        {
            var cols = columns.Split(',').Select(c => c.Trim()).ToList();
            foreach (var row in rows)
            {
                var vals = row.Split(',').Select(v => v.Trim()).ToList();
                var record = new Dictionary<string, object>();
                for (int i = 0; i < cols.Count; i++)
                {
                    var dev = vals[i].Split(':');
                    long n;
                    record[cols[i]] = dev.Length == 2 && Enum.IsDefined(typeof(DevType.type), dev[0]) ? ValueValidate.MakeDevUid((byte)ParseType(dev[0]), int.Parse(dev[1]))
                        : cols[i] == "ndc_path" ? Path.Combine(BaseDir, vals[i])
                        : long.TryParse(vals[i], out n) ? (object)n : vals[i];
                }
                Insert(name, record);
            }
        }
    }
}
