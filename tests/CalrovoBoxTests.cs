using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The tweak tool (CalrovoBox) without its window, which is WPF and does not run under Mono: AppData's
// items handed to Engine and Prober as MainWindow hands them. Only HKLM items are used: Mono keeps HKLM
// under the scratch MONO_REGISTRY_PATH (HKCU would go to the user's home), and no item runs a program.
// Nothing here may touch a WPF type.
public class CalrovoBoxTests : IDisposable
{
    const string Telemetry = @"SOFTWARE\Policies\Microsoft\Windows\DataCollection";
    const string AdId = @"SOFTWARE\Policies\Microsoft\Windows\AdvertisingInfo";
    const string Objects3D = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\MyComputer\NameSpace\{0DB7E03F-FC29-4DC6-9020-FF41B59E513A}";
    const string Objects3DWow = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Explorer\MyComputer\NameSpace\{0DB7E03F-FC29-4DC6-9020-FF41B59E513A}";
    const string Kinds = @"SOFTWARE\CalrovoBoxTest";
    readonly string dir = Path.Combine(Path.GetTempPath(), "calrovobox-" + Guid.NewGuid().ToString("N"));
    readonly List<string> log = new List<string>();

    public CalrovoBoxTests()
    {
        Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")), "MONO_REGISTRY_PATH must point at a scratch registry");
        Engine.RootDir = dir;
    }

    public void Dispose()
    {
        foreach (string k in new[] { Telemetry, AdId, Objects3D, Objects3DWow, Kinds })
            Registry.LocalMachine.DeleteSubKeyTree(k, false);
        try { Directory.Delete(dir, true); } catch { }
    }

    static List<OptItem> Pick(params string[] ids)
    {
        var list = new List<OptItem>();
        foreach (OptCat c in AppData.Load().cats)
            foreach (OptItem it in c.items)
                if (Array.IndexOf(ids, it.id) >= 0) list.Add(it);
        Assert.Equal(ids.Length, list.Count);
        return list;
    }

    Engine NewEngine(bool dryRun)
    {
        var e = new Engine();
        e.DryRun = dryRun;
        e.OnLog = log.Add;
        return e;
    }

    static object Get(string key, string name)
    {
        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
            return k == null ? null : k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
    }

    [Fact]
    public void LoadReadsEmbeddedCategoriesItemsAndActs()
    {
        AppData ad = AppData.Load();
        Assert.Equal(new[] { "privacy", "explorer", "system" }, ad.cats.ConvertAll(c => c.key));
        OptItem t = ad.cats[0].items[0];
        Assert.Equal(new object[] { "telemetry", true, "privacy", ad.cats[0].name }, new object[] { t.id, t.def, t.catKey, t.catName });
        Act a = t.acts[0];
        Assert.Equal(new[] { "reg", "set", "AllowTelemetry", "REG_DWORD", "0" }, new[] { a.t, a.op, a.n, a.vt, a.d });
        Assert.Equal("win10", ad.cats[1].items.Find(i => i.id == "objects3d").os);
    }

    [Fact]
    public void RunChangesRegistryWritesBackupAndProberSeesItemsOptimized()
    {
        List<OptItem> items = Pick("telemetry", "adid");
        Assert.False(Prober.IsOptimized(items[0]));

        string bdir = NewEngine(false).Run(items);

        Assert.Equal(0, Get(Telemetry, "AllowTelemetry"));
        Assert.Equal(1, Get(AdId, "DisabledByGroupPolicy"));
        Assert.True(items.TrueForAll(Prober.IsOptimized));
        Assert.True(File.Exists(Path.Combine(bdir, "backup.json")));
        Assert.Equal(bdir, Engine.LatestBackupInfo());
        Assert.DoesNotContain(log, l => l.StartsWith("   FAIL"));
    }

