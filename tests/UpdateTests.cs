using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using WelriVik;
using Xunit;
using static ToolboxTests;

// The toolbox's update check and install, and its welcome greeting, behind the licence (the test creates
// ToolboxForm, as Program.Main does once sign-in succeeds, for the session's user), against the outside servers'
// stand-in test.sh starts: the update host serves the folder $OUTSIDE_UPDATES, the IP look-up and the weather
// host answer from tests/weather.txt. The dialogs the toolbox opens are answered from their own modal loop.
public class UpdateTests : IDisposable
{
    const BindingFlags BF = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    static readonly string Served = Environment.GetEnvironmentVariable("OUTSIDE_UPDATES");
    static readonly string Bin = Path.GetDirectoryName(typeof(UpdateTests).Assembly.Location);
    static readonly string Downloads = Path.Combine(Path.GetTempPath(), "CalrovoUpdate");
    readonly string home = Path.Combine(Path.GetTempPath(), "updates-" + Guid.NewGuid().ToString("N"));
    readonly string xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly string guard = Path.Combine(Downloads, "RennoTec_" + Process.GetCurrentProcess().Id + ".exe");
    readonly System.Windows.Forms.Timer user = new System.Windows.Forms.Timer { Interval = 20 };
    readonly List<Form> dialogs = new List<Form>();
    Action<Form> answer = d => { };
    ToolboxForm f;

    public UpdateTests()
    {
        // LocalApplicationData (settings.ini) is $XDG_DATA_HOME under Mono.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        AuthGate.UserName = "sylva";
        // UpdateInstaller gives the updater Application.ExecutablePath, here the test runner: a folder in the place
        // of this process's updater file makes Apply fail, so no flow in this process can replace the runner (the
        // install test runs the toolbox in a child process whose program file is a copy).
        Directory.CreateDirectory(guard);
        Res.Load();
        user.Tick += delegate
        {
            foreach (Form d in Application.OpenForms.Cast<Form>().ToArray())
                if (d.Visible && !(d is ToolboxForm) && !(d is UpdateProgressForm) && !dialogs.Contains(d)) { dialogs.Add(d); answer(d); }
        };
        user.Start();
    }

    public void Dispose()
    {
        user.Dispose();
        if (f != null && !f.IsDisposed) f.Close();
        AuthGate.UserName = "";
        File.Delete(Path.Combine(Served, "update.json"));
        Directory.Delete(guard);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
        try { Directory.Delete(home, true); } catch { }
    }

    void Open() { f = new ToolboxForm(); f.Show(); }
    T Get<T>(string name) { return (T)typeof(ToolboxForm).GetField(name, BF).GetValue(f); }
    string Ini() { return File.ReadAllText(Path.Combine(home, "Sylva工具箱", "settings.ini")); }
    static void Press(Form d, string button) { d.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick(); }

    // The update host's folder: the new program (the toolbox's own build) and the update.json naming it.
    static byte[] Serve(string version, string sha256)
    {
        byte[] exe = File.ReadAllBytes(Path.Combine(Bin, "WelriVik.exe"));
        File.WriteAllBytes(Path.Combine(Served, "WelriVik.exe"), exe);
        using (SHA256 h = SHA256.Create())
            File.WriteAllText(Path.Combine(Served, "update.json"), "{\"version\":\"" + version + "\",\"url\":\"https://updates.example/updates/WelriVik.exe\",\"sha256\":\""
                + (sha256 ?? BitConverter.ToString(h.ComputeHash(exe)).Replace("-", "").ToLowerInvariant()) + "\",\"notes\":\"修复与改进\",\"size\":" + exe.Length + "}");
        return exe;
    }

    [Fact]
    public void ManualCheckWithNoNewerVersionSaysAlreadyLatest()
    {
        Serve(WelriVik.Program.AppVersion, null);
        Open();
        Assert.True(Run(15000, () => !Get<bool>("updateChecking")));   // the silent check at start stays quiet
        Assert.Equal("就绪 · 点击卡片启动工具", Get<string>("status"));
        Click(f, 824f, 210f);
        Click(f, 850f, 312f);
        Assert.True(Get<bool>("updateChecking"));
        Assert.True(Run(15000, () => !Get<bool>("updateChecking")));
        Assert.Equal("已是最新版本 · v2.0.2", Get<string>("status"));
        Assert.Empty(dialogs);
    }

    [Fact]
    public void ManifestValuesKeepEscapedQuotesAndBackslashes()
    {
        File.WriteAllText(Path.Combine(Served, "update.json"), "{\"version\":\"2.1.0\",\"url\":\"https://updates.example/updates/WelriVik.exe\",\"sha256\":\""
            + new string('0', 64) + "\",\"notes\":\"修复 \\\"A\\\" 问题\\n路径 C:\\\\new\\t\"}");
        Assert.Equal("修复 \"A\" 问题\n路径 C:\\new\\t", UpdateChecker.Fetch(WelriVik.Program.UpdateManifestUrl).Notes);
    }

