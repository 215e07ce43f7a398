// Replaces the battery-test client's Network library: the connection to the battery-test server
// (Client) and to its middle-machine backup service (UpgradeZwjClient), their events and packets.
// Both connect in-process to the stand-in server (stubs/StandIn) listening on the configured address.
using System;
using System.Collections.Generic;
using System.Linq;
using Common;

namespace Network
{
    public delegate void NetMsg(NetEvent e);

    public class NetEvent
    {
        public enum type
        {
            evtUpdate, evtOffLine, evtSetDevType, evtMsgRespGetZwjIP, evtMsgRespGetZwjVer, evtDevInfoPlusUpdate,
            evtMsgRespGetZwjSn, evtSendUpdateZwj, evtSendUpdataZwjTimeOut, evtSetTftp, evtZwjVerPlusChanged,
            evtSendUpdataZwjProgress, evtSendSaveMapToDev, evtSendZwjSaveMapToSvr, evtReportDevMap, evtSaveDevMapToSvr,
            evtGetDevTempMap, evtDigFormSaveMapTodev, evtDigFormSaveMapToSvr, evtMsgRespGetLastRecDfTime,
            evtConfigZwjChlParalFinished, evtConfigDevChlParalFinished, evtSetZwjChlGroupFinished, evtDevChlMoveFinished,
            evtDevChlRepalceFinished, evtUnitGrpMoveFinished,
            OnLine, OffLine, Resp,
            hiscontinuefailed, testPowerOnFailed, testFailed, testHisContinueFailed, testStartFailed, testContinueFailed,
            testStopFailed, hiscontinuesuccess,
        }

        public type MsgType;
        public object Msg1, Msg2, Msg3;
        public uint Result;
        public byte DevType;
        public ushort DevID;
        public DevType.type DevTypee { get { return (DevType.type)DevType; } }
        public OnLine Client;
        public uint GlobalCmdIndex;
    }

    public class FtpUpgradeType
    {
        public enum UpgradeType { IMAGE, ZWJ, UpgradeTFTP, UpgradeZWJ, zwjFolder }
    }

    public class PacketResp
    {
        public byte Cmd;
        public byte Result;

        public override string ToString() { return string.Format("{0} cmd={1} result={2}", GetType().Name, Cmd, Result); }
    }

    public class PacketDelChlMap
    {
        public class ChlMap { public byte UnitIDMap, ChlIDMap, AuxChlIDMap, RealChlID; }
    }

    public class PacketSetChlMapDb
    {
        public class ChlMap { public byte UnitIDMap, ChlIDMap, AuxChlIDMap, RealChlID; }
    }

    public class PacketSendChlMap70
    {
        public class ChlMap { public byte UnitIDMap, ChlIDMap, AuxChlIDMap, RealChlID; }

        public byte DevType, DevID;
        public byte[] Guid = new byte[0];
        public List<ChlMap> ListMap = new List<ChlMap>();
    }

    public interface IClient
    {
        string SvrIP { get; }
        Device LookForDev(DevType.type devType, ushort devID);
    }

    // A connection to the stand-in server: events come on a background thread.
    public class OnLine : IDisposable
    {
        protected StandIn.Server _server;

        public event NetMsg OnLineMsg;

        public bool Connected { get; protected set; }

        public string SvrIP { get; protected set; }

        public void Raise(NetEvent e)
        {
            e.Client = this;
            OnLineMsg?.Invoke(e);
        }

        public virtual void Dispose()
        {
            Connected = false;
            _server?.Detach(this);
            _server = null;
        }
    }

    public class Client : OnLine, IClient
    {
        // Connects to the server at svrIP (the host's setting); Connected stays false when none answers there.
        public bool Connect(string svrIP)
        {
            SvrIP = svrIP;
            _server = StandIn.Server.Find(svrIP);
            Connected = _server != null && _server.Attach(this);
            return Connected;
        }

        public bool AllowGetLastDfTime { get { return _server != null && _server.AllowGetLastDfTime; } }

        public bool AllowNegativeRange { get { return _server != null && _server.AllowNegativeRange; } }

        public bool ResultSuccess(uint result) { return result == 0; }

        public List<Device> LookForAllDev(DevType.type devType)
        {
            return Devices().Where(d => devType == DevType.type.undefine || d.DevType == devType).ToList();
        }

        public Device LookForDev(DevType.type devType, ushort devID)
        {
            return Devices().FirstOrDefault(d => d.DevType == devType && d.DevID == devID);
        }

