// Replaces the protobuf messages of the battery-test server (namespaces BTSPLUS, BTSCS) and
// Google.ProtocolBuffers.ByteString: plain classes in the builder shape the module uses, no wire format.
using System.Collections.Generic;
using System.Text;

namespace Google.ProtocolBuffers
{
    /// <summary>
    /// Unlike the ByteString of the protobuf library, which compares by content, this stub does not
    /// override Equals or GetHashCode, so two instances holding the same bytes are not equal.
    /// </summary>
    public class ByteString
    {
        private readonly byte[] _bytes;

        private ByteString(byte[] bytes) { _bytes = bytes; }

        public static ByteString CopyFrom(byte[] bytes) { return new ByteString((byte[])bytes.Clone()); }

        public static ByteString CopyFromUtf8(string s) { return new ByteString(Encoding.UTF8.GetBytes(s)); }

        public string ToStringUtf8() { return Encoding.UTF8.GetString(_bytes); }
    }
}

namespace BTSPLUS
{
    using Google.ProtocolBuffers;

    public enum TDataType { T_MAIN, T_SUB, T_GRAY, T_YC, T_TEMP, T_VOLT, T_HUMI, T_IO_IN, T_IO_OUT, T_AI_IN, T_AUDIO }

    public class TAuxChl
    {
        public uint AuxChlID { get; private set; }
        public TDataType DataType { get; private set; }
        public uint TypeID { get; private set; }
        public uint TypeIndex { get; private set; }

        public static Builder CreateBuilder() { return new Builder(); }

        public Builder ToBuilder() { return new Builder { AuxChlID = AuxChlID, DataType = DataType, TypeID = TypeID, TypeIndex = TypeIndex }; }

        public class Builder
        {
            public uint AuxChlID { get; set; }
            public TDataType DataType { get; set; }
            public uint TypeID { get; set; }
            public uint TypeIndex { get; set; }

            public TAuxChl Build() { return new TAuxChl { AuxChlID = AuxChlID, DataType = DataType, TypeID = TypeID, TypeIndex = TypeIndex }; }
        }
    }

    public class TAuxChlMap
    {
        public uint MainChlID { get; private set; }
        public IList<TAuxChl> AuxChlList { get; private set; }

        public static Builder CreateBuilder() { return new Builder(); }

        public class Builder
        {
            public uint MainChlID { get; set; }
            public IList<TAuxChl> AuxChlList { get; } = new List<TAuxChl>();

            public TAuxChlMap Build() { return new TAuxChlMap { MainChlID = MainChlID, AuxChlList = new List<TAuxChl>(AuxChlList) }; }
        }
    }

    public class TPacketSetAuxMap
    {
        public uint IsTotalMap { get; private set; }
        public ByteString Guid { get; private set; }
        public IList<TAuxChlMap> AuxMapSetList { get; private set; }

        public static Builder CreateBuilder() { return new Builder(); }

        public class Builder
        {
            public uint IsTotalMap { get; set; }
            public ByteString Guid { get; set; }
            public IList<TAuxChlMap> AuxMapSetList { get; } = new List<TAuxChlMap>();
            public int AuxMapSetCount { get { return AuxMapSetList.Count; } }

            public TPacketSetAuxMap Build() { return new TPacketSetAuxMap { IsTotalMap = IsTotalMap, Guid = Guid, AuxMapSetList = new List<TAuxChlMap>(AuxMapSetList) }; }
        }
    }

    /// <summary>
    /// Unlike generated protobuf messages, which are immutable and set only through builders, this
    /// class and the ones below have public setters and mutable lists, so code can fill them in
    /// place.
    /// </summary>
    public class TAuxDataInfo
    {
        public TDataType DataType { get; set; }
    }

    public class TXwjInfo
    {
        public uint XwjNo { get; set; }
        public IList<TAuxDataInfo> DataTypeList { get; } = new List<TAuxDataInfo>();
    }

    public class TDeviceInfo
    {
        public ByteString SN { get; set; } = ByteString.CopyFromUtf8("");
        public IList<TXwjInfo> XwjInfoList { get; } = new List<TXwjInfo>();
    }

    public class TRespGetDeviceInfo
    {
        public TDeviceInfo DeviceInfo { get; set; } = new TDeviceInfo();
    }

    public class TThermostat
    {
        public uint ThermostatID { get; set; }
        public uint FloorID { get; set; }
    }

    public class TRespThermostat
    {
        public uint DevType { get; set; }
        public uint Operation { get; set; }
        public TThermostat Thermostat { get; set; }
    }
}

namespace BTSCS
{
    public class TZwjLastDfTime
    {
        public uint DevType { get; set; }
        public int DevID { get; set; }
        public long Time { get; set; }
    }

    public class ProtocLastRecDfResp
    {
        public IList<TZwjLastDfTime> DevsList { get; } = new List<TZwjLastDfTime>();
    }

    public class ProtocSetTempMapResp
    {
        public uint OtherDevType { get; set; }
        public uint Type { get; set; }
        public uint ThermostatID { get; set; }
        public uint FloorID { get; set; }
    }
}
