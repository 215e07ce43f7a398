namespace Upgrade
{
    partial class ZwjUpdateAll
    {
        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.DataGridViewCellStyle columnHeaderStyle = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle defaultCellStyle = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle rowHeaderStyle = new System.Windows.Forms.DataGridViewCellStyle();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ZwjUpdateAll));
            this.panelEx1 = new DevComponents.DotNetBar.PanelEx();
            this.lblUpgradeStyle = new System.Windows.Forms.Label();
            this.comboBoxUpgradeStyle = new System.Windows.Forms.ComboBox();
            this.panelTask = new System.Windows.Forms.Panel();
            this.dataGridViewProgress = new CommonCtrl.DataGridViewNF();
            this.colIndexx = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colCheck = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.colDevType = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colDevID = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colDevIP = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colGuid = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colOldVer = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colNewVer = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colProrress = new DevComponents.DotNetBar.Controls.DataGridViewProgressBarXColumn();
            this.colStatus = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.StripMenuItemSelect = new System.Windows.Forms.ToolStripMenuItem();
            this.StripMenuItemCancel = new System.Windows.Forms.ToolStripMenuItem();
            this.StripMenuItemShowAllDev = new System.Windows.Forms.ToolStripMenuItem();
            this.btnUpdate = new System.Windows.Forms.Button();
            this.btnSelZwjFile = new System.Windows.Forms.Button();
            this.lblFile = new System.Windows.Forms.Label();
            this.txtZwjFile = new System.Windows.Forms.TextBox();
            this.lblSvrStatus = new System.Windows.Forms.Label();
            this.lblSvrIP = new System.Windows.Forms.Label();
            this.txtSvrIP = new System.Windows.Forms.TextBox();
            this.panelEx1.SuspendLayout();
            this.panelTask.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewProgress)).BeginInit();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelEx1
            // 
            this.panelEx1.CanvasColor = System.Drawing.SystemColors.Control;
            this.panelEx1.ColorSchemeStyle = (DevComponents.DotNetBar.eDotNetBarStyle)8;
            this.panelEx1.Controls.Add(this.lblUpgradeStyle);
            this.panelEx1.Controls.Add(this.comboBoxUpgradeStyle);
            this.panelEx1.Controls.Add(this.panelTask);
            this.panelEx1.Controls.Add(this.btnUpdate);
            this.panelEx1.Controls.Add(this.btnSelZwjFile);
            this.panelEx1.Controls.Add(this.lblFile);
            this.panelEx1.Controls.Add(this.txtZwjFile);
            this.panelEx1.Controls.Add(this.lblSvrStatus);
            this.panelEx1.Controls.Add(this.lblSvrIP);
            this.panelEx1.Controls.Add(this.txtSvrIP);
            this.panelEx1.DisabledBackColor = System.Drawing.Color.Empty;
            this.panelEx1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelEx1.Location = new System.Drawing.Point(0, 0);
            this.panelEx1.Name = "panelEx1";
            this.panelEx1.Size = new System.Drawing.Size(1236, 512);
            this.panelEx1.Style.Alignment = System.Drawing.StringAlignment.Center;
            this.panelEx1.Style.BackColor1.Color = System.Drawing.SystemColors.Control;
            this.panelEx1.Style.BackColor2.Color = System.Drawing.SystemColors.Control;
            this.panelEx1.Style.Border = (DevComponents.DotNetBar.eBorderType)1;
            this.panelEx1.Style.BorderColor.ColorSchemePart = (DevComponents.DotNetBar.eColorSchemePart)53;
            this.panelEx1.Style.ForeColor.ColorSchemePart = (DevComponents.DotNetBar.eColorSchemePart)54;
            this.panelEx1.Style.GradientAngle = 90;
            this.panelEx1.TabIndex = 0;
            // 
            // lblUpgradeStyle
            // 
            this.lblUpgradeStyle.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblUpgradeStyle.AutoSize = true;
            this.lblUpgradeStyle.Location = new System.Drawing.Point(345, 460);
            this.lblUpgradeStyle.Name = "lblUpgradeStyle";
            this.lblUpgradeStyle.Size = new System.Drawing.Size(59, 17);
            this.lblUpgradeStyle.TabIndex = 11;
            this.lblUpgradeStyle.Text = "升级方式:";
            // 
            // comboBoxUpgradeStyle
            // 
            this.comboBoxUpgradeStyle.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.comboBoxUpgradeStyle.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxUpgradeStyle.FormattingEnabled = true;
            this.comboBoxUpgradeStyle.ItemHeight = 17;
            this.comboBoxUpgradeStyle.Location = new System.Drawing.Point(441, 455);
            this.comboBoxUpgradeStyle.Name = "comboBoxUpgradeStyle";
            this.comboBoxUpgradeStyle.Size = new System.Drawing.Size(127, 25);
            this.comboBoxUpgradeStyle.TabIndex = 10;
            this.comboBoxUpgradeStyle.SelectedIndexChanged += new System.EventHandler(this.comboBoxUpgradeStyle_SelectedIndexChanged);
            // 
            // panelTask
            // 
            this.panelTask.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelTask.Controls.Add(this.dataGridViewProgress);
            this.panelTask.Location = new System.Drawing.Point(12, 12);
            this.panelTask.Name = "panelTask";
            this.panelTask.Size = new System.Drawing.Size(1212, 433);
            this.panelTask.TabIndex = 9;
            // 
            // dataGridViewProgress
            // 
            this.dataGridViewProgress.AllowUserToAddRows = false;
            this.dataGridViewProgress.AllowUserToResizeRows = false;
            this.dataGridViewProgress.BackgroundColor = System.Drawing.Color.FromArgb(((int)(((byte)(240)))), ((int)(((byte)(240)))), ((int)(((byte)(240)))));
            this.dataGridViewProgress.bIntervalColor = false;
            this.dataGridViewProgress.bNeedDisableGray = false;
            this.dataGridViewProgress.bWhetherWrap = System.Windows.Forms.DataGridViewTriState.True;
            this.dataGridViewProgress.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Single;
            columnHeaderStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            columnHeaderStyle.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(232)))), ((int)(((byte)(232)))), ((int)(((byte)(232)))));
            columnHeaderStyle.Font = new System.Drawing.Font("微软雅黑", 9F);
            columnHeaderStyle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(36)))), ((int)(((byte)(47)))), ((int)(((byte)(68)))));
            columnHeaderStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            columnHeaderStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            columnHeaderStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dataGridViewProgress.ColumnHeadersDefaultCellStyle = columnHeaderStyle;
            this.dataGridViewProgress.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridViewProgress.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colIndexx,
            this.colCheck,
            this.colDevType,
            this.colDevID,
            this.colDevIP,
            this.colGuid,
            this.colOldVer,
            this.colNewVer,
            this.colProrress,
            this.colStatus});
            this.dataGridViewProgress.ContextMenuStrip = this.contextMenuStrip1;
            defaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            defaultCellStyle.BackColor = System.Drawing.SystemColors.Window;
            defaultCellStyle.Font = new System.Drawing.Font("微软雅黑", 9F);
            defaultCellStyle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(36)))), ((int)(((byte)(47)))), ((int)(((byte)(68)))));
            defaultCellStyle.SelectionBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(170)))), ((int)(((byte)(5)))));
            defaultCellStyle.SelectionForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(36)))), ((int)(((byte)(47)))), ((int)(((byte)(68)))));
            defaultCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.dataGridViewProgress.DefaultCellStyle = defaultCellStyle;
            this.dataGridViewProgress.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridViewProgress.EnableCellValueChanged = true;
            this.dataGridViewProgress.EnableHeadersVisualStyles = false;
            this.dataGridViewProgress.Font = new System.Drawing.Font("微软雅黑", 9F);
            this.dataGridViewProgress.GridColor = System.Drawing.Color.FromArgb(((int)(((byte)(208)))), ((int)(((byte)(215)))), ((int)(((byte)(229)))));
            this.dataGridViewProgress.Location = new System.Drawing.Point(0, 0);
            this.dataGridViewProgress.Name = "dataGridViewProgress";
            this.dataGridViewProgress.ReDrawHead = false;
            rowHeaderStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            rowHeaderStyle.BackColor = System.Drawing.SystemColors.Control;
            rowHeaderStyle.Font = new System.Drawing.Font("微软雅黑", 9F);
            rowHeaderStyle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(36)))), ((int)(((byte)(47)))), ((int)(((byte)(68)))));
            rowHeaderStyle.SelectionBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(170)))), ((int)(((byte)(5)))));
            rowHeaderStyle.SelectionForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(36)))), ((int)(((byte)(47)))), ((int)(((byte)(68)))));
            rowHeaderStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dataGridViewProgress.RowHeadersDefaultCellStyle = rowHeaderStyle;
            this.dataGridViewProgress.RowHeadersVisible = false;
            this.dataGridViewProgress.RowTemplate.Height = 23;
            this.dataGridViewProgress.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dataGridViewProgress.Size = new System.Drawing.Size(1212, 433);
            this.dataGridViewProgress.TabIndex = 2;
            this.dataGridViewProgress.VirtualMode = true;
            this.dataGridViewProgress.CellValidating += new System.Windows.Forms.DataGridViewCellValidatingEventHandler(this.dataGridViewProgress_CellValidating);
            this.dataGridViewProgress.CellValueNeeded += new System.Windows.Forms.DataGridViewCellValueEventHandler(this.dataGridViewProgress_CellValueNeeded);
            this.dataGridViewProgress.CurrentCellDirtyStateChanged += new System.EventHandler(this.dataGridViewProgress_CurrentCellDirtyStateChanged);
            // 
            // colIndexx
            // 
            this.colIndexx.HeaderText = "序号";
            this.colIndexx.Name = "colIndexx";
            this.colIndexx.ReadOnly = true;
            this.colIndexx.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.colIndexx.Width = 50;
            // 
            // colCheck
            // 
            this.colCheck.HeaderText = "选择";
            this.colCheck.Name = "colCheck";
            this.colCheck.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.colCheck.Width = 50;
            // 
            // colDevType
            // 
            this.colDevType.HeaderText = "设备类型";
            this.colDevType.Name = "colDevType";
            this.colDevType.ReadOnly = true;
            this.colDevType.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // colDevID
            // 
            this.colDevID.HeaderText = "设备号";
            this.colDevID.Name = "colDevID";
            this.colDevID.ReadOnly = true;
            this.colDevID.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.colDevID.Width = 50;
            // 
            // colDevIP
            // 
            this.colDevIP.HeaderText = "设备IP";
            this.colDevIP.Name = "colDevIP";
            this.colDevIP.ReadOnly = true;
            this.colDevIP.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // colGuid
            // 
            this.colGuid.HeaderText = "GUID";
            this.colGuid.Name = "colGuid";
            this.colGuid.ReadOnly = true;
            this.colGuid.Width = 240;
            // 
            // colOldVer
            // 
            this.colOldVer.HeaderText = "升级前版本";
            this.colOldVer.Name = "colOldVer";
            this.colOldVer.ReadOnly = true;
            this.colOldVer.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.colOldVer.Width = 170;
            // 
            // colNewVer
            // 
            this.colNewVer.HeaderText = "升级后版本";
            this.colNewVer.Name = "colNewVer";
            this.colNewVer.ReadOnly = true;
            this.colNewVer.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.colNewVer.Width = 170;
            // 
            // colProrress
            // 
            this.colProrress.HeaderText = "进度";
            this.colProrress.MinimumWidth = 99;
            this.colProrress.Name = "colProrress";
            this.colProrress.ReadOnly = true;
            this.colProrress.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.colProrress.Text = null;
            this.colProrress.Width = 99;
            // 
            // colStatus
            // 
            this.colStatus.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.colStatus.HeaderText = "升级状态";
            this.colStatus.MinimumWidth = 140;
            this.colStatus.Name = "colStatus";
            this.colStatus.ReadOnly = true;
            this.colStatus.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.StripMenuItemSelect,
            this.StripMenuItemCancel,
            this.StripMenuItemShowAllDev});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(149, 70);
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
            // 
            // StripMenuItemSelect
            // 
            this.StripMenuItemSelect.Name = "StripMenuItemSelect";
            this.StripMenuItemSelect.Size = new System.Drawing.Size(148, 22);
            this.StripMenuItemSelect.Text = "选择";
            this.StripMenuItemSelect.Click += new System.EventHandler(this.StripMenuItemSelect_Click);
            // 
            // StripMenuItemCancel
            // 
            this.StripMenuItemCancel.Name = "StripMenuItemCancel";
            this.StripMenuItemCancel.Size = new System.Drawing.Size(148, 22);
            this.StripMenuItemCancel.Text = "取消";
            this.StripMenuItemCancel.Click += new System.EventHandler(this.StripMenuItemCancel_Click);
            // 
            // StripMenuItemShowAllDev
            // 
            this.StripMenuItemShowAllDev.Name = "StripMenuItemShowAllDev";
            this.StripMenuItemShowAllDev.Size = new System.Drawing.Size(148, 22);
            this.StripMenuItemShowAllDev.Text = "显示所有设备";
            this.StripMenuItemShowAllDev.Click += new System.EventHandler(this.StripMenuItemShowAllDev_Click);
            // 
            // btnUpdate
            // 
            this.btnUpdate.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            this.btnUpdate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnUpdate.Location = new System.Drawing.Point(1150, 454);
            this.btnUpdate.Name = "btnUpdate";
            this.btnUpdate.Size = new System.Drawing.Size(74, 49);
            this.btnUpdate.TabIndex = 8;
            this.btnUpdate.Text = "升级";
            this.btnUpdate.Click += new System.EventHandler(this.btnUpdate_Click);
            // 
            // btnSelZwjFile
            // 
            this.btnSelZwjFile.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            this.btnSelZwjFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSelZwjFile.Location = new System.Drawing.Point(1065, 481);
            this.btnSelZwjFile.Name = "btnSelZwjFile";
            this.btnSelZwjFile.Size = new System.Drawing.Size(28, 27);
            this.btnSelZwjFile.TabIndex = 7;
            this.btnSelZwjFile.Text = "...";
            this.btnSelZwjFile.Click += new System.EventHandler(this.btnSelZwjFile_Click);
            // 
            // lblFile
            // 
            this.lblFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblFile.AutoSize = true;
            this.lblFile.Location = new System.Drawing.Point(13, 487);
            this.lblFile.Name = "lblFile";
            this.lblFile.Size = new System.Drawing.Size(59, 17);
            this.lblFile.TabIndex = 6;
            this.lblFile.Text = "升级文件:";
            // 
            // txtZwjFile
            // 
            this.txtZwjFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtZwjFile.Location = new System.Drawing.Point(103, 482);
            this.txtZwjFile.Name = "txtZwjFile";
            this.txtZwjFile.ReadOnly = true;
            this.txtZwjFile.Size = new System.Drawing.Size(959, 23);
            this.txtZwjFile.TabIndex = 5;
            // 
            // lblSvrStatus
            // 
            this.lblSvrStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblSvrStatus.AutoSize = true;
            this.lblSvrStatus.Location = new System.Drawing.Point(237, 460);
            this.lblSvrStatus.Name = "lblSvrStatus";
            this.lblSvrStatus.Size = new System.Drawing.Size(32, 17);
            this.lblSvrStatus.TabIndex = 4;
            this.lblSvrStatus.Text = "断开";
            // 
            // lblSvrIP
            // 
            this.lblSvrIP.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblSvrIP.AutoSize = true;
            this.lblSvrIP.Location = new System.Drawing.Point(13, 460);
            this.lblSvrIP.Name = "lblSvrIP";
            this.lblSvrIP.Size = new System.Drawing.Size(58, 17);
            this.lblSvrIP.TabIndex = 1;
            this.lblSvrIP.Text = "服务器IP:";
            // 
            // txtSvrIP
            // 
            this.txtSvrIP.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.txtSvrIP.Location = new System.Drawing.Point(103, 454);
            this.txtSvrIP.Name = "txtSvrIP";
            this.txtSvrIP.ReadOnly = true;
            this.txtSvrIP.Size = new System.Drawing.Size(126, 23);
            this.txtSvrIP.TabIndex = 0;
            // 
            // ZwjUpdateAll
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(239)))), ((int)(((byte)(255)))));
            this.ClientSize = new System.Drawing.Size(1236, 512);
            this.Controls.Add(this.panelEx1);
            this.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimizeBox = false;
            this.Name = "ZwjUpdateAll";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "中位机升级";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ZwjUpdateAll_FormClosing);
            this.Load += new System.EventHandler(this.ZwjUpdate_Load);
            this.panelEx1.ResumeLayout(false);
            this.panelEx1.PerformLayout();
            this.panelTask.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewProgress)).EndInit();
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        private DevComponents.DotNetBar.PanelEx panelEx1;
        private CommonCtrl.DataGridViewNF dataGridViewProgress;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem StripMenuItemSelect;
        private System.Windows.Forms.ToolStripMenuItem StripMenuItemCancel;
        private System.Windows.Forms.Label lblSvrStatus;
        private System.Windows.Forms.Label lblSvrIP;
        private System.Windows.Forms.TextBox txtSvrIP;
        private System.Windows.Forms.Button btnUpdate;
        private System.Windows.Forms.Button btnSelZwjFile;
        private System.Windows.Forms.Label lblFile;
        private System.Windows.Forms.TextBox txtZwjFile;
        private System.Windows.Forms.ToolStripMenuItem StripMenuItemShowAllDev;
        private System.Windows.Forms.Panel panelTask;
        private System.Windows.Forms.Label lblUpgradeStyle;
        private System.Windows.Forms.ComboBox comboBoxUpgradeStyle;
        private System.Windows.Forms.DataGridViewTextBoxColumn colIndexx;
        private System.Windows.Forms.DataGridViewCheckBoxColumn colCheck;
        private System.Windows.Forms.DataGridViewTextBoxColumn colDevType;
        private System.Windows.Forms.DataGridViewTextBoxColumn colDevID;
        private System.Windows.Forms.DataGridViewTextBoxColumn colDevIP;
        private System.Windows.Forms.DataGridViewTextBoxColumn colGuid;
        private System.Windows.Forms.DataGridViewTextBoxColumn colOldVer;
        private System.Windows.Forms.DataGridViewTextBoxColumn colNewVer;
        private DevComponents.DotNetBar.Controls.DataGridViewProgressBarXColumn colProrress;
        private System.Windows.Forms.DataGridViewTextBoxColumn colStatus;
    }
}