        public List<Channel> LookForChls(DevType.type devType, ushort devID)
        {
            return Channels().Where(c => c.DevType == devType && c.DevID == devID).ToList();
        }

        public Channel LookForChl(DevType.type devType, int devID, int unitID, int chlID)
        {
            return Channels().FirstOrDefault(c => c.DevType == devType && c.DevID == devID && c.UnitID == unitID && c.ChlID == chlID);
        }

        public ChlBase LookForChlByRealChlID(byte devType, ushort devID, int realChlID)
        {
            return Channels().FirstOrDefault(c => (byte)c.DevType == devType && c.DevID == devID && c.RealChlID == realChlID);
        }

        private IEnumerable<Device> Devices() { return _server == null ? Enumerable.Empty<Device>() : _server.Devices(); }

        private IEnumerable<Channel> Channels() { return _server == null ? Enumerable.Empty<Channel>() : _server.Channels(); }

        private void Send(string cmd, params object[] args) { _server?.Command(this, cmd, args); }

        public void SendGetZwjIP(DevType.type devType, ushort devID, object sender) { Send("GetZwjIP", devType, devID, sender); }

        public void SendGetZwjVer(DevType.type devType, ushort devID, object sender) { Send("GetZwjVer", devType, devID, sender); }

        public void SendGetLastRecDfTime() { Send("GetLastRecDfTime"); }

        public void SendSetTftp(DevType.type devType, ushort devID, FtpUpgradeType.UpgradeType type, string dir, int port) { Send("SetTftp", devType, devID, type, dir, port); }

        public void SendUpdateZwj(byte devType, ushort devID, byte[] buf) { Send("UpdateZwj", (DevType.type)devType, devID, buf); }

        public void SendRestartZwj(DevType.type devType, ushort devID) { Send("RestartZwj", devType, devID); }

        public void SendResetChlStatus(List<Channel> chls, bool bBind) { Send("ResetChlStatus", chls, bBind); }

        public void SendSetChlMapDb(DevType.type devType, ushort devID, List<PacketDelChlMap.ChlMap> del, List<PacketSetChlMapDb.ChlMap> set) { Send("SetChlMapDb", devType, devID, del, set); }

        public void SendCmd(object packet) { Send("Cmd", packet); }

        public void SendSetMapPlus(DevType.type devType, ushort devID, BTSPLUS.TPacketSetAuxMap map) { Send("SetMapPlus", devType, devID, map); }

        public void SendTempMap(byte devType, ushort devID, List<TempBoxMapItem> items, TempBoxMap.Action action, OtherDev.type otherDevType) { Send("TempMap", (DevType.type)devType, devID, items, action, otherDevType); }

        public void SendAdapterMapPlus(byte devType, ushort devID, List<AdapterMapItem> items) { Send("AdapterMapPlus", (DevType.type)devType, devID, items); }

        public void SendSetParalDB(List<Channel> chls) { Send("SetParalDB", chls); }

        public void SendDelParalDB(Channel chl) { Send("DelParalDB", chl); }

        public void SendUpgradeMove(Channel from, Channel to, Step step, int index, byte[] guid, StepStartXmlInfo info) { Send("UpgradeMove", from, to, step, index, guid, info); }

        // Returns the command index that the server's answer (hiscontinuesuccess / a failure event) carries.
        public uint SendHisContinue(Channel chl, uint testID, Channel hisChl, uint hisTestID, byte[] es, Common.Ndc.NdcFile ndc, Step step,
            uint seqID, bool bMove, bool bLast, uint runIndex, uint stepIndex, uint maxSeqID, StepStartXmlInfo info)
        {
            return _server == null ? 0 : _server.HisContinue(this, chl, testID, hisChl, hisTestID, es, ndc, step, seqID, bMove, bLast, runIndex, stepIndex, maxSeqID, info);
        }
    }

    // The connection to the server's middle-machine backup service (a port of the server).
    public class UpgradeZwjClient : OnLine
    {
        public UpgradeZwjClient(string svrIP, object owner, ushort port)
        {
            SvrIP = svrIP;
            _server = StandIn.Server.Find(svrIP);
            if (_server != null) _server.AttachBackup(this);
        }

        public void SetConnected(bool connected) { Connected = connected; }

        public void SendCmd(object packet) { _server?.Command(this, "Cmd", new[] { packet }); }
    }
}
