using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using WelriVik;
using Xunit;

// The toolbox's start (Program.Main): first-run notice, sign-in, registration and auto sign-in, run in this
// process against the sign-in server's stand-in (stubs/outside.py, reached through http_proxy), which refuses
// everything. The app's data folder (LocalApplicationData, XDG_DATA_HOME under Mono) is a fresh temp folder.
public class AuthTests : IDisposable
{
    readonly string data = Path.Combine(Path.GetTempPath(), "auth-" + Guid.NewGuid().ToString("N"));
    string AppDir { get { return Path.Combine(data, "Sylva工具箱"); } }

    readonly string oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public AuthTests() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); }
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData);
        try { Directory.Delete(data, true); } catch { }
    }

    // Runs Program.Main on this thread; each window it opens for the user goes, once shown, to the next step,
    // which drives and closes it (the auto sign-in splash closes by itself). Returns those windows in the order
    // they appeared; anything still open after 20 s is closed.
    static List<Form> RunMain(params Action<Form>[] steps)
    {
        // Main's named mutex lives until its object is collected.
        GC.Collect(); GC.WaitForPendingFinalizers();
        List<Form> seen = new List<Form>();
        Exception failed = null;
        Stopwatch sw = Stopwatch.StartNew();
        using (Timer t = new Timer())
        {
            t.Interval = 10;
            t.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (failed != null || sw.ElapsedMilliseconds > 20000) { f.Close(); continue; }
                    if (!f.Visible || f is LoginSplashForm || seen.Contains(f)) continue;
                    seen.Add(f);
                    // Run from the message loop, not inside Tick: a step may open a modal window, and the
                    // timer must keep ticking in that window's loop.
                    Action<Form> step = seen.Count <= steps.Length ? steps[seen.Count - 1] : null;
                    if (step != null) f.BeginInvoke((MethodInvoker)delegate
                    {
                        try { step(f); } catch (Exception ex) { failed = ex; }
                    });
                }
            };
            t.Start();
            WelriVik.Program.Main();
        }
        if (failed != null) ExceptionDispatchInfo.Capture(failed).Throw();
        return seen;
    }

    void MarkFirstRunDone()
    {
        Directory.CreateDirectory(AppDir);
        File.WriteAllText(Path.Combine(AppDir, "firstrun_v1104.ini"), "");
    }

    // A click the way the user makes it: the control's own Click path.
    static void Click(Control c)
    {
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
    }
    static Label Link(Form f, string text) { return f.Controls.OfType<Label>().First(l => l.Text.Contains(text)); }
    static void CloseByX(Form f) { Click(Link(f, "×")); }
    static AuthField[] Fields(Form f) { return f.Controls.OfType<AuthField>().ToArray(); }
    static AuthButton Button(Form f) { return f.Controls.OfType<AuthButton>().Single(); }
    static string Texts(Form f) { return string.Join("\n", f.Controls.OfType<Label>().Select(l => l.Text)); }

    [Fact]
    public void FirstRunNoticeIsShownOnceAndItsMarkerWritten()
    {
        List<Form> first = RunMain(notice => Button(notice).PerformClick(), CloseByX);
        Assert.IsType<DisclaimerForm>(first[0]);
        Assert.IsType<LoginForm>(first[1]);
        Assert.Contains("已阅读首次使用说明", File.ReadAllText(Path.Combine(AppDir, "firstrun_v1104.ini")));

        List<Form> second = RunMain(CloseByX);
        Assert.IsType<LoginForm>(Assert.Single(second));
    }

    [Fact]
    public void SignInWithAnEmptyFieldIsRefusedByTheForm()
    {
        MarkFirstRunDone();
        string status = null;
        RunMain(login =>
        {
            Fields(login)[0].Input.Text = "sylva_user";
            Button(login).PerformClick();
            status = Texts(login);
            CloseByX(login);
        });
        Assert.Contains("请输入账号和密码", status);
    }

    [Fact]
    public void SignInIsSentToTheServerAndItsRefusalShownWithNothingSaved()
    {
        MarkFirstRunDone();
        string status = null;
        bool open = false;
        List<Form> seen = RunMain(login =>
        {
            AuthField[] f = Fields(login);
            f[0].Input.Text = " sylva_user ";
            f[1].Input.Text = "secret123";
            Button(login).PerformClick();
            status = Texts(login);
            open = login.Visible;
            CloseByX(login);
        });
        // The server's own message names the account it refused; the window stays open for another try.
        Assert.Contains("sylva_user 登录被拒绝", status);
        Assert.DoesNotContain("登录失败：", status);
        Assert.True(open);
        Assert.Single(seen);
        Assert.False(File.Exists(Path.Combine(AppDir, "auth.dat")));
    }

    [Theory]
    [InlineData("ab", "secret1", "secret1", "CALROVO-1234-5678", "账号至少 3 个字符")]
    [InlineData("newuser", "12345", "12345", "CALROVO-1234-5678", "密码至少 6 位")]
    [InlineData("newuser", "secret1", "secret2", "CALROVO-1234-5678", "两次输入的密码不一致")]
    [InlineData("newuser", "secret1", "secret1", " CALROVO-1 ", "请填写完整卡密")]
    [InlineData("newuser", "secret1", "secret1", "CALROVO-1234-5678", "卡密 CALROVO-1234-5678 无效或已被使用，账号 newuser 注册被拒绝")]
    public void RegistrationIsCheckedByTheFormThenRefusedByTheServer(string user, string pass, string pass2, string card, string expected)
    {
        MarkFirstRunDone();
        string status = null;
        List<Form> seen = RunMain(
            login => { Click(Link(login, "使用卡密注册")); CloseByX(login); },
            register =>
            {
                AuthField[] f = Fields(register);
                f[0].Input.Text = user; f[1].Input.Text = pass; f[2].Input.Text = pass2; f[3].Input.Text = card;
                Button(register).PerformClick();
                status = Texts(register);
                Click(Link(register, "返回登录"));
            });
        Assert.IsType<RegisterForm>(seen[1]);
        Assert.Contains(expected, status);
        Assert.False(File.Exists(Path.Combine(AppDir, "auth.dat")));
    }

    [Fact]
    public void SavedStateFillsTheSignInWindowAndTheTogglesStayInStep()
    {
        MarkFirstRunDone();
        AuthStore.Save(new AuthState { Username = "saved_user", Password = "pw-kept", RememberAccount = true, RememberPassword = true });
        Assert.DoesNotContain("pw-kept", File.ReadAllText(Path.Combine(AppDir, "auth.dat")));
        bool[] states = new bool[6];
        string user = null, pass = null;
        RunMain(login =>
        {
            user = Fields(login)[0].Input.Text;
            pass = Fields(login)[1].Input.Text;
            GlassToggle remember = login.Controls.OfType<GlassToggle>().First(t => t.Text == "记住账号密码");
            GlassToggle auto = login.Controls.OfType<GlassToggle>().First(t => t.Text == "自动登录");
            states[0] = remember.Checked; states[1] = auto.Checked;
            Click(remember);
            Click(auto);     // auto on turns remember on
            states[2] = remember.Checked; states[3] = auto.Checked;
            Click(remember); // remember off turns auto off
            states[4] = remember.Checked; states[5] = auto.Checked;
            CloseByX(login);
        });
        Assert.Equal("saved_user", user);
        Assert.Equal("pw-kept", pass);
        Assert.Equal(new[] { true, false, true, true, false, false }, states);
    }

    [Fact]
    public void AutoSignInGoesThroughTheSplashAndRefusedFallsBackToTheSignInWindowWithTheMessage()
    {
        MarkFirstRunDone();
        AuthStore.Save(new AuthState { Username = "auto_user", Password = "pw", RememberAccount = true, RememberPassword = true, AutoLogin = true, RefreshToken = "rt-1" });
        string status = null;
        // The splash stays until the worker's result closes it; only then does the sign-in window open.
        List<Form> seen = RunMain(login => { status = Texts(login); CloseByX(login); });
        Assert.IsType<LoginForm>(Assert.Single(seen));
        Assert.Contains("自动登录失败：账号 auto_user 的登录凭证已失效", status);
    }
}
