/*
 * Checks against the live system whether an optimization item is already in its target state, one
 * action at a time. IsOptimized walks the item's acts. Registry acts are tested by key absence,
 * value absence or value equality, with paths split into root key and subkey through
 * Engine.OpenRoot. Service acts are tested by the service's Start value, and task acts by the
 * Enabled flag in the scheduled task's XML file. Every helper turns an exception into false.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using Microsoft.Win32;

// 实时目标状态：根据期望目标项实际查询“当前是否已达优化状态”。
public static class Prober
{
    // 判定优化项是否已处于目标状态（至少存在一个可探测目标）
    public static bool IsOptimized(OptItem it)
    {
        // any records whether at least one act had a type this class can probe. Acts of other
        // types are skipped, so an item made only of them returns false rather than counting as
        // done.
        bool any = false;
        foreach (Act a in it.acts)
        {
            if (a.t == "reg")
            {
                any = true;
                // A delkey act passes only when the key cannot be opened. Because RegKeyExists
                // also returns false on an exception, an unreadable key reads as already deleted.
                if (a.op == "delkey") { if (RegKeyExists(a.p)) return false; }
                else if (a.op == "del") { if (RegValueExists(a.p, a.n)) return false; }  // delete 语义：值不存在才视为已处理
                else { if (!RegValueMatches(a)) return false; }  // set：值与目标一致
            }
            else if (a.t == "svc")
            {
                any = true;
                if (!ServiceDisabled(a.n)) return false;
            }
            else if (a.t == "task")
            {
                any = true;
                if (!TaskDisabled(a.p)) return false;
            }
        }
        return any;
    }

    // 与 Engine 一致的注册表根解析
    static bool RegKeyExists(string path)
    {
        try
        {
            string sub;
            RegistryKey root = Engine.OpenRoot(path, out sub);
            RegistryKey k = root.OpenSubKey(sub, false);
            if (k == null) return false;
            k.Close();
            return true;
        }
        catch (Exception) { return false; }
    }

    // 值是否存在（不区分大小写匹配值名；null 视为空字符串名）
    static bool RegValueExists(string path, string name)
    {
        try
        {
            string sub;
            RegistryKey root = Engine.OpenRoot(path, out sub);
            RegistryKey k = root.OpenSubKey(sub, false);
            if (k == null) return false;
            try
            {
                string[] names = k.GetValueNames();
                string target = name == null ? "" : name;
                foreach (string n in names) if (string.Equals(n, target, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
            finally { k.Close(); }
        }
        catch (Exception) { return false; }
    }

    static bool RegValueMatches(Act a)
    {
        try
        {
            string sub;
            RegistryKey root = Engine.OpenRoot(a.p, out sub);
            RegistryKey k = root.OpenSubKey(sub, false);
            if (k == null) return false;
            object cur; string name;
            try
            {
                name = a.n == null ? "" : a.n;
                // DoNotExpandEnvironmentNames returns REG_EXPAND_SZ data as stored, so text such
                // as %SystemRoot% is compared literally rather than after expansion.
                cur = k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            }
            finally { k.Close(); }
            if (cur == null) return false;
            int iv;
            if (a.vt == "REG_DWORD")
            {
                // a.d must parse as a signed decimal Int32, and a non-numeric target never
                // matches. For example, "0" matches a stored DWORD of 0.
                if (!int.TryParse(a.d, out iv)) return false;
                try { return Convert.ToInt32(cur) == iv; } catch (Exception) { return false; }
            }
            long lv;
            if (a.vt == "REG_QWORD")
            {
                if (!long.TryParse(a.d, out lv)) return false;
                try { return Convert.ToInt64(cur) == lv; } catch (Exception) { return false; }
            }
            if (a.vt == "REG_BINARY")
            {
                // d 为字符串而非字节串：探测只校验值为二进制类型
                return cur is byte[];
            }
            // String-like values compare without case; a multi-string is joined with NUL as data.json
            // writes it; any other type is compared through its ToString text.
            string cs = cur as string;
            if (cur is string[]) cs = string.Join("\0", (string[])cur);
            else if (cs == null) cs = cur.ToString();
            // A null target is compared as the empty string, and "True" matches a stored "true".
            return string.Equals(cs, a.d == null ? "" : a.d, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }

    static bool ServiceDisabled(string name)
    {
        try
        {
            RegistryKey k = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + name, false);
            if (k == null) return false; // 服务项不存在 → 视为未处理
            object v;
            try { v = k.GetValue("Start", null); }
            finally { k.Close(); }
            if (v == null) return false;
            return Convert.ToInt32(v) == 4;
        }
        catch (Exception) { return false; }
    }

    static bool TaskDisabled(string path)
    {
        try
        {
            // Forward slashes become backslashes and leading separators are removed. For example,
            // "/A/B" becomes "A\B", so Path.Combine does not treat it as a rooted path that would
            // discard the Tasks directory.
            string norm = (path == null ? "" : path).Replace('/', '\\').TrimStart('\\');
            // 基于系统 Windows 目录，不依赖 SystemRoot 环境变量
            string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string file = Path.Combine(winDir, "System32", "Tasks", norm);
            if (!File.Exists(file)) return false;
            string xml = File.ReadAllText(file);
            Match s = Regex.Match(xml, "<Settings>([\\s\\S]*?)</Settings>", RegexOptions.IgnoreCase);
            string block = s.Success ? s.Groups[1].Value : xml;
            // The search is limited to the first Settings block, matched lazily, or to the whole
            // file if there is none. Only an explicit Enabled of false counts, so a task with no
            // Enabled element reads as not disabled.
            return Regex.IsMatch(block, "<Enabled>\\s*false\\s*</Enabled>", RegexOptions.IgnoreCase);
        }
        catch (Exception) { return false; }
    }
}
