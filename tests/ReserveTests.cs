using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Common;
using Common.Log;
using Upgrade;
using Xunit;
using R = Common.Resource.Resource;

namespace Tests
{
    // The host's part of reserved upgrades: windows kept in a list, AppointmentUpgradeLogic driving them.
    public class ReserveTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own server and client.
        /// </summary>
        private readonly StandIn.Server _server = StandIn.Server.Start("127.0.0.1", Ui.Machines);
        private readonly Network.Client _client = new Network.Client();
        private readonly AppointmentUpgradeLogic _logic = new AppointmentUpgradeLogic();
        /// <summary>
        /// Not readonly because the logic takes it by ref.
        /// </summary>
        private List<Form> _list = new List<Form>();
        private readonly List<Tuple<int, string>> _tips = new List<Tuple<int, string>>();
        private readonly string _package = Rig.Package("4S_4.21.00_B_20240401_00");

        public ReserveTests()
        {
            _client.Connect("127.0.0.1");
            // Tips may arrive from other threads, so writes to the list are locked.
            _logic.actSendTipEver = (fix, level, text) => { lock (_tips) _tips.Add(Tuple.Create(fix, text)); };
        }

        public void Dispose()
        {
            // ClearUpgrade touches forms, so it runs on the UI thread.
            Ui.Do(() => _logic.ClearUpgrade(ref _list));
            _server.Dispose();
        }

        // A reserved window for one machine: the user chose the package and pressed OK; the host keeps the
        // window when it is not a repeat.
        private ZwjUpdateAll Reserve(ushort id, int fix)
        {
            var form = Ui.Do(() =>
            {
                var f = new ZwjUpdateAll(_client, DevType.type.BTS8510, new List<ushort> { id });
                f.Upgrade.SvrIP = "127.0.0.1";
                f.Upgrade.Typee = ZwjUpgrade.Type.reserve;
                f.Upgrade.FixID = fix;
                // The window is kept only when OnAddUpgradeZwjTask_Isrepeat returns true. For a
                // declined repeat it returns false.
                f.OnAddTask += (s, e) => { if (_logic.OnAddUpgradeZwjTask_Isrepeat(f, _list)) lock (_list) _list.Add(f); };
                f.Show();
                return f;
            });
            // The package may be chosen only once every row has read its old version.
            Ui.Until(() => form.Upgrade.ListUpgradeInfo.All(r => r.OldVerStr != ""));
            Ui.Do(() =>
            {
                // Private fields are read by name, so renaming these controls in the form breaks
                // the test.
                Ui.Field<TextBox>(form, "txtZwjFile").Text = _package;
                Ui.Field<Button>(form, "btnUpdate").PerformClick();
            });
            // reserveWait shows that OK queued the task instead of starting it.
            Ui.Until(() => form.Upgrade.Typee == ZwjUpgrade.Type.reserveWait);
            return form;
        }

        // The host's timer for a fixture that became ready.
        private object Ready(int fix, ushort id)
        {
            object wnd = null;
            // The predicate reports only this machine as ready. wnd is passed by ref and may be
            // replaced by either call.
            Ui.Do(() => { _logic.CheckProToUpdate(true, fix, ref _list, ref wnd, dev => dev == id); _logic.CheckProUpdating(_list, fix, ref wnd); });
            return wnd;
        }

        // Two reserved tasks start when their fixtures are ready and report their finish.
        [Fact]
        public void ReservedTasksStartWhenTheirFixtureIsReady()
        {
            var a = Reserve(13, 1);
            var b = Reserve(14, 2);
            Assert.Equal(2, _list.Count);
            // A reserved window is hidden until its fixture starts it.
            Assert.False(Ui.Do(() => a.Visible));
            var wa = Ready(1, 13);
            var wb = Ready(2, 14);
            Ui.Until(() => a.Upgrade.Typee == ZwjUpgrade.Type.reserveFinish && b.Upgrade.Typee == ZwjUpgrade.Type.reserveFinish, 30000);
            // A further check after the finish clears the window reference, which the next line
            // asserts.
            Ui.Do(() => { _logic.CheckProUpdating(_list, 1, ref wa); _logic.CheckProUpdating(_list, 2, ref wb); });
            Assert.Null(wa);
            Assert.Contains(Tuple.Create(1, R.MakeProgress0Send1), _tips);
            Assert.Contains(Tuple.Create(2, R.MakeProgress0Send1), _tips);
            Assert.Equal(UpdateZwjStatus.type.Finish, a.Upgrade.ListUpgradeInfo.Single().UpgradeStatus);
        }

        // A second reservation of a machine that a waiting task holds is a repeat; answered No, it is dropped.
        [Fact]
        public void RepeatedReservationIsDroppedWhenDeclined()
        {
            Reserve(13, 1);
            var twin = Ui.Do(() =>
            {
                var f = new ZwjUpdateAll(_client, DevType.type.BTS8510, new List<ushort> { 13 });
                f.Show();
                return f;
            });
            bool kept = true;
            // Post, not Do: the call blocks in a modal box on the UI thread, and Do would wait on
            // it forever. The test thread answers the box.
            Ui.Post(() => kept = _logic.OnAddUpgradeZwjTask_Isrepeat(twin, _list));
            Assert.Contains("13", Ui.AnswerMessageBox("No"));
            Ui.Until(() => !kept);
            // A declined repeat is disposed, not just left out of the list.
            Assert.True(Ui.Do(() => twin.IsDisposed));
        }

        // With three tasks running a fourth waits; leaving asks and names the fixtures still running.
        [Fact]
        public void FourthTaskWaitsAndExitNamesRunningFixtures()
        {
            var forms = new[] { Reserve(13, 1), Reserve(14, 2), Reserve(15, 3), Reserve(16, 4) };
            Ready(1, 13);
            Ready(2, 14);
            Ready(3, 15);
            Ready(4, 16);
            // With three tasks running, the fourth stays waiting even though its fixture is ready.
            Assert.Equal(ZwjUpgrade.Type.reserveWait, forms[3].Upgrade.Typee);
            bool presence = false, allowed = false;
            // Posted for the same reason as the repeat check: a box waits for an answer.
            Ui.Post(() => allowed = _logic.UpgradeAllowDispose(_list, false, ref presence));
            string ask = Ui.AnswerMessageBox("Yes");
            // Only the running fixtures 1 to 3 are named, in order and joined by "、". The waiting
            // fixture 4 is left out.
            Assert.StartsWith(R.fixture + "1、2、3", ask);
            Ui.Until(() => allowed);
            Assert.True(presence);
            Ui.Until(() => forms.Take(3).All(f => f.Upgrade.Typee == ZwjUpgrade.Type.reserveFinish), 30000);
        }
    }
}