    [Fact]
    public void NewerVersionSkippedIsNotPromptedAgainByTheSilentCheck()
    {
        Serve("2.1.0", null);
        answer = d => Press(d, "跳过此版本");
        Open();
        Assert.True(Run(15000, () => !Get<bool>("updateChecking")));
        Assert.IsType<UpdatePromptForm>(Assert.Single(dialogs));
        Assert.Contains("skip_update=2.1.0", Ini());
        f.Close();
        Open();
        Assert.True(Run(15000, () => !Get<bool>("updateChecking")));
        Assert.Single(dialogs);
    }

    [Fact]
    public void DownloadWhoseSha256DoesNotMatchIsRefusedAndDeleted()
    {
        Serve("2.1.0", new string('0', 64));
        answer = d => Press(d, "立即更新");
        Open();
        Assert.True(Run(30000, () => Get<string>("status") == "更新文件校验失败 · 已删除"), Get<string>("status"));
        Assert.False(File.Exists(Path.Combine(Downloads, "WelriVik_v2.1.0.exe")));
        Assert.False(f.IsDisposed);
    }

    // The toolbox in the install test's child process, behind the licence as above: the user presses 立即更新 in
    // the prompt of its start-up check. The process ends when the toolbox closes for the updater.
    public static void Child()
    {
        Res.Load();
        using (System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 20 })
        {
            t.Tick += delegate { foreach (UpdatePromptForm d in Application.OpenForms.OfType<UpdatePromptForm>().ToArray()) if (d.Visible) Press(d, "立即更新"); };
            t.Start();
            Application.Run(new ToolboxForm());
        }
    }

    [Fact]
    public void VerifiedDownloadIsHandedToTheUpdaterWhichReplacesTheProgramAndStartsIt()
    {
        byte[] exe = Serve("2.1.0", null);
        // The updater replaces Application.ExecutablePath: the child's program file, a small program made here
        // that runs Child().
        string dir = Path.Combine(home, "app"), program = Path.Combine(dir, "toolbox.exe");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "toolbox.cs"), "class P { [System.STAThread] static void Main() { UpdateTests.Child(); } }");
        Output("mcs", "-r:\"" + typeof(UpdateTests).Assembly.Location + "\" -out:\"" + program + "\" \"" + Path.Combine(dir, "toolbox.cs") + "\"");
        ProcessStartInfo psi = new ProcessStartInfo(program) { UseShellExecute = false };
        psi.EnvironmentVariables["MONO_PATH"] = Bin;
        Process child = Process.Start(psi);
        string started = "";
        try
        {
            Assert.True(child.WaitForExit(60000), "the toolbox closes for the updater");
            Assert.True(Run(20000, () => (started = Output("pgrep", "-f \"" + program + "$\"").Trim()).Length > 0), "the program is started again");
            Assert.Equal(exe, File.ReadAllBytes(program));
            Assert.True(Run(10000, () => !File.Exists(Path.Combine(Downloads, "WelriVik_v2.1.0.exe"))), "the download is removed");
        }
        finally
        {
            if (!child.HasExited) child.Kill();
            foreach (string pid in started.Split('\n')) try { Process.GetProcessById(int.Parse(pid)).Kill(); } catch (Exception) { }
        }
    }

    [Theory]
    [InlineData("", "欢迎 sylva 用户～\n当前天气：河南 郑州 21°C\n多云\n温度舒适，记得多喝水～")]
    [InlineData("拉萨", "欢迎 sylva 用户～\n今天天气变化较快\n出门前看看天气，注意保暖～")]
    public void GreetingTellsTheWeatherOfThePlaceOrFallsBackForACityNotServed(string place, string greeting)
    {
        Directory.CreateDirectory(Path.Combine(home, "Sylva工具箱"));
        File.WriteAllText(Path.Combine(home, "Sylva工具箱", "settings.ini"), "weatherplace=" + place + "\r\n");
        Open();
        Assert.True(Run(15000, () => Get<bool>("welcomeVisible")));
        Assert.Equal(greeting, Get<string>("welcomeText"));
        Assert.True(Run(1000, () => Get<Bitmap>("welcomeBmp") != null));
    }

    [Fact]
    public void PlaceChosenInThePlaceFormIsUsedByTheNextGreeting()
    {
        answer = d => { d.Controls.OfType<ComboBox>().Single().SelectedItem = "北京"; Press(d, "保存"); };
        Open();
        Click(f, 824f, 210f);
        Click(f, 700f, 327f + 4 * 32f + 15f);
        Assert.IsType<WeatherPlaceForm>(Assert.Single(dialogs));
        Assert.Contains("weatherplace=北京", Ini());
        f.Close();
        Open();
        Assert.True(Run(15000, () => Get<bool>("welcomeVisible")));
        Assert.Equal("欢迎 sylva 用户～\n当前天气：北京 3°C\n有雪\n注意防滑；天气很冷，注意保暖～", Get<string>("welcomeText"));
    }
}
