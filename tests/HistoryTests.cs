using System;
using System.IO;
using System.Linq;
using Common;
using Upgrade;
using Xunit;
using R = Common.Resource.Resource;
using Task = Upgrade.HisContinueMultLoading.TaskItem;

namespace Tests
{
    public class HistoryTests
    {
        /// <summary>
        /// Three levels up: this file lies beside the tests, not in stubs.
        /// </summary>
        private static readonly string History = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../history.ini");

        // 8X smooth upgrade as the host starts it: Typee Smooth8X and the 8X type before the start.
        private static Rig Smooth8X(ushort id)
        {
            var rig = new Rig(History, ZwjUpgrade.Type.Smooth8X, DevType.type.BTS8510, id);
            // Must be set after construction and before Start, as the host does.
            rig.Upgrade.NewDevType = DevType.type.BTS8550;
            Assert.Null(rig.Start(""));
            rig.WaitDone();
            return rig;
        }

        // Both running channels of a 4X machine continue on the 8X machine from their ES files
        // (its thermostat map is removed from the old type on the way).
        [Fact]
        public void Smooth8XContinuesEachRunningChannelFromItsEsFile()
        {
            using (var rig = Smooth8X(10))
            {
                Assert.Equal(UpdateZwjStatus.type.Finish, rig.Row(10).UpgradeStatus);
                // Sorted, so the check does not depend on the order in which continuations reach
                // the server.
                Assert.Equal(new uint[] { 101, 102 }, rig.Server.Continuations.Select(c => c.HisTestID).OrderBy(t => t));
                Assert.All(rig.Server.Continuations, c => Assert.Equal(DevType.type.BTS8550, c.Chl.DevType));
                Assert.Equal(new[] { 3, 5 }, rig.Upgrade.HisContinue.ListTask.Select(t => t.StepIndex).OrderBy(s => s));
                Assert.All(rig.Upgrade.HisContinue.ListTask, t => Assert.Equal(Task.Status.Finished, t.ContinueStatus));
            }
        }

        // An ES file with a bad CRC is left out; a continuation the server refuses fails and the row says which.
        [Fact]
        public void BadEsIsSkippedAndRefusedContinuationIsNamed()
        {
            using (var rig = Smooth8X(11))
            {
                // The bad-CRC file gives no task, so only the task from the good file remains.
                var task = Assert.Single(rig.Upgrade.HisContinue.ListTask);
                Assert.Equal(112u, task.CurrTestID);
                Assert.Equal(Task.Status.Failed, task.ContinueStatus);
                // A refused continuation leaves nothing recorded on the server.
                Assert.Empty(rig.Server.Continuations);
                // The row's tooltip names the failed task by its ToString text.
                Assert.Contains(task.ToString(), rig.Row(11).ToolTip);
            }
        }

        // A host continues four channels; the offline and the locked one are refused with their reasons,
        // and the one whose record was cut off while written is refused too.
        [Fact]
        public void BatchContinuationChecksEachChannel()
        {
            // No Rig and no ZwjUpgrade here: HisContinueMultLoading is driven directly against the
            // server.
            using (var server = StandIn.Server.Start("127.0.0.1", History))
            {
                var client = new Network.Client();
                client.Connect("127.0.0.1");
                var his = new HisContinueMultLoading(new SysConfigParam(), client, client.LookForChls(DevType.type.BTS8510, 12));
                his.InitAllTask();
                his.RunAllTask();
                // Order follows ListTask. The fourth task's reason is only required to be
                // non-empty, not a given text.
                Assert.Equal(new[] { R.chlOffline, R.chlLocked, "" }, his.ListTask.Take(3).Select(t => t.LoadErrCode));
                Assert.NotEmpty(his.ListTask[3].LoadErrCode);
                Assert.Equal(Task.Status.Finished, his.ListTask[2].ContinueStatus);
                // Only the third channel continues, and it continues as test 201 on channel 3.
                var c = Assert.Single(server.Continuations);
                Assert.Equal(201u, c.HisTestID);
                Assert.Equal(3, c.Chl.ChlID);
            }
        }
    }
}
