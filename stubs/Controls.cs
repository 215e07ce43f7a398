// Replaces the client's control libraries: CommonCtrl.DataGridViewNF (a flicker-free DataGridView),
// CommonCtrl.CommonDev.Tip (a small topmost message form) and the commercial DevComponents DotNetBar
// PanelEx and DataGridViewProgressBarXColumn (draws a progress bar).
using System.Drawing;
using System.Windows.Forms;

namespace CommonCtrl
{
    public class DataGridViewNF : DataGridView
    {
        public DataGridViewNF() { DoubleBuffered = true; }

        public bool bIntervalColor { get; set; }
        public bool bNeedDisableGray { get; set; }
        public DataGridViewTriState bWhetherWrap { get; set; }
        public bool EnableCellValueChanged { get; set; }
        public bool ReDrawHead { get; set; }
    }
}

namespace CommonCtrl.CommonDev
{
    public class Tip : Form
    {
        private readonly Label _label = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
        private readonly Timer _timer = new Timer();

        public Tip()
        {
            TopMost = true;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Size = new Size(360, 160);
            Controls.Add(_label);
            _timer.Tick += (s, e) => { _timer.Stop(); Close(); };
        }

        public string TipMsg { get { return _label.Text; } set { _label.Text = value; } }

        public Color TipMsgColor { get { return _label.ForeColor; } set { _label.ForeColor = value; } }

        // Milliseconds until the tip closes itself (0: stays open).
        public int Timer
        {
            get { return _timer.Interval; }
            set
            {
                _timer.Stop();
                if (value > 0)
                {
                    _timer.Interval = value;
                    _timer.Start();
                }
            }
        }
    }
}

namespace DevComponents.DotNetBar
{
    public enum eBorderType { None, SingleLine }
    public enum eColorSchemePart { None }
    public enum eDotNetBarStyle { Office2000 }

    public class ColorEx
    {
        public Color Color { get; set; }
        public eColorSchemePart ColorSchemePart { get; set; }
    }

    public class ItemStyle
    {
        public StringAlignment Alignment { get; set; }
        public ColorEx BackColor1 { get; } = new ColorEx();
        public ColorEx BackColor2 { get; } = new ColorEx();
        public ColorEx BorderColor { get; } = new ColorEx();
        public ColorEx ForeColor { get; } = new ColorEx();
        public eBorderType Border { get; set; }
        public int GradientAngle { get; set; }
    }

    /// <summary>
    /// Unlike DotNetBar's PanelEx, which paints its background and border from Style and its
    /// colours, this stub is a plain Panel: these properties are stored and never drawn.
    /// </summary>
    public class PanelEx : Panel
    {
        public Color CanvasColor { get; set; }
        public eDotNetBarStyle ColorSchemeStyle { get; set; }
        public Color DisabledBackColor { get; set; }
        public ItemStyle Style { get; } = new ItemStyle();
    }
}

namespace DevComponents.DotNetBar.Controls
{
    // A column whose cells show an int value (0-100) as a progress bar.
    public class DataGridViewProgressBarXColumn : DataGridViewColumn
    {
        public DataGridViewProgressBarXColumn() : base(new ProgressCell()) { }

        public string Text { get; set; }

        private class ProgressCell : DataGridViewTextBoxCell
        {
            protected override void Paint(Graphics g, Rectangle clipBounds, Rectangle bounds, int rowIndex, DataGridViewElementStates state,
                object value, object formattedValue, string errorText, DataGridViewCellStyle style, DataGridViewAdvancedBorderStyle border, DataGridViewPaintParts parts)
            {
                base.Paint(g, clipBounds, bounds, rowIndex, state, null, "", errorText, style, border, parts);
                int p = value is int ? System.Math.Max(0, System.Math.Min(100, (int)value)) : 0;
                var bar = new Rectangle(bounds.X + 2, bounds.Y + 3, (bounds.Width - 5) * p / 100, bounds.Height - 7);
                g.FillRectangle(Brushes.LimeGreen, bar);
                TextRenderer.DrawText(g, p + "%", style.Font, bounds, style.ForeColor);
            }
        }
    }
}
