using System;
using System.IO;
using System.Linq;
using Common;
using Upgrade;
using Xunit;
using R = Common.Resource.Resource;

namespace Tests
{
    public class UpgradeTests
    {

        // A 4S_4 package over a 4S_4 machine: backup, TFTP push of update.img, install, restart, Finish.
        [Fact]
        public void DirectUpgradeOf4XMachinePushesTheImageAndFinishes()
        {
            using (var rig = new Rig(Ui.Machines, ZwjUpgrade.Type.UpgradeDirect, DevType.type.BTS8510, 3))
            {
                const string ver = "4S_4.21.00_B_20240401_00";
                byte[] img = Rig.Image(ver, "new firmware");
                Assert.Null(rig.Start(Rig.Package(ver, img)));
                rig.WaitDone();
                Assert.Equal(UpdateZwjStatus.type.Finish, rig.Row(3).UpgradeStatus);
                // The new version may be reported after the row finishes, hence the wait.
                Ui.Until(() => rig.Row(3).NewVerStr == ver);
                Assert.Equal(img, rig.Server.FindMachine(DevType.type.BTS8510, 3).Received["update.img"]);
                // Exactly one tip goes to the parent per upgrade.
                Assert.Equal(1, rig.Parent.Tips);
            }
        }

        // A 4S_1 .bin package, smooth, over a 1X machine: backup, packets, restart, Finish.
        [Fact]
        public void SmoothUpgradeOf1XMachineSendsTheBinAndFinishes()
        {
            using (var rig = new Rig(Ui.Machines, ZwjUpgrade.Type.UpgradeSmooth, DevType.type.SCZT_V3, 4))
            {
                string bin = Path.Combine(Path.GetTempPath(), "4S_1.06.00.bin");
                var buf = new byte[3000];
                foreach (int i in new[] { 3, 7, 11, 15, 19, 27 }) buf[i] = 0xEA; // ARM vector table
                // Written as four bytes in machine byte order: 06 00 00 00 on little-endian
                // hardware.
                BitConverter.GetBytes(6u).CopyTo(buf, 512);
                File.WriteAllBytes(bin, buf);
                Assert.Null(rig.Start(bin));
                rig.WaitDone();
                Assert.Equal(UpdateZwjStatus.type.Finish, rig.Row(4).UpgradeStatus);
                Ui.Until(() => rig.Row(4).NewVerStr == "4S_1.06.00");
                // The newest backup of machine 4 holds two files.
                Assert.Equal(2, rig.Server.Backups[4][rig.Server.CurrentBackup[4]].Files.Count);
            }
            // 1X to 2X from a zip: the backed-up flash is packed with 7za.exe into the TFTP folder, the machine takes it with
            // the package, installs the package after its new boot loader and reports the package's version.
            // The module runs the archiver beside the program; under dotnet test that is the SDK's test host.
            string archiver = Path.Combine(System.Windows.Forms.Application.StartupPath, "7za.exe");
            // Copied only when absent, and left beside the test host afterwards for later runs.
            if (!File.Exists(archiver)) File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "7za.exe"), archiver);
            using (var rig = new Rig(Ui.Machines, ZwjUpgrade.Type.UpgradeSmooth, DevType.type.BTS8500, 7))
            {
                const string ver = "4S_2.15.11.00_B_20240401_00";
                Assert.Null(rig.Start(Rig.Package(ver)));
                rig.WaitDone();
                Assert.Equal(UpdateZwjStatus.type.Finish, rig.Row(7).UpgradeStatus);
                Ui.Until(() => rig.Row(7).NewVerStr == ver);
            }
        }

        // A machine that refuses the image (MD5 error 201) fails its row and notifies the host;
        // an image gone from the TFTP folder when it is to be sent fails the row too.
        [Fact]
        public void RefusedImageFailsTheRowAndRaisesTheResult()
        {
            using (var rig = new Rig(Ui.Machines, ZwjUpgrade.Type.UpgradeDirect, DevType.type.BTS8510, 3))
            {
                const string ver = "4S_4.21.00_B_20240401_00";
                Assert.Null(rig.Start(Rig.Package(ver, Rig.Image(ver, "new firmware", corrupt: true))));
                rig.WaitDone();
                Assert.Equal(UpdateZwjStatus.type.Failed, rig.Row(3).UpgradeStatus);
                Assert.Equal(R.upgradeMd5Err, rig.Row(3).ToolTip);
                var result = Assert.Single(rig.Results);
                Assert.False(result.Success);
                Assert.Contains(rig.Row(3), rig.Upgrade.GetFailedRow());
            }
            using (var rig = new Rig(Ui.Machines, ZwjUpgrade.Type.UpgradeDirect, DevType.type.BTS8510, 3))
            {
                Assert.Null(rig.Start(Rig.Package("4S_4.21.00_B_20240401_00")));
                // Leaving Undefine shows the upgrade has begun and unpacked the package. The image
                // is deleted before it is sent.
                Ui.Until(() => rig.Row(3).UpgradeStatus != UpdateZwjStatus.type.Undefine);
                File.Delete(Path.Combine(rig.Upgrade.TftpPath, "release/update/update.img"));
                rig.WaitDone();
                // StartsWith because more text follows the resource message.
                Assert.StartsWith(R.sendUpgradeFileFailed, rig.Row(3).ToolTip);
            }
        }

        // Package rules: empty path, missing file, renamed package, other compatibility node, roll-back.
        [Fact]
        public void PackageRulesRefuseBeforeAnyMachineIsTouched()
        {
            using (var rig = new Rig(Ui.Machines, ZwjUpgrade.Type.UpgradeDirect, DevType.type.BTS8510, 3))
            {
                Assert.Equal(R.upgradeFilePathEmpty, rig.Start(""));
                Assert.Equal(R.upgradeFileNotExist, rig.Start("/nonexistent/4S_4.21.00_B_20240401_00.zip"));

                Refused(rig, Rig.Package("4S_4.21.00_B_20240401_00", checkv: "4S_4.21.00_B_20240401_02"), R.donotRenameUpgradeFileName);
                // Differs from an accepted name only in its last digits, yet belongs to another
                // compatibility node.
                Refused(rig, Rig.Package("4S_4.21.00_B_20240401_01"), R.CompatibleError);

                // Declines the roll-back question. This package is older than the machine's
                // version.
                rig.Parent.Answer = false;
                Refused(rig, Rig.Package("4S_4.19.00_B_20240101_00"), R.zwjVerBackTip);
            }
        }

        private static void Refused(Rig rig, string package, string message)
        {
            Assert.Null(rig.Start(package));
            Ui.Until(() => rig.Parent.Messages.Contains(message));
            // A refused package leaves the row untouched.
            Assert.Equal(UpdateZwjStatus.type.Undefine, rig.Row(3).UpgradeStatus);
            Assert.False(rig.Upgrade.IsRunningUpdate);
        }

        // A machine that uploaded DF data within the last minute is not upgraded (seen by StartThread's polling).
        [Fact]
        public void RecentDfUploadRefusesTheUpgrade()
        {
            using (var rig = new Rig(Ui.Machines, ZwjUpgrade.Type.UpgradeDirect, DevType.type.BTS8510, 5))
            {
                // DfUploading is seen only once the polling thread has filled DicLastRecDf.
                rig.Upgrade.StartThread();
                Ui.Until(() => rig.Upgrade.DicLastRecDf.Count > 0);
                Assert.Equal(string.Format(Common.Resource.Resource1.dfUploading, 5), rig.Start(Rig.Package("4S_4.21.00_B_20240401_00")));
            }
        }
    
        // Cross-generation: 2X to 4X (restart as the new type, flash archive pushed, second restart, re-map).
        [Fact]
        public void DirectUpgradeOf2XTo4XRemapsTheNewDevice()
        {
            using (var rig = new Rig(Ui.Machines, ZwjUpgrade.Type.UpgradeDirect, DevType.type.BTS8500, 6))
            {
                Assert.Null(rig.Start(Rig.Package("4S_4.04.00.08_B_20240401_00")));
                rig.WaitDone();
                Assert.Equal(UpdateZwjStatus.type.Finish, rig.Row(6).UpgradeStatus);
                var newDev = rig.Client.LookForDev(DevType.type.BTS8510, 6);
                Assert.True(newDev.IsOnline);
                Assert.Equal("4S_4.04.00.08_B_20240401_00", newDev.ZwjVer);
                // The tables are filtered with a DataTable Select expression on the new device's
                // uid, built from the new type and the same id.
                string uid = "dev_uid = " + ValueValidate.MakeDevUid((byte)DevType.type.BTS8510, 6);
                Assert.Equal(2, StandIn.Server.Table("127.0.0.1", "bts612_chlmap").Select(uid).Length);
                Assert.Single(StandIn.Server.Table("127.0.0.1", "thermostat_map").Select(uid));
                Assert.Equal(2, StandIn.Server.Table("127.0.0.1", "multichl").Select(uid).Length);
            }
        }

        // A map and an adapter map without answer are sent again after their timeouts (the stand-in answers only the second);
        // the row names the adapter map step while it waits.
        [Fact]
        public void UnansweredMapIsSentAgain()
        {
            using (var rig = new Rig(Ui.Machines, ZwjUpgrade.Type.UpgradeDirect, DevType.type.BTS8500, 6))
            {
                rig.Server.DropMaps = 1;
                Assert.Null(rig.Start(Rig.Package("4S_4.04.00.08_B_20240401_00")));
                // Resends wait for their timeouts, hence the longer limits.
                Ui.Until(() => rig.Row(6).UpgradeStatus == UpdateZwjStatus.type.AdapterMap, 60000);
                Assert.Equal(R.SendAdapterMap, UpdateZwjStatus.Text(rig.Row(6).UpgradeStatus));
                Ui.Until(() => rig.Upgrade.IsUpdateFinished, 90000);
                Assert.Equal(UpdateZwjStatus.type.Finish, rig.Row(6).UpgradeStatus);
                // Two of each: the dropped one and its resend.
                Assert.Equal(2, rig.Server.MapsReceived);
                Assert.Equal(2, rig.Server.AdapterMapsReceived);
            }
        }
    }
}
