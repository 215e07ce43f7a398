// Stand-in server: history continuation. A continuation starts a new test on the target channel from the
// ES of the old one; the server refuses it when the channel is missing, offline or running.
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Network;

namespace StandIn
{
    public class Continuation
    {
        public Channel Chl, HisChl;
        public uint NewTestID, HisTestID, StepIndex;
        public byte[] Es;
    }

    public partial class Server
    {
        private uint _cmdIndex;
        public List<Continuation> Continuations { get; } = new List<Continuation>();

        // Returns the command index; the answer (hiscontinuesuccess or hiscontinuefailed) comes a moment later.
        public uint HisContinue(Client from, Channel chl, uint testID, Channel hisChl, uint hisTestID, byte[] es, Common.Ndc.NdcFile ndc, Step step,
            uint maxSeqID, bool withTime, bool recover, uint logCount, uint freeCount, uint runIndex, StepStartXmlInfo info)
        {
            uint index;
            lock (Continuations) index = ++_cmdIndex;
            var target = Channels().FirstOrDefault(c => c.DevType == chl.DevType && c.DevID == chl.DevID && c.UnitID == chl.UnitID && c.ChlID == chl.ChlID);
            bool ok = target != null && target.IsOnline && !target.IsRunning && es != null && es.Length > 0;
            if (ok)
            {
                lock (Continuations)
                    Continuations.Add(new Continuation { Chl = target, HisChl = hisChl, NewTestID = testID, HisTestID = hisTestID, Es = es, StepIndex = ndc == null ? 0 : ndc.StepIndex() });
                target.TestID = testID;
                target.WorkTypee = WorkType.type.work;
                Insert("test", new Dictionary<string, object> { { "dev_uid", Uid(target.DevType, target.DevID) }, { "unit_id", target.UnitID },
                    { "chl_id", target.ChlID }, { "test_id", testID }, { "steps", step == null ? 0 : step.ListStep.Count } });
            }
            var e = new NetEvent { MsgType = ok ? NetEvent.type.hiscontinuesuccess : NetEvent.type.hiscontinuefailed, GlobalCmdIndex = index,
                DevType = (byte)chl.DevType, DevID = chl.DevID };
            Later(50, () => Post(from, e));
            return index;
        }
    }
}
