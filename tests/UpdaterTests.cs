using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The updater (RennoTec) started as the toolbox's UpdateInstaller starts it: a copy of RennoTec.exe
// (it deletes its own file when done) with --pid --old --new, on files the test makes.
public class UpdaterTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));

    public UpdaterTests() { Directory.CreateDirectory(dir); }
    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    // A "program" is a shell script that leaves a marker beside itself when it starts.
    string Script(string name, string marker)
    {
        string p = Path.Combine(dir, name);
        File.WriteAllText(p, "#!/bin/sh\ntouch \"$(dirname \"$0\")/" + marker + "\"\n");
        Run("chmod", "+x \"" + p + "\"").WaitForExit();
        return p;
    }

    static Process Run(string file, string args)
    {
        ProcessStartInfo psi = new ProcessStartInfo(file, args);
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        return Process.Start(psi);
    }

    Process StartUpdater(string args)
    {
        string updater = Path.Combine(dir, "RennoTec_1.exe");
        File.Copy(Path.Combine(Path.GetDirectoryName(typeof(UpdaterTests).Assembly.Location), "RennoTec.exe"), updater, true);
        ProcessStartInfo psi = new ProcessStartInfo(updater, args);
        psi.UseShellExecute = false; psi.CreateNoWindow = true;
        psi.EnvironmentVariables["HOME"] = Path.Combine(dir, "home");
        return Process.Start(psi);
    }

    static bool WaitFor(Func<bool> cond, int ms)
    {
        for (int t = 0; t < ms; t += 100) { if (cond()) return true; Thread.Sleep(100); }
        return cond();
    }

    // The updater's MessageBox, found by its title; returns the X window id or null.
    static string Dialog()
    {
        foreach (string id in ToolboxTests.Output("xdotool", "search --name Sylva").Split('\n'))
            if (id.Length > 0 && ToolboxTests.Output("xdotool", "getwindowname " + id).Trim() == "Sylva工具箱更新") return id;
        return null;
    }

    static void End(Process p)
    {
        try { if (!p.HasExited) p.Kill(); } catch { }
        p.WaitForExit(5000);
        WaitFor(() => Dialog() == null, 5000);
    }

    [Fact]
    public void ReplacesReadOnlyOldFileAfterProcessExitsThenStartsItAndDeletesDownload()
    {
        string oldExe = Script("Sylva工具箱.exe", "old-started");
        string newExe = Script("WelriVik_v9.exe", "new-started");
        File.SetAttributes(oldExe, FileAttributes.ReadOnly);
        Process waited = Run("sleep", "1");

        Process p = StartUpdater("--pid " + waited.Id + " --old \"" + oldExe + "\" --new \"" + newExe + "\"");
        try
        {
            // Mono's WaitForExit returns at once for a process it did not start, so the wait itself
            // is not seen here; the replacement still happens after the retries.
            Assert.True(p.WaitForExit(30000));
            Assert.Contains("new-started", File.ReadAllText(oldExe));
            Assert.True(WaitFor(() => File.Exists(Path.Combine(dir, "new-started")), 5000));
            Assert.False(File.Exists(newExe));
        }
        finally { End(p); }
    }

    [Fact]
    public void IncompleteArgumentsWarnAndChangeNoFile()
    {
        string oldExe = Script("Sylva工具箱.exe", "old-started");
        string newExe = Script("WelriVik_v9.exe", "new-started");
        string before = File.ReadAllText(oldExe);

        Process p = StartUpdater("--pid abc --old \"" + oldExe + "\" --new \"" + newExe + "\"");
        try
        {
            // The warning comes at once, before any wait or copy, and the updater waits on it.
            Assert.True(WaitFor(() => Dialog() != null, 5000));
            Assert.False(p.HasExited);
            Assert.Equal(before, File.ReadAllText(oldExe));
            Assert.True(File.Exists(newExe));
            Assert.False(File.Exists(Path.Combine(dir, "new-started")));
        }
        finally { End(p); }
    }

    [Fact]
    public void OldFileThatCannotBeWrittenPutsNewVersionOnDesktopUnderNextFreeNameAndStartsIt()
    {
        string newExe = Script("WelriVik_v9.exe", "new-started");
        string desktop = Path.Combine(dir, "home", "Desktop");
        Directory.CreateDirectory(desktop);
        // "Sylva工具箱.exe" on the Desktop can't be written (a link into a folder that does not exist).
        Run("ln", "-s /nonexistent/x \"" + Path.Combine(desktop, "Sylva工具箱.exe") + "\"").WaitForExit();
        string oldExe = Path.Combine(dir, "missing", "Sylva工具箱.exe");

        Process p = StartUpdater("--pid 999999 --old \"" + oldExe + "\" --new \"" + newExe + "\"");
        try
        {
            string placed = Path.Combine(desktop, "Sylva工具箱_新版.exe");
            Assert.True(WaitFor(() => File.Exists(placed), 40000));
            Assert.True(WaitFor(() => Dialog() != null, 10000));
            Assert.Contains("new-started", File.ReadAllText(placed));
            // OK on the notice starts the new version from the Desktop; clicked again while the notice stays, as
            // it may not be laid out yet when it is first found.
            Assert.True(WaitFor(() =>
            {
                string d = Dialog(), g = d == null ? "" : ToolboxTests.Output("xdotool", "getwindowgeometry --shell " + d);
                if (g.Contains("HEIGHT="))
                {
                    Func<string, int> v = k => int.Parse(System.Text.RegularExpressions.Regex.Match(g, k + "=(\\d+)").Groups[1].Value);
                    Run("xdotool", "mousemove " + (v("X") + v("WIDTH") / 2) + " " + (v("Y") + v("HEIGHT") - 20) + " click 1").WaitForExit();
                    Thread.Sleep(500);
                }
                return File.Exists(Path.Combine(desktop, "new-started"));
            }, 10000));
            Assert.True(p.WaitForExit(10000));
            Assert.False(File.Exists(newExe));
        }
        finally { End(p); }
    }
}
