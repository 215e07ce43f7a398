// Replaces Common.Ndc.NdcFile (the client's test record file reader), DBC.Net.DBCDecode and
// Proto.ProtoStep. The stand-in record is a text file: a line "ES <stepIndex> <hex bytes>" and one line
// "<seqID> <stepIndex> <runIndex> <yyyy-MM-ddTHH:mm:ss>" per data point, for log ("log") and free ("free") data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Common.Ndc
{
    public class NdcFile
    {
        public class CycleStatisticsCnd
        {
            public bool LoadMoveNdc { get; set; }
        }

        public class CycleStatistics
        {
            public uint StepIndexInZwj;
            public uint EndSeqID;
        }

        private class Point
        {
            public uint Seq, Step, Run;
            public DateTime Time;
            public string Key;
        }

        public static readonly uint SEEK_FIRST = 0;

        private List<Point> _points = new List<Point>();
        private byte[] _es = new byte[0];
        private int _pos = -1;

        public string FilePathMain { get; set; }
        public string FullFilePathMain { get { return string.IsNullOrEmpty(FilePathMain) ? string.Empty : Path.GetFullPath(FilePathMain); } }
        public string ErrCode { get; private set; } = string.Empty;
        public uint EsStepIndex { get; private set; }
        public List<Tuple<NdcFile, uint, Channel>> ListMoveNdcFile { get; } = new List<Tuple<NdcFile, uint, Channel>>();

        public bool OpenFile(bool bReadOnly, bool bLoadAll)
        {
            if (string.IsNullOrEmpty(FilePathMain) || !File.Exists(FilePathMain))
            {
                ErrCode = "record file not found: " + FilePathMain;
                return false;
            }
            foreach (var line in File.ReadAllLines(FilePathMain))
            {
                var p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 3 && p[0] == "ES")
                {
                    EsStepIndex = uint.Parse(p[1]);
                    _es = Enumerable.Range(0, p[2].Length / 2).Select(i => Convert.ToByte(p[2].Substring(2 * i, 2), 16)).ToArray();
                }
                else if (p.Length >= 4)
                {
                    _points.Add(new Point { Seq = uint.Parse(p[0]), Step = uint.Parse(p[1]), Run = uint.Parse(p[2]),
                        Time = DateTime.ParseExact(p[3], "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture), Key = p.Length > 4 ? p[4] : "log" });
                }
            }
            return true;
        }

        public void CloseFile() { }

        public bool IsOK() { return _pos >= 0 && _pos < _points.Count; }

        // origin 0: from the first point; otherwise seek to the point with the given sequence number.
        public void Seek(int origin, uint seqOrIndex)
        {
            _pos = origin == 0 && seqOrIndex == SEEK_FIRST ? 0 : _points.FindIndex(p => p.Seq == seqOrIndex);
            if (_pos < 0) _pos = _points.FindIndex(p => p.Seq >= seqOrIndex);
        }

        public uint DataCount() { return (uint)_points.Count; }

        public uint DataCountWithoutMove(object key) { return (uint)_points.Count(p => p.Key == (string)key); }

        public byte[] ReadEs() { return (byte[])_es.Clone(); }

        public uint SeqID() { return IsOK() ? _points[_pos].Seq : 0; }

        public uint StepIndex() { return IsOK() ? _points[_pos].Step : 0; }

        public uint RunIndex() { return IsOK() ? _points[_pos].Run : 0; }

        public DateTime ATime() { return IsOK() ? _points[_pos].Time : DateTime.MinValue; }

        public NdcFile CloneCurrData()
        {
            var copy = new NdcFile { FilePathMain = FilePathMain, EsStepIndex = EsStepIndex, _es = _es };
            if (IsOK()) copy._points.Add(_points[_pos]);
            copy._pos = copy._points.Count - 1;
            return copy;
        }

        // One entry per run of consecutive points of the same step: that step and its last sequence number.
        public List<CycleStatistics> StepStatisticsEx(CycleStatisticsCnd cnd)
        {
            var list = new List<CycleStatistics>();
            foreach (var p in _points)
            {
                if (list.Count > 0 && list[list.Count - 1].StepIndexInZwj == p.Step) list[list.Count - 1].EndSeqID = p.Seq;
                else list.Add(new CycleStatistics { StepIndexInZwj = p.Step, EndSeqID = p.Seq });
            }
            return list;
        }
    }
}

namespace DBC.Net
{
    public static class DBCDecode
    {
        // The stand-in has no CAN database; a channel's DBC data is empty.
        public static void GetChlDBCdata(string svrIP, byte devType, ushort devID, int unitID, int chlID, object listDbc, object smbus, object cusVarGroup, int testID, int index) { }
    }
}

namespace Proto
{
    public static class ProtoStep
    {
        // Fills the step's list from the stored step rows.
        public static void StepFromProto(List<Common.SqlStep> steps, float paralRange, Common.DevType.type devType, Common.Step step, bool bAll)
        {
            foreach (var s in steps) step.ListStep.Add(new Common.StepItem());
        }
    }
}
