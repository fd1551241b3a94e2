/*
 * Applies system tweaks described as lists of actions, and undoes them later from a JSON backup.
 * Run captures each action's current state through Take, then applies the action through Do unless
 * DryRun is set, and rewrites backup.json in a fresh time-stamped folder under RootDir after each
 * item. RestoreLatest picks the newest folder that holds backup.json and hands its snapshots to
 * Restore in reverse order. Take, Do and Restore each branch on the same four t values (reg, svc,
 * task and cmd), and cmd branches again on id, so a new kind must be added to all three and to the
 * describe helpers. Log text and progress reach the caller only through the OnLog and OnProgress
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Text.RegularExpressions;

public class Engine
{
    /// <summary>
    /// Backups live under RootDir\backups\&lt;stamp&gt;\backup.json. Run, RestoreLatest and
    /// LatestBackupInfo all build that path from RootDir, so changing it hides older backups from
    /// restore.
    /// </summary>
    public static string RootDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalrovoBox");

    // 升级组件拦截：文件名（允许 %VAR% 展开）
    private static string[] UpgradePrograms = new string[] {
        @"%SystemRoot%\System32\UpdateAssistant.exe",
        @"%SystemRoot%\System32\UpdateAssistantV2.exe",
        @"%SystemRoot%\System32\Windows10Upgrade.exe",
        @"%SystemRoot%\System32\Windows10UpgraderApp.exe",
        @"%SystemRoot%\System32\bootsect.exe",
        @"%SystemRoot%\System32\DW20.exe",
        @"%SystemRoot%\System32\DWTRIG20.exe",
        @"%SystemRoot%\System32\wsusscan.exe"
    };

    /// <summary>
    /// Both callbacks are optional. Log and Progress check them for null, so the engine runs
    /// silently without them.
    /// </summary>
    public Action<string> OnLog;
    public Action<int, int, string> OnProgress;
    /// <summary>
    /// When true, Run still takes snapshots and writes backup.json but skips Do, so the backup
    /// records state that was never changed.
    /// </summary>
    public bool DryRun = false;

    void Log(string s) { if (OnLog != null) OnLog(s); }
    void Progress(int done, int total, string name) { if (OnProgress != null) OnProgress(done, total, name); }

    /// ======================= 执行 =======================
    public string Run(List<OptItem> items)
    {
        // The stamp is fixed-width and runs from year to second. Plain string order of folder
        // names therefore matches time order, which RestoreLatest and LatestBackupInfo rely on
        // when they sort. Two runs within the same second share a folder and the later run
        // overwrites its backup.json.
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        string bdir = Path.Combine(RootDir, "backups", stamp);
        Directory.CreateDirectory(bdir);

        var bf = new BackupFile();
        bf.time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        bf.os = AppData.OsTag;

        // The total counts actions, not items. It drives Progress, so done reaches total even when
        // actions fail.
        int total = 0;
        foreach (var it in items) total += it.acts.Count;

        int done = 0;
        foreach (var item in items)
        {
            Log("== " + item.id + "  " + item.name);
            var bi = new BackupItem();
            bi.id = item.id;
            bi.name = item.name;
            foreach (var act in item.acts)
            {
                Snapshot snap = null;
                try
                {
                    // The snapshot is added before Do runs. An action that throws halfway is still
                    // restorable. If Take itself throws, nothing is added and Do is never
                    // attempted for that action.
                    snap = Take(act);
                    bi.snaps.Add(snap);
                    if (!DryRun) Do(act);
                    Log("   OK   " + Describe(act));
                }
                catch (Exception ex)
                {
                    Log("   FAIL " + Describe(act) + "  ->  " + ex.Message);
                }
                done++;
                Progress(done, total, item.name);
            }
            bf.items.Add(bi);
            // The whole file is rewritten after every item, holding all items so far. If the
            // process dies midway, the folder still holds a valid backup of the finished items.
            SaveBackup(bdir, bf);   // 每个项目完成就落盘
        }
        Log("== 完成，共 " + done + " 个动作。备份：" + bdir);
        return bdir;
    }

    /// ======================= 还原 =======================
    public string RestoreLatest(out int restoredItems)
    {
        restoredItems = 0;
        string bakRoot = Path.Combine(RootDir, "backups");
        if (!Directory.Exists(bakRoot)) return null;
        var dirs = new List<string>();
        foreach (var d in Directory.GetDirectories(bakRoot))
        {
            string f = Path.Combine(d, "backup.json");
            if (File.Exists(f)) dirs.Add(d);
        }
        if (dirs.Count == 0) return null;
        // Folders without backup.json were skipped above, so an interrupted or empty folder can
        // never be chosen. After the sort, the last entry is the newest stamp.
        dirs.Sort();
        string src = dirs[dirs.Count - 1];
        string json = File.ReadAllText(Path.Combine(src, "backup.json"), System.Text.Encoding.UTF8);
        var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        var bf = ser.Deserialize<BackupFile>(json);
        // A null result from the serializer means there is nothing to restore, and the method
        // reports no backup the same way as a missing folder.
        if (bf == null) return null;

        int totalSnaps = 0;
        foreach (var bi in bf.items) totalSnaps += bi.snaps.Count;
        int done = 0;
        // 按优化的相反顺序还原
        for (int i = bf.items.Count - 1; i >= 0; i--)
        {
            var bi = bf.items[i];
            Log("-- 还原 " + bi.id + "  " + bi.name);
            for (int j = bi.snaps.Count - 1; j >= 0; j--)
            {
                var s = bi.snaps[j];
                try { Restore(s); Log("   OK   " + DescribeSnap(s)); }
                catch (Exception ex) { Log("   FAIL " + DescribeSnap(s) + "  ->  " + ex.Message); }
                done++;
                Progress(done, totalSnaps, "还原 " + bi.name);
            }
            // Items are counted even when some of their snapshots failed. The count reports items
            // visited, not items fully restored.
            restoredItems++;
        }
        Log("== 还原完成，来自备份 " + src);
        return src;
    }

    /// <summary>
    /// Uses the same selection rule as RestoreLatest but only returns the folder path, or null when
    /// no usable backup exists, without reading the file.
    /// </summary>
    public static string LatestBackupInfo()
    {
        string bakRoot = Path.Combine(RootDir, "backups");
        if (!Directory.Exists(bakRoot)) return null;
        var dirs = new List<string>();
        foreach (var d in Directory.GetDirectories(bakRoot))
        {
            string f = Path.Combine(d, "backup.json");
            if (File.Exists(f)) dirs.Add(d);
        }
        if (dirs.Count == 0) return null;
        dirs.Sort();
        return dirs[dirs.Count - 1];
    }

    /// ======================= 备份（执行前快照） =======================
    Snapshot Take(Act a)
    {
        // An unknown t throws. Run catches the exception, logs FAIL, adds no snapshot and skips Do
        // for that action.
        if (a.t == "reg") return TakeReg(a);
        if (a.t == "svc") return TakeSvc(a);
        if (a.t == "task") return TakeTask(a);
        if (a.t == "cmd") return TakeCmd(a);
        throw new Exception("未知动作类型 " + a.t);
    }

    /// <summary>
    /// For delkey the whole subtree is captured as nested JSON in tree. For other ops only the one
    /// value named by n is captured, and existed=false records that the key or value was absent so
    /// that restore removes it again.
    /// </summary>
    Snapshot TakeReg(Act a)
    {
        var s = new Snapshot();
        s.t = "reg";
        s.p = a.p;
        s.n = a.n;
        s.op = a.op;
        if (a.op == "delkey")
        {
            string sub;
            RegistryKey root = OpenRoot(a.p, out sub);
            RegistryKey k = root.OpenSubKey(sub, false);
            if (k == null) { s.existed = false; return s; }
            s.existed = true;
            try { s.tree = new JavaScriptSerializer().Serialize(SnapNode(k)); }
            finally { k.Close(); }
            return s;
        }
        string name;
        RegistryKey rk = OpenRoot(a.p, out name);
        RegistryKey key = rk.OpenSubKey(name, false);
        if (key == null) { s.existed = false; return s; }
        try
        {
            string[] vals = key.GetValueNames();
            // A null n is treated as the empty name, which the registry API uses for a key's
            // default value. The name match ignores case, as the registry does.
            string want = a.n == null ? "" : a.n;
            bool found = false;
            foreach (string v in vals)
            {
                if (string.Equals(v, want, StringComparison.OrdinalIgnoreCase)) { found = true; break; }
            }
            if (!found) { s.existed = false; key.Close(); return s; }
            s.existed = true;
            RegistryValueKind kind = key.GetValueKind(want);
            // DoNotExpandEnvironmentNames keeps %VAR% text unexpanded in expandable strings, so
            // the restored value is written back in its original unexpanded form.
            object val = key.GetValue(want, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            s.vt = kind.ToString();
            s.d = EncodeValue(kind, val);
        }
        finally { key.Close(); }
        return s;
    }

    /// <summary>
    /// Reads the Start and DelayedAutostart values straight from the service's registry key. A
    /// missing Start is stored as an empty string, which makes RestoreSvc skip the service. A
    /// missing DelayedAutostart is stored as "0".
    /// </summary>
    Snapshot TakeSvc(Act a)
    {
        var s = new Snapshot();
        s.t = "svc"; s.svcName = a.n;
        RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + a.n, false);
        if (k == null) { s.existed = false; return s; }
        try
        {
            s.existed = true;
            object st = k.GetValue("Start", null);
            s.svcStart = st == null ? "" : st.ToString();
            object ds = k.GetValue("DelayedAutostart", null);
            s.svcDelayed = ds == null ? "0" : ds.ToString();
        }
        finally { k.Close(); }
        return s;
    }

    Snapshot TakeTask(Act a)
    {
        var s = new Snapshot();
        s.t = "task"; s.taskPath = a.p;
        // A non-zero exit code from the query is taken to mean the task does not exist.
        // RestoreTask then leaves it alone.
        var r = Proc.Run("schtasks.exe", "/query /tn \"" + a.p + "\" /xml", 20000);
        if (r.ExitCode != 0) { s.existed = false; return s; }
        s.existed = true;
        // Enabled is read inside the Settings block, as Prober reads it, so a trigger's Enabled is not
        // taken for the task's. If there is none, the task counts as enabled, since a task definition
        // defaults to enabled when the element is omitted.
        var m = Regex.Match(r.Out, @"<Settings>(?:(?!</Settings>)[\s\S])*?<Enabled>(.*?)</Enabled>", RegexOptions.IgnoreCase);
        s.taskEnabled = m.Success ? m.Groups[1].Value : "true";
        return s;
    }

    /// <summary>
    /// Records the current setting behind each known cmd id as a small JSON object built by hand.
    /// Every value is written as a JSON string, so RestoreCmd's Get reads it back as text. Ids not
    /// listed here get "{}", and DoCmd then throws for them.
    /// </summary>
    Snapshot TakeCmd(Act a)
    {
        var s = new Snapshot();
        s.t = "cmd"; s.cmdId = a.id; s.p = a.p; s.arg = a.arg;

        if (a.id == "chkntfs")
        {
            var r = Proc.Run("chkntfs.exe", "/t", 15000);
            // The labelled match covers English and Chinese output. If neither label is found, the
            // first run of digits anywhere in the output is used, and "10" is used if there are no
            // digits at all.
            var m = Regex.Match(r.Out + " " + r.Err, @"(?:Autochk timeout|自动检查超时|自动检查倒计时)\s*:\s*(\d+)", RegexOptions.IgnoreCase);
            if (!m.Success) {
                var m2 = Regex.Match(r.Out + " " + r.Err, @"(\d+)");
                s.cmdState = "{\"timeout\":\"" + (m2.Success ? m2.Groups[1].Value : "10") + "\"}";
            } else {
                s.cmdState = "{\"timeout\":\"" + m.Groups[1].Value + "\"}";
            }
        }
        else if (a.id == "maxpwage")
        {
            var r = Proc.Run("net.exe", "accounts", 15000);
            string all = r.Out + " " + r.Err;
            var m = Regex.Match(all, @"(?:Maximum password age|最长密码期限)\s*:\s*([^\r\n]+)", RegexOptions.IgnoreCase);
            string val = "42";
            if (m.Success) {
                string v = m.Groups[1].Value.Trim();
                // The result is "unlimited", a number such as "42" taken from the first digits on
                // the line, or the default "42" when the line is missing.
                if (v.IndexOf("Unlimited", StringComparison.OrdinalIgnoreCase) >= 0 || v.IndexOf("无限制") >= 0)
                    val = "unlimited";
                else {
                    var m2 = Regex.Match(v, @"(\d+)");
                    if (m2.Success) val = m2.Groups[1].Value;
                }
            }
            s.cmdState = "{\"maxpwage\":\"" + val + "\"}";
        }
        else if (a.id == "dynamicport")
        {
            string t4 = ReadDynamicPort("ipv4", "tcp");
            string u4 = ReadDynamicPort("ipv4", "udp");
            string t6 = ReadDynamicPort("ipv6", "tcp");
            string u6 = ReadDynamicPort("ipv6", "udp");
            // Each field holds "start,count" as produced by ReadDynamicPort, and
            // RestoreDynamicPort splits it back into two numbers.
            s.cmdState = "{\"tcp4\":\"" + t4 + "\",\"udp4\":\"" + u4 + "\",\"tcp6\":\"" + t6 + "\",\"udp6\":\"" + u6 + "\"}";
        }
        else if (a.id == "fastopen")
        {
            var r = Proc.Run("netsh.exe", "int tcp show global", 15000);
            string all = r.Out + " " + r.Err;
            string val = "Disabled";
            var m = Regex.Match(all, @"(?:Fast Open|快速打开)\s*:\s*([^\r\n]+)", RegexOptions.IgnoreCase);
            if (m.Success) {
                string v = m.Groups[1].Value.Trim();
                // The match ignores case, so "Enabled" and "enabled" both count. "Disabled" does
                // not contain "enabled", so it keeps the default.
                if (v.IndexOf("enabled", StringComparison.OrdinalIgnoreCase) >= 0 || v.IndexOf("已启用") >= 0)
                    val = "Enabled";
            }
            s.cmdState = "{\"fastopen\":\"" + val + "\"}";
        }
        else if (a.id == "ntp")
        {
            string ntp = ReadRegString(@"SOFTWARE\Microsoft\W32Time\Parameters", "NtpServer");
            string type = ReadRegString(@"SOFTWARE\Microsoft\W32Time\Parameters", "Type");
            // Escape is needed here because these registry strings are pasted into the JSON text.
            // The other fields only ever hold digits or fixed words.
            s.cmdState = "{\"ntp\":\"" + Escape(ntp) + "\",\"type\":\"" + Escape(type) + "\"}";
        }
        else if (a.id == "hibernate")
        {
            object v = ReadRegValue(@"SYSTEM\CurrentControlSet\Control\Power", "HibernateEnabled");
            // A missing HibernateEnabled value is recorded as "1", so restore turns hibernation on
            // in that case.
            s.cmdState = "{\"enabled\":\"" + (v == null ? "1" : v.ToString()) + "\"}";
        }
        else if (a.id == "fw_block_upgrade")
        {
            var sb = new System.Text.StringBuilder("{\"rules\":[");
            // Produces one flag per UpgradePrograms index, for example {"rules":[0,1,0,...]},
            // where 1 means a rule with that name already existed before the run.
            for (int i = 0; i < UpgradePrograms.Length; i++)
            {
                string rn = RuleName(i);
                bool exists = RuleExists(rn);
                if (i > 0) sb.Append(",");
                sb.Append(exists ? "1" : "0");
            }
            sb.Append("]}");
            s.cmdState = sb.ToString();
        }
        else
        {
            s.cmdState = "{}";
        }
        return s;
    }

    /// ======================= 执行动作 =======================
    void Do(Act a)
    {
        if (a.t == "reg") { DoReg(a); return; }
        if (a.t == "svc") { SetService(a.n, a.s); return; }
        // Anything other than "enable" in a disables the task.
        if (a.t == "task") { SetTask(a.p, a.a == "enable"); return; }
        if (a.t == "cmd") { DoCmd(a); return; }
        throw new Exception("未知动作类型 " + a.t);
    }

    void DoReg(Act a)
    {
        string sub;
        RegistryKey root = OpenRoot(a.p, out sub);
        if (a.op == "delkey")
        {
            // With throwOnMissingSubKey set to false, a missing key is not an error. The
            // ArgumentException catch additionally swallows the case where sub is empty.
            try { root.DeleteSubKeyTree(sub, false); } catch (ArgumentException) { }
            return;
        }
        // CreateSubKey opens the key or creates it if missing, for both the delete-value and the
        // set-value paths.
        RegistryKey k = root.CreateSubKey(sub);
        try
        {
            if (a.op == "del")
            {
                try { k.DeleteValue(a.n, false); } catch (ArgumentException) { }
            }
            else
            {
                RegistryValueKind kind = ParseKind(a.vt);
                // The data string uses the same encoding as snapshots: decimal for DWord and
                // QWord, Base64 for bytes, NUL-joined text for multi-strings.
                k.SetValue(a.n, DecodeValue(kind, a.d), kind);
            }
        }
        finally { k.Close(); }
    }

    void DoCmd(Act a)
    {
        if (a.id == "chkntfs")
        {
            Proc.Run("chkntfs.exe", "/t:" + a.arg, 15000);
        }
        else if (a.id == "maxpwage")
        {
            Proc.Run("net.exe", "accounts /maxpwage:" + a.arg, 15000);
        }
        else if (a.id == "dynamicport")
        {
            // The action's arg is ignored here. All four protocol and transport pairs get the same
            // fixed start and count.
            SetDynamicPort("ipv4", "tcp", "1024", "64511");
            SetDynamicPort("ipv4", "udp", "1024", "64511");
            SetDynamicPort("ipv6", "tcp", "1024", "64511");
            SetDynamicPort("ipv6", "udp", "1024", "64511");
        }
        else if (a.id == "fastopen")
        {
            Proc.Run("netsh.exe", "int tcp set global fastopen=" + a.arg, 15000);
        }
        else if (a.id == "ntp")
        {
            Proc.Run("w32tm.exe", "/config /manualpeerlist:" + a.arg + ",0x9 /syncfromflags:manual /update", 20000);
        }
        else if (a.id == "hibernate")
        {
            Proc.Run("powercfg.exe", "-h " + a.arg, 30000);
        }
        else if (a.id == "fw_block_upgrade")
        {
            for (int i = 0; i < UpgradePrograms.Length; i++)
            {
                // Programs that are not present on this machine get no rule. RestoreCmd still only
                // deletes rules whose flag was 0, and a delete of a rule that was never added just
                // fails inside netsh.
                string prog = Environment.ExpandEnvironmentVariables(UpgradePrograms[i]);
                if (!File.Exists(prog)) continue;
                string rn = RuleName(i);
                Proc.Run("netsh.exe", "advfirewall firewall add rule name=\"" + rn + "\" dir=out action=block program=\"" + prog + "\"", 15000);
            }
        }
        else
        {
            throw new Exception("未知命令 " + a.id);
        }
    }

    /// ======================= 还原 =======================
    void Restore(Snapshot s)
    {
        if (s.t == "reg") { RestoreReg(s); return; }
        if (s.t == "svc") { RestoreSvc(s); return; }
        if (s.t == "task") { RestoreTask(s); return; }
        // A snapshot with an unknown t is ignored silently, unlike Take and Do, which throw.
        if (s.t == "cmd") { RestoreCmd(s); return; }
    }

    void RestoreReg(Snapshot s)
    {
        string sub;
        RegistryKey root = OpenRoot(s.p, out sub);
        if (s.op == "delkey")
        {
            // When the key did not exist before, the action may have created it or left it absent.
            // Deleting it again returns to the original state, and any failure is ignored.
            if (!s.existed)
            {
                try { root.DeleteSubKeyTree(sub, false); } catch (Exception) { }
                return;
            }
            // The existing key is removed first, so values and subkeys added after the snapshot do
            // not survive. CreateNode then rebuilds the recorded tree.
            try { root.DeleteSubKeyTree(sub, false); } catch (Exception) { }
            RegNode node = new JavaScriptSerializer().Deserialize<RegNode>(s.tree);
            CreateNode(root, sub, node);
            return;
        }
        // A value that did not exist originally is deleted. The key itself is kept, even if the
        // action created it.
        if (!s.existed)
        {
            try
            {
                RegistryKey k = root.OpenSubKey(sub, true);
                if (k != null) { k.DeleteValue(s.n, false); k.Close(); }
            }
            catch (Exception) { }
            return;
        }
        RegistryKey key = root.CreateSubKey(sub);
        try
        {
            RegistryValueKind kind = ParseKind(s.vt);
            key.SetValue(s.n, DecodeValue(kind, s.d), kind);
        }
        finally { key.Close(); }
    }

    void RestoreSvc(Snapshot s)
    {
        if (!s.existed) return; // 服务不存在无法还原
        int st;
        // An empty or non-numeric Start means the original mode is unknown, so the service is left
        // as it is.
        try { st = int.Parse(s.svcStart); } catch { return; }
        string target = "disabled";
        // Example: Start 2 with DelayedAutostart 1 gives "delayed-auto", and Start 3 gives
        // "demand". Any other number, such as 4, maps to "disabled".
        if (st == 2) target = (s.svcDelayed == "1") ? "delayed-auto" : "auto";
        else if (st == 3) target = "demand";
        SetService(s.svcName, target);
    }

    void RestoreTask(Snapshot s)
    {
        if (!s.existed) return;
        // The task is re-enabled unless the recorded text contains "false" in any case. A null
        // state counts as enabled, matching the default used in TakeTask.
        bool enable = s.taskEnabled == null || s.taskEnabled.IndexOf("false", StringComparison.OrdinalIgnoreCase) < 0;
        SetTask(s.taskPath, enable);
    }

    void RestoreCmd(Snapshot s)
    {
        var ser = new JavaScriptSerializer();
        // A null state is read as an empty object, so every Get call below falls back to its
        // default value.
        var st = ser.Deserialize<Dictionary<string, object>>(s.cmdState == null ? "{}" : s.cmdState);
        string val;
        if (s.cmdId == "chkntfs")
        {
            val = Get(st, "timeout", "10");
            Proc.Run("chkntfs.exe", "/t:" + val, 15000);
        }
        else if (s.cmdId == "maxpwage")
        {
            val = Get(st, "maxpwage", "42");
            Proc.Run("net.exe", "accounts /maxpwage:" + val, 15000);
        }
        else if (s.cmdId == "dynamicport")
        {
            RestoreDynamicPort("ipv4", "tcp", Get(st, "tcp4", "49152,16384"));
            RestoreDynamicPort("ipv4", "udp", Get(st, "udp4", "49152,16384"));
            RestoreDynamicPort("ipv6", "tcp", Get(st, "tcp6", "49152,16384"));
            RestoreDynamicPort("ipv6", "udp", Get(st, "udp6", "49152,16384"));
        }
        else if (s.cmdId == "fastopen")
        {
            val = Get(st, "fastopen", "Disabled");
            // The snapshot stores "Enabled" or "Disabled", and lowercasing gives the words passed
            // as the fastopen= argument.
            Proc.Run("netsh.exe", "int tcp set global fastopen=" + val.ToLowerInvariant(), 15000);
        }
        else if (s.cmdId == "ntp")
        {
            // The values are written straight into the registry rather than through w32tm options.
            // The later /config /update makes the time service reload them.
            WriteRegString(@"SOFTWARE\Microsoft\W32Time\Parameters", "NtpServer",
                Get(st, "ntp", "time.windows.com,0x9"));
            WriteRegString(@"SOFTWARE\Microsoft\W32Time\Parameters", "Type",
                Get(st, "type", "NTP"));
            Proc.Run("w32tm.exe", "/config /update", 20000);
        }
        else if (s.cmdId == "hibernate")
        {
            string en = Get(st, "enabled", "1");
            // Only "1" turns hibernation back on. Any other recorded value, such as "0", turns it
            // off.
            Proc.Run("powercfg.exe", "-h " + (en == "1" ? "on" : "off"), 30000);
        }
        else if (s.cmdId == "fw_block_upgrade")
        {
            object rulesObj = st.ContainsKey("rules") ? st["rules"] : null;
            // JavaScriptSerializer turns a JSON array inside an object dictionary into an
            // ArrayList. The numbers come back as ints, and Convert.ToString gives "1" or "0".
            var arr = rulesObj as System.Collections.ArrayList;
            if (arr != null)
            {
                // The loop is bounded by both lengths, so a backup with more or fewer flags than
                // UpgradePrograms has entries cannot index out of range.
                for (int i = 0; i < arr.Count && i < UpgradePrograms.Length; i++)
                {
                    bool original = Convert.ToString(arr[i]) == "1";
                    if (!original)
                    {
                        // 原先没防火墙规则，删除脚本创建的规则
                        Proc.Run("netsh.exe", "advfirewall firewall delete rule name=\"" + RuleName(i) + "\"", 15000);
                    }
                }
            }
        }
    }

    /// ======================= 通用原语 =======================
    public static RegistryKey OpenRoot(string path, out string sub)
    {
        // Splits only at the first backslash. For example, "HKLM\SOFTWARE\A" gives the root HKLM
        // and sub "SOFTWARE\A", and a path with no backslash gives an empty sub. The root name is
        // matched case-insensitively, and an unknown root throws.
        string[] parts = path.Split(new char[] { '\\' }, 2);
        string rootName = parts[0].ToUpperInvariant();
        sub = parts.Length > 1 ? parts[1] : "";
        if (rootName == "HKCU") return Registry.CurrentUser;
        if (rootName == "HKLM") return Registry.LocalMachine;
        if (rootName == "HKCR") return Registry.ClassesRoot;
        if (rootName == "HKU") return Registry.Users;
        throw new Exception("未知注册表根 " + rootName);
    }

    /// <summary>
    /// Accepts both registry type names and .NET enum names. "REG_DWORD" and "DWord" both become
    /// DWORD after uppercasing and prefix removal. A name such as "ExpandString", stored from
    /// kind.ToString(), falls through to Enum.Parse, which ignores case. Null or empty means
    /// String.
    /// </summary>
    static RegistryValueKind ParseKind(string s)
    {
        if (string.IsNullOrEmpty(s)) return RegistryValueKind.String;
        string v = s.ToUpperInvariant().Replace("REG_", "");
        if (v == "SZ") return RegistryValueKind.String;
        if (v == "EXPAND_SZ") return RegistryValueKind.ExpandString;
        if (v == "MULTI_SZ") return RegistryValueKind.MultiString;
        if (v == "DWORD") return RegistryValueKind.DWord;
        if (v == "QWORD") return RegistryValueKind.QWord;
        if (v == "BINARY") return RegistryValueKind.Binary;
        if (v == "NONE") return RegistryValueKind.None;
        return (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), s, true);
    }

    /// <summary>
    /// Produces the text that DecodeValue reverses. A DWord holding 0xFFFFFFFF reads back as int
    /// -1, so it is stored as "-1", and int.Parse restores the same bits.
    /// </summary>
    static string EncodeValue(RegistryValueKind kind, object val)
    {
        if (val == null) return "";
        // Bytes (REG_BINARY, REG_NONE and kinds unknown to .NET) are kept as Base64.
        if (val is byte[]) return Convert.ToBase64String((byte[])val);
        if (kind == RegistryValueKind.MultiString)
        {
            string[] arr = (string[])val;
            return string.Join("\0", arr);
        }
        if (kind == RegistryValueKind.DWord || kind == RegistryValueKind.QWord) return val.ToString();
        return val.ToString();
    }

    /// <summary>
    /// An empty string becomes 0 for DWord and QWord, and an empty array for MultiString. Byte
    /// kinds expect Base64 text.
    /// </summary>
    static object DecodeValue(RegistryValueKind kind, string d)
    {
        if (kind == RegistryValueKind.DWord) return int.Parse(string.IsNullOrEmpty(d) ? "0" : d);
        if (kind == RegistryValueKind.QWord) return long.Parse(string.IsNullOrEmpty(d) ? "0" : d);
        if (kind == RegistryValueKind.Binary || kind == RegistryValueKind.None || kind == RegistryValueKind.Unknown) return Convert.FromBase64String(d);
        if (kind == RegistryValueKind.MultiString)
        {
            if (string.IsNullOrEmpty(d)) return new string[0];
            return d.Split(new string[] { "\0" }, StringSplitOptions.None);
        }
        return d;
    }

    /// <summary>
    /// Copies a key recursively into a RegNode tree. Name holds the full key path, and CreateNode
    /// later keeps only its last segment. A value that cannot be read is recorded as an empty
    /// String rather than aborting the whole snapshot.
    /// </summary>
    static RegNode SnapNode(RegistryKey key)
    {
        var n = new RegNode();
        n.Name = key.Name;
        foreach (string v in key.GetValueNames())
        {
            var vv = new RegVal();
            vv.Name = v;
            try
            {
                RegistryValueKind kind = key.GetValueKind(v);
                vv.Kind = kind.ToString();
                object val = key.GetValue(v, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                vv.Data = EncodeValue(kind, val);
            }
            catch (Exception) { vv.Kind = "String"; vv.Data = ""; }
            n.Values.Add(vv);
        }
        foreach (string sn in key.GetSubKeyNames())
        {
            RegistryKey sk = null;
            try
            {
                sk = key.OpenSubKey(sn, false);
                if (sk != null) n.Keys.Add(SnapNode(sk));
            }
            finally { if (sk != null) sk.Close(); }
        }
        return n;
    }

    /// <summary>
    /// Recreates the key and writes its values before recursing into its children. For example, a
    /// child recorded with the name "HKEY_CURRENT_USER\A\B" is created as "B" under the key just
    /// opened.
    /// </summary>
    static void CreateNode(RegistryKey parent, string sub, RegNode node)
    {
        RegistryKey k = parent.CreateSubKey(sub);
        try
        {
            foreach (RegVal v in node.Values)
            {
                RegistryValueKind kind = ParseKind(v.Kind);
                k.SetValue(v.Name, DecodeValue(kind, v.Data), kind);
            }
            foreach (RegNode c in node.Keys)
            {
                string sn = c.Name;
                int bs = sn.LastIndexOf('\\');
                if (bs >= 0) sn = sn.Substring(bs + 1);
                CreateNode(k, sn, c);
            }
        }
        finally { k.Close(); }
    }

    static void SetService(string name, string target)
    {
        // sc.exe requires the space after "start=". Target is one of disabled, auto, delayed-auto
        // or demand.
        Proc.Run("sc.exe", "config \"" + name + "\" start= " + target, 20000);
    }

    static void SetTask(string path, bool enable)
    {
        Proc.Run("schtasks.exe", "/change /tn \"" + path + "\" " + (enable ? "/enable" : "/disable"), 20000);
    }

    static string ReadRegString(string sub, string name)
    {
        object v = ReadRegValue(sub, name);
        return v == null ? "" : v.ToString();
    }

    /// <summary>
    /// Reads only under HKLM. A missing key or value returns null, and the callers supply their own
    /// defaults for that case.
    /// </summary>
    static object ReadRegValue(string sub, string name)
    {
        RegistryKey k = Registry.LocalMachine.OpenSubKey(sub, false);
        if (k == null) return null;
        try { return k.GetValue(name, null); }
        finally { k.Close(); }
    }

    static void WriteRegString(string sub, string name, string value)
    {
        RegistryKey k = Registry.LocalMachine.CreateSubKey(sub);
        try { k.SetValue(name, value, RegistryValueKind.String); }
        finally { k.Close(); }
    }

    /// <summary>
    /// Returns "start,count" only when both labels are found in English or Chinese output.
    /// Otherwise the fixed pair "49152,16384" is returned.
    /// </summary>
    static string ReadDynamicPort(string proto, string type)
    {
        var r = Proc.Run("netsh.exe", "int " + proto + " show dynamicport " + type, 15000);
        string all = r.Out + " " + r.Err;
        var ms = Regex.Match(all, @"(?:Start Port|起始端口|起始端口号)\s*:\s*(\d+)", RegexOptions.IgnoreCase);
        var mc = Regex.Match(all, @"(?:Number of Ports|端口数)\s*:\s*(\d+)", RegexOptions.IgnoreCase);
        if (ms.Success && mc.Success)
            return ms.Groups[1].Value + "," + mc.Groups[1].Value;
        return "49152,16384";
    }

    static void SetDynamicPort(string proto, string type, string start, string num)
    {
        Proc.Run("netsh.exe", "int " + proto + " set dynamicport " + type + " start=" + start + " num=" + num, 15000);
    }

    /// <summary>
    /// A state that does not split into exactly two comma-separated parts is skipped without
    /// running netsh.
    /// </summary>
    static void RestoreDynamicPort(string proto, string type, string state)
    {
        var parts = state.Split(new char[] { ',' });
        if (parts.Length != 2) return;
        SetDynamicPort(proto, type, parts[0], parts[1]);
    }

    /// <summary>
    /// Returns the fallback when the dictionary is null, the key is missing or the value is null.
    /// Any other value is converted with ToString.
    /// </summary>
    static string Get(Dictionary<string, object> d, string key, string fallback)
    {
        if (d == null || !d.ContainsKey(key) || d[key] == null) return fallback;
        return d[key].ToString();
    }

    /// <summary>
    /// Escapes only backslashes and double quotes, which is enough to embed the registry text in
    /// the JSON string literals built by TakeCmd.
    /// </summary>
    static string Escape(string s)
    {
        if (s == null) return "";
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    /// <summary>
    /// MaxJsonLength is raised because delkey snapshots embed whole registry trees and can exceed
    /// the serializer's default limit.
    /// </summary>
    static void SaveBackup(string dir, BackupFile bf)
    {
        var ser = new JavaScriptSerializer();
        ser.MaxJsonLength = int.MaxValue;
        string json = ser.Serialize(bf);
        File.WriteAllText(Path.Combine(dir, "backup.json"), json, System.Text.Encoding.UTF8);
    }

    static string RuleName(int i) { return "CalrovoBlockUpgrade_" + i; }

    static bool RuleExists(string name)
    {
        // A zero exit code from the show command is taken to mean that a rule with this name
        // exists.
        var r = Proc.Run("netsh.exe", "advfirewall firewall show rule name=\"" + name + "\"", 15000);
        return r.ExitCode == 0;
    }

    static string Describe(Act a)
    {
        if (a.t == "reg")
        {
            if (a.op == "delkey") return "[REG] 删除键 " + a.p;
            if (a.op == "del") return "[REG] 删除值 " + a.p + " \\ " + a.n;
            return "[REG] " + a.p + " \\ " + a.n + " = " + a.d;
        }
        if (a.t == "svc") return "[SVC] " + a.n + " -> " + a.s;
        if (a.t == "task") return "[TASK] " + a.p + " -> " + a.a;
        if (a.t == "cmd") return "[CMD] " + a.id + " " + a.arg;
        return a.t;
    }

    static string DescribeSnap(Snapshot s)
    {
        if (s.t == "reg") return "[REG] " + s.p + " \\ " + s.n;
        if (s.t == "svc") return "[SVC] " + s.svcName + " 原=" + s.svcStart;
        // Only the exact text "false" is shown as disabled, while RestoreTask tests whether the
        // text contains "false" in any case.
        if (s.t == "task") return "[TASK] " + s.taskPath + " 原=" + (s.taskEnabled == "false" ? "禁用" : "启用");
        if (s.t == "cmd") return "[CMD] " + s.cmdId;
        return s.t;
    }
}
