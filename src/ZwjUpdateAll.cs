/*
 * Hosts a batch job over middle-tier devices (upgrade, smooth upgrade, data backup or data
 * recovery) and hands the device work to a ZwjUpgrade it creates, passing itself as the second
 * argument. The grid runs in virtual mode: RowCount is set from _upgrade.ListUpgradeInfo, and
 * every cell is pulled in dataGridViewProgress_CellValueNeeded from the UpdateDevInfo at that row
 * index. Checkbox edits and menu actions therefore write IsChecked and status into those
 * UpdateDevInfo objects, then invalidate the grid so it reads them again. Load fills the rows,
 * picks a default mode and starts _upgrade's thread last. Completion shows a Tip and starts a
 * timer that later releases _upgrade; callbacks from other threads are marshalled back with Invoke
 * or BeginInvoke.
 */
using Common;
using CommonCtrl.CommonDev;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows.Forms;
using Resource = Common.Resource;

namespace Upgrade
{
    public partial class ZwjUpdateAll : Form, IUpgrade
    {
        /// <summary>
        /// Device type this window was opened for. Only devices of this type are listed at load,
        /// and ShowAllDev pre-checks only devices of this type.
        /// </summary>
        private Common.DevType.type _currDevType = Common.DevType.type.undefine;

        /// <summary>
        /// IDs the caller asked to process. The constructor replaces this empty list with the
        /// caller's list, so later changes the caller makes to that list are seen here.
        /// </summary>
        private List<ushort> _listDevID = new List<ushort>();
        private Dictionary<int, bool> _dicFixPrepared = new Dictionary<int, bool>();
        public List<ushort> ListDevID
        {
            get { return _listDevID; }
        }

        public Dictionary<int, bool> DicFixPrepared
        {
            get { return _dicFixPrepared; }
        }

        /// <summary>
        /// Read only in ZwjUpdate_Load, so it must be set before the form is shown. Auto-line start
        /// modes hide the ShowAllDev menu item and skip the default smooth-upgrade selection.
        /// </summary>
        private SystemSet.StartMode _startMode = SystemSet.StartMode.Normal;
        public SystemSet.StartMode StartMode
        {
            get { return _startMode; }
            set { _startMode = value; }
        }

        private ZwjUpgrade _upgrade = null;

        /// <summary>
        /// The path is passed unchanged to _upgrade.StartUpgrade when the update button is clicked.
        /// For backup and recovery the combo handler clears it.
        /// </summary>
        public string UpgradeFilePath
        {
            get { return txtZwjFile.Text; }
            set { txtZwjFile.Text = value; }
        }

        /// <summary>
        /// Reading Cells[...].Value in virtual mode raises CellValueNeeded, so this walks the rows
        /// and reads the live UpdateDevInfo. The colDevID cell holds that UpdateDevInfo object
        /// itself, which is why it can be cast to reach OldDev.
        /// </summary>
        public List<Device> ListUpgradeZwj
        {
            get
            {
                List<Device> listZwj = new List<Device>();
                foreach (DataGridViewRow row in this.dataGridViewProgress.Rows)
                {
                    if ((bool)row.Cells[colCheck.Name].Value && row.Cells[colDevID.Name].Value != null)
                    {
                        listZwj.Add(((UpdateDevInfo)row.Cells[colDevID.Name].Value).OldDev);
                    }
                }
                return listZwj;
            }
        }

        /// <summary>
        /// Forwards to _upgrade, which the constructor creates before anything else, so this
        /// property can be used right after construction.
        /// </summary>
        public string TftpPath
        {
            set
            {
                _upgrade.TftpPath = value;
            }
            get
            {
                return _upgrade.TftpPath;
            }
        }

        public ZwjUpgrade Upgrade
        {
            get
            {
                return _upgrade;
            }
        }

        public DevType.type NewDevType
        {
            get
            {
                return _upgrade.NewDevType;
            }
            set
            {
                _upgrade.NewDevType = value;
            }
        }

        /// <summary>
        /// Raised by OnReserveStart to hand the hidden form off as a scheduled task. With no
        /// subscriber, the reservation is abandoned and the form closes.
        /// </summary>
        public event EventHandler OnAddTask = null;

