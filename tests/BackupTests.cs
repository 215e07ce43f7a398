using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Common;
using Upgrade;
using Xunit;
using R = Common.Resource.Resource;

namespace Tests
{
    public class BackupTests
    {
        /// <summary>
        /// Reference flash files, found four folders up from the test binary. Subfolder 2 is
        /// compared with machine 4 and subfolder 1 with machine 9.
        /// </summary>
        private static readonly string Flash = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/flash");
        private const string Older = "20240101000000_4S_1.04.00";

        // Answers the version dialog of a recovery: chooses the version and presses OK.
        private static void ChooseVersion(string version)
        {
            SelVersion dlg = null;
            // Polls until a visible version dialog is open, so the choice is made only once the
            // recovery has shown it.
            Ui.Until(() => (dlg = Application.OpenForms.OfType<SelVersion>().FirstOrDefault(f => f.Visible)) != null);
            // Invoke runs the selection and the OK click on the thread that owns the dialog.
            dlg.Invoke(new Action(() =>
            {
                dlg.Controls.OfType<ListBox>().Single().SelectedItem = version;
                dlg.AcceptButton.PerformClick();
            }));
        }

        // Each machine's flash files land on the server, byte for byte.
        [Fact]
        public void BackupStoresTheFlashFilesOfEachMachine()
        {
            using (var rig = new Rig(Ui.Machines, ZwjUpgrade.Type.BackupData, DevType.type.SCZT_V3, 4, 9))
            {
                Assert.Null(rig.Start(""));
                rig.WaitDone();
                foreach (var id in new[] { 4, 9 })
                {
                    Assert.Equal(UpdateZwjStatus.type.Finish, rig.Row(id).UpgradeStatus);
                    // CurrentBackup gives the version key of the machine's latest backup in
                    // Backups. Its Files map a path on the machine to that file's bytes.
                    var files = rig.Server.Backups[(ushort)id][rig.Server.CurrentBackup[(ushort)id]].Files;
                    string dir = Path.Combine(Flash, id == 4 ? "2" : "1");
                    Assert.Equal(Directory.GetFiles(dir).Length, files.Count);
                    // Keys are paths under /flash/, and removing that prefix gives the file name
                    // in the reference folder.
                    foreach (var f in files) Assert.Equal(File.ReadAllBytes(Path.Combine(dir, f.Key.Substring("/flash/".Length))), f.Value);
                }
            }
        }

        // Recovery to an earlier backup writes its files back to the machine, which restarts.
        [Fact]
        public void RecoveryWritesTheChosenBackupBack()
        {
            using (var rig = new Rig(Ui.Machines, ZwjUpgrade.Type.Recovery, DevType.type.SCZT_V3, 4))
            {
                string file = Path.Combine(rig.Server.FindMachine(DevType.type.SCZT_V3, 4).FlashDir, "devinfo.cfg");
                // Changes a flash file before recovery, so that matching the reference bytes
                // afterwards shows the backup was written back.
                File.WriteAllText(file, "changed");
                Assert.Null(rig.Start(""));
                ChooseVersion(Older);
                rig.WaitDone();
                Assert.Equal(UpdateZwjStatus.type.Finish, rig.Row(4).UpgradeStatus);
                Assert.Equal(File.ReadAllBytes(Path.Combine(Flash, "2", "devinfo.cfg")), File.ReadAllBytes(file));
            }
        }

        // A backup whose data no longer matches its CRC fails the recovery.
        [Fact]
        public void CorruptBackupFailsTheRecovery()
        {
            using (var rig = new Rig(Ui.Machines, ZwjUpgrade.Type.Recovery, DevType.type.SCZT_V3, 4))
            {
                // XOR with 0xFF flips every bit of the first byte of one file in the older backup,
                // so its data no longer matches its CRC.
                rig.Server.Backups[4][Older].Files.Values.First()[0] ^= 0xFF;
                Assert.Null(rig.Start(""));
                ChooseVersion(Older);
                rig.WaitDone();
                Assert.Equal(UpdateZwjStatus.type.Failed, rig.Row(4).UpgradeStatus);
            }
        }

        // Refusals: a running channel stops a backup, recovery takes one machine, a backup of another
        // compatibility node is not restored.
        [Fact]
        public void BackupAndRecoveryRefusals()
        {
            using (var rig = new Rig(Ui.Machines, ZwjUpgrade.Type.BackupData, DevType.type.BTS8500, 1))
                Assert.Equal(R.chlWorkingWhenBackup, rig.Start(""));
            using (var rig = new Rig(Ui.Machines, ZwjUpgrade.Type.Recovery, DevType.type.SCZT_V3, 4, 9))
                Assert.Equal(R.selectOneZwjRecovery, rig.Start(""));
            using (var rig = new Rig(Ui.Machines, ZwjUpgrade.Type.Recovery, DevType.type.SCZT_V3, 4))
            {
                Assert.Null(rig.Start(""));
                // The test expects this backup to be refused: a CompatibleError message appears
                // and no upgrade is left running.
                ChooseVersion("20240102000000_4S_1.04.00_B_20240102_01");
                Ui.Until(() => rig.Parent.Messages.Contains(R.CompatibleError));
                Assert.False(rig.Upgrade.IsRunningUpdate);
            }
        }
    }
}
