/*
 * Checks CompareUpgradeVersionTypes on one BTS8500 row without a server, and supplies TestParent,
 * the IUpgrade host the other tests use to record tips and message boxes and return a preset
 * answer.
 */
using System;
using Common;
using Upgrade;
using Xunit;

namespace Tests
{
    public class VersionRuleTests
    {
        // A 4S_2 package only goes over a 2X machine from sub-version 11 on.
        [Fact]
        public void Package4S2OverA2XMachineNeedsSubVersion11()
        {
            // The client is never connected; the version check needs only the row and the package
            // name.
            var upgrade = new ZwjUpgrade(new Network.Client(), new TestParent()) { NewDevType = DevType.type.BTS8500 };
            var row = new UpdateDevInfo(new Device { DevType = DevType.type.BTS8500, DevID = 1 });
            const string pkg = "4S_2.16.00_B_20240101_00";
            bool back = false;

            row.OldVerStr = "4S_2.10.00_B_20230101_00";
            // Old version 4S_2.10 over a 4S_2.16 package must throw.
            Assert.ThrowsAny<Exception>(() => { bool b = false; upgrade.CompareUpgradeVersionTypes(row, ref b, ZWjVersion.ZWJ_4S_2X, pkg, pkg + ".zip"); });

            row.OldVerStr = "4S_2.15.00_B_20230101_00";
            // With 4S_2.15, the package type comes from GetZwjVerType and the row gets the
            // 2X-to-2X update type without a roll-back flag.
            upgrade.CompareUpgradeVersionTypes(row, ref back, upgrade.GetZwjVerType(pkg), pkg, pkg + ".zip");
            Assert.Equal(UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_2X, row.UpdateTypee);
            Assert.False(back);
        }
    }

    // The host side of the module: answers message boxes with a preset answer.
    public class TestParent : IUpgrade
    {
        /// <summary>
        /// Defaults to yes; a test sets it to false to decline the roll-back question.
        /// </summary>
        public bool Answer { get; set; } = true;
        public int Tips { get; private set; }
        public readonly System.Collections.Generic.List<string> Messages = new System.Collections.Generic.List<string>();

        public void ShowTip() { Tips++; }

        public void SetEnable(bool bEnable) { }

        public bool ShowMessageBox(string strMsg, bool bCheck = false)
        {
            // Messages is locked because the upgrade may report from a worker thread while the
            // test polls it.
            lock (Messages) Messages.Add(strMsg);
            return Answer;
        }

        public void OnReserveStart() { }
    }
}
