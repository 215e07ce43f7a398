/*
 * Lets the user pick one version string from a list. The caller fills ListVersion, shows the form
 * modally, and on OK reads Version. When shown modally, Enter, the OK button or a double-click on
 * an item end it with OK; Escape or Cancel end it with Cancel.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Upgrade
{
    /// <summary>
    /// 选择服务器上的备份版本
    /// </summary>
    public class SelVersion : Form
    {
        private readonly ListBox _list = new ListBox { Dock = DockStyle.Fill };
        private readonly Button _ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right };
        private readonly Button _cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };

        public SelVersion()
        {
            Text = Common.Resource.Resource.recoveryData;
            StartPosition = FormStartPosition.CenterParent;
            var buttons = new Panel { Dock = DockStyle.Bottom, Height = 30 };
            buttons.Controls.Add(_ok);
            buttons.Controls.Add(_cancel);
            Controls.Add(_list);
            Controls.Add(buttons);
            AcceptButton = _ok;
            CancelButton = _cancel;
            // This acts only when an item is selected; setting DialogResult closes the modal form.
            _list.DoubleClick += (s, e) => { if (_list.SelectedItem != null) { DialogResult = DialogResult.OK; } };
        }

        public List<string> ListVersion
        {
            set
            {
                // Every old item is replaced and the first one is selected, so OK without a click
                // returns the first version. An empty list leaves nothing selected.
                _list.Items.Clear();
                _list.Items.AddRange(value.ToArray());
                if (_list.Items.Count > 0) _list.SelectedIndex = 0;
            }
        }

        public string Version { get { return _list.SelectedItem as string ?? string.Empty; } }
    }
}
