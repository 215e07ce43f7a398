// Stand-in server: the answers to the main client's commands, computed from the machines' state.
using System;
using System.Linq;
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
            Machine m = args.Length >= 2 && args[0] is DevType.type ? Machine((DevType.type)args[0], (ushort)args[1]) : null;
            handled = true;
            switch (cmd)
            {
                case "GetZwjIP":
                    if (m == null || !m.Device.IsOnline) return;
                    var ev = Event(NetEvent.type.evtMsgRespGetZwjIP, m);
                    ev.Msg1 = BitConverter.ToUInt32(System.Net.IPAddress.Parse(m.IP).GetAddressBytes(), 0);
                    ev.Msg2 = args[2];
                    Post(from, ev);
                    return;
                case "GetZwjVer":
                    if (m == null || !m.Device.IsOnline) return;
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
            }
            handled = false;
        }
    }
}
