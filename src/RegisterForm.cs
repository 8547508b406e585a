using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AlnoRel
{
    // The "create account" dialog. The service checks the name and password itself; a refusal
    // is shown in the dialog's status line and the dialog stays open.
    internal sealed class RegisterForm : Form
    {
        private readonly TextBox _txtUser, _txtPass, _txtPass2;
        private readonly Button _btnCreate;
        private readonly Label _status;

        public string CreatedUsername { get; private set; }

        public RegisterForm(string typedName)
        {
            Theme.Form(this, 340, 300);
            Text = "Warcry - " + Strings.T("reg_title");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            Theme.Label(this, Strings.T("username"), 20, 16, 300, 20, Theme.Muted);
            // The same limits as the main window: 15 characters for the name, 128 for the password.
            _txtUser = Theme.TextBox(this, 20, 38, 300, false); _txtUser.MaxLength = 15;
            _txtUser.Text = typedName;
            Theme.Label(this, Strings.T("password"), 20, 76, 300, 20, Theme.Muted);
            _txtPass = Theme.TextBox(this, 20, 98, 300, true); _txtPass.MaxLength = 128;
            Theme.Label(this, Strings.T("reg_password2"), 20, 136, 300, 20, Theme.Muted);
            _txtPass2 = Theme.TextBox(this, 20, 158, 300, true); _txtPass2.MaxLength = 128;
            _btnCreate = Theme.Button(this, 20, 200, 300, 38, true);
            _btnCreate.Text = Strings.T("reg_create");
            _btnCreate.Click += OnCreate;
            _status = Theme.Label(this, "", 10, 246, 320, 46, Theme.Muted);
            _status.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            AcceptButton = _btnCreate;
            ResumeLayout(false);
        }

        private async void OnCreate(object sender, EventArgs e)
        {
            string user = _txtUser.Text.Trim(), pw = _txtPass.Text;
            if (user.Length == 0 || pw.Length == 0 || _txtPass2.Text.Length == 0)
            {
                Theme.SetStatus(_status, Strings.T("err_fill"), StatusKind.Error); return;
            }
            if (pw != _txtPass2.Text)
            {
                Theme.SetStatus(_status, Strings.T("err_pw_mismatch"), StatusKind.Error); return;
            }
            _btnCreate.Enabled = false;
            Theme.SetStatus(_status, Strings.T("st_connecting"), StatusKind.Info);
            try
            {
                // The request runs off the UI thread; the service answers with its own spelling.
                CreatedUsername = await Task.Run(() => Api.Register(user, pw));
            }
            catch (Exception ex)
            {
                Theme.SetStatus(_status, Theme.Describe(ex), StatusKind.Error);
                _btnCreate.Enabled = true;
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