    [Fact]
    public void RestoreLatestPutsPreviousValueBackAndRemovesAddedOne()
    {
        int n;
        Assert.Null(NewEngine(false).RestoreLatest(out n));
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Telemetry)) k.SetValue("AllowTelemetry", 3, RegistryValueKind.DWord);
        List<OptItem> items = Pick("telemetry", "adid");
        string bdir = NewEngine(false).Run(items);

        Assert.Equal(bdir, NewEngine(false).RestoreLatest(out n));

        Assert.Equal(2, n);
        Assert.Equal(3, Get(Telemetry, "AllowTelemetry"));
        Assert.Null(Get(AdId, "DisabledByGroupPolicy"));
        Assert.False(Prober.IsOptimized(items[0]) || Prober.IsOptimized(items[1]));
    }

    [Fact]
    public void DryRunChangesNothingButKeepsSnapshot()
    {
        List<OptItem> items = Pick("telemetry");

        string bdir = NewEngine(true).Run(items);

        Assert.Null(Get(Telemetry, "AllowTelemetry"));
        Assert.False(Prober.IsOptimized(items[0]));
        Assert.True(File.Exists(Path.Combine(bdir, "backup.json")));
        Assert.Contains("   OK   [REG] HKLM\\" + Telemetry + " \\ AllowTelemetry = 0", log);
    }

    // One value written by a first run, snapshotted and overwritten by a second, written back by restore.
    [Theory]
    [InlineData("REG_SZ", "on", RegistryValueKind.String, "on")]
    [InlineData("REG_EXPAND_SZ", @"%SystemRoot%\Temp", RegistryValueKind.ExpandString, @"%SystemRoot%\Temp")]
    [InlineData("REG_MULTI_SZ", "a\0b", RegistryValueKind.MultiString, new[] { "a", "b" })]
    [InlineData("REG_DWORD", "-1", RegistryValueKind.DWord, -1)]
    [InlineData("REG_QWORD", "5000000000", RegistryValueKind.QWord, 5000000000L)]
    [InlineData("REG_BINARY", "AQID", RegistryValueKind.Binary, new byte[] { 1, 2, 3 })]
    public void ValueKindSurvivesSnapshotAndRestore(string vt, string d, RegistryValueKind kind, object expected)
    {
        Engine e = NewEngine(false);
        List<OptItem> first = Set(vt, d);
        e.Run(first);
        Assert.True(Prober.IsOptimized(first[0]));
        e.Run(Set(vt, vt == "REG_BINARY" ? "BA==" : "7"));
        Assert.NotEqual(expected, Get(Kinds, "V"));

        int n;
        e.RestoreLatest(out n);

        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Kinds))
            Assert.Equal(kind, k.GetValueKind("V"));
        Assert.Equal(expected, Get(Kinds, "V"));
        Assert.DoesNotContain(log, l => l.StartsWith("   FAIL"));
    }

    [Fact]
    public void TaskRestoreKeepsTaskDisabledWhenOnlyItsTriggerIsEnabled()
    {
        // schtasks.exe for this test: it describes a disabled task with an enabled trigger and logs changes.
        string bin = Path.Combine(dir, "bin"), calls = Path.Combine(dir, "calls");
        Directory.CreateDirectory(bin);
        File.WriteAllText(Path.Combine(bin, "schtasks.exe"), "#!/bin/sh\ncase \"$1\" in /query) echo '<Task><Triggers><BootTrigger>" +
            "<Enabled>true</Enabled></BootTrigger></Triggers><Settings><Enabled>false</Enabled></Settings></Task>';; *) echo \"$*\" >> '" + calls + "';; esac\n");
        System.Diagnostics.Process.Start("chmod", "+x " + bin + "/schtasks.exe").WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var it = new OptItem { id = "task", name = "task" };
            it.acts.Add(new Act { t = "task", p = @"\Microsoft\Foo", a = "disable" });
            Engine e = NewEngine(false);
            e.Run(new List<OptItem> { it });
            int n;
            e.RestoreLatest(out n);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        Assert.Equal(new[] { "/change /tn \\Microsoft\\Foo /disable", "/change /tn \\Microsoft\\Foo /disable" }, File.ReadAllLines(calls));

        // Prober reads the task's file under System32\Tasks (the Windows folder is "" under Mono) for a path
        // written with '/' as for one with '\'.
        string tasks = Path.Combine(dir, "System32", "Tasks");
        Directory.CreateDirectory(tasks);
        File.WriteAllText(Path.Combine(tasks, "Microsoft\\Foo"), "<Task><Settings><Enabled>false</Enabled></Settings></Task>");
        string cwd = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(dir);
        try { Assert.True(Prober.IsOptimized(new OptItem { acts = { new Act { t = "task", p = "/Microsoft/Foo", a = "disable" } } })); }
        finally { Directory.SetCurrentDirectory(cwd); }
    }

    static List<OptItem> Set(string vt, string d)
    {
        var it = new OptItem { id = "kind", name = vt };
        it.acts.Add(new Act { t = "reg", op = "set", p = @"HKLM\" + Kinds, n = "V", vt = vt, d = d });
        return new List<OptItem> { it };
    }

    [Fact]
    public void DelkeyRestoreRebuildsDeletedTreeAndLeavesAbsentKeyAbsent()
    {
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Objects3D))
        {
            k.SetValue("", "3D Objects");
            k.SetValue("Dw", 7, RegistryValueKind.DWord);
            k.SetValue("Multi", new[] { "a", "b" }, RegistryValueKind.MultiString);
            using (RegistryKey c = k.CreateSubKey("Child")) c.SetValue("Bin", new byte[] { 1, 2 }, RegistryValueKind.Binary);
        }
        List<OptItem> items = Pick("objects3d");

        NewEngine(false).Run(items);
        Assert.Null(Registry.LocalMachine.OpenSubKey(Objects3D));
        Assert.True(Prober.IsOptimized(items[0]));

        int n;
        NewEngine(false).RestoreLatest(out n);

        Assert.Equal("3D Objects", Get(Objects3D, ""));
        Assert.Equal(7, Get(Objects3D, "Dw"));
        Assert.Equal(new[] { "a", "b" }, Get(Objects3D, "Multi"));
        Assert.Equal(new byte[] { 1, 2 }, Get(Objects3D + @"\Child", "Bin"));
        Assert.Null(Registry.LocalMachine.OpenSubKey(Objects3DWow));
        Assert.False(Prober.IsOptimized(items[0]));
        Assert.DoesNotContain(log, l => l.StartsWith("   FAIL"));
    }
}
