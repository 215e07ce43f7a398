// Replaces the battery-test client's Common model library (devices, channels, maps, steps):
// plain data classes with the members the upgrade module reads and writes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    public static class DevType
    {
        // < 25: machines that report their version through SendGetZwjVer; >= 25: the "plus" (8X) family; >= CLOUD: cloud devices.
        public enum type : byte
        {
            undefine = 0,
            SCZT_V2 = 5,
            SCZT_V3 = 6,
            SCZT_V4 = 7,
            BTS8500 = 10,
            BTS8510 = 11,
            BTS8560 = 12,
            BTSOther = 13,
            devtypeZwj = 20,
            BTS8550 = 25,
            CLOUD = 100,
        }

        public static class TYPE
        {
            public const type DevBTS4000 = (type)1;
        }

        public enum AdapterTypes { None, Wajb, Zdjb }

        public static bool IsPlus(type t) { return t >= (type)25 && t < type.CLOUD; }

        public static bool Is9S(type t) { return t >= type.CLOUD; }
    }

    public static class ChlType
    {
        public enum type : byte
        {
            ChlNormal = 0, Sub, Main, Gray, Main_Sub, Gray_Sub, Gray_Main, Gray_Main_Sub, YC, Main_Sub_YC,
            Temp, Volt, Humi, Temp_Volt, Temp_Humi, Volt_Humi, Temp_Volt_Humi,
            MixDefaultFisheye3, MixDefaultFisheye5, MixDefaultio2out2, MixDefault8ai2out, MixDefaultio12, MixDefault,
            Parall_V = 50,
        }

        public static class TYPE
        {
            public const type Parall_V = type.Parall_V;
        }
    }

    public static class WorkType
    {
        public enum type { close = 0, stop, finish, protect, pause, work }

        public static bool AllowUpdate(type t) { return t != type.work && t != type.pause; }

        public static bool AllowContinue(type t) { return t == type.work || t == type.pause || t == type.stop || t == type.protect; }

        public static bool AllowHisContinue(type t) { return t != type.close && t != type.finish; }
    }

    public static class OtherDev
    {
        public enum type { TempBox = 1, RainSense = 2, LightSense = 3, CarbonMonoxide = 4 }
    }

    public static class TempBoxMap
    {
        public enum Action { AddOrUpd = 0, Remove = 1 }
    }

    public class Device
    {
        public DevType.type DevType { get; set; }
        public ushort DevID { get; set; }
        public bool IsOnline { get; set; }
        public string ZwjVer { get; set; } = string.Empty;
        public string ZwjGuid { get; set; } = string.Empty;
        public uint DevUid { get { return ValueValidate.MakeDevUid((byte)DevType, DevID); } }
        public BTSPLUS.TRespGetDeviceInfo DevInfoPlus { get; set; }
        public DevType.AdapterTypes AdapterType { get; set; }
        public List<byte> AdapterGuid { get; set; }
        public Dictionary<int, SysConfigParam.Language_Tpye> XwjLanguage { get; set; } = new Dictionary<int, SysConfigParam.Language_Tpye>();

        // Negative current ranges are supported from middle-machine sub-version 12 on ("4S_x.12...").
        public bool EnableNegativeRange
        {
            get
            {
                string[] parts = (ZwjVer ?? "").Split('.');
                int sub;
                return parts.Length > 1 && int.TryParse(parts[1], out sub) && sub >= 12;
            }
        }
    }

    public class ChlBase
    {
        public DevType.type DevType { get; set; }
        public ushort DevID { get; set; }
        public int UnitID { get; set; }
        public int ChlID { get; set; }
        public int RealChlID { get; set; }
        public ChlType.type ChlType { get; set; }
    }

    public class Channel : ChlBase
    {
        public string SvrIP { get; set; }
        public uint TestID { get; set; }
        public string Barcode { get; set; }
        public float ChgCurrRange { get; set; }
        public float ChgParalRange { get; set; }
        public float VoltRange { get; set; }
        public WorkType.type WorkTypee { get; set; }
        public bool IsRunning { get { return WorkTypee == WorkType.type.work; } }
        public bool IsOnline { get; set; } = true;
        public bool IsAuxOnline { get; set; } = true;
        public bool IsCaling { get; set; }
        public bool Locked { get; set; }
        public List<AuxChl> ListAuxChl { get; } = new List<AuxChl>();
        public List<Channel> ParallChls { get; } = new List<Channel>();
        public AdapterRtDf AdapterRt { get; set; }
        public string UnitIDDisplay { get { return UnitID.ToString(); } }
        public string ChlIDDisplay { get { return ChlID.ToString(); } }

        public string ToString(bool bWithType)
        {
            return bWithType ? string.Format("{0}-{1}", DevType, this) : ToString();
        }

        public override string ToString()
        {
            return string.Format("{0}-{1}-{2}", DevID, UnitID, ChlID);
        }
    }

    public class AuxChl : ChlBase
    {
    }

    public class TempBoxMapItem
    {
        public DevType.type DevType { get; set; }
        public ushort DevID { get; set; }
        public int UnitID { get; set; }
        public int ChlID { get; set; }
        public int ThermostatID { get; set; }
        public int FloorID { get; set; }
        public OtherDev.type OtherDevType { get; set; }
        public TempBoxMap.Action Action { get; set; }
        public string Key { get { return string.Format("{0}-{1}", ThermostatID, FloorID); } }
    }

    public class TempBoxMapTeam
    {
        public OtherDev.type OtherDevType { get; set; }
        public TempBoxMap.Action Action { get; set; }
        public List<TempBoxMapItem> ListMap { get; } = new List<TempBoxMapItem>();
        public string Key { get { return string.Format("{0}-{1}", Action, OtherDevType); } }
    }

    public class AdapterMapItem
    {
        public string Guid { get; set; }
        public List<object> ListSignalItem { get; set; } = new List<object>();
    }

    public class AdapterInfo
    {
        public string GUID { get; set; }
    }

    // Adapter map of a channel as the server keeps it (signal names).
    public class AdapterMap
    {
        public List<string> Signals { get; set; } = new List<string>();

        public bool HasValue() { return Signals.Count > 0; }
    }

    public class AdapterRtDf
    {
        public List<string> Signals { get; private set; }

        public AdapterRtDf(int version, AdapterMap map)
        {
            Signals = map == null ? new List<string>() : map.Signals.ToList();
        }

        public bool HasValue() { return Signals.Count > 0; }

        public bool SignalEquals(AdapterRtDf other) { return other != null && Signals.SequenceEqual(other.Signals); }
    }

    public class VersionInfoModel
    {
        public string Version { get; set; }
    }

    public class SystemSet
    {
        public enum StartMode { Normal, AutoLine }

        public bool IsHisContinueWorking { get; set; }

        public static bool IsAutoLineStartMode(StartMode mode) { return mode == StartMode.AutoLine; }
    }

    public class SysConfigParam
    {
        public enum Language_Tpye { Chinese, English }

        public Language_Tpye Language { get; set; }
        public SystemSet sysSet = new SystemSet();
    }

    public class DevLogItem
    {
        public string DetailLogContent { get; set; }
    }

    public class DevLog
    {
        private static readonly DevLog _instance = new DevLog();

        public Dictionary<uint, DevLogItem> DicLogsPlus { get; } = new Dictionary<uint, DevLogItem>();

        public static DevLog GetInstance() { return _instance; }
    }

    public interface IStepDownloadStepGuidFile
    {
        void RefreshDisplayStep(object step);
    }

    public static class StepType
    {
        public enum type { normal, eaut }
    }

    public class StepLimit
    {
        public object simStep;
    }

    public class StepItem
    {
        public StepType.type StepTypee { get; set; }
        public StepLimit Limit { get; set; } = new StepLimit();
    }

    public class SqlStep
    {
        public int StepIndex { get; set; }
        public string Content { get; set; }
    }

    public class StepStartXmlInfo
    {
        public string AdapterXmlInfo { get; set; }
        public string AdapterMapXmlInfo { get; set; }
    }

    public class Step
    {
        public List<StepItem> ListStep { get; } = new List<StepItem>();
        public StepStartXmlInfo XmlInfo { get; set; }
        public object ListDbc { get; set; }
        public object Smbus { get; set; }
        public object CusVarGroup { get; set; }

        public bool HasXmlInfo() { return XmlInfo != null; }
    }

    public class CurveRealBase
    {
    }

    public static class AuxKey
    {
        public static object GetLogKey() { return "log"; }

        public static object GetFreeKey() { return "free"; }
    }
}
