// Replaces the client's database and record-file access (Common.MySql, MySqlHelper, Sql, StepHelper,
// DownloadStepGuidFileManager, XmlAdapter, XmlStep, SimFile, Common.Ndc.NdcFile, DBC.Net, Proto):
// every query reads the in-memory tables of the stand-in server at the given address (stubs/StandIn).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Common
{
    public static class MySqlHelper
    {
        public static DataView Execute(string svrIP, string sql) { return Execute(svrIP, sql, false); }

        // Supports "select * from T [where W] [order by O]" over the server's tables.
        public static DataView Execute(string svrIP, string sql, bool bLog)
        {
            var m = Regex.Match(sql.Trim().TrimEnd(';'), @"^select\s+\*\s+from\s+(\w+)(?:\s+where\s+(.*?))?(?:\s+order\s+by\s+(.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) throw new ArgumentException("unsupported query: " + sql);
            DataTable table = StandIn.Server.Table(svrIP, m.Groups[1].Value);
            return new DataView(table, m.Groups[2].Value, m.Groups[3].Value, DataViewRowState.CurrentRows);
        }
    }

    public static class Sql
    {
        public static byte ParseByte(DataView dv, int row, string col) { return Convert.ToByte(dv[row][col]); }

        public static int ParseInt32(DataView dv, int row, string col) { return Convert.ToInt32(dv[row][col]); }

        public static string ParseStr(DataView dv, int row, string col) { return Convert.ToString(dv[row][col]); }
    }

    public static class MySql
    {
        private static DataRow Test(string svrIP, DevType.type devType, ushort devID, int unitID, int chlID, uint testID)
        {
            return StandIn.Server.Table(svrIP, "test").Select(string.Format("dev_uid = {0} and unit_id = {1} and chl_id = {2} and test_id = {3}",
                ValueValidate.MakeDevUid((byte)devType, devID), unitID, chlID, testID)).FirstOrDefault();
        }

        private static DataRow Test(Channel chl, uint testID) { return Test(chl.SvrIP, chl.DevType, chl.DevID, chl.UnitID, chl.ChlID, testID); }

        public static uint GetCurrTestID(Channel chl) { return chl.TestID; }

        public static uint GetMaxTestID(string svrIP, DevType.type devType, ushort devID)
        {
            var rows = StandIn.Server.Table(svrIP, "test").Select("dev_uid = " + ValueValidate.MakeDevUid((byte)devType, devID));
            return rows.Length == 0 ? 0 : rows.Max(r => Convert.ToUInt32(r["test_id"]));
        }

        public static string GetStartTime(Channel chl, uint testID)
        {
            var r = Test(chl, testID);
            return r == null ? string.Empty : Convert.ToString(r["start_time"]);
        }

        public static string GetNdcPath(Channel chl, uint testID)
        {
            var r = Test(chl, testID);
            return r == null ? string.Empty : Convert.ToString(r["ndc_path"]);
        }

        public static string GetNdcPath(string svrIP, byte devType, ushort devID, int unitID, int chlID, uint testID)
        {
            var r = Test(svrIP, (DevType.type)devType, devID, unitID, chlID, testID);
            return r == null ? string.Empty : Convert.ToString(r["ndc_path"]);
        }

        public static string GetBarcode(Channel chl, uint testID)
        {
            var r = Test(chl, testID);
            return r == null ? string.Empty : Convert.ToString(r["barcode"]);
        }

        // The channels whose test data were moved into this test (column move_from: "devType-devID-unit-chl-testID;...").
        public static List<Tuple<Channel, uint>> GetMoveChl(Channel chl, uint testID)
        {
            var list = new List<Tuple<Channel, uint>>();
            var r = Test(chl, testID);
            if (r == null) return list;
            foreach (var item in Convert.ToString(r["move_from"]).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = item.Split('-').Select(uint.Parse).ToArray();
                list.Add(Tuple.Create(new Channel { SvrIP = chl.SvrIP, DevType = (DevType.type)p[0], DevID = (ushort)p[1], UnitID = (int)p[2], ChlID = (int)p[3], TestID = p[4] }, p[4]));
            }
            return list;
        }

        // Ranges of the channel as the server stores them.
        public static void GetChlRange(string svrIP, Channel chl)
        {
            var known = StandIn.Server.Find(svrIP)?.Channels().FirstOrDefault(c => c.DevType == chl.DevType && c.DevID == chl.DevID && c.UnitID == chl.UnitID && c.ChlID == chl.ChlID);
            if (known == null) return;
            chl.ChgCurrRange = known.ChgCurrRange;
            chl.VoltRange = known.VoltRange;
            chl.ChgParalRange = known.ChgParalRange;
        }

        public static StepStartXmlInfo GetXmlInfoFromSql(string svrIP, byte devType, ushort devID, int unitID, int chlID, uint testID, int index)
        {
            var r = Test(svrIP, (DevType.type)devType, devID, unitID, chlID, testID);
            return r == null ? null : new StepStartXmlInfo { AdapterXmlInfo = Convert.ToString(r["adapter_xml"]), AdapterMapXmlInfo = Convert.ToString(r["adapter_map_xml"]) };
        }

        public static AdapterMap GetAdapterMap(string svrIP, Channel chl)
        {
            var rows = StandIn.Server.Table(svrIP, "adapter_map").Select(string.Format("dev_uid = {0} and unit_id = {1} and chl_id = {2}",
                ValueValidate.MakeDevUid((byte)chl.DevType, chl.DevID), chl.UnitID, chl.ChlID));
            return new AdapterMap { Signals = rows.Select(r => Convert.ToString(r["signal"])).ToList() };
        }

        // The adapter maps of the channels the conditions select, one item per channel with its signals.
        public static List<AdapterMapItem> GetChlAdapterMapFromSql(string svrIP, List<string> conditions)
        {
            var table = StandIn.Server.Table(svrIP, "adapter_map");
            return conditions.SelectMany(c => table.Select(c))
                .GroupBy(r => string.Format("{0}-{1}-{2}", r["dev_uid"], r["unit_id"], r["chl_id"]))
                .Select(g => new AdapterMapItem { Guid = Convert.ToString(g.First()["guid"]), ListSignalItem = g.Select(r => (object)Convert.ToString(r["signal"])).ToList() })
                .ToList();
        }

        public static List<SqlStep> GetStepInfo(string svrIP, byte devType, ushort devID, int unitID, int chlID, int testID)
        {
            return new List<SqlStep>();
        }

        // The steps of the channel's test (testID 0: its latest test), as many as the test row names.
        public static Step GetStepChlInfo(string svrIP, byte devType, ushort devID, int unitID, int chlID, int testID, int index)
        {
            var rows = StandIn.Server.Table(svrIP, "test").Select(string.Format("dev_uid = {0} and unit_id = {1} and chl_id = {2}{3}",
                ValueValidate.MakeDevUid(devType, devID), unitID, chlID, testID > 0 ? " and test_id = " + testID : ""), "test_id desc");
            var step = new Step();
            for (long i = 0; rows.Length > 0 && i < Convert.ToInt64(rows[0]["steps"]); i++) step.ListStep.Add(new StepItem());
            return step;
        }

        public static CurveRealBase GetCurveDataLogInfo(string svrIP, DevType.type devType, ushort devID, int unitID, int chlID, uint testID)
        {
            return new CurveRealBase();
        }

        // The server gives the device's new type the bus-index and external adapter maps of its old type.
        public static void ZwjUpgradeMoveBusIndexMap(string svrIP, DevType.type newType, DevType.type oldType, int devID)
        {
            StandIn.Server.Find(svrIP)?.CopyDevUid("bus_index_map", oldType, newType, devID);
        }

        public static void ZwjUpgradeMoveExternalAdapterMapMap(string svrIP, DevType.type newType, DevType.type oldType, int devID)
        {
            StandIn.Server.Find(svrIP)?.CopyDevUid("adapter_map", oldType, newType, devID);
        }
    }

    public static class StepHelper
    {
        public static Step GetStep(Channel chl, string svrIP, bool bDownload, IStepDownloadStepGuidFile owner)
        {
            var step = MySql.GetStepChlInfo(svrIP, (byte)chl.DevType, chl.DevID, chl.UnitID, chl.ChlID, (int)chl.TestID, -1);
            owner?.RefreshDisplayStep(step);
            return step;
        }
    }

    // Fetches the GUID files a step refers to; finishes at once when the step has none.
    public class DownloadStepGuidFileManager
    {
        public Step Step { get; private set; }
        public Channel Chl { get; private set; }
        public Network.IClient ParentClient { get; set; }
        public bool IsDownloadFinish { get; private set; }
        public event EventHandler DownloadFinish;
        private readonly IStepDownloadStepGuidFile _owner;

        public DownloadStepGuidFileManager(Step step, Channel chl, IStepDownloadStepGuidFile owner, uint testID, bool bRun = false)
        {
            Step = step;
            Chl = chl;
            _owner = owner;
            if (bRun) RunDownLoadStepCnd();
        }

        public void RunDownLoadStepCnd()
        {
            new Thread(() =>
            {
                _owner?.RefreshDisplayStep(Step);
                IsDownloadFinish = true;
                DownloadFinish?.Invoke(this, EventArgs.Empty);
            }) { IsBackground = true }.Start();
        }
    }

    public static class SimFile
    {
        public static void LoadSimFile(object simStep) { }
    }

    public static class XmlAdapter
    {
        public static AdapterInfo GetAdapterInfoFromXmlStr(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml)) return null;
            var m = Regex.Match(xml, "GUID=\"([^\"]*)\"");
            return new AdapterInfo { GUID = m.Success ? m.Groups[1].Value : string.Empty };
        }
    }

    public static class XmlStep
    {
        public static AdapterRtDf LoadStepAdapterRtDf(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml)) return null;
            var signals = Regex.Matches(xml, "Signal=\"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            return new AdapterRtDf(1, new AdapterMap { Signals = signals });
        }
    }
}