        /// <summary>
        /// _upgrade must exist before RefreshLanguage runs. Setting the combo index there raises
        /// comboBoxUpgradeStyle_SelectedIndexChanged, which reads and writes _upgrade.Typee.
        /// </summary>
        public ZwjUpdateAll(Network.Client client, DevType.type devType,List<ushort> listDevID)
        {
            _upgrade = new ZwjUpgrade(client, this);
            _upgrade.OnRefresh += _upgrade_OnRefresh;

            InitializeComponent();
            RefreshLanguage();
            this.Icon = ProgramImage.Icon;

            _currDevType = devType;
            _listDevID = listDevID;

        }

        /// <summary>
        /// Can be called again after construction. It rebuilds the text of labels, columns, menu
        /// items and the combo box without losing the chosen mode.
        /// </summary>
        private void RefreshLanguage()
        {
            this.Text = Resource.Resource.upgradeZwj;

            lblSvrIP.Text = Resource.Resource.svrIP;
            lblSvrStatus.Text = Resource.Resource.disconnect;

            lblFile.Text = Resource.Resource.upgradeFile + ":";
            lblUpgradeStyle.Text = Resource.Resource.UpgradeStyle;
            //升级方式
            int oldIndex = comboBoxUpgradeStyle.SelectedIndex;
            // With no earlier selection (-1), the first item is selected. Resetting the index
            // after the rebuild raises SelectedIndexChanged, which maps the item text back to a
            // type.
            if (oldIndex < 0)
            {
                oldIndex = 0;
            }
            comboBoxUpgradeStyle.Items.Clear();
            // TextToType maps the selected text back to a type, and Load selects index 1 to mean
            // smooth upgrade, so these four positions must keep this order.
            comboBoxUpgradeStyle.Items.Insert(0, Resource.Resource.upgradeDirect);
            comboBoxUpgradeStyle.Items.Insert(1, Resource.Resource.upgradeSmooth);
            comboBoxUpgradeStyle.Items.Insert(2, Resource.Resource.backupData);
            comboBoxUpgradeStyle.Items.Insert(3, Resource.Resource.recoveryData);
            
            comboBoxUpgradeStyle.SelectedIndex = oldIndex;

            btnUpdate.Text = Resource.Resource.upgrade;

            colIndexx.HeaderText = Resource.Resource.index;
            colCheck.HeaderText = Resource.Resource.select;
            colDevType.HeaderText = Resource.Resource.devType;
            colDevID.HeaderText = Resource.Resource.devID;
            colDevIP.HeaderText = Resource.Resource.zwjIP;
            colOldVer.HeaderText = Resource.Resource.oldVer;
            colNewVer.HeaderText = Resource.Resource.newVer;
            colProrress.HeaderText = Resource.Resource.progress;
            colStatus.HeaderText = Resource.Resource.upgradeStatus;

            StripMenuItemSelect.Text = Resource.Resource.select;
            StripMenuItemCancel.Text = Resource.Resource.cancel;
            StripMenuItemShowAllDev.Text = Resource.Resource.showAllDev;
        }


