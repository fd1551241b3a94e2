/*
 * Reads the embedded data.json resource into a tree of categories, items and actions, defines
 * plain data classes for backup snapshots and registry trees, and wraps running an external
 * process. AppData.Load deserializes the JSON into dictionaries and walks categories, then items,
 * then acts, copying each category's key and name onto its items. Str and Bool turn missing scalar
 * keys into empty strings or false. Proc.Run starts a hidden process, captures both output streams
 * and reports failures through negative exit codes.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

// ============================= 数据模型 (与 data.json 对应) =============================
public class Act
{
    public string t, p, n, vt, d, op, s, a, id, arg;
}
public class OptItem
{
    public string id, name, desc, risk, os;
    public bool def;
    public List<Act> acts = new List<Act>();
    public string catKey, catName;
    public bool Selected;
}
public class OptCat
{
    public string key, name, icon, desc;
    public List<OptItem> items = new List<OptItem>();
}
public class AppData
{
    public string version, title, subtitle, author;
    public List<OptCat> cats = new List<OptCat>();

    /// <summary>
    /// Builds 22000 and above count as Windows 11. For example, build 19045 gives "win10" from
    /// OsTag.
    /// </summary>
    public static bool IsWin11 { get { return Environment.OSVersion.Version.Build >= 22000; } }
    public static string OsTag { get { return IsWin11 ? "win11" : "win10"; } }

    public static AppData Load()
    {
        AppData ad = new AppData();
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        string json;
        using (Stream s = asm.GetManifestResourceStream("data.json"))
        {
            // The resource name must be exactly "data.json". Otherwise GetManifestResourceStream
            // returns null and loading stops here.
            if (s == null) throw new Exception("内置 data.json 缺失");
            using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                json = r.ReadToEnd();
        }
        var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
        // The serializer's default length limit would reject a large data file, so it is raised to
        // the maximum.
        ser.MaxJsonLength = int.MaxValue;
        var root = ser.Deserialize<Dictionary<string, object>>(json);
        ad.version = Str(root, "version");
        ad.title = Str(root, "title");
        ad.subtitle = Str(root, "subtitle");
        ad.author = Str(root, "author");
        // JavaScriptSerializer yields JSON arrays as ArrayList and objects as Dictionary<string,
        // object>. "categories", "items" and "acts" are required: a missing key throws here rather
        // than defaulting like the scalar fields.
        var cats = (System.Collections.ArrayList)root["categories"];
        foreach (object cObj in cats)
        {
            var c = (Dictionary<string, object>)cObj;
            var cat = new OptCat();
            cat.key = Str(c, "key"); cat.name = Str(c, "name");
            cat.icon = Str(c, "icon"); cat.desc = Str(c, "desc");
            var items = (System.Collections.ArrayList)c["items"];
            foreach (object iObj in items)
            {
                var it = (Dictionary<string, object>)iObj;
                var item = new OptItem();
                item.id = Str(it, "id"); item.name = Str(it, "name");
                item.desc = Str(it, "desc"); item.risk = Str(it, "risk");
                item.os = Str(it, "os"); item.def = Bool(it, "def");
                // Each item keeps its category's key and name, so it still knows its category when
                // handled apart from the tree.
                item.catKey = cat.key; item.catName = cat.name;
                var acts = (System.Collections.ArrayList)it["acts"];
                foreach (object aObj in acts)
                {
                    var a = (Dictionary<string, object>)aObj;
                    var ac = new Act();
                    ac.t = Str(a, "t"); ac.p = Str(a, "p"); ac.n = Str(a, "n");
                    ac.vt = Str(a, "vt"); ac.d = Str(a, "d"); ac.op = Str(a, "op");
                    ac.s = Str(a, "s"); ac.a = Str(a, "a"); ac.id = Str(a, "id"); ac.arg = Str(a, "arg");
                    item.acts.Add(ac);
                }
                cat.items.Add(item);
            }
            ad.cats.Add(cat);
        }
        return ad;
    }
    static string Str(Dictionary<string, object> d, string k)
    {
        // A missing key and a JSON null both give "". Other values use ToString, so the number 5
        // becomes "5".
        object v = d.ContainsKey(k) ? d[k] : null;
        return v == null ? "" : v.ToString();
    }
    static bool Bool(Dictionary<string, object> d, string k)
    {
        object v = d.ContainsKey(k) ? d[k] : null;
        if (v == null) return false;
        // JSON booleans arrive as bool. Anything else is compared as text.
        if (v is bool) return (bool)v;
        string s = v.ToString();
        // Only "true", "True" and "1" count as true. "TRUE", "yes" and 0 all give false.
        return s == "true" || s == "True" || s == "1";
    }
}

// ============================= 备份快照模型 =============================
public class Snapshot
{
    public string t, p, n, op;
    public bool existed;
    public string vt, d;
    public string tree;
    public string svcName, svcStart, svcDelayed;
    public string taskPath, taskEnabled;
    public string cmdId, cmdState;
    public string arg;
}
public class BackupItem
{
    public string id, name;
    public List<Snapshot> snaps = new List<Snapshot>();
}
public class BackupFile
{
    public string time, os;
    public List<BackupItem> items = new List<BackupItem>();
}

// ============================= 注册表快照模型 =============================
public class RegVal
{
    public string Name, Kind, Data;
}
public class RegNode
{
    /// <summary>
    /// The tree nests: each node holds its own values and child nodes in Keys.
    /// </summary>
    public string Name;
    public List<RegVal> Values = new List<RegVal>();
    public List<RegNode> Keys = new List<RegNode>();
}

// ============================= 外部进程封装 =============================
public class ProcResult
{
    /// <summary>
    /// Run sets -1 when no process starts, -2 on timeout and -3 when an exception is caught.
    /// Otherwise this holds the process's own exit code.
    /// </summary>
    public int ExitCode;
    public string Out = "";
    public string Err = "";
}
public static class Proc
{
    public static ProcResult Run(string exe, string args, int timeoutMs)
    {
        ProcResult r = new ProcResult();
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // Output is decoded with code page 936. If that encoding cannot be obtained, the
            // exception is swallowed and the default encoding stays.
            try { psi.StandardOutputEncoding = Encoding.GetEncoding(936); } catch { }
            try { psi.StandardErrorEncoding = Encoding.GetEncoding(936); } catch { }
            Process p = Process.Start(psi);
            if (p == null) { r.ExitCode = -1; r.Err = "进程启动失败"; return r; }
            // Both streams are read in the background while WaitForExit bounds the run, so a child
            // that fills either pipe cannot stall the other side, and one that runs past timeoutMs is
            // killed, which closes its pipes.
            var outRead = p.StandardOutput.ReadToEndAsync();
            var errRead = p.StandardError.ReadToEndAsync();
            bool exited = p.WaitForExit(timeoutMs);
            // The process may exit between the wait and Kill, so a failure of Kill is ignored.
            if (!exited) { try { p.Kill(); } catch { } }
            // Result blocks until each stream reaches its end, which follows exit or the kill.
            r.Out = outRead.Result;
            r.Err = errRead.Result;
            if (!exited)
            {
                r.ExitCode = -2;
                // The timeout marker is appended after any error text already captured.
                r.Err += " (超时)";
            }
            else
                r.ExitCode = p.ExitCode;
            p.Dispose();
        }
        catch (Exception ex)
        {
            r.ExitCode = -3;
            r.Err = ex.Message;
        }
        return r;
    }
}
