using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using WelriVik;
using Xunit;

// The toolbox window behind the licence: each test loads the resources and creates ToolboxForm itself, as
// Program.Main does once sign-in succeeds, then drives it through its own mouse and key handlers at the
// logical points its hit tests use, while its own timer runs.
public class ToolboxTests : IDisposable
{
    const BindingFlags BF = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    readonly string home = Path.Combine(Path.GetTempPath(), "toolbox-" + Guid.NewGuid().ToString("N"));
    readonly string xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly ToolboxForm f;

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] static extern int mciSendString(string cmd, StringBuilder ret, int len, IntPtr cb);

    public ToolboxTests()
    {
        // LocalApplicationData (settings.ini, music, the extracted tools) is $XDG_DATA_HOME under Mono.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Res.Load();
        f = new ToolboxForm();
        f.Show();
        Run(300);
    }

    public void Dispose()
    {
        if (!f.IsDisposed) f.Close();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
        try { Directory.Delete(home, true); } catch { }
    }

    T Get<T>(string name) { return (T)typeof(ToolboxForm).GetField(name, BF).GetValue(f); }
    void Call(string name, params object[] args) { typeof(ToolboxForm).GetMethod(name, BF).Invoke(f, args); }
    string Ini() { return File.ReadAllText(Path.Combine(home, "Sylva工具箱", "settings.ini")); }

    // A left click at a logical point, through the window's own mouse handlers (UpdateTests uses it too).
    internal static void Click(ToolboxForm f, float x, float y)
    {
        float s = (float)typeof(ToolboxForm).GetField("S", BF).GetValue(null);
        MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, 1, (int)Math.Round(x * s), (int)Math.Round(y * s), 0);
        typeof(ToolboxForm).GetMethod("OnMouseDown", BF).Invoke(f, new object[] { e });
        typeof(ToolboxForm).GetMethod("OnMouseUp", BF).Invoke(f, new object[] { e });
    }
    void Click(float x, float y) { Click(f, x, y); }
    void Key(Keys k) { Call("OnKeyDown", new KeyEventArgs(k)); }

    // Pumps messages (the window's timer) for ms, or until cond holds.
    internal static bool Run(int ms, Func<bool> cond = null)
    {
        for (Stopwatch w = Stopwatch.StartNew(); w.ElapsedMilliseconds < ms; Thread.Sleep(10))
        {
            Application.DoEvents();
            if (cond != null && cond()) return true;
        }
        return cond != null && cond();
    }

    // The sound device stand-in's answer for the toolbox's alias.
    static string Mci(string what)
    {
        StringBuilder sb = new StringBuilder(64);
        int er = mciSendString("status svm " + what, sb, 64, IntPtr.Zero);
        return er != 0 ? "error " + er : sb.ToString();
    }

    internal static string Output(string file, string args)
    {
        ProcessStartInfo psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process p = Process.Start(psi)) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o; }
    }

    // Logical points: gear, minimise and close at y 210; settings rows from y 327, 32 apart; player buttons
    // at x 440 + 310/334/362/390/414, y 260; progress bar y 284; card 0 centred at (506, 378).
    static float Row(int i) { return 327f + i * 32f + 15f; }

    [Fact]
    public void ClickOnCardExtractsItsToolAndStartsIt()
    {
        Click(506f, 378f);
        string exe = Path.Combine(home, "Sylva工具箱", "Atelier.exe");
        Assert.True(File.Exists(exe));
        Assert.Equal("已启动 · 电源计划工坊", Get<string>("status"));
        Assert.True(Get<bool>("rippling"));
        string pids = "";
        Assert.True(Run(10000, () => (pids = Output("pgrep", "-f \"" + exe + "\"").Trim()).Length > 0), "process of " + exe);
        foreach (string pid in pids.Split('\n')) try { Process.GetProcessById(int.Parse(pid)).Kill(); } catch (ArgumentException) { }
    }

    [Fact]
    public void AutoplayRowTogglesAndWritesItsLine()
    {
        Click(824f, 210f);
        Assert.True(Get<bool>("settingsOpen"));
        Click(700f, Row(0));
        Assert.False(Get<bool>("autoPlayMusic"));
        Assert.Contains("autoplay=0", Ini());
        Click(700f, Row(0));
        Assert.Contains("autoplay=1", Ini());
    }

    [Fact]
    public void AutostartRowWritesAndRemovesTheRunValue()
    {
        Click(824f, 210f);
        Click(700f, Row(1));
        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Equal("\"" + Application.ExecutablePath + "\"", run.GetValue("Sylva工具箱"));
        Assert.Contains("autostart=1", Ini());
        Click(700f, Row(1));
        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Null(run.GetValue("Sylva工具箱"));
        Assert.Contains("autostart=0", Ini());
    }

    // The title's sprig: a leaf turns about its stem end, where it is drawn from; at 90 degrees it hangs below it.
    [Fact]
    public void LeafTurnsAboutThePointItIsDrawnFrom()
    {
        using (Bitmap b = new Bitmap(80, 80))
        {
            using (Graphics g = Graphics.FromImage(b)) Call("DrawLeaf", g, 40f, 20f, 40f, 8f, 90f, 255);
            Assert.Equal(255, b.GetPixel(40, 40).A);
        }
    }

    [Fact]
    public void ThemeRowRunsTheSwitchAnimationToItsEnd()
    {
        Click(824f, 210f);
        Click(700f, Row(2));
        Assert.True(Get<bool>("themeSwitching"));
        Assert.False(Get<bool>("settingsOpen"));
        Assert.Contains("theme=apple", Ini());
        // Looked at after each of the window's ticks: under load one DoEvents can run the whole animation.
        bool dirt = false;
        Get<System.Windows.Forms.Timer>("timer").Tick += delegate { dirt |= ((System.Collections.ICollection)Get<object>("dirts")).Count > 0; };
        Assert.True(Run(20000, () => !Get<bool>("themeSwitching")));
        Assert.True(dirt);
        Assert.Null(Get<object>("themeOldPanel"));
        Assert.Equal("已切换到青汁果园 · 青色像素界面", Get<string>("status"));
    }

    [Fact]
    public void SeasonRowCyclesTheModeAndTogglesTheEffects()
    {
        Click(824f, 210f);
        Click(860f, Row(3));
        Assert.Equal(0, Get<int>("season"));
        Assert.Contains("season=spring", Ini());
        Assert.Equal(0, TrackSeason());
        Click(800f, Row(3));
        Assert.Equal(-1, Get<int>("season"));
        Assert.Contains("season_on=0", Ini());
        Assert.Equal(Get<int[]>("defaultQueue"), Get<int[]>("playQueue"));
    }

    // The season of the track now in the player.
    int TrackSeason()
    {
        object ti = ((Array)Get<object>("tracks")).GetValue(Get<int>("trk"));
        return (int)ti.GetType().GetField("Season").GetValue(ti);
    }

    [Fact]
    public void PlayButtonPausesAndResumes()
    {
        Assert.Equal("playing", Mci("mode"));
        Click(802f, 260f);
        Assert.Equal("paused", Mci("mode"));
        Assert.False(Get<bool>("playing"));
        Click(802f, 260f);
        Assert.Equal("playing", Mci("mode"));
    }

    [Fact]
    public void NextAndPreviousMoveThroughTheQueue()
    {
        int[] q = Get<int[]>("playQueue");
        Click(854f, 260f);
        Assert.Equal(1, Get<int>("queuePos"));
        Assert.Equal(q[1], Get<int>("trk"));
        Assert.Equal("playing", Mci("mode"));
        Click(750f, 260f);
        Assert.Equal(0, Get<int>("queuePos"));
        Assert.Equal(q[0], Get<int>("trk"));
    }

    [Fact]
    public void SeekButtonsJumpTenSeconds()
    {
        Click(830f, 260f);
        int fwd = int.Parse(Mci("position"));
        Assert.InRange(fwd, 10000, 11500);
        Click(774f, 260f);
        Assert.InRange(int.Parse(Mci("position")), fwd - 10000, fwd - 10000 + 1500);
    }

    [Fact]
    public void EndOfTrackMovesToTheNext()
    {
        int[] q = Get<int[]>("playQueue");
        Click(874f, 284f);   // the progress bar's end: 300 ms before the end of the track
        Assert.True(Run(20000, () => Get<int>("queuePos") == 1));
        Assert.Equal(q[1], Get<int>("trk"));
        Assert.Equal("playing", Mci("mode"));
        Assert.InRange(int.Parse(Mci("position")), 0, 1500);
    }

    [Fact]
    public void KeysToggleMusicCloseSettingsThenTheWindow()
    {
        Key(Keys.Space);
        Assert.Equal("paused", Mci("mode"));
        // Both cards fit in the three visible slots, so the list does not scroll.
        Key(Keys.End); Key(Keys.Down);
        Run(200);
        Assert.Equal(0f, Get<float>("scrollTarget"));
        Assert.Equal(0f, Get<float>("scrollF"));
        Click(824f, 210f);
        Key(Keys.Escape);
        Assert.False(Get<bool>("settingsOpen"));
        Key(Keys.Escape);
        Assert.True(f.IsDisposed);
        Assert.Equal("error 263", Mci("mode"));
    }

    [Fact]
    public void MinimiseAsksTheWindowManagerThenCloseEndsTheMusic()
    {
        // Xvfb runs no window manager: the iconify request itself (a WM_CHANGE_STATE message to the root
        // window) is what shows here.
        StringBuilder seen = new StringBuilder();
        Process xev = new Process { StartInfo = new ProcessStartInfo("xev", "-root -event substructure") { UseShellExecute = false, RedirectStandardOutput = true } };
        xev.OutputDataReceived += (s, e) => { lock (seen) seen.Append(e.Data).Append('\n'); };
        xev.Start(); xev.BeginOutputReadLine();
        try
        {
            Thread.Sleep(500);
            Click(858f, 210f);
            Assert.True(Run(20000, () => { lock (seen) return seen.ToString().Contains("WM_CHANGE_STATE"); }));
        }
        finally { xev.Kill(); xev.WaitForExit(); }
        Click(892f, 210f);
        Assert.True(f.IsDisposed);
        Assert.Equal("error 263", Mci("mode"));
    }
}