        /// <summary>
        /// May be raised from a worker thread. Invoke throws when the form has no handle, so
        /// disposed or not-yet-shown forms are skipped. Any race between that check and Invoke ends
        /// in the catch and is logged.
        /// </summary>
        void _upgrade_OnRefresh(object sender, EventArgs e)
        {
            try
            {
                if (IsDisposed || false == IsHandleCreated)
                {
                    return;
                }

                Invoke(new Action(() =>
                    {
                        if (_upgrade.Client != null && _upgrade.Client.Connected)
                        {
                            lblSvrStatus.Text = Resource.Resource.connect;
                        }
                        else
                        {
                            lblSvrStatus.Text = Resource.Resource.disconnect;
                        }
                        // The mode combo is locked once an update runs. Nothing in this handler
                        // unlocks it again.
                        if (_upgrade.IsRunningUpdate)
                        {
                            comboBoxUpgradeStyle.Enabled = false;
                        }
                        // Invalidating makes the virtual grid raise CellValueNeeded again, which
                        // is how progress and status changes reach the screen.
                        dataGridViewProgress.Invalidate();
                    }));
            }
            catch (Exception err)
            {
                LogFile.LogErr(err.ToString());
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // _upgrade.Release and the timer disposal run on every Dispose call, whatever the
            // disposing flag is. They run before the base class tears down the controls.
            _upgrade.Release();
            _timerVer?.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// When _upgrade refuses the close, the close is cancelled. Modes above HisContinue also
        /// hide the window, so the job keeps going out of sight.
        /// </summary>
        private void ZwjUpdateAll_FormClosing(object sender, FormClosingEventArgs e)
        {
            //窗体隐藏后不允许点击关闭按钮
            if (false == _upgrade.ZwjUpgrade_FormClosing())
            {
                if (_upgrade.Typee > ZwjUpgrade.Type.HisContinue)
                {
                    Hide();
                }
                e.Cancel = true;
                return;
            }

            //窗体自动隐藏
            if (null != _tip && !_tip.IsDisposed && _tip.Visible == true)
            {
                _tip.Hide();
                _tip.Close();
            }
        }

        /// <summary>
        /// Created at most once per form by ShowTip. The null check there stops a second completion
        /// from opening another tip.
        /// </summary>
        protected Tip _tip = null;
        /// <summary>
        /// Recreated on every ShowTip call with a period of 120000 ms, which is two minutes.
        /// </summary>
        private System.Timers.Timer _timerVer = null;
        /// <summary>
        /// Used to re-enter parameterless methods on the UI thread through BeginInvoke.
        /// </summary>
        private delegate void DelegateCheckFinish();

        private void ZwjUpdate_Load(object sender, EventArgs e)
        {
            // Rows are added first so that the mode change below, which recomputes row status, has
            // rows to work on.
            InitDevList();

            txtSvrIP.Text = _upgrade.SvrIP;

            //自动编组不允许选择设备
            if (SystemSet.IsAutoLineStartMode(_startMode))
            {
                StripMenuItemShowAllDev.Visible = false;
            }

            // Relies on the ordering of ZwjUpgrade.Type. Every value from HisContinue upward is
            // treated as a continuation mode, where the mode cannot be changed and the button
            // reads OK.
            if (_upgrade.Typee >= ZwjUpgrade.Type.HisContinue)
            {
                btnUpdate.Text = Resource.Resource.ok;
                comboBoxUpgradeStyle.Enabled = false;
            }
            else if (_upgrade.Typee == ZwjUpgrade.Type.Smooth8X)
            {
                lblUpgradeStyle.Visible = false;
                comboBoxUpgradeStyle.Visible = false;
                lblFile.Visible = false;
                txtZwjFile.Visible = false;
                btnSelZwjFile.Visible = false;
                colCheck.ReadOnly = true;
            }

            //服务器连接
            if (_upgrade.Client.Connected)
            {
                lblSvrStatus.Text = Resource.Resource.connect;
            }
            else
            {
                lblSvrStatus.Text = Resource.Resource.disconnect;
            }
                 
            //平滑升级
            if (_upgrade.Typee == ZwjUpgrade.Type.undefine && false == SystemSet.IsAutoLineStartMode(_startMode))
            {
                comboBoxUpgradeStyle.SelectedIndex = 1;
            }

            //启动升级或其他必须的服务
            _upgrade._StartUpFTP?.Invoke();

            _upgrade.StartThread();
        }

        /// <summary>
        /// A device is added only when its type equals _currDevType and its ID is in _listDevID.
        /// For example, with IDs {3, 5}, a device 4 of the right type is skipped.
        /// </summary>
        public void InitDevList()
        {
            foreach (Device dev in _upgrade.Client.LookForAllDev(Common.DevType.type.undefine))
            {
                if (dev.DevType != _currDevType)
                    continue;
                if (!_listDevID.Contains(dev.DevID))
                {
                    continue;
                }
                _upgrade.AddMiddleDevRow(dev, true);
            }

            // In virtual mode the grid knows only a row count, so it has to follow the list
            // length. CellValueNeeded guards indices past the end.
            dataGridViewProgress.RowCount = _upgrade.ListUpgradeInfo.Count;
            dataGridViewProgress.Invalidate();
        }
        
        private void btnSelZwjFile_Click(object sender, EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            // The last folder used is remembered in BTS.ini under DefaultDir/ZwjBin. It is used
            // only when it still exists on disk.
            var defaultDir = IniFile.ReadDocuments("BTS.ini", "DefaultDir", "ZwjBin", "");
            if (!string.IsNullOrWhiteSpace(defaultDir) && Directory.Exists(defaultDir))
            {
                dlg.InitialDirectory = defaultDir;
            }
            dlg.Filter = "*.bin,*.zip|*.bin;*.zip";
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                // The folder is saved only after a file is chosen, so cancelling the dialog keeps
                // the previous default.
                IniFile.WriteDocuments("BTS.ini", "DefaultDir", "ZwjBin", Path.GetDirectoryName(dlg.FileName));
                txtZwjFile.Text = dlg.FileName;
            }
        }

        private void btnUpdate_Click(object sender, EventArgs e)
        {
            try
            {
                // Controls are disabled before starting. Only the failure path re-enables them; on
                // success they stay disabled until SetEnable is called again.
                SetEnable(false);
                _upgrade.StartUpgrade(txtZwjFile.Text);
            }
            catch (Exception err)
            {
                LogFile.LogErr(err.ToString());

                MessageBox.Show(err.Message);
                SetEnable(true);
                return;
            }
        }



        /// <summary>
        /// 选择升级中位机前，一定要先选择升级方式！！！
        /// </summary>

        private void StripMenuItemSelect_Click(object sender, EventArgs e)
        {
            // Once the job has finished, selections can no longer change.
            if (_upgrade.IsUpdateFinished)
            {
                return;
            }

            foreach (DataGridViewRow row in this.dataGridViewProgress.SelectedRows)
            {
                UpdateDevInfo devInfo = row.Cells[colDevID.Index].Value as UpdateDevInfo;
                if (devInfo == null)
                {
                    continue;
                }
                // While an update runs, only idle (Undefine) rows can be added, and they are
                // queued as Wait. Rows already in progress or finished are left as they are.
                if (_upgrade.IsRunningUpdate)
                {
                    if (devInfo.UpgradeStatus == UpdateZwjStatus.type.Undefine)
                    {
                        devInfo.IsChecked = true;
                        _upgrade.SetStatus(devInfo, UpdateZwjStatus.type.Wait, "");
                    }
                }
                else
                {
                    devInfo.IsChecked = true;
                }

            }

            dataGridViewProgress.Invalidate();
        }

        /// <summary>
        /// Requires a live connection and no update in progress. It adds every online device of any
        /// type, but pre-checks only those matching the original type and ID list.
        /// </summary>
        private void StripMenuItemShowAllDev_Click(object sender, EventArgs e)
        {
            if (_upgrade.Client == null || _upgrade.Client.Connected == false)
            {
                return;
            }

            if (_upgrade.IsRunningUpdate)
            {
                return;
            }

            foreach (Device dev in _upgrade.Client.LookForAllDev(Common.DevType.type.undefine))
            {
                if (!dev.IsOnline)
                {
                    continue;
                }
                UpdateDevInfo upgradeInfo = _upgrade.AddMiddleDevRow(dev, false);
                if (dev.DevType == _currDevType)
                {
                    if (_listDevID.Contains(dev.DevID))
                    {
                        upgradeInfo.IsChecked = true;
                    }
                }
            }
            // The item hides itself after one use, so the full device list is added only once.
            StripMenuItemShowAllDev.Visible = false;

            dataGridViewProgress.RowCount = _upgrade.ListUpgradeInfo.Count;
            dataGridViewProgress.Invalidate();
        }

        /// <summary>
        /// This mirrors the Select action. While running, only rows still waiting (Wait) can be
        /// taken back to Undefine, so a device already being processed cannot be cancelled here.
        /// </summary>
        private void StripMenuItemCancel_Click(object sender, EventArgs e)
        {
            if (_upgrade.IsUpdateFinished)
            {
                return;
            }

            foreach (DataGridViewRow row in this.dataGridViewProgress.SelectedRows)
            {
                UpdateDevInfo devInfo = row.Cells[colDevID.Index].Value as UpdateDevInfo;
                if (devInfo == null)
                {
                    continue;
                }
                if (_upgrade.IsRunningUpdate)
                {
                    if (devInfo.UpgradeStatus == UpdateZwjStatus.type.Wait)
                    {
                        devInfo.IsChecked = false;
                        _upgrade.SetStatus(devInfo, UpdateZwjStatus.type.Undefine, "");
                    }
                }
                else
                {
                    devInfo.IsChecked = false;
                }

            }

            dataGridViewProgress.Invalidate();
        }

        /// <summary>
        /// The menu is blocked entirely for Smooth8X, for a finished job, and for continuation
        /// modes while running. Continuation modes also lose ShowAllDev.
        /// </summary>
        private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {
            if (_upgrade.Typee == ZwjUpgrade.Type.Smooth8X)
            {
                e.Cancel = true;
                return;
            }
            if (_upgrade.IsUpdateFinished)
            {
                e.Cancel = true;
                return;
            }
            if (_upgrade.Typee >= ZwjUpgrade.Type.HisContinue)
            {
                if (_upgrade.IsRunningUpdate)
                {
                    e.Cancel = true;
                    return;
                }
                StripMenuItemShowAllDev.Visible = false;
            }
        }

        //选择升级方式一定是在进行升级前
        private void comboBoxUpgradeStyle_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // Continuation modes are fixed once set, so combo changes are ignored for them.
                if (_upgrade.Typee >= ZwjUpgrade.Type.HisContinue)
                {
                    return;
                }
                _upgrade.Typee = ZwjUpgrade.TextToType(comboBoxUpgradeStyle.Text);
                // Backup and recovery take no upgrade file, so the file picker is disabled and the
                // path cleared.
                if (_upgrade.Typee == ZwjUpgrade.Type.BackupData || _upgrade.Typee == ZwjUpgrade.Type.Recovery)
                {
                    btnSelZwjFile.Enabled = false;
                    txtZwjFile.Text = "";
                    btnUpdate.Text = Resource.Resource.ok;
                }
                else
                {
                    btnSelZwjFile.Enabled = true;
                    btnUpdate.Text = Resource.Resource.upgrade;
                }
                
                foreach (UpdateDevInfo info in _upgrade.ListUpgradeInfo)
                {
                    // Only rows that are idle, waiting or blocked by busy channels are recomputed.
                    // Rows in any other status keep it. A Wait row is recomputed too, so it ends
                    // up as Undefine or ChlRunning.
                    if (info.UpgradeStatus != UpdateZwjStatus.type.Undefine
                        && info.UpgradeStatus != UpdateZwjStatus.type.ChlRunning
                        && info.UpgradeStatus != UpdateZwjStatus.type.ChlWorking
                        && info.UpgradeStatus != UpdateZwjStatus.type.Wait)
                    {
                        continue;
                    }

                    Device oldDev = info.OldDev;
                    if (oldDev == null)
                    {
                        continue;
                    }
                    List<Channel> listChl = _upgrade.Client.LookForChls(oldDev.DevType, oldDev.DevID);
                    bool bRunning = false;
                    // When no mode type is set, a device reporting the low old version is judged
                    // by channel work type (WorkType.AllowUpdate). Other devices, and the smooth
                    // and backup modes, are judged by whether any channel is running. Recovery
                    // always uses work type.
                    var zwjOldVerType = _upgrade.GetZwjOldVerType(info);
                    foreach (Channel chl in listChl)
                    {
                        if (_upgrade.Typee == ZwjUpgrade.Type.undefine)
                        {
                            if (zwjOldVerType == ZWjVersion.low)
                            {
                                if (WorkType.AllowUpdate(chl.WorkTypee))
                                {
                                    continue;
                                }
                                bRunning = true;
                                break;
                            }
                            else
                            {
                                if (!chl.IsRunning)
                                {
                                    continue;
                                }
                                bRunning = true;
                                break;
                            }
                        }
                        else if (_upgrade.Typee == ZwjUpgrade.Type.Recovery)
                        {
                            if (WorkType.AllowUpdate(chl.WorkTypee))
                            {
                                continue;
                            }
                            bRunning = true;
                            break;
                        }
                        else if (_upgrade.Typee == ZwjUpgrade.Type.UpgradeSmooth || _upgrade.Typee == ZwjUpgrade.Type.BackupData)
                        {
                            if (chl.IsRunning)
                            {
                                bRunning = true;
                                break;
                            }
                        }
                    }
                    // Example: in UpgradeSmooth, a device with two channels, one of them running,
                    // becomes ChlRunning. Any mode not handled in the loop leaves bRunning false,
                    // which gives Undefine.
                    if (bRunning)
                    {
                        _upgrade.SetStatus(info, UpdateZwjStatus.type.ChlRunning, "");
                    }
                    else
                    {
                        _upgrade.SetStatus(info, UpdateZwjStatus.type.Undefine, "");
                    }
                }
                dataGridViewProgress.Invalidate();
            }
            catch (Exception err)
            {
                LogFile.LogErr(err.ToString());
            }
        }

