using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AlnoRel
{
    // A check box and a radio button that paint their own mark, so it stays visible on the dark
    // form whatever the system draws for a flat box.
    internal sealed class VisCheck : CheckBox
    {
        public VisCheck() { SetStyle(Marks.Styles, true); Cursor = Cursors.Hand; }
        protected override void OnPaint(PaintEventArgs e) { Marks.Paint(this, e.Graphics, Checked, false); }
    }

    internal sealed class VisRadio : RadioButton
    {
        public VisRadio() { SetStyle(Marks.Styles, true); Cursor = Cursors.Hand; }
        protected override void OnPaint(PaintEventArgs e) { Marks.Paint(this, e.Graphics, Checked, true); }
    }

    internal static class Marks
    {
        public const ControlStyles Styles = ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor;

        // A 14 px box (a circle for a radio button) at the reading side, the text beside it.
        public static void Paint(ButtonBase b, Graphics g, bool on, bool round)
        {
            Color back = b.Parent != null ? b.Parent.BackColor : Theme.Back;
            g.Clear(back);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            bool rtl = b.RightToLeft == RightToLeft.Yes;
            var box = new Rectangle(rtl ? b.Width - 15 : 0, (b.Height - 14) / 2, 14, 14);
            using (var fill = new SolidBrush(b.Enabled ? Theme.Input : back))
            using (var pen = new Pen(b.Enabled ? Theme.Border : Theme.Bar))
            {
                if (round) { g.FillEllipse(fill, box); g.DrawEllipse(pen, box); }
                else { g.FillRectangle(fill, box); g.DrawRectangle(pen, box); }
            }
            if (on)
            {
                using (var mark = new SolidBrush(b.Enabled ? Theme.Accent : Theme.Border))
                using (var tick = new Pen(b.Enabled ? Theme.Text : Theme.Border, 2f))
                {
                    if (round) g.FillEllipse(mark, box.X + 4, box.Y + 4, 7, 7);
                    else g.DrawLines(tick, new[] { new Point(box.X + 3, box.Y + 7), new Point(box.X + 6, box.Y + 10), new Point(box.X + 11, box.Y + 3) });
                }
            }
            var text = new Rectangle(rtl ? 0 : 20, 0, b.Width - 20, b.Height);
            TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis
                | (rtl ? TextFormatFlags.Right | TextFormatFlags.RightToLeft : TextFormatFlags.Left);
            TextRenderer.DrawText(g, b.Text, b.Font, text, b.Enabled ? b.ForeColor : Theme.Muted, flags);
        }
    }

    // A flat progress bar; Value runs from 0 to 1000.
    internal sealed class FlatProgress : Control
    {
        int _value;

        public FlatProgress()
        {
            SetStyle(Marks.Styles, true);
            BackColor = Theme.Input;
        }

        public int Value
        {
            get { return _value; }
            set { _value = Math.Max(0, Math.Min(1000, value)); Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            int w = Width * _value / 1000;
            using (var b = new SolidBrush(Theme.Accent))
                e.Graphics.FillRectangle(b, RightToLeft == RightToLeft.Yes ? Width - w : 0, 0, w, Height);
        }
    }

    // The server status dot: a filled circle in DotColor, muted until the first answer.
    internal sealed class Dot : Control
    {
        Color _color = Theme.Muted;

        public Dot() { SetStyle(Marks.Styles, true); }

        public Color DotColor
        {
            get { return _color; }
            set { _color = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var b = new SolidBrush(_color))
                e.Graphics.FillEllipse(b, 1, 1, Width - 3, Height - 3);
        }
    }

    // A link label that draws its own text where TextAlign puts it (Mono draws right-aligned
    // link text beyond the label's right edge) and follows its link on any click inside it.
    internal sealed class FlatLink : LinkLabel
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent != null ? Parent.BackColor : BackColor);
            TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
                | (RightToLeft == RightToLeft.Yes ? TextFormatFlags.RightToLeft : 0);
            string a = TextAlign.ToString();
            if (a.EndsWith("Right")) flags |= TextFormatFlags.Right;
            else if (a.EndsWith("Center")) flags |= TextFormatFlags.HorizontalCenter;
            if (a.StartsWith("Middle")) flags |= TextFormatFlags.VerticalCenter;
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? LinkColor : DisabledLinkColor, flags);
        }

        // A click anywhere on the label follows the link, since Mono's own hit areas lie where it
        // draws the text.
        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && ClientRectangle.Contains(e.Location))
                OnLinkClicked(new LinkLabelLinkClickedEventArgs(Links.Count > 0 ? Links[0] : null));
        }
    }
}
