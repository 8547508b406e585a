using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace AlnoRel
{
    internal enum StatusKind { Info, Ok, Error }

    /// <summary>
    /// The launcher's dark look: colours, fonts and the small factory methods the windows are
    /// built with.
    /// </summary>
    internal static class Theme
    {
        public static readonly Color Back = Color.FromArgb(24, 26, 31);
        public static readonly Color Bar = Color.FromArgb(16, 17, 21);
        public static readonly Color Input = Color.FromArgb(38, 41, 49);
        public static readonly Color Border = Color.FromArgb(70, 74, 86);
        public static readonly Color Text = Color.FromArgb(228, 230, 235);
        public static readonly Color Muted = Color.FromArgb(142, 148, 160);
        public static readonly Color Accent = Color.FromArgb(196, 52, 40);
        public static readonly Color Good = Color.FromArgb(70, 190, 100);
        public static readonly Color Danger = Color.FromArgb(225, 70, 60);

        public static Font UiFont(float size)
        {
            return new Font("Segoe UI", size);
        }

        // A fixed dark dialog of the given client size. Layout is suspended here; the caller
        // ends with ResumeLayout(false) once its controls are added.
        public static void Form(Form f, int w, int h)
        {
            f.SuspendLayout();
            f.AutoScaleMode = AutoScaleMode.None;
            f.FormBorderStyle = FormBorderStyle.FixedSingle;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.StartPosition = FormStartPosition.CenterScreen;
            f.ClientSize = new Size(w, h);
            f.BackColor = Back;
            f.ForeColor = Text;
            f.Font = UiFont(9f);
            ApplyDirection(f);
        }

        public static Label Label(Control parent, string text, int x, int y, int w, int h, Color color, Font font = null)
        {
            var l = new Label();
            l.Text = text;
            l.Bounds = new Rectangle(x, y, w, h);
            l.ForeColor = color;
            l.BackColor = Color.Transparent;
            if (font != null) l.Font = font;
            parent.Controls.Add(l);
            return l;
        }

        public static LinkLabel Link(Control parent, int x, int y, int w, int h)
        {
            var l = new FlatLink();
            l.Bounds = new Rectangle(x, y, w, h);
            l.BackColor = Color.Transparent;
            l.LinkColor = Muted;
            l.ActiveLinkColor = Text;
            l.VisitedLinkColor = Muted;
            l.DisabledLinkColor = Border;
            l.LinkBehavior = LinkBehavior.HoverUnderline;
            parent.Controls.Add(l);
            return l;
        }

        public static TextBox TextBox(Control parent, int x, int y, int w, bool password)
        {
            var t = new TextBox();
            t.Bounds = new Rectangle(x, y, w, 26);
            t.BorderStyle = BorderStyle.FixedSingle;
            t.BackColor = Input;
            t.ForeColor = Text;
            t.Font = UiFont(11f);
            t.UseSystemPasswordChar = password;
            parent.Controls.Add(t);
            return t;
        }

        // A primary button is filled with the accent colour, the others with the input colour.
        public static Button Button(Control parent, int x, int y, int w, int h, bool primary)
        {
            var b = new Button();
            b.Bounds = new Rectangle(x, y, w, h);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = primary ? Accent : Border;
            b.BackColor = primary ? Accent : Input;
            b.ForeColor = primary ? Color.White : Text;
            b.Font = UiFont(primary ? 12f : 10f);
            b.Cursor = Cursors.Hand;
            parent.Controls.Add(b);
            return b;
        }

        public static void SetStatus(Label label, string text, StatusKind kind)
        {
            label.Text = text;
            label.ForeColor = kind == StatusKind.Ok ? Good : (kind == StatusKind.Error ? Danger : Muted);
        }

        // Right to left, mirrored, while the UI language is written that way.
        public static void ApplyDirection(Form f)
        {
            f.RightToLeft = Strings.IsRtl ? RightToLeft.Yes : RightToLeft.No;
            f.RightToLeftLayout = Strings.IsRtl;
        }

        // The user's text for an error: a LauncherError by its key, a refusal of the service by
        // its code, a network failure as "cannot reach the service", anything else by its
        // message. A task's AggregateException is unwrapped first.
        public static string Describe(Exception ex)
        {
            var agg = ex as AggregateException;
            if (agg != null && agg.InnerExceptions.Count == 1) return Describe(agg.InnerExceptions[0]);
            var le = ex as LauncherError;
            if (le != null) return Strings.T(le.Key);
            var ae = ex as ApiError;
            if (ae != null)
            {
                string text = Strings.T("err_" + ae.Code);
                return text != "err_" + ae.Code ? text : Strings.T("err_service", ae.Code);
            }
            if (ex is WebException || ex is SocketException || ex is IOException && ex.InnerException is SocketException)
                return Strings.T("err_network");
            return ex.Message;
        }
    }
}