        /// <summary>
        /// Safe to call from any thread, because it re-posts itself to the UI thread with
        /// BeginInvoke and returns.
        /// </summary>
        public void OnReserveStart()//预约升级
        {
            if (this.InvokeRequired)
            {
                BeginInvoke(new DelegateCheckFinish(OnReserveStart));
                return;
            }
            btnUpdate.Enabled = false;
            this.Hide();

            if (OnAddTask != null)
            {
                OnAddTask(this, new EventArgs());
            }
            else
            {
                // Typee is reset before Close, so the close path sees a form with no mode set.
                LogFile.LogErr(string.Format("无消息回调"));
                _upgrade.Typee = ZwjUpgrade.Type.undefine;
                this.Close();
            }
        }

        /// <summary>
        /// Invoke is synchronous, so the controls have changed by the time this returns. The file
        /// button stays disabled for backup and recovery whatever bEnable is.
        /// </summary>
        public void SetEnable(bool bEnable)
        {
            this.Invoke(new Action(() =>
            {
                if (_upgrade.Typee == ZwjUpgrade.Type.BackupData || _upgrade.Typee == ZwjUpgrade.Type.Recovery)
                {
                    btnSelZwjFile.Enabled = false;

                }
                else
                {
                    btnSelZwjFile.Enabled = bEnable;
                }
                btnUpdate.Enabled = bEnable;
                // Making the grid read-only while disabled stops checkbox edits from reaching
                // UpdateDevInfo during a run.
                dataGridViewProgress.ReadOnly = !bEnable;
            }));
        }

