using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Common;
using Upgrade;
using Xunit;

namespace Tests
{
    // The upgrade window over the stand-in server of stubs/devices.ini (machines BTS8500 1 and 2, BTS8510 3).
    public class WindowTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the server is listening before
        /// the client connects.
        /// </summary>
        private readonly StandIn.Server _server = StandIn.Server.Start("127.0.0.1", Ui.DevicesFile);
        private readonly ZwjUpdateAll _form;

        public WindowTests()
        {
            var client = new Network.Client();
            client.Connect("127.0.0.1");
            // The form is created on the UI thread so that it belongs to that thread's message
            // loop.
            _form = Ui.Do(() =>
            {
                var f = new ZwjUpdateAll(client, DevType.type.BTS8500, new List<ushort> { 1, 2 });
                f.Upgrade.SvrIP = "127.0.0.1";
                f.Show();
                return f;
            });
            Ui.Until(() => Rows.All(r => r.DevIP != "" && r.OldVerStr != ""));
        }

        public void Dispose()
        {
            Ui.Do(() => _form.Dispose());
            _server.Dispose();
        }

        /// <summary>
        /// ToList runs on the UI thread and returns a snapshot that later checks can read from any
        /// thread.
        /// </summary>
        private List<UpdateDevInfo> Rows { get { return Ui.Do(() => _form.Upgrade.ListUpgradeInfo.ToList()); } }

        private UpdateDevInfo Row(int id) { return Rows.Single(r => r.DevId == id); }

        private void Click(string name) { Ui.Do(() => Ui.Field<ToolStripMenuItem>(_form, name).PerformClick()); }

        // Rows from the server, running channels marked by the style, "show all devices".
        [Fact]
        public void WindowListsTheChosenMachinesAndMarksRunningOnes()
        {
            Assert.Equal(new[] { 1, 2 }, Rows.Select(r => (int)r.DevId));
            Assert.Equal("127.0.0.12", Row(2).DevIP);
            Assert.Equal("4S_2.15.09.00_B_20230101_00", Row(2).OldVerStr);
            Assert.Equal("6B2D1FAC8E3F5D72B1C4E5F607182930", Row(2).GUID);
            Assert.Equal("Connect", Ui.Do(() => Ui.Field<Label>(_form, "lblSvrStatus").Text));

            var style = Ui.Field<ComboBox>(_form, "comboBoxUpgradeStyle");
            // Style index 1 marks a row with a running channel as ChlRunning; index 0 puts it back
            // to Undefine.
            Ui.Do(() => style.SelectedIndex = 1);
            Assert.Equal(UpdateZwjStatus.type.ChlRunning, Row(2).UpgradeStatus);
            Assert.Equal(UpdateZwjStatus.type.Undefine, Row(1).UpgradeStatus);
            Ui.Do(() => style.SelectedIndex = 0);
            Assert.Equal(UpdateZwjStatus.type.Undefine, Row(2).UpgradeStatus);

            // Showing all devices adds rows for other device types unchecked, while the chosen
            // machines stay checked.
            Click("StripMenuItemShowAllDev");
            var added = Rows.Where(r => r.OldDevType != DevType.type.BTS8500).ToList();
            Assert.Equal(new[] { "BTS8510", "BTS8550" }, added.Select(r => r.OldDevType.ToString()).ToArray());
            Assert.All(added, r => Assert.False(r.IsChecked));
            Assert.True(Row(1).IsChecked);
        }

        // The folder of the package chosen with "..." is kept in BTS.ini and offered next time.
        [Fact]
        public void ChosenPackageFolderIsOfferedNextTime()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pkg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string pkg = Path.Combine(dir, "4S_2.16.00_B_20240101_00.zip");
            // An empty file is enough, because choosing a file only sets the path text and
            // remembers its folder.
            File.WriteAllText(pkg, "");

            Assert.Equal(pkg, ChooseFile(pkg, d => { }));
            Assert.Equal(dir, IniFile.ReadDocuments("BTS.ini", "DefaultDir", "ZwjBin", ""));

            string offered = null;
            ChooseFile(pkg, d => { offered = d.Controls.OfType<ComboBox>().First(c => c.GetType().Name == "DirComboBox").Text; });
            // The folder combo box of the next dialog shows only the folder name, not its full
            // path.
            Assert.Equal(Path.GetFileName(dir), offered);
        }

        // Presses "..." and answers the file dialog with the file; look sees the dialog first.
        private string ChooseFile(string file, Action<Form> look)
        {
            var btn = Ui.Field<Button>(_form, "btnSelZwjFile");
            // Posted, because the click opens a modal file dialog and a blocking Do would not
            // return until it closed.
            Ui.Post(() => btn.PerformClick());
            Form dlg = null;
            Ui.Until(() => (dlg = Ui.Do(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Open" && f.Visible))) != null);
            Ui.Do(() =>
            {
                look(dlg);
                // The file-name box is taken as the plain ComboBox whose text has no "*", which
                // skips any box showing a pattern.
                dlg.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && !c.Text.Contains("*")).Text = file;
                dlg.Controls.OfType<Button>().First(b => b.Text == "Open").PerformClick();
            });
            // The path is read only after the dialog has closed and the window has taken the
            // choice.
            Ui.Until(() => Ui.Do(() => !dlg.Visible));
            return Ui.Do(() => Ui.Field<TextBox>(_form, "txtZwjFile").Text);
        }

        // The window does not close while an upgrade runs.
        [Fact]
        public void WindowRefusesToCloseWhileUpgrading()
        {
            string pkg = Rig.Package("4S_2.16.00.00_B_20240101_00");
            Ui.Do(() =>
            {
                Ui.Field<TextBox>(_form, "txtZwjFile").Text = pkg;
                Ui.Field<Button>(_form, "btnUpdate").PerformClick();
            });
            // Confirms the question shown after the click before the upgrade runs.
            Ui.AnswerMessageBox("Yes");
            // WaitRestart is a point mid-upgrade, so the close below is tried while the upgrade is
            // running.
            Ui.Until(() => Row(1).UpgradeStatus == UpdateZwjStatus.type.WaitRestart);
            // Posted, because closing shows a modal box that is then answered with OK.
            Ui.Post(() => _form.Close());
            Assert.Equal(Common.Resource.Resource.canNotCloseBeforeFinish, Ui.AnswerMessageBox("OK"));
            Assert.True(Ui.Do(() => _form.Visible));
        }
    }
}
