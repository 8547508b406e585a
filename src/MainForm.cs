/*
 * The launcher's main window builds a fixed-position login form with game options, and saves each
 * option change to the shared settings object as soon as it happens. When the form is first shown,
 * it probes server status every ten seconds, starts a client sync, and launches background Vulkan
 * and performance checks. Those checks report back to the UI thread through BeginInvoke. Logging
 * in requires a finished sync; until then the login button retries the update. A busy flag stops
 * update, login, register and server switching from overlapping. Handlers lock the settings before
 * writing because LoginAndLaunch reads the same object from a worker thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AlnoRel
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// This is the same instance that is published as Settings.Active below, so writes from UI
        /// handlers are done under lock(_settings) while LoginAndLaunch may be reading it on a pool
        /// thread.
        /// </summary>
        private readonly Settings _settings;
        /// <summary>
        /// Passed unchanged to Updater.Sync on every update run.
        /// </summary>
        private readonly string[] _args;

        private Label _logo, _sub, _lblUser, _lblPass, _status, _server;
        private TextBox _txtUser, _txtPass;
        private CheckBox _chkRemember, _chkJournal, _chkMute, _chkDxvk, _chkGpu, _chkShortcut;
        /// <summary>
        /// Null when no shortcut environment is available; the shortcut box is then neither added
        /// to the form nor wired to a handler.
        /// </summary>
        private Shortcut.Env _scEnv;
        private readonly ToolTip _tips;
        private RadioButton _rbFull, _rbWindow, _rbBorderless;
        private ComboBox _cmbServer, _cmbFps, _cmbGameLang, _cmbLoot, _cmbAniso, _cmbSharpen, _cmbMsaa, _cmbLod;
        private Label _lblGameLang;
        private Button _btnLogin, _btnRegister;
        private LinkLabel _lnkVerify, _lnkLang, _lnkPerf;
        /// <summary>
        /// Null until the performance check reports at least one finding; ShowPerfPanel returns
        /// early while it is null or empty.
        /// </summary>
        private List<string> _perfWarnings;
        private FlatProgress _progress;
        private Dot _dot;
        private Panel _bar;

        /// <summary>
        /// A WinForms timer, so Probe runs on the UI thread; it is started from Shown and stopped
        /// on closing or on a server switch.
        /// </summary>
        private readonly System.Windows.Forms.Timer _probeTimer;
        /// <summary>
        /// _busy covers an update or login in progress, _probing stops status requests from
        /// stacking up, and _updated is true only after a successful sync, which decides between
        /// the "login" and "retry" button texts.
        /// </summary>
        private bool _busy, _probing, _updated;
        /// <summary>
        /// Tick count of the last progress report that was forwarded to the UI; OnProgress uses it
        /// to throttle reports to one per 100 ms.
        /// </summary>
        private int _lastProgressTick;

        public MainForm(Settings s, string[] args)
        {
            _settings = s;
            _args = args;
            _tips = new ToolTip();
            // The UI language is set before any control text is assigned, so the ApplyTexts call
            // at the end of construction already uses it.
            Strings.Lang = s.Language;
            // The form is 380 by 698; every absolute bounds rectangle below is laid out against
            // that size.
            Theme.Form(this, 380, 698);
            MinimizeBox = true;

            _lnkVerify = Theme.Link(this, 12, 8, 150, 20);
            // Runs a full verification instead of the quick sync; clicks are ignored while busy.
            _lnkVerify.LinkClicked += (o, e) => { if (!_busy) StartUpdate(true); };

            _lnkLang = Theme.Link(this, 268, 8, 100, 20);
            _lnkLang.TextAlign = ContentAlignment.TopRight;
            _lnkLang.LinkClicked += (o, e) => ToggleLanguage();

            _logo = Theme.Label(this, "WARCRY", 0, 34, 380, 52, Theme.Accent, new Font("Georgia", 28f, FontStyle.Bold));
            if (ServerChoice.IsTest) { _logo.Text = "WARCRY TEST"; _logo.ForeColor = Color.FromArgb(240, 180, 60); }
            // The server dropdown exists only when server choice is enabled; item 0 is live and
            // item 1 is test, matching the index check in OnServerChanged.
            if (ServerChoice.Enabled)
            {
                _cmbServer = new ComboBox();
                _cmbServer.DropDownStyle = ComboBoxStyle.DropDownList;
                _cmbServer.FlatStyle = FlatStyle.Flat;
                _cmbServer.BackColor = Theme.Input;
                _cmbServer.ForeColor = ServerChoice.IsTest ? Color.FromArgb(240, 180, 60) : Theme.Text;
                _cmbServer.Bounds = new Rectangle(166, 6, 100, 22);
                _cmbServer.Items.Add("Warcry");
                _cmbServer.Items.Add("Warcry TEST");
                // The initial selection is made before the handler is attached, so it cannot
                // trigger a server switch.
                _cmbServer.SelectedIndex = ServerChoice.IsTest ? 1 : 0;
                _cmbServer.SelectedIndexChanged += (o, e) => OnServerChanged();
                Controls.Add(_cmbServer);
                _tips.SetToolTip(_cmbServer, "Server: Warcry (live) or Warcry TEST (allowed testers only, own folder: " + (ServerChoice.TestDir ?? "?") + ")");
            }
            _logo.TextAlign = ContentAlignment.MiddleCenter;
            _sub = Theme.Label(this, "", 0, 86, 380, 22, Theme.Muted, Theme.UiFont(10f));
            _sub.TextAlign = ContentAlignment.MiddleCenter;

            _lblUser = Theme.Label(this, "", 40, 124, 300, 20, Theme.Muted);
            // The username is limited to 15 characters and the password to 128.
            _txtUser = Theme.TextBox(this, 40, 146, 300, false); _txtUser.MaxLength = 15;
            _lblPass = Theme.Label(this, "", 40, 184, 300, 20, Theme.Muted);
            _txtPass = Theme.TextBox(this, 40, 206, 300, true); _txtPass.MaxLength = 128;

            _chkRemember = new VisCheck();
            _chkRemember.Bounds = new Rectangle(40, 244, 300, 22);
            _chkRemember.ForeColor = Theme.Text; _chkRemember.BackColor = Color.Transparent;
            _chkRemember.FlatStyle = FlatStyle.Flat; _chkRemember.FlatAppearance.BorderColor = Theme.Border;
            _chkRemember.FlatAppearance.CheckedBackColor = Theme.Input;
            Controls.Add(_chkRemember);

            _chkJournal = new VisCheck();
            _chkJournal.Bounds = new Rectangle(40, 268, 300, 22);
            _chkJournal.ForeColor = Theme.Text; _chkJournal.BackColor = Color.Transparent;
            _chkJournal.FlatStyle = FlatStyle.Flat; _chkJournal.FlatAppearance.BorderColor = Theme.Border;
            _chkJournal.FlatAppearance.CheckedBackColor = Theme.Input;
            // If RealEnv returns null, the shortcut checkbox is created but never added to
            // Controls, and no handler is attached.
            _scEnv = Shortcut.RealEnv();
            _chkShortcut = new VisCheck();
            _chkShortcut.Bounds = new Rectangle(40, 268, 300, 22);
            _chkShortcut.ForeColor = Theme.Text; _chkShortcut.BackColor = Color.Transparent;
            _chkShortcut.FlatStyle = FlatStyle.Flat; _chkShortcut.FlatAppearance.BorderColor = Theme.Border;
            _chkShortcut.FlatAppearance.CheckedBackColor = Theme.Input;
            if (_scEnv != null) Controls.Add(_chkShortcut);
            _chkMute = new VisCheck();
            _chkMute.Bounds = new Rectangle(40, 292, 300, 22);
            _chkMute.ForeColor = Theme.Text;
            _chkMute.BackColor = Color.Transparent;
            _chkMute.FlatStyle = FlatStyle.Flat;
            _chkMute.FlatAppearance.BorderColor = Theme.Border;
            _chkMute.FlatAppearance.CheckedBackColor = Theme.Input;
            Controls.Add(_chkMute);

            _chkDxvk = new VisCheck();
            // This box is narrower (222) than the other rows, which leaves room for the loot
            // dropdown at x 264 on the same row.
            _chkDxvk.Bounds = new Rectangle(40, 316, 222, 22);
            _chkDxvk.ForeColor = Theme.Text; _chkDxvk.BackColor = Color.Transparent;
            _chkDxvk.FlatStyle = FlatStyle.Flat; _chkDxvk.FlatAppearance.BorderColor = Theme.Border;
            _chkDxvk.FlatAppearance.CheckedBackColor = Theme.Input;
            _chkDxvk.Enabled = false;              // until Vulkan support check completes
            Controls.Add(_chkDxvk);
            _cmbLoot = new ComboBox();
            _cmbLoot.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbLoot.FlatStyle = FlatStyle.Flat;
            _cmbLoot.BackColor = Theme.Input;
            _cmbLoot.ForeColor = Theme.Text;
            _cmbLoot.Bounds = new Rectangle(264, 315, 76, 24);
            Controls.Add(_cmbLoot);

            _chkGpu = new VisCheck();
            _chkGpu.Bounds = new Rectangle(40, 340, 300, 22);
            _chkGpu.ForeColor = Theme.Text; _chkGpu.BackColor = Color.Transparent;
            _chkGpu.FlatStyle = FlatStyle.Flat; _chkGpu.FlatAppearance.BorderColor = Theme.Border;
            _chkGpu.FlatAppearance.CheckedBackColor = Theme.Input;
            Controls.Add(_chkGpu);

            // All three radios share the form as parent, so WinForms keeps them mutually
            // exclusive; the widths 72, 70 and 78 keep them clear of the FPS dropdown at x 264.
            _rbFull = MakeRadio(40, 366, 72);
            _rbWindow = MakeRadio(113, 366, 70);
            _rbBorderless = MakeRadio(184, 366, 78);
            _cmbFps = new ComboBox();
            _cmbFps.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbFps.FlatStyle = FlatStyle.Flat;
            _cmbFps.BackColor = Theme.Input;
            _cmbFps.ForeColor = Theme.Text;
            _cmbFps.Bounds = new Rectangle(264, 365, 76, 24);
            Controls.Add(_cmbFps);

            _cmbAniso = GfxCombo(40, 396, 148);
            _cmbMsaa = GfxCombo(192, 396, 148);
            _cmbSharpen = GfxCombo(40, 426, 148);
            _cmbLod = GfxCombo(192, 426, 148);
            _lblGameLang = Theme.Label(this, "", 40, 458, 130, 22, Theme.Muted);
            _lblGameLang.TextAlign = ContentAlignment.MiddleLeft;
            _cmbGameLang = new ComboBox();
            _cmbGameLang.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbGameLang.FlatStyle = FlatStyle.Flat; _cmbGameLang.BackColor = Theme.Input; _cmbGameLang.ForeColor = Theme.Text;
            _cmbGameLang.Bounds = new Rectangle(172, 456, 168, 24);
            Controls.Add(_cmbGameLang);

            // This is also set as AcceptButton below, so pressing Enter in either text box
            // triggers OnLoginClick.
            _btnLogin = Theme.Button(this, 40, 490, 300, 42, true);
            _btnLogin.Click += OnLoginClick;
            _btnRegister = Theme.Button(this, 40, 540, 300, 32, false);
            _btnRegister.Click += (o, e) => OnRegister();

            // The bar is driven on a 0 to 1000 scale: OnProgress sends per-mille values and a
            // finished sync sets 1000.
            _progress = new FlatProgress();
            _progress.Bounds = new Rectangle(40, 586, 300, 6);
            Controls.Add(_progress);
            _status = Theme.Label(this, "", 20, 598, 340, 58, Theme.Muted);
            _status.TextAlign = ContentAlignment.TopCenter;

            // The footer strip holds the status dot, the server line and the hidden performance
            // link, and ApplyTexts re-positions them for right-to-left layouts.
            _bar = new Panel();
            _bar.Bounds = new Rectangle(0, 662, 380, 36);
            _bar.BackColor = Theme.Bar;
            Controls.Add(_bar);
            _dot = new Dot();
            _dot.Bounds = new Rectangle(14, 11, 14, 14);
            _dot.BackColor = Theme.Bar;
            _bar.Controls.Add(_dot);
            _server = Theme.Label(_bar, "", 34, 0, 340, 36, Theme.Muted, Theme.UiFont(9f));
            _server.TextAlign = ContentAlignment.MiddleLeft;

            _lnkPerf = Theme.Link(_bar, 200, 10, 170, 18);
            _lnkPerf.TextAlign = ContentAlignment.MiddleRight;
            _lnkPerf.Visible = false;
            _lnkPerf.LinkColor = Color.FromArgb(240, 180, 60);   // warning yellow
            _lnkPerf.ActiveLinkColor = _lnkPerf.LinkColor;
            _lnkPerf.LinkClicked += (o, e) => ShowPerfPanel();
            // The link overlaps the server label's area, so it is brought in front to stay
            // clickable.
            _lnkPerf.BringToFront();

            AcceptButton = _btnLogin;
            ResumeLayout(false);

            // Saved values are loaded into the controls before their change handlers are attached,
            // so loading triggers no saves; the remember box has no handler and is only read in
            // SaveUserPrefs and after login.
            _chkRemember.Checked = s.RememberUsername;
            _chkJournal.Checked = s.BindUJournal;
            // This static copy is what LoginAndLaunch checks on the worker thread, so every toggle
            // updates both it and the settings object.
            Settings.JournalHotkeyEnabled = s.BindUJournal;
            _chkJournal.CheckedChanged += (o, e) =>
            {
                _settings.BindUJournal = _chkJournal.Checked;
                Settings.JournalHotkeyEnabled = _chkJournal.Checked;
                TrySave();
            };
            if (_scEnv != null)
            {
                // The initial state comes from DesktopIsMine before the handler is attached, so
                // opening the form does not call SetDesktop.
                _chkShortcut.Checked = Shortcut.DesktopIsMine(_scEnv);
                _chkShortcut.CheckedChanged += (o, e) =>
                {
                    var err = new List<string>();
                    // SetDesktop returns the state string that is stored in settings; the warnings
                    // it collects are only written to the log.
                    string state = Shortcut.SetDesktop(_scEnv, _chkShortcut.Checked, err);
                    foreach (string w in err) GameLauncher.Log("shortcut: " + w);
                    lock (_settings) { _settings.ShortcutState = state; }
                    TrySave();
                };
            }
            _chkMute.Checked = s.MuteLoginMusic;
            _chkMute.CheckedChanged += (o, e) => { lock (_settings) { _settings.MuteLoginMusic = _chkMute.Checked; } TrySave(); };
            // Every entry carries the six-character "Loot: " prefix, which the selection handler
            // strips off again.
            foreach (string name in LootKey.Choices) _cmbLoot.Items.Add("Loot: " + name);
            {
                // Show the key actually saved: unknown legacy entries stay selectable instead of being hidden.
                string current = LootKey.ProxyValue(s.LootKey);
                int idx = Array.IndexOf(LootKey.Choices, current);
                // For example, a saved key that is not in Choices is appended as the last item and
                // selected, so saving again keeps it.
                if (idx < 0) { _cmbLoot.Items.Add("Loot: " + current); idx = _cmbLoot.Items.Count - 1; }
                _cmbLoot.SelectedIndex = idx;
            }
            _cmbLoot.SelectedIndexChanged += (o, e) =>
            {
                // Substring(6) removes the "Loot: " prefix; a null selection falls back to "Loot:
                // V", giving "V".
                string name = (_cmbLoot.SelectedItem as string ?? "Loot: V").Substring(6);
                lock (_settings) { _settings.LootKey = LootKey.ProxyValue(name); }
                TrySave();
            };
            _tips.SetToolTip(_cmbLoot, "Loot key: loots the nearest corpse in range (and closes an open loot window). "
                + "Applied at the next game start.");
            _chkDxvk.Checked = s.UseDxvk;
            // The box starts disabled and shows the saved setting; the async Vulkan check enables it,
            // or unchecks it if no Vulkan support is found.
            _chkDxvk.CheckedChanged += (o, e) => { lock (_settings) { _settings.UseDxvk = _chkDxvk.Checked; } TrySave(); };
            foreach (int a in Settings.AnisoChoices) _cmbAniso.Items.Add(a == 0 ? "AF Off" : "AF " + a + "x");
            // If the saved value is not in AnisoChoices, IndexOf returns -1 and Math.Max picks the
            // first entry; the handler maps the index back to the value in the same way.
            _cmbAniso.SelectedIndex = Math.Max(0, Array.IndexOf(Settings.AnisoChoices, s.GfxAniso));
            _cmbAniso.SelectedIndexChanged += (o, e) => { lock (_settings) { _settings.GfxAniso = Settings.AnisoChoices[Math.Max(0, _cmbAniso.SelectedIndex)]; } TrySave(); };
            for (int i = 0; i < Settings.SharpenStrength.Length; i++) _cmbSharpen.Items.Add(i == 0 ? "Sharpen Off" : i == 1 ? "Sharpen 1 (softest)" : "Sharpen " + i);
            // The sharpen level is stored as the index itself, clamped into range; for example, a
            // saved 9 with a four-entry table selects index 3.
            _cmbSharpen.SelectedIndex = Math.Max(0, Math.Min(Settings.SharpenStrength.Length - 1, s.GfxSharpen));
            _cmbSharpen.SelectedIndexChanged += (o, e) => { lock (_settings) { _settings.GfxSharpen = Math.Max(0, _cmbSharpen.SelectedIndex); } TrySave(); };
            foreach (int m in Settings.MsaaChoices) _cmbMsaa.Items.Add(m == 0 ? "MSAA Off" : "MSAA " + m + "x");
            _cmbMsaa.SelectedIndex = Math.Max(0, Array.IndexOf(Settings.MsaaChoices, s.GfxMsaa));
            _cmbMsaa.SelectedIndexChanged += (o, e) => { lock (_settings) { _settings.GfxMsaa = Settings.MsaaChoices[Math.Max(0, _cmbMsaa.SelectedIndex)]; } TrySave(); };
            for (int i = 0; i < Settings.LodBias.Length; i++) _cmbLod.Items.Add(i == 0 ? "LOD Off" : "LOD " + i);
            // The LOD level is likewise stored as a plain index, clamped to the table length.
            _cmbLod.SelectedIndex = Math.Max(0, Math.Min(Settings.LodBias.Length - 1, s.GfxLod));
            _cmbLod.SelectedIndexChanged += (o, e) => { lock (_settings) { _settings.GfxLod = Math.Max(0, _cmbLod.SelectedIndex); } TrySave(); };
            _chkGpu.Checked = s.HighPerfGpu;
            _chkGpu.CheckedChanged += (o, e) =>
            {
                // Toggling off also removes the GPU entry this launcher wrote (same path as a fresh launch without preference),
                // so the client falls back to Windows' own choice.
                bool hp = _chkGpu.Checked;
                lock (_settings)
                {
                    _settings.HighPerfGpu = hp;
                    // Turning the box off removes the GPU preference right away, under the
                    // settings lock; turning it on only stores the flag, which LoginAndLaunch
                    // applies at the next launch.
                    if (!hp) GpuOptions.ApplyHighPerf(false, GpuOptions.ClientPaths(), _settings.GpuPrefPaths, GpuOptions.GpuKey);
                }
                TrySave();
            };
            // The background checks start once the form is shown, so their results always find its
            // handle.
            Shown += (o, e) => {
            // Vulkan availability check: keep it off the startup path.
            new Thread(() =>
            {
                // The check runs on a dedicated background thread so it neither delays the first
                // paint nor keeps the process alive after the form closes.
                bool vk = GpuOptions.VulkanSupported();
                // BeginInvoke throws if the form was closed. The result is then dropped.
                try { BeginInvoke(new MethodInvoker(() => SetVulkanAvailable(vk))); } catch (Exception) { }
            }) { IsBackground = true }.Start();

            // Performance analysis runs in the background and lights up the footer warning link
            // when there is something to report.
            if (!s.HidePerfCheck)
                Task.Run(() => PerfCheck.Run()).ContinueWith(t =>
                {
                    // The continuation runs on a pool thread; it drops faulted or cancelled runs,
                    // empty results, and results that arrive after the form is disposed.
                    if (t.Status != TaskStatus.RanToCompletion || t.Result.Count == 0 || IsDisposed) return;
                    try { BeginInvoke(new Action(() =>
                    {
                        _perfWarnings = t.Result;
                        _lnkPerf.Text = "⚠ Performance tips (" + t.Result.Count + ")";
                        _lnkPerf.Visible = true;
                        ApplyTexts();      // re-layout the footer: the warning link shrinks the server label
                    })); } catch (Exception) { }
                });
            };
            // Published so the static LoginAndLaunch can read the player's options without a form
            // reference.
            Settings.Active = s;
            // Borderless takes precedence over fullscreen; with both flags false, windowed mode is
            // selected.
            if (s.Borderless) _rbBorderless.Checked = true;
            else if (s.Fullscreen) _rbFull.Checked = true; else _rbWindow.Checked = true;
            // CheckedChanged fires for both the radio losing the check and the one gaining it; the
            // early return makes each mode change save once. Borderless also stores Fullscreen as
            // true.
            EventHandler modeChanged = (o, e2) => {
                if (!((RadioButton)o).Checked) return;
                lock (_settings) { _settings.Borderless = _rbBorderless.Checked; _settings.Fullscreen = _rbFull.Checked || _rbBorderless.Checked; }
                TrySave();
            };
            _rbFull.CheckedChanged += modeChanged; _rbWindow.CheckedChanged += modeChanged; _rbBorderless.CheckedChanged += modeChanged;
            foreach (int f in Settings.FpsChoices) _cmbFps.Items.Add(f == 0 ? "FPS Auto" : f + " FPS");
            // An unknown saved cap falls back to the first FPS entry, the same way as the other
            // dropdowns.
            _cmbFps.SelectedIndex = Math.Max(0, Array.IndexOf(Settings.FpsChoices, s.FpsCap));
            _cmbFps.SelectedIndexChanged += (o, e) => { lock (_settings) { _settings.FpsCap = Settings.FpsChoices[Math.Max(0, _cmbFps.SelectedIndex)]; } TrySave(); };
            foreach (string gl in GameLanguage.Names) _cmbGameLang.Items.Add(gl);
            // Names and Codes are read as parallel arrays: the displayed item at index i stands
            // for the code at index i.
            _cmbGameLang.SelectedIndex = Math.Max(0, Array.IndexOf(GameLanguage.Codes, s.GameLanguage));
            _cmbGameLang.SelectedIndexChanged += (o, e) => { lock (_settings) { _settings.GameLanguage = GameLanguage.Codes[Math.Max(0, _cmbGameLang.SelectedIndex)]; } TrySave(); };

            if (s.RememberUsername) _txtUser.Text = s.LastUsername;
            if (s.RememberUsername && _txtUser.Text.Length > 0)
                _txtPass.Text = Settings.UnprotectPw(s.SavedPasswordEnc);
            ApplyTexts();

            // The interval is 10000 ms, so after the first probe in Shown the server status
            // refreshes every ten seconds.
            _probeTimer = new System.Windows.Forms.Timer { Interval = 10000 };
            _probeTimer.Tick += (o, e) => Probe();

            // Everything that touches controls after construction goes through Shown, once the form has a handle.
            // FormClosing saves even if the launcher is closed early.
            Shown += (o, e) => { (_txtUser.Text.Length > 0 ? (Control)_txtPass : _txtUser).Focus(); Probe(); _probeTimer.Start(); StartUpdate(false); };
            // The null argument keeps the stored username as is; if remember is off, SaveUserPrefs
            // clears both the username and the saved password.
            FormClosing += (o, e) => { _probeTimer.Stop(); SaveUserPrefs(null); };
        }

        /// <summary>
        /// Re-applies all localized text and the right-to-left footer layout; it runs at
        /// construction, after a language toggle, and whenever the performance link appears or is
        /// hidden.
        /// </summary>
        private void ApplyTexts()
        {
            Theme.ApplyDirection(this);
            // In right-to-left mode the dot moves to the right edge: 380 - 28 = 352.
            _dot.Left = Strings.IsRtl ? _bar.Width - 28 : 14;
            // The perf warning link takes the right side of the status bar; the server line lives on the opposite side.
            _server.Left = Strings.IsRtl ? 6 : 34;
            _server.TextAlign = Strings.IsRtl ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft;
            if (_lnkPerf != null)
            {
                _lnkPerf.Left = Strings.IsRtl ? 8 : _bar.Width - _lnkPerf.Width - 8;
                _lnkPerf.TextAlign = Strings.IsRtl ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
                // With the warning link visible the server label shrinks to 180 px; in
                // right-to-left mode it then starts at 380 - 34 - 180 = 166, so it ends where the
                // dot begins.
                _server.Width = _lnkPerf.Visible ? 180 : 340;
                if (Strings.IsRtl && _lnkPerf.Visible) _server.Left = _bar.Width - 34 - 180;
            }
            Text = ServerChoice.IsTest ? "Warcry TEST" : "Warcry";
            _sub.Text = ServerChoice.IsTest
                ? "TEST server  (folder: " + Path.GetFileName(ServerChoice.TestDir) + ")"
                : Strings.T("subtitle");
            _lblUser.Text = Strings.T("username");
            _lblPass.Text = Strings.T("password");
            _chkRemember.Text = Strings.T("remember");
            _chkJournal.Text = Strings.T("u_journal");
            _chkMute.Text = Strings.T("mute_login_music");
            _chkShortcut.Text = Strings.T("desktop_shortcut");
            _tips.SetToolTip(_chkShortcut, Strings.T("desktop_shortcut_tip"));
            _chkDxvk.Text = Strings.T("use_dxvk");
            _tips.SetToolTip(_chkDxvk, Strings.T(_chkDxvk.Enabled ? "use_dxvk_tip" : "use_dxvk_off_tip"));
            _chkGpu.Text = Strings.T("high_perf_gpu");
            _tips.SetToolTip(_chkGpu, Strings.T("high_perf_gpu_tip"));
            _tips.SetToolTip(_cmbAniso, Strings.T("gfx_aniso_tip"));
            _tips.SetToolTip(_cmbSharpen, Strings.T("gfx_sharpen_tip"));
            _tips.SetToolTip(_cmbMsaa, Strings.T("gfx_msaa_tip"));
            _tips.SetToolTip(_cmbLod, Strings.T("gfx_lod_tip"));
            _rbFull.Text = Strings.T("fullscreen"); _rbWindow.Text = Strings.T("windowmode"); _rbBorderless.Text = Strings.T("borderless");
            _tips.SetToolTip(_rbBorderless, Strings.T("borderless_tip"));
            _lblGameLang.Text = Strings.T("game_language");
            // "retry" shows only when no sync has succeeded and none is running.
            _btnLogin.Text = Strings.T(_updated || _busy ? "login" : "retry");
            _btnRegister.Text = Strings.T("register");
            _lnkVerify.Text = Strings.T("verify");
            _lnkLang.Text = Strings.T("lang_toggle");
            // A muted dot means no probe result has arrived yet, so the server line shows the
            // checking text.
            if (_dot.DotColor == Theme.Muted)
                _server.Text = Strings.T("server") + ": " + Strings.T("checking");
            else
                _server.Text = Strings.T("server") + ": " + Strings.T(_dot.DotColor == Theme.Good ? "online" : "offline");
        }

        // Async result of the Vulkan check for the DXVK box.
        private void SetVulkanAvailable(bool vk)
        {
            // Runs on the UI thread through BeginInvoke. Unchecking here fires the CheckedChanged
            // handler, which saves UseDxvk as false.
            _chkDxvk.Enabled = vk;
            if (!vk && _chkDxvk.Checked) _chkDxvk.Checked = false;
            _tips.SetToolTip(_chkDxvk, Strings.T(vk ? "use_dxvk_tip" : "use_dxvk_off_tip"));
        }

        // Graphics option dropdown.
        private ComboBox GfxCombo(int x, int y, int w)
        {
            // Shared setup for the four graphics dropdowns: a fixed height of 24 and the form as
            // parent.
            var c = new ComboBox();
            c.DropDownStyle = ComboBoxStyle.DropDownList;
            c.FlatStyle = FlatStyle.Flat; c.BackColor = Theme.Input; c.ForeColor = Theme.Text;
            c.Bounds = new Rectangle(x, y, w, 24);
            Controls.Add(c);
            return c;
        }

        private RadioButton MakeRadio(int x, int y, int w)
        {
            // The control is returned as a RadioButton, so callers attach CheckedChanged like on
            // any radio button.
            var r = new VisRadio();
            r.Bounds = new Rectangle(x, y, w, 22);
            r.ForeColor = Theme.Text; r.BackColor = Color.Transparent;
            r.FlatStyle = FlatStyle.Flat; r.FlatAppearance.BorderColor = Theme.Border;
            r.FlatAppearance.CheckedBackColor = Theme.Input;
            Controls.Add(r);
            return r;
        }

        // Switch to the selected server (restarts the launcher); called when the user picks an entry.
        private void OnServerChanged()
        {
            // Index 1 is the test server, matching the item order built in the constructor.
            bool wantTest = _cmbServer.SelectedIndex == 1;
            if (wantTest == ServerChoice.IsTest) return;
            // While busy, the selection is put back. That reassignment re-enters this method, but
            // wantTest then equals IsTest, so it returns at once.
            if (_busy) { _cmbServer.SelectedIndex = ServerChoice.IsTest ? 1 : 0;
                Theme.SetStatus(_status, "Please wait until the update / login finishes.", StatusKind.Error); return; }
            // Switch returns true once a restart is under way; the timer is stopped and the form
            // closes so the new instance takes over.
            if (ServerChoice.Switch(wantTest)) { _probeTimer.Stop(); Close(); }
            else { _cmbServer.SelectedIndex = ServerChoice.IsTest ? 1 : 0;
                Theme.SetStatus(_status, "Could not restart the launcher.", StatusKind.Error); }
        }

        private void ToggleLanguage()
        {
            // Cycles en → he → ko → en; any other current code goes to en.
            Strings.Lang = Strings.Lang == "en" ? "he" : (Strings.Lang == "he" ? "ko" : "en");
            _settings.Language = Strings.Lang;
            TrySave();
            ApplyTexts();
            // The status line is only rewritten when idle, so progress text from a running update
            // or login is not replaced.
            if (!_busy) Theme.SetStatus(_status, Strings.T(_updated ? "ready" : "st_connecting"), StatusKind.Info);
        }

        // ---------- server status ----------

        private void Probe()
        {
            // Skips the call while a previous request is still pending; _probing is cleared only
            // inside the invoked callback.
            if (_probing || IsDisposed) return;
            _probing = true;
            Task.Run(() => Api.Status()).ContinueWith(t =>
            {
                // The continuation runs on a pool thread. If the handle is gone, BeginInvoke
                // throws InvalidOperationException, which is swallowed.
                if (IsDisposed) return;
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        _probing = false;
                        // A faulted request counts as offline, the same as a reply that says the
                        // game is down.
                        bool up = t.Status == TaskStatus.RanToCompletion && t.Result.GameUp;
                        _dot.DotColor = up ? Theme.Good : Theme.Danger;
                        _server.Text = Strings.T("server") + ": " + Strings.T(up ? "online" : "offline");
                    }));
                }
                catch (InvalidOperationException) { }
            });
        }

        // ---------- update ----------

        private void SetBusy(bool busy)
        {
            _busy = busy;
            _btnLogin.Enabled = !busy;
            // Register stays disabled until a sync has succeeded, matching the guard in
            // OnRegister.
            _btnRegister.Enabled = !busy && _updated;
            _txtUser.Enabled = !busy;
            _txtPass.Enabled = !busy;
            _lnkVerify.Enabled = !busy;
            _btnLogin.BackColor = busy ? Theme.Border : Theme.Accent;
            _btnLogin.Text = Strings.T(_updated || busy ? "login" : "retry");
            UseWaitCursor = busy;
        }

        // Footer warning link: show the analysis findings in a dark modal with a "don't show again"
        // checkbox that hides the link for good.
        private void ShowPerfPanel()
        {
            // Only reachable through the footer link, which becomes visible once warnings exist.
            if (_perfWarnings == null || _perfWarnings.Count == 0) return;
            using (var f = new Form())
            {
                // The height grows by 52 px per warning: for example, 3 warnings give 120 + 156 =
                // 276.
                Theme.Form(f, 460, 120 + _perfWarnings.Count * 52);
                f.Text = "Warcry - Performance check";
                f.StartPosition = FormStartPosition.CenterParent;
                // Forced to left-to-right because the panel text is fixed English, whatever the UI
                // language is.
                f.RightToLeft = RightToLeft.No;
                f.RightToLeftLayout = false;
                Theme.Label(f, "These can lower your FPS. Nothing was changed - fix them only if you want:",
                    16, 12, 428, 20, Theme.Muted);
                int y = 40;
                foreach (string w in _perfWarnings)
                {
                    Theme.Label(f, "• " + w, 16, y, 428, 48, Theme.Text);
                    y += 52;
                }
                var chk = new VisCheck();
                chk.Bounds = new Rectangle(16, y + 14, 260, 22);
                chk.ForeColor = Theme.Text; chk.BackColor = Color.Transparent;
                chk.FlatStyle = FlatStyle.Flat; chk.FlatAppearance.BorderColor = Theme.Border;
                chk.FlatAppearance.CheckedBackColor = Theme.Input;
                chk.Text = "Don't show again";
                f.Controls.Add(chk);
                var ok = Theme.Button(f, 344, y + 8, 100, 32, true);
                ok.Text = "OK";
                ok.Click += (o, e) => f.Close();
                f.AcceptButton = ok; f.CancelButton = ok;
                f.MinimizeBox = false; f.ShowInTaskbar = false;
                f.ResumeLayout(false);
                // The dialog is modal; the checkbox is read only after it closes.
                f.ShowDialog(this);
                // Ticking "don't show again" stores HidePerfCheck, which skips the check at later
                // starts; hiding the link and re-running ApplyTexts widens the server label back
                // to 340.
                if (chk.Checked) { lock (_settings) { _settings.HidePerfCheck = true; } TrySave(); _lnkPerf.Visible = false; ApplyTexts(); }
            }
        }

        private void TrySave()
        {
            try { _settings.Save(); } catch (Exception) { }     // a failed save must not break update or login
        }

        // Stores the remember-me state and the last username.
        private void SaveUserPrefs(string username)
        {
            // The remember box is read here rather than in a change handler, so its state is
            // persisted at login and on closing.
            _settings.RememberUsername = _chkRemember.Checked;
            if (username != null) _settings.LastUsername = username;
            // With remember off, both the stored username and the protected password are cleared,
            // even if the caller passed a name.
            if (!_settings.RememberUsername) { _settings.LastUsername = ""; _settings.SavedPasswordEnc = ""; }
            TrySave();
        }

        /// <summary>
        /// An async void entry point for event handlers; RunUpdate catches errors from the sync and
        /// reports them in the status line.
        /// </summary>
        private async void StartUpdate(bool fullVerify)
        {
            await RunUpdate(fullVerify);
        }

        // Returns true when the client is up to date (safe to log in), false when the update failed/busy.
        // A self-update ends with a restart; the launcher closes itself in that case.
        private async Task<bool> RunUpdate(bool fullVerify)
        {
            // A second call while busy returns false without touching any state.
            if (_busy) return false;
            // Cleared first so a failed run leaves the login button on "retry" and Register
            // disabled.
            _updated = false;
            SetBusy(true);
            _progress.Value = 0;
            Theme.SetStatus(_status, Strings.T("st_connecting"), StatusKind.Info);

            SyncResult r = null;
            Exception ex = null;
            try
            {
                // Both the manifest fetch and the sync run on the thread pool; OnProgress is
                // called from that thread.
                r = await Task.Run(() => Updater.Sync(Api.GetManifest(), fullVerify, OnProgress, _args));
            }
            catch (Exception e) { ex = e; }

            if (ex != null)
            {
                _progress.Value = 0;
                Theme.SetStatus(_status, Theme.Describe(ex), StatusKind.Error);
                SetBusy(false);
                return false;
            }
            // A self-update was staged: the restart text stays visible for 300 ms, then the form
            // closes and false keeps a pending login from going on.
            if (r.RestartPending)
            {
                Theme.SetStatus(_status, Strings.T("st_restarting"), StatusKind.Info);
                await Task.Delay(300);
                Close();
                return false;
            }
            _updated = true;
            // 1000 is the full bar on the per-mille scale used by OnProgress.
            _progress.Value = 1000;
            Theme.SetStatus(_status, r.Downloaded > 0
                ? Strings.T("st_updated", r.Downloaded) : Strings.T("st_uptodate"), StatusKind.Ok);
            SetBusy(false);
            return true;
        }

        private void OnProgress(UpdateProgress p)
        {
            // Hashing count updates for thousands of files would queue thousands of invokes; sample them.
            int now = Environment.TickCount;
            // The final report and self-update reports always pass the 100 ms throttle, so the bar
            // ends exactly at its last value.
            bool last = p.Done >= p.Total;
            // For example, reports at ticks 0, 40 and 120 forward the first and third; the one at
            // 40 is dropped.
            if (!last && p.Key != "st_selfupdate" && now - _lastProgressTick < 100) return;
            _lastProgressTick = now;
            string text;
            if (p.Key == "st_downloading")
                text = Strings.T("st_downloading", p.Total > 0 ? p.Done * 100 / p.Total : 100,
                    (p.Done / 1048576.0).ToString("0.0"), (p.Total / 1048576.0).ToString("0.0"));
            else if (p.Key == "st_checking")
                text = Strings.T("st_checking", p.Done, p.Total);
            else
                text = Strings.T(p.Key);
            // Per-mille of completion: Done 250 of Total 1000 gives 250. A zero Total resets the
            // bar to 0.
            int v = p.Total > 0 ? (int)(p.Done * 1000 / p.Total) : 0;
            // BeginInvoke throws InvalidOperationException once the form's handle is gone; late
            // progress is then dropped.
            try { BeginInvoke(new Action(() => { _progress.Value = v; Theme.SetStatus(_status, text, StatusKind.Info); })); }
            catch (InvalidOperationException) { }
        }

        // ---------- login ----------

        private async void OnLoginClick(object sender, EventArgs e)
        {
            if (_busy) return;
            // Before any successful sync, the login button acts as "retry" and starts a quick
            // update instead.
            if (!_updated) { StartUpdate(false); return; }

            string user = _txtUser.Text.Trim();
            string pw = _txtPass.Text;
            if (user.Length == 0 || pw.Length == 0)
            {
                Theme.SetStatus(_status, Strings.T("err_fill"), StatusKind.Error); return;
            }

            // Re-check the client when the last update is older than ten minutes.
            if (Updater.SyncStale(TimeSpan.FromMinutes(10)))
                if (!await RunUpdate(false)) return;

            // Checked again after the await, because state can change while the update was
            // running.
            if (_busy) return;
            // The client file is checked on the UI thread before entering the busy state, so a
            // missing client only produces a status message.
            if (!File.Exists(GameLauncher.ClientPath))
            {
                Theme.SetStatus(_status, Strings.T("err_client_missing"), StatusKind.Error);
                return;
            }
            SetBusy(true);
            Theme.SetStatus(_status, Strings.T("st_verify"), StatusKind.Info);

            string resolvedUser = null;
            Exception ex = null;
            try
            {
                // Login, game-folder writes and the client start all run on a pool thread; the
                // result is the username the server resolved.
                resolvedUser = await Task.Run(() => LoginAndLaunch(user, pw));
            }
            catch (Exception e2) { ex = e2; }

            if (ex != null)
            {
                Theme.SetStatus(_status, Theme.Describe(ex), StatusKind.Error);
                // Unwraps an AggregateException that holds a single inner exception so that a
                // LauncherError can be recognised; the blocked-client key gets an extra warning
                // box.
                var le = (ex is AggregateException && ((AggregateException)ex).InnerExceptions.Count == 1
                    ? ((AggregateException)ex).InnerExceptions[0] : ex) as LauncherError;
                if (le != null && le.Key == "err_av_blocked")
                    MessageBox.Show(this, Strings.T("err_av_blocked"), "Warcry",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                SetBusy(false);
                _txtPass.Focus(); _txtPass.SelectAll();
                return;
            }

            // The username box is replaced with the server's spelling of the name before it is
            // saved.
            _txtUser.Text = resolvedUser;
            // The password is stored, protected, only when remember is ticked; otherwise any
            // previously stored value is cleared.
            _settings.SavedPasswordEnc = _chkRemember.Checked ? Settings.ProtectPw(pw) : "";
            if (!_chkRemember.Checked) _txtPass.Text = "";
            SaveUserPrefs(resolvedUser);

            Theme.SetStatus(_status, Strings.T("st_launched"), StatusKind.Ok);
            // The form stays busy for four seconds after launch, then minimizes itself.
            await Task.Delay(4000);
            SetBusy(false);
            WindowState = FormWindowState.Minimized;
        }

        /// <summary>
        /// Runs off the UI thread and reads options through Settings.Active under its lock. A
        /// failed login throws to the caller before anything is written; the hotkey, display-mode,
        /// GPU and priority steps swallow their own errors so the client still starts.
        /// </summary>
        internal static string LoginAndLaunch(string user, string pw)
        {
            LoginResult r = Api.Login(user, pw);
            var psi = GameLauncher.BuildStartInfo(r);
            // Apply the journal hotkey setting to the game folder only while the "journal on U" box is ticked.
            if (Settings.JournalHotkeyEnabled) try { JournalHotkey.Apply(Settings.GameFolder); } catch (Exception) { }
            // Write the game language the player picked into the game folder.
            if (Settings.Active != null)
            {
            // Only the read is locked; the write to the game folder uses the local copy.
            string gl; lock (Settings.Active) { gl = Settings.Active.GameLanguage; }
            GameLanguage.Apply(Settings.GameFolder, gl);
            }
            // Apply the chosen display mode for the desktop resolution.
            var active = Settings.Active;
            if (active != null)
                try { DisplayMode.DesktopSize(out int dw, out int dh); lock (active) { DisplayMode.Apply(Settings.GameFolder, active, dw, dh); } active.Save(); } catch (Exception) { }
            // Write the high-performance GPU preference for the client.
            if (active != null)
                try { lock (active) { GpuOptions.ApplyHighPerf(active.HighPerfGpu, GpuOptions.ClientPaths(), active.GpuPrefPaths, GpuOptions.GpuKey); } active.Save(); }
                catch (Exception) { }
            // The start info keeps the arguments built from the login result, but the executable
            // path comes from PrepareClientExe.
            psi.FileName = GameLauncher.PrepareClientExe();
            // Run the client at below-normal CPU priority.
            using (var proc = GameLauncher.StartClient(psi))
                try { if (proc != null) proc.PriorityClass = System.Diagnostics.ProcessPriorityClass.BelowNormal; }
                catch (Exception) { }
            return r.Username;
        }

        private void OnRegister()
        {
            // Registration is ignored while busy or before a successful sync; the dialog is
            // prefilled with the trimmed username.
            if (_busy || !_updated) return;
            using (var dlg = new RegisterForm(_txtUser.Text.Trim()))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // After a successful registration, the new name replaces the username and the
                    // password box is cleared and focused for the first login.
                    _txtUser.Text = dlg.CreatedUsername;
                    _txtPass.Text = "";
                    _txtPass.Focus();
                    Theme.SetStatus(_status, Strings.T("registered_ok", dlg.CreatedUsername), StatusKind.Ok);
                }
            }
        }
    }
}