        /// <summary>
        /// With bCheck the box asks Yes/No with No as the default, and returns true only for Yes.
        /// Without it the box has only OK and always returns true. The call is not marshalled to
        /// the UI thread.
        /// </summary>
        public bool ShowMessageBox(string strMsg, bool bCheck = false)
        {
            if (bCheck)
            {
                if (DialogResult.Yes == MessageBox.Show(strMsg, Resource.Resource.ask, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                MessageBox.Show(strMsg);
                return true;
            }
        }

        private void dataGridViewProgress_CellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
        {
            try
            {
                // Guards against header cells and a RowCount that is ahead of ListUpgradeInfo.
                if (e.RowIndex < 0 || e.ColumnIndex < 0)
                {
                    return;
                }

                if (e.RowIndex >= _upgrade.ListUpgradeInfo.Count)
                {
                    return;
                }

                UpdateDevInfo upgradeInfo = _upgrade.ListUpgradeInfo[e.RowIndex];
                DataGridViewCell cell = this.dataGridViewProgress.Rows[e.RowIndex].Cells[e.ColumnIndex];
                if (e.ColumnIndex == colIndexx.Index)
                {
                    // Shows a 1-based position: row 0 displays 1.
                    e.Value = e.RowIndex + 1;
                }
                else if (e.ColumnIndex == colCheck.Index)
                {
                    e.Value = upgradeInfo.IsChecked;
                }
                else if (e.ColumnIndex == colDevType.Index)
                {
                    if (upgradeInfo.NewDevType == upgradeInfo.OldDevType)
                    {
                        e.Value = upgradeInfo.OldDevType.ToString();
                    }
                    else
                    {
                        // A type change is shown as "Old->New", for example "A->B" when OldDevType
                        // is A and NewDevType is B.
                        e.Value = string.Format("{0}->{1}", upgradeInfo.OldDevType, upgradeInfo.NewDevType);
                    }
                }
                else if (e.ColumnIndex == colDevID.Index)
                {
                    // The cell stores the UpdateDevInfo object itself. The menu, validation and
                    // ListUpgradeZwj handlers read it back from this column.
                    e.Value = upgradeInfo;
                }
                else if (e.ColumnIndex == colDevIP.Index)
                {
                    e.Value = upgradeInfo.DevIP;
                }
                else if (e.ColumnIndex == colGuid.Index)
                {
                    e.Value = upgradeInfo.GUID;
                    // Cell styles persist between refreshes, so the else branch must restore the
                    // defaults once GuidTip clears.
                    if (!string.IsNullOrWhiteSpace(upgradeInfo.GuidTip))
                    {
                        cell.ToolTipText = upgradeInfo.GuidTip;
                        cell.Style.BackColor = Color.Red;
                        cell.Style.SelectionBackColor = Color.Red;
                    }
                    else
                    {
                        cell.ToolTipText = string.Empty;
                        cell.Style.BackColor = this.dataGridViewProgress.DefaultCellStyle.BackColor;
                        cell.Style.SelectionBackColor = this.dataGridViewProgress.DefaultCellStyle.SelectionBackColor;
                    }
                }
                else if (e.ColumnIndex == colOldVer.Index)
                {
                    e.Value = upgradeInfo.OldVerStr;
                }
                else if (e.ColumnIndex == colNewVer.Index)
                {
                    e.Value = upgradeInfo.NewVerStr;
                }
                else if (e.ColumnIndex == colProrress.Index)
                {
                    e.Value = upgradeInfo.Progress;
                }
                else if (e.ColumnIndex == colStatus.Index)
                {
                    // A tooltip is appended in brackets, for example status text "X" with tooltip
                    // "t" gives "X(t)".
                    if (!string.IsNullOrWhiteSpace(upgradeInfo.ToolTip))
                    {
                        e.Value = UpdateZwjStatus.Text(upgradeInfo.UpgradeStatus) + "(" + upgradeInfo.ToolTip + ")";
                    }
                    else
                    {
                        e.Value = UpdateZwjStatus.Text(upgradeInfo.UpgradeStatus);
                    }
                    cell.ToolTipText = upgradeInfo.ToolTip;
                    // Red marks a tooltip, a failure or busy channels. Finish is green unless
                    // there is a GuidTip, which is appended to the status and turns it red. All
                    // other statuses go back to the grid defaults.
                    if (!string.IsNullOrWhiteSpace(upgradeInfo.ToolTip) || upgradeInfo.UpgradeStatus == UpdateZwjStatus.type.Failed
                        || upgradeInfo.UpgradeStatus == UpdateZwjStatus.type.ChlRunning
                        || upgradeInfo.UpgradeStatus == UpdateZwjStatus.type.ChlWorking)
                    {
                        cell.Style.ForeColor = Color.Red;
                        cell.Style.SelectionForeColor = Color.Red;
                    }
                    else if (upgradeInfo.UpgradeStatus == UpdateZwjStatus.type.Finish)
                    {
                        if (!string.IsNullOrWhiteSpace(upgradeInfo.GuidTip))
                        {
                            e.Value += "(" + upgradeInfo.GuidTip + ")";
                            cell.Style.ForeColor = Color.Red;
                            cell.Style.SelectionForeColor = Color.Red;
                        }
                        else
                        {
                            cell.Style.ForeColor = Color.Green;
                            cell.Style.SelectionForeColor = Color.Green;
                        }
                    }
                    else
                    {
                        cell.Style.ForeColor = this.dataGridViewProgress.DefaultCellStyle.ForeColor;
                        cell.Style.SelectionForeColor = this.dataGridViewProgress.DefaultCellStyle.SelectionForeColor;
                    }
                }
            }
            catch (Exception ex)
            {
                LogFile.LogErr(ex.ToString());
            }
        }

        /// <summary>
        /// Returns at once if disposed, otherwise re-posts itself to the UI thread. Each call
        /// restarts the two-minute release timer, even when no tip is shown.
        /// </summary>
        public void ShowTip()
        {
            if (this.IsDisposed)
            {
                return;
            }
            if (this.InvokeRequired)
            {
                BeginInvoke(new DelegateCheckFinish(ShowTip));
                return;
            }
            _timerVer?.Dispose();
            _timerVer = new System.Timers.Timer(120000);
            _timerVer.Elapsed += new System.Timers.ElapsedEventHandler(Timer_Elapsed);
            _timerVer.Enabled = true;

            if (false == _upgrade.NoMessageBox)
            {
                // Only one tip is ever created per form, so later calls just restart the timer and
                // return.
                if (null != _tip)
                {
                    return;
                }
                _tip = new Tip();
                if (_upgrade.Typee == ZwjUpgrade.Type.BackupData)
                {
                    //备份数据升级完成
                    string msg = string.Empty;
                    // Lists every failed row's Info() joined with commas. The message turns red
                    // when there is at least one failure.
                    var failedRows = _upgrade.GetFailedRow();
                    if (failedRows.Count > 0)
                    {
                        msg = string.Format(Resource.Resource1.BackupDataFinishFailedDev, string.Join(",", failedRows.Select(p => { return p.Info(); })));
                        _tip.TipMsgColor = Color.Red;
                    }
                    else
                    {
                        msg = Resource.Resource.BackupDataFinish;
                    }
                    _tip.Text = Resource.Resource.backupData;
                    _tip.TipMsg = msg;
                }
                else if (_upgrade.Typee == ZwjUpgrade.Type.Recovery)
                {
                    //数据升级完成
                    string msg = string.Empty;
                    var failedRows = _upgrade.GetFailedRow();
                    if (failedRows.Count > 0)
                    {
                        msg = string.Format(Resource.Resource1.RecoveryFinishFailedDev, string.Join(",", failedRows.Select(p => { return p.Info(); })));
                        _tip.TipMsgColor = Color.Red;
                    }
                    else
                    {
                        msg = Resource.Resource.RecoveryFinish;
                    }
                    _tip.Text = Resource.Resource.recoveryData;
                    _tip.TipMsg = msg;
                }
                else if (_upgrade.Typee == ZwjUpgrade.Type.Smooth8X)
                {
                    // Smooth8X reports failed continuation tasks from HisContinue.ListTask rather
                    // than failed device rows.
                    var continueLosts = from table in _upgrade.HisContinue.ListTask
                                        where table.ContinueStatus == HisContinueMultLoading.TaskItem.Status.Failed
                                        select table;
                    string msg = string.Empty;
                    if (continueLosts.Count() > 0)
                    {
                        msg = string.Format(Resource.Resource1.ChlContinueFailed, string.Join(",", continueLosts.Select(p => { return p.ToString(); })));
                        _tip.TipMsgColor = Color.Red;
                    }
                    else
                    {
                        msg = Resource.Resource.upgradeFinish;
                    }
                    _tip.Text = Resource.Resource.upgradeZwj;
                    _tip.TipMsg = msg;

                }
                else
                {
                    //升级完成
                    string msg = string.Empty;
                    var failedRows = _upgrade.GetFailedRow();
                    if (failedRows.Count > 0)
                    {
                        msg = string.Format(Resource.Resource1.UpgradeFinishFailedDev, string.Join(",", failedRows.Select(p => { return p.Info(); })));
                        _tip.TipMsgColor = Color.Red;
                    }
                    else
                    {
                        msg = Resource.Resource.upgradeFinish;
                    }
                    _tip.Text = Resource.Resource.upgradeZwj;
                    _tip.TipMsg = msg;
                }

                // 24 * 60 * 60 * 1000 = 86,400,000 ms, which is one day.
                _tip.Timer = 24 * 60 * 60 * 1000;
                _tip.Show();
                LogFile.LogHit(Resource.Resource.upgradeFinish);
                return;
            }
            LogFile.LogHit(Resource.Resource.upgradeFinish);
        }

        /// <summary>
        /// System.Timers raises this on a pool thread, so it re-invokes itself on the UI thread
        /// before touching _upgrade or the timer.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (this.IsDisposed)
                {
                    return;
                }
                if (this.InvokeRequired)
                {
                    this.Invoke(new ElapsedEventHandler(Timer_Elapsed), sender, e);
                    return;
                }
                // _upgrade is released only once the job has finished. Stopping the timer after
                // this one tick prevents repeated releases.
                if (_upgrade.IsUpdateFinished)
                {
                    _upgrade.Release();
                }
                _timerVer.Stop();
            }
            catch (Exception err)
            {
                LogFile.LogErr(err.ToString());
            }
        }

        /// <summary>
        /// The grid is in virtual mode and this class has no CellValuePushed handler, so the new
        /// checkbox value is copied into UpdateDevInfo here. Otherwise the next CellValueNeeded
        /// would put the old value back.
        /// </summary>
        private void dataGridViewProgress_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            try
            {
                if (e.ColumnIndex != colCheck.Index)
                {
                    return;
                }
                UpdateDevInfo upgradeInfo = this.dataGridViewProgress.Rows[e.RowIndex].Cells[colDevID.Index].Value as UpdateDevInfo;
                if (upgradeInfo == null)
                {
                    return;
                }
                upgradeInfo.IsChecked = (bool)e.FormattedValue;
            }
            catch (Exception ex)
            {
                LogFile.LogErr(ex.ToString());
            }
        }

        private void dataGridViewProgress_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            try
            {
                // Committing as soon as the cell is dirty makes a checkbox click validate at once,
                // instead of waiting until focus leaves the cell.
                if (this.dataGridViewProgress.IsCurrentCellDirty)
                {
                    this.dataGridViewProgress.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            }
            catch (Exception ex)
            {
                LogFile.LogErr(ex.ToString());
            }
        }

    }
}
