/*
 * Builds two modal sign-in dialogs on a shared base form: a login dialog and a registration dialog
 * that the login dialog can open. Each dialog collects its fields and checks them locally, then
 * calls AuthApi synchronously on the UI thread. On success it writes the returned tokens into the
 * shared AuthState through AuthGate.Apply, sets the remember flags, saves with AuthStore.Save and
 * closes with DialogResult.OK. The login dialog passes its State to the register dialog and takes
 * that dialog's State back when registration succeeds. A busy flag and a disabled button block a
 * second request while one is running.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelriVik
{
    enum UpdateChoice { Update, Later, Skip }

    class LoginForm : AuthBaseForm
    {
        /// <summary>
        /// Holds the state passed to the constructor, or the register dialog's State after a
        /// successful registration, so callers should read it after the dialog closes.
        /// </summary>
        public AuthState State { get; private set; }

        AuthField fUser, fPass;
        GlassToggle tglRemember, tglAuto;
        AuthButton btnLogin;
        Label btnShow;
        Label btnRegisterLink;
        Label lblStatus;
        /// <summary>
        /// True only while TryLogin waits for the server, so a second Enter press or click during
        /// that time returns at once.
        /// </summary>
        bool busy;
        /// <summary>
        /// Starts false, so the password is masked, and is flipped by the show/hide label.
        /// </summary>
        bool showPassword;

        public LoginForm(AuthState st)
        {
            State = st;
            Text = "Calrovo 登录";
            ClientSize = new Size(480, 640);
            AuthDraw.SetRegion(this, 24);

            // ---- 标题区 ----
            Controls.Add(MakeLabel("SECURE SIGN-IN  ·  CALROVO ACCOUNT", 48, 126, 360, 18,
                Color.FromArgb(160, AuthTheme.Cyan), 8f, FontStyle.Bold));
            Controls.Add(MakeLabel("账号  /  ACCOUNT", 48, 156, 240, 18,
                AuthTheme.Muted, 8.2f, FontStyle.Regular));

            // ---- 账号输入 ----
            fUser = MakeField("输入账号", 48, 178, 384, 48, false);
            Controls.Add(fUser);

            // ---- 密码标题 ----
            Controls.Add(MakeLabel("密码  /  PASSWORD", 48, 240, 240, 18,
                AuthTheme.Muted, 8.2f, FontStyle.Regular));

            // ---- 密码输入框：右侧留出「显示」按钮位置 ----
            fPass = MakeField("输入密码", 48, 262, 384, 48, true);
            fPass.RightPadding = 52;            // 关键：文字不会跑到按钮下面
            Controls.Add(fPass);

            // 「显示」小按钮 —— 作为输入框的子控件
            btnShow = new Label();
            btnShow.Text = "显示";
            // The label is a child of fPass, so these coordinates are relative to the field: 384 -
            // 56 puts it at x 328 to 376, and Top 9 with Height 30 centres it in the 48-pixel
            // field (9 + 30 + 9).
            btnShow.Left = fPass.Width - 56;
            btnShow.Top = 9;
            btnShow.Width = 48;
            btnShow.Height = 30;
            btnShow.BackColor = Color.Transparent;
            btnShow.ForeColor = AuthTheme.Muted;
            btnShow.TextAlign = ContentAlignment.MiddleRight;
            btnShow.Cursor = Cursors.Hand;
            btnShow.Font = new Font("Microsoft YaHei UI", 8.2f, FontStyle.Regular);
            btnShow.MouseEnter += delegate { btnShow.ForeColor = AuthTheme.Text; };
            btnShow.MouseLeave += delegate { btnShow.ForeColor = AuthTheme.Muted; };
            btnShow.Click += delegate
            {
                // Flipping the flag and setting UseSystemPasswordChar to its inverse keeps the
                // mask and the label text (show or hide) in step.
                showPassword = !showPassword;
                fPass.Input.UseSystemPasswordChar = !showPassword;
                btnShow.Text = showPassword ? "隐藏" : "显示";
            };
            fPass.Controls.Add(btnShow);
            // Raises the label above fPass's other children in z-order so it is drawn on top and
            // receives the clicks.
            btnShow.BringToFront();

            // ---- 记住账号密码 & 自动登录 ----
            tglRemember = new GlassToggle();
            tglRemember.Text = "记住账号密码";
            tglRemember.Left = 48;
            tglRemember.Top = 326;
            tglRemember.Width = 190;
            tglRemember.Height = 40;
            Controls.Add(tglRemember);

            tglAuto = new GlassToggle();
            tglAuto.Text = "自动登录";
            tglAuto.Left = 250;
            tglAuto.Top = 326;
            tglAuto.Width = 182;
            tglAuto.Height = 40;
            Controls.Add(tglAuto);

            // ---- 登录按钮 ----
            btnLogin = new AuthButton();
            btnLogin.Text = "登 录";
            btnLogin.Left = 48;
            btnLogin.Top = 380;
            btnLogin.Width = 384;
            btnLogin.Height = 52;
            btnLogin.Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
            btnLogin.Click += delegate { TryLogin(); };
            Controls.Add(btnLogin);
            // Enter anywhere on the form clicks btnLogin and runs TryLogin.
            AcceptButton = btnLogin;

            // ---- 使用卡密注册 ----
            btnRegisterLink = new Label();
            btnRegisterLink.Text = "使用卡密注册  →";
            btnRegisterLink.Left = 48;
            btnRegisterLink.Top = 446;
            btnRegisterLink.Width = 384;
            btnRegisterLink.Height = 42;
            btnRegisterLink.BackColor = Color.Transparent;
            btnRegisterLink.ForeColor = AuthTheme.Green;
            btnRegisterLink.TextAlign = ContentAlignment.MiddleCenter;
            btnRegisterLink.Cursor = Cursors.Hand;
            btnRegisterLink.Font = new Font("Microsoft YaHei UI", 9.2f, FontStyle.Regular);
            btnRegisterLink.MouseEnter += delegate { btnRegisterLink.ForeColor = Color.FromArgb(150, 255, 224); };
            btnRegisterLink.MouseLeave += delegate { btnRegisterLink.ForeColor = AuthTheme.Green; };
            btnRegisterLink.Click += delegate { OpenRegister(); };
            Controls.Add(btnRegisterLink);

            // ---- 状态提示 ----
            lblStatus = MakeLabel("", 48, 500, 384, 38, AuthTheme.Red, 8.8f, FontStyle.Regular);
            lblStatus.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(lblStatus);

            // ---- 底部小字 ----
            var f1 = MakeLabel("v2.0.2  ·  SECURE BUILD", 48, 596, 220, 18,
                Color.FromArgb(105, AuthTheme.Muted), 7.8f, FontStyle.Regular);
            Controls.Add(f1);

            var f2 = MakeLabel("TLS CHANNEL  ·  DPAPI VAULT", 248, 596, 184, 18,
                Color.FromArgb(105, AuthTheme.Muted), 7.8f, FontStyle.Regular);
            f2.TextAlign = ContentAlignment.MiddleRight;
            Controls.Add(f2);

            // ---- 回填账号信息 ----
            fUser.Input.Text = st.Username;
            fPass.Input.Text = st.Password;
            // The remember toggle starts on if any remember flag is set or any stored credential
            // is non-empty, so a stored username alone with all flags false still turns it on.
            tglRemember.Checked = st.AutoLogin || st.RememberAccount || st.RememberPassword ||
                                   st.Username.Length > 0 || st.Password.Length > 0;
            tglAuto.Checked = st.AutoLogin;

            // A non-empty LastError from the stored state is shown in red as soon as the form
            // opens.
            if (st.LastError.Length > 0) SetStatus(st.LastError, true);

            // 自动登录联动：勾上自动登录，一定勾上“记住账号密码”
            tglAuto.CheckedChanged += delegate
            {
                // Setting tglRemember here fires its own handler, which does nothing because the
                // toggle is now checked, so the two handlers cannot loop.
                if (tglAuto.Checked) tglRemember.Checked = true;
            };

            // 取消“记住账号密码”时，自动登录一并取消
            tglRemember.CheckedChanged += delegate
            {
                // Clearing tglAuto fires its handler, which does nothing when unchecked, so this
                // also ends after one step.
                if (!tglRemember.Checked) tglAuto.Checked = false;
            };

            // 回车登录
            fPass.Input.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Enter in the password box calls TryLogin directly; the busy flag turns away a
                // call made while a request is still running.
                if (e.KeyCode == Keys.Return) TryLogin();
            };
        }

        /// <summary>
        /// Shows the register dialog modally and disposes it afterwards; only an OK result adopts
        /// its State and closes this form as OK too, while Cancel leaves the login form open.
        /// </summary>
        void OpenRegister()
        {
            using (RegisterForm f = new RegisterForm(State))
            {
                if (f.ShowDialog() == DialogResult.OK)
                {
                    State = f.State;
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
        }

        /// <summary>
        /// Errors are shown in red and progress or success messages in green.
        /// </summary>
        void SetStatus(string text, bool error)
        {
            lblStatus.Text = text;
            lblStatus.ForeColor = error ? AuthTheme.Red : AuthTheme.Green;
        }

        void TryLogin()
        {
            if (busy) return;
            // The username is trimmed but the password is not, so leading or trailing spaces count
            // as part of the password.
            string user = fUser.Input.Text.Trim();
            string pass = fPass.Input.Text;
            // Either field empty stops here without contacting the server.
            if (user.Length == 0 || pass.Length == 0)
            {
                SetStatus("请输入账号和密码", true);
                return;
            }

            bool remember = tglRemember.Checked;
            // Auto-login forces remember on even if the toggle state disagrees, matching the rule
            // kept by the toggle handlers.
            if (tglAuto.Checked) remember = true;

            busy = true;
            btnLogin.Enabled = false;
            Cursor = Cursors.WaitCursor;
            SetStatus("正在连接授权服务器…", false);
            try
            {
                // The call is synchronous and blocks the UI thread, so the wait cursor and
                // disabled button are the only feedback until it returns or throws.
                AuthResponse r = AuthApi.Login(user, pass, AuthStore.DeviceId, AuthStore.DeviceName);
                if (r.Ok)
                {
                    // When remember is off, blank credentials are passed to Apply instead of the
                    // ones typed in.
                    string u = remember ? user : "";
                    string p = remember ? pass : "";
                    AuthGate.Apply(State, u, p, r.AccessToken, r.RefreshToken, r.LicenseExpiresAt, r.MaxDevices, tglAuto.Checked);
                    State.RememberAccount = remember;
                    State.RememberPassword = remember;
                    State.AutoLogin = tglAuto.Checked;
                    // The clearing runs after Apply and before Save, so the saved state leaves
                    // these fields blank. For example, with remember on and auto off, the username
                    // and password are saved but RefreshToken is stored empty.
                    if (!remember) { State.Username = ""; State.Password = ""; }
                    if (!State.AutoLogin) State.RefreshToken = "";
                    AuthStore.Save(State);
                    SetStatus("登录成功", false);
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    // A rejection from the server shows its message, and the form stays open for
                    // another try.
                    SetStatus(r.Message, true);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the request, such as connection errors, are shown with a failure
                // prefix instead of escaping the click handler.
                SetStatus("登录失败：" + ex.Message, true);
            }
            finally
            {
                // Runs after success as well, so the controls are restored even though Close was
                // already called.
                busy = false;
                btnLogin.Enabled = true;
                Cursor = Cursors.Default;
            }
        }
    }

    /// <summary>
    /// Registration dialog opened from LoginForm; it closes with OK only after the server accepts
    /// the account and the state has been saved.
    /// </summary>
    class RegisterForm : AuthBaseForm
    {
        public AuthState State { get; private set; }

        protected override string HeaderTitle { get { return "Calrovo 注册账号"; } }
        protected override string HeaderSub { get { return "CREATE ACCOUNT  ·  卡密激活"; } }
        protected override int PanelBottomInset { get { return 40; } }

        AuthField fUser, fPass, fPass2, fCard, fDevice;
        AuthButton btnRegister;
        Label lblBack;
        Label lblStatus;
        bool busy;

        public RegisterForm(AuthState st)
        {
            State = st;
            Text = "Calrovo 注册";
            ClientSize = new Size(440, 720);
            AuthDraw.SetRegion(this, 24);

            // ---- 标题 ----
            Controls.Add(MakeLabel("创建账号", 36, 116, 200, 26, AuthTheme.Text, 12f, FontStyle.Bold));
            Controls.Add(MakeLabel("账号 + 密码 + 卡密，注册后直接登录", 36, 142, 368, 20,
                AuthTheme.Muted, 8.8f, FontStyle.Regular));

            // ---- 账号 ----
            Controls.Add(MakeLabel("账号", 36, 178, 100, 20, AuthTheme.Muted, 8.8f, FontStyle.Regular));
            fUser = MakeField("3-24 位，中文/字母/数字/下划线", 36, 199, 368, 42, false);
            Controls.Add(fUser);

            // ---- 密码 ----
            Controls.Add(MakeLabel("密码", 36, 251, 100, 20, AuthTheme.Muted, 8.8f, FontStyle.Regular));
            fPass = MakeField("至少 6 位", 36, 272, 368, 42, true);
            Controls.Add(fPass);

            // ---- 确认密码 ----
            Controls.Add(MakeLabel("确认密码", 36, 324, 100, 20, AuthTheme.Muted, 8.8f, FontStyle.Regular));
            fPass2 = MakeField("再输入一次密码", 36, 345, 368, 42, true);
            Controls.Add(fPass2);

            // ---- 卡密 ----
            Controls.Add(MakeLabel("卡密", 36, 397, 100, 20, AuthTheme.Muted, 8.8f, FontStyle.Regular));
            fCard = MakeField("CALROVO-XXXX-XXXX-XXXX-XXXX", 36, 418, 368, 42, false);
            // The card key is upper-cased as it is typed, so lowercase input reaches the server in
            // capitals.
            fCard.Input.CharacterCasing = CharacterCasing.Upper;
            Controls.Add(fCard);

            // ---- 设备名 ----
            Controls.Add(MakeLabel("设备名称（后台可见，方便解绑）", 36, 470, 300, 20,
                AuthTheme.Muted, 8.8f, FontStyle.Regular));
            fDevice = MakeField("例如：家里的台式机", 36, 491, 368, 42, false);
            // Prefilled with the stored device name, which is also used if the user clears the
            // field.
            fDevice.Input.Text = AuthStore.DeviceName;
            Controls.Add(fDevice);

            // ---- 注册按钮 ----
            btnRegister = new AuthButton();
            btnRegister.Text = "注册并登录";
            btnRegister.Left = 36;
            btnRegister.Top = 551;
            btnRegister.Width = 368;
            btnRegister.Height = 46;
            btnRegister.Click += delegate { TryRegister(); };
            Controls.Add(btnRegister);
            AcceptButton = btnRegister;

            // ---- 返回登录 ----
            lblBack = MakeLabel("← 返回登录", 36, 612, 368, 24, AuthTheme.Green, 9f, FontStyle.Underline);
            lblBack.TextAlign = ContentAlignment.MiddleCenter;
            lblBack.Cursor = Cursors.Hand;
            // Cancel tells LoginForm.OpenRegister to keep the login form open without changing its
            // State.
            lblBack.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(lblBack);

            // ---- 状态 ----
            lblStatus = MakeLabel("一张卡密默认允许绑定 3 台设备", 36, 641, 368, 30,
                AuthTheme.Muted, 8.4f, FontStyle.Regular);
            lblStatus.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(lblStatus);

            // ---- 版本号（底部小字）----
            var fver = MakeLabel("v2.0.2  ·  SECURE BUILD", 36, 700, 220, 16,
                Color.FromArgb(105, AuthTheme.Muted), 7.8f, FontStyle.Regular);
            Controls.Add(fver);
        }

        void SetStatus(string text, bool error)
        {
            lblStatus.Text = text;
            lblStatus.ForeColor = error ? AuthTheme.Red : AuthTheme.Green;
        }

        /// <summary>
        /// Each check runs in order and stops at the first failure. For example, user "ab" with a
        /// 4-character password reports only the username rule. Lengths are measured after
        /// trimming, except for the passwords.
        /// </summary>
        void TryRegister()
        {
            if (busy) return;
            string user = fUser.Input.Text.Trim();
            string pass = fPass.Input.Text;
            string pass2 = fPass2.Input.Text;
            string card = fCard.Input.Text.Trim();
            string device = fDevice.Input.Text.Trim();

            if (user.Length < 3) { SetStatus("账号至少 3 个字符", true); return; }
            if (pass.Length < 6) { SetStatus("密码至少 6 位", true); return; }
            if (pass != pass2) { SetStatus("两次输入的密码不一致", true); return; }
            // Only the length of the card key is checked here; any 10 or more characters pass to
            // the server.
            if (card.Length < 10) { SetStatus("请填写完整卡密", true); return; }
            if (device.Length == 0) device = AuthStore.DeviceName;

            busy = true;
            btnRegister.Enabled = false;
            Cursor = Cursors.WaitCursor;
            SetStatus("正在注册…", false);
            try
            {
                AuthResponse r = AuthApi.Register(user, pass, card, AuthStore.DeviceId, device);
                if (r.Ok)
                {
                    // Unlike login, registration always keeps the credentials and passes
                    // auto-login true, so the refresh token is not cleared before saving.
                    AuthGate.Apply(State, user, pass, r.AccessToken, r.RefreshToken, r.LicenseExpiresAt, r.MaxDevices, true);
                    // All three flags are forced on, so the saved state makes the next launch look
                    // like a remembered auto-login account.
                    State.RememberAccount = true;
                    State.RememberPassword = true;
                    State.AutoLogin = true;
                    AuthStore.Save(State);
                    SetStatus("注册成功，正在进入工具箱…", false);
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    SetStatus(r.Message, true);
                }
            }
            catch (Exception ex)
            {
                // Exceptions during registration are shown with a failure prefix, and the dialog
                // stays open.
                SetStatus("注册失败：" + ex.Message, true);
            }
            finally
            {
                // Always re-enables the register button and resets the cursor, whatever the
                // outcome.
                busy = false;
                btnRegister.Enabled = true;
                Cursor = Cursors.Default;
            }
        }
    }
}
