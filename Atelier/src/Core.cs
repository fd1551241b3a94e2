/*
 * Lists, activates, exports, deletes, inspects and imports Windows power schemes by running
 * powercfg.exe and reg.exe as hidden child processes and by reading the power registry keys
 * directly. Every command goes through Run, which captures stdout and stderr in the system ANSI
 * code page and gives up after 30 seconds; powercfg text is parsed with a GUID regex and a regex
 * for half- or full-width parentheses. NameMap builds a lock-guarded, lazily cached GUID-to-name
 * table, plus a parallel unit table, from /query output and the PowerSettings registry tree.
 * LoadPlan and ParseFile use those tables to turn a scheme key, or a .pow hive loaded for a
 * moment, into a PlanTree of groups and settings. ImportFile tries powercfg /import first and
 * otherwise duplicates a base scheme and writes each AC/DC index; Verify then reads the registry
 * back to count written, locked and missing settings. FindPowFiles runs a bounded, time-limited
 * search for .pow files on disk.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Atelier
{
    // 全部运行工作：powercfg / reg 调用、注册表读写。
    internal static class Core
    {
        /// <summary>
        /// Path under HKLM. LoadPlan and Verify expect each scheme here to be a subkey named by its
        /// GUID, holding group-GUID subkeys that in turn hold setting-GUID subkeys with
        /// ACSettingIndex and DCSettingIndex values.
        /// </summary>
        public const string SchemesRoot = @"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes";
        /// <summary>
        /// Captures the first 8-4-4-4-12 hex GUID anywhere in the text as group 1. The pattern is
        /// unanchored, so IsMatch on a subkey name accepts any name that contains a GUID; callers
        /// lower-case the captured value themselves.
        /// </summary>
        private static readonly Regex GuidRx = new Regex(@"([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})", RegexOptions.Compiled);
        /// <summary>
        /// Matches the first bracket pair, where each side may be ASCII or full-width and the two
        /// may be mixed, and captures the text up to the first closing bracket of either kind. For
        /// example, "... GUID: &lt;guid&gt;  (Balanced) *" gives "Balanced".
        /// </summary>
        private static readonly Regex ParenRx = new Regex(@"[(（]([^)）]*)[)）]", RegexOptions.Compiled);
        /// <summary>
        /// Held for the whole build in NameMap, so concurrent first callers wait and then all
        /// receive the same cached dictionaries.
        /// </summary>
        private static readonly object nameLock = new object();
        /// <summary>
        /// Stays null until NameMap finishes once; nothing in this class resets it, so the table
        /// lives for the rest of the process.
        /// </summary>
        private static Dictionary<string, string> nameCache;
        /// <summary>
        /// Filled in the same NameMap pass as nameCache and assigned just before it, so it is
        /// populated whenever nameCache is non-null.
        /// </summary>
        private static Dictionary<string, string> unitCache;

        // 注册表里的设备文字可能是 @libpowercpl.dll,-104 这种间接引用，且带本地化。
        // 不解析就会显示成原始字符串，甚至读成空。这里用系统自己的方式解析。
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int SHLoadIndirectString(string src, StringBuilder outBuf, int cchOutBuf, IntPtr reserved);

        /// <summary>
        /// Returns the system ANSI code page number, which Run passes to Encoding.GetEncoding to
        /// decode console output.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint GetACP();

        /// <summary>
        /// Built from the Windows folder rather than a bare name, so the System32 copy runs
        /// regardless of PATH.
        /// </summary>
        public static string PowerCfgPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32\\powercfg.exe"); }
        }

        /// <summary>
        /// Same System32 rule as PowerCfgPath. Only ParseFile uses it, through Reg, for hive load
        /// and unload.
        /// </summary>
        private static string RegPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32\\reg.exe"); }
        }

        public static string NewGuid()
        {
            // The "D" format is lower-case hex with hyphens and no braces, the same shape GuidRx
            // matches and the same case as every lower-cased key in the name tables.
            return Guid.NewGuid().ToString("D");
        }

        /// <summary>
        /// Returns the combined output text and also reports it through output. exitCode is -2 on
        /// timeout, -1 when the process cannot be started or anything else throws (in that case
        /// output holds the exception message and the return value is ""), and otherwise the
        /// process exit code.
        /// </summary>
        private static string Run(string exe, string args, out int exitCode, out string output)
        {
            var psi = new ProcessStartInfo(exe, args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // powercfg 用系统 ANSI 代码页输出，按 UTF-8 读会变成乱码
            try
            {
                // If this code page cannot be obtained, GetEncoding throws and the catch leaves
                // the process's default encoding in place.
                var enc = Encoding.GetEncoding((int)GetACP());
                psi.StandardOutputEncoding = enc;
                psi.StandardErrorEncoding = enc;
            }
            catch { /* 取不到代码页就用默认编码 */ }
            var outp = new StringBuilder();
            var err = new StringBuilder();
            try
            {
                using (var p = Process.Start(psi))
                {
                    // Handlers run on thread-pool threads. A null Data marks end of stream and is
                    // not appended.
                    p.OutputDataReceived += (s, e) => { if (e.Data != null) outp.AppendLine(e.Data); };
                    p.ErrorDataReceived += (s, e) => { if (e.Data != null) err.AppendLine(e.Data); };
                    // Both pipes are drained asynchronously, so a child that fills its stderr
                    // buffer cannot block while the parent waits on stdout.
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // powercfg 异常时可能永远不返回；不做限制会把整个一键修复链卡死。
                    if (!p.WaitForExit(30000))
                    {
                        // Kill can throw if the process has already exited. The short wait lets it
                        // finish so the using block can dispose it.
                        try { p.Kill(); } catch { }
                        try { p.WaitForExit(2000); } catch { }
                        exitCode = -2;
                        output = "命令超时（30 秒）没有返回。";
                        return output;
                    }
                    // 有限等待之后再补一次无限等待，确保异步输出排空。
                    p.WaitForExit();
                    // Read only after both waits, so the asynchronously collected text is complete
                    // before it is combined.
                    exitCode = p.ExitCode;
                }
            }
            catch (Exception ex)
            {
                exitCode = -1;
                output = ex.Message;
                return "";
            }
            // Stderr is appended after stdout, so callers that parse or show output also see error
            // text. For example, stdout "A" and empty stderr give "A\r\n\r\n", which trims to "A".
            output = (outp.ToString() + "\r\n" + err.ToString()).Trim();
            return output;
        }

        /// <summary>
        /// Thin powercfg wrapper; the return value and output carry the same string.
        /// </summary>
        private static string Cfg(string args, out int code, out string output)
        {
            return Run(PowerCfgPath, args, out code, out output);
        }

        /// <summary>
        /// Throws away the text; ParseFile only needs reg.exe's exit code.
        /// </summary>
        private static string Reg(string args, out int code)
        {
            string tmp;
            return Run(RegPath, args, out code, out tmp);
        }

        /// <summary>本机为当前（登录后）激活方案的 GUID。</summary>
        public static string ActiveGuid()
        {
            int code;
            string text;
            // The GUID is taken from the first GuidRx match in the output. On failure the text is
            // an error message with no GUID, and "" is returned.
            Cfg("/getactivescheme", out code, out text);
            Match m = GuidRx.Match(text);
            return m.Success ? m.Groups[1].Value.ToLowerInvariant() : "";
        }

        /// <summary>
        /// Makes two powercfg calls: one for the active GUID and one for /list. Every output line
        /// that contains a GUID becomes one PlanInfo, and header lines without a GUID are skipped.
        /// </summary>
        public static List<PlanInfo> ListPlans()
        {
            var list = new List<PlanInfo>();
            string active = ActiveGuid();
            int code;
            string text;
            Cfg("/list", out code, out text);
            // Empty output yields an empty list. An error message coming back from Run has no GUID
            // lines, so it also yields none.
            if (string.IsNullOrEmpty(text)) return list;
            // Removing \r before splitting on \n keeps CRLF output from leaving \r at the end of
            // each line.
            string[] lines = text.Replace("\r", "").Split('\n');
            foreach (string line in lines)
            {
                Match gm = GuidRx.Match(line);
                if (!gm.Success) continue;
                var info = new PlanInfo();
                info.Guid = gm.Groups[1].Value.ToLowerInvariant();
                // 注意：powercfg /list 输出在中文系统上括号是全角（ ）。
                // 不识别全角括号会把「（A）（B）」中间那一大段全部吃掉，导致方案名错位。
                string name = "";
                Match pm = ParenRx.Match(line);
                if (pm.Success) name = pm.Groups[1].Value.Trim();
                // An empty or missing bracket pair, such as "()", leaves the name empty, so the
                // GUID is shown as the name instead.
                info.Name = name.Length > 0 ? name : info.Guid;
                // Both sides are lower-case. When ActiveGuid returns "", no plan is marked active.
                info.Active = (info.Guid == active);
                list.Add(info);
            }
            return list;
        }

        public static void Activate(string guid)
        {
            int code;
            string output;
            Cfg("/setactive " + guid, out code, out output);
            // Any non-zero code, including Run's -1 or -2, becomes an exception whose message is
            // the powercfg or Run text.
            if (code != 0) throw new Exception(output);
        }

        public static void Export(string path, string guid)
        {
            int code;
            string output;
            // The path is quoted so spaces survive argument splitting; the GUID needs no quotes.
            Cfg("/export \"" + path + "\" " + guid, out code, out output);
            if (code != 0) throw new Exception(output);
        }

        public static void Delete(string guid)
        {
            int code;
            string output;
            Cfg("/delete " + guid, out code, out output);
            // Failure behaves like Activate: the combined output is thrown.
            if (code != 0) throw new Exception(output);
        }

        /// <summary>
        /// 读出本机全部已知的分组/设置名字（按 GUID 查表）。
        /// 顺序：
        ///   1. 各方案 powercfg /query 输出里的设置名字
        ///   2. HKLM\...\PowerSettings 里的 FriendlyName（读到就覆盖前者）
        /// </summary>
        public static Dictionary<string, string> NameMap()
        {
            lock (nameLock)
            {
                // The cached dictionary instance is returned as-is and is shared by every caller.
                if (nameCache != null) return nameCache;
                var map = new Dictionary<string, string>();
                var units = new Dictionary<string, string>();

                List<PlanInfo> plans = ListPlans();
                // If /list produced nothing, the active scheme alone is queried; /query needs only
                // the Guid from the PlanInfo.
                if (plans.Count == 0)
                {
                    string a = ActiveGuid();
                    if (a.Length > 0)
                    {
                        var pi = new PlanInfo();
                        pi.Guid = a;
                        plans.Add(pi);
                    }
                }
                for (int i = 0; i < plans.Count; i++)
                {
                    int code;
                    string text;
                    // In the /query output, this code treats lines that start with spaces and
                    // contain a GUID as setting lines, and takes their names from the first
                    // bracket pair.
                    Cfg("/query " + plans[i].Guid, out code, out text);
                    if (string.IsNullOrEmpty(text)) continue;
                    foreach (string line in text.Replace("\r", "").Split('\n'))
                    {
                        if (line.Trim().Length == 0) continue;
                        Match gm = GuidRx.Match(line);
                        if (!gm.Success) continue;
                        // 设置行缩进；分组行顶格。
                        int indent = 0;
                        while (indent < line.Length && line[indent] == ' ') indent++;
                        if (indent == 0) continue; // 顶格是分组行，分组名从 PowerSettings/FriendlyName 读
                        string key = gm.Groups[1].Value.ToLowerInvariant();
                        Match pm = ParenRx.Match(line);
                        string name = pm.Success ? pm.Groups[1].Value.Trim() : "";
                        if (name.Length == 0) continue; // 括号里是 GUID，本机无名
                        // Across several plans, the first non-empty name found for a GUID is kept
                        // and later plans do not replace it.
                        if (!map.ContainsKey(key) || map[key].Length == 0) map[key] = name;
                    }
                }

                // 2) 补全：直接读注册表里的 FriendlyName / ValueUnits（含间接引用）
                try { FillFromRegistry(map, units); } catch { }

                // Once the cache is set, a registry read that failed partway is never retried;
                // whatever FillFromRegistry had already added to map stays, because it edits the
                // dictionaries in place.
                unitCache = units;
                nameCache = map;
                return map;
            }
        }

        /// <summary>
        /// 从 HKLM\SYSTEM\CurrentControlSet\Control\Power\PowerSettings 读分组/设置名字。
        /// 用 Registry API 而不是 reg.exe，避免控制台输出编码问题。
        /// </summary>
        private static void FillFromRegistry(Dictionary<string, string> map, Dictionary<string, string> units)
        {
            // Walks two levels: group subkeys, then setting subkeys under each group. A resolved
            // FriendlyName replaces any name NameMap already took from /query. Exceptions
            // propagate to NameMap's catch.
            using (RegistryKey root = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Power\PowerSettings"))
            {
                if (root == null) return;
                foreach (string sub in root.GetSubKeyNames())
                {
                    using (RegistryKey sk = root.OpenSubKey(sub))
                    {
                        if (sk == null) continue;
                        string n = ResolveIndirect(GetStr(sk, "FriendlyName"));
                        // Group and setting GUIDs share one map, keyed in lower case as callers look
                        // them up, whatever the registry's casing of the subkey names.
                        if (n.Length > 0) map[sub.ToLowerInvariant()] = n;

                        foreach (string set in sk.GetSubKeyNames())
                        {
                            using (RegistryKey st = sk.OpenSubKey(set))
                            {
                                if (st == null) continue;
                                string fn = ResolveIndirect(GetStr(st, "FriendlyName"));
                                if (fn.Length > 0) map[set.ToLowerInvariant()] = fn;
                                // Units are read only at the setting level, never for groups.
                                string u = ResolveIndirect(GetStr(st, "ValueUnits"));
                                if (u.Length > 0) units[set.ToLowerInvariant()] = u;
                            }
                        }
                    }
                }
            }
        }

        private static string GetStr(RegistryKey k, string name)
        {
            object v = k.GetValue(name);
            // A missing value gives "". Non-string values go through Convert.ToString, so a DWORD
            // 5 becomes "5".
            return v == null ? "" : Convert.ToString(v);
        }

        /// <summary>
        /// 解析 "@file.dll,-12345" 这种间接字符串成本地化文字。
        /// 支持带尾随文字的写法 "@file.dll,-12345,Text"——
        /// 先剥掉尾随的文字段再解析，解析失败时用它作为回退。
        /// </summary>
        private static string ResolveIndirect(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            // Strings that are not indirect references are returned trimmed and otherwise
            // unchanged.
            if (raw[0] != '@') return raw.Trim();

            string src = raw;
            string fallback = "";
            // For example, "@x.dll,-104,Sleep" has the tail "Sleep", which is not numeric, so src
            // becomes "@x.dll,-104" and fallback becomes "Sleep". For "@x.dll,-104", the tail
            // "-104" is all digits once the '-' is stripped, so src stays whole and fallback stays
            // "".
            int lastComma = raw.LastIndexOf(',');
            if (lastComma > 0 && lastComma + 1 < raw.Length)
            {
                string tail = raw.Substring(lastComma + 1).Trim();
                if (tail.Length > 0 && !IsAllDigits(tail.TrimStart('-')))
                {
                    src = raw.Substring(0, lastComma);
                    fallback = tail;
                }
            }

            try
            {
                var sb = new StringBuilder(512);
                // A result of 0 is S_OK, and the buffer holds at most 512 characters. If the call
                // fails, returns an empty string or throws, the fallback is returned, so the raw
                // "@..." text itself is never returned.
                int hr = SHLoadIndirectString(src, sb, sb.Capacity, IntPtr.Zero);
                if (hr == 0 && sb.Length > 0) return sb.ToString().Trim();
            }
            catch { }
            return fallback;
        }

        private static bool IsAllDigits(string s)
        {
            for (int i = 0; i < s.Length; i++) if (s[i] < '0' || s[i] > '9') return false;
            // An empty string counts as not numeric, so a tail of "-" alone is kept as fallback
            // text. Only ASCII digits count.
            return s.Length > 0;
        }

        /// <summary>
        /// 读一个 DWORD 风格的值。注册表里偶尔出现 byte[]、string、short 等形式
        /// （老补丁或非标准 .pow 常见），Convert.ToInt32 会因此抛异常，
        /// 吞掉异常意味着 AC/DC 值永久静默丢失。这里把常见形式都兜底。
        /// </summary>
        private static bool ReadDword(RegistryKey k, string name, out int value)
        {
            // Returns true only when some integer was obtained; value stays 0 whenever the result
            // is false.
            value = 0;
            try
            {
                object o = k.GetValue(name);
                if (o == null) return false;
                switch (Type.GetTypeCode(o.GetType()))
                {
                    case TypeCode.Int32: value = (int)o; return true;
                    // A QWORD is cast down, keeping the low 32 bits in the default unchecked
                    // context; 0x100000005 becomes 5.
                    case TypeCode.Int64: value = (int)(long)o; return true;
                    case TypeCode.Int16: value = (short)o; return true;
                    case TypeCode.Byte: value = (byte)o; return true;
                    case TypeCode.String:
                        int p;
                        if (int.TryParse((string)o, out p)) { value = p; return true; }
                        break;
                    default:
                        // REG_BINARY arrives as byte[], whose TypeCode is Object, so it reaches
                        // this default branch.
                        byte[] bs = o as byte[];
                        if (bs != null)
                        {
                            // 标准 REG_DWORD 是 4 字节小端
                            if (bs.Length >= 4) { value = BitConverter.ToInt32(bs, 0); return true; }
                            // Arrays of 1 to 3 bytes use only the first byte; {02, 01} gives 2.
                            if (bs.Length >= 1) { value = bs[0]; return true; }
                        }
                        // Covers other boxed types. A byte[] too short for the checks above
                        // (length 0) becomes its type name here, fails to parse, and returns
                        // false.
                        string s = Convert.ToString(o);
                        int q;
                        if (int.TryParse(s, out q)) { value = q; return true; }
                        break;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 剥掉名称里的控制字符、双引号和换行。
        /// 注册表 FriendlyName 通常是短文本，但间接解析后偶尔会带上异常字符，
        /// 放进 CSV / 备份文件名 / 日志会破坏格式，这里统一处理。
        /// </summary>
        public static string SanitizeName(string s)
        {
            // null gives "". Every character below 0x20 is dropped, which already covers \r, \n
            // and \t, and so is '"'. For example, "A\t\"B\"\r\n" gives "AB".
            if (s == null) return "";
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"' || c == '\r' || c == '\n' || c == '\t' || c < 0x20) continue;
                sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        /// <summary>把任意字符串变成能当文件名用的（去掉路径非法字符，限制长度）。</summary>
        public static string SafeFileName(string s)
        {
            // Characters that Windows does not allow in file names are removed after sanitizing,
            // trailing dots are stripped and the length is capped at 80. For example, " a/b:c. "
            // gives "abc". An empty result falls back to a fixed default name.
            string t = SanitizeName(s);
            var sb = new StringBuilder(t.Length);
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c == '\\' || c == '/' || c == ':' || c == '*' || c == '?' || c == '<' || c == '>' || c == '|') continue;
                sb.Append(c);
            }
            string r = sb.ToString().Trim().TrimEnd('.');
            if (r.Length > 80) r = r.Substring(0, 80).Trim();
            return r.Length > 0 ? r : "电源方案";
        }

        public static string UnitOf(string setGuid)
        {
            // Called only to make sure unitCache is built. Keys are lower case, so setGuid must be
            // lower case too; an unknown GUID gives "".
            NameMap();
            return (unitCache != null && unitCache.ContainsKey(setGuid)) ? unitCache[setGuid] : "";
        }

        /// <summary>名字表里取不到时绝不返回整段 GUID，避免界面出现「分组 xxxxxxxx」这种残缺标签。</summary>
        public static string NameOf(string guid, Dictionary<string, string> map)
        {
            // Exact, case-sensitive key lookup; every caller in this class lower-cases the GUID
            // first.
            return map.ContainsKey(guid) ? map[guid] : "";
        }

        // ------------------------------------------------------------------
        // 从注册表读当前配置单元里的全部设置
        // ------------------------------------------------------------------

        public static PlanTree LoadPlan(string guid, string title)
        {
            // Only subkeys whose names contain a GUID become groups or settings. Names missing
            // from the table fall back to a label plus the first 8 hex digits, groups with no
            // settings are dropped, and Count totals the settings that were kept.
            var names = NameMap();
            var tree = new PlanTree();
            tree.Guid = guid;
            tree.Title = title;
            tree.Subtitle = "本机电源方案 · " + guid;

            using (RegistryKey plan = Registry.LocalMachine.OpenSubKey(SchemesRoot + "\\" + guid))
            {
                // A null key gives a tree with no groups and an explanatory subtitle rather than
                // an exception.
                if (plan == null)
                {
                    tree.Subtitle = "读不到该方案的设置（注册表访问被拒绝）";
                    return tree;
                }
                foreach (string sub in plan.GetSubKeyNames())
                {
                    if (!GuidRx.IsMatch(sub)) continue;
                    var group = new GroupInfo();
                    group.Guid = sub.ToLowerInvariant();
                    string sn = NameOf(group.Guid, names);
                    group.Name = sn.Length > 0 ? sn : "分组 " + group.Guid.Substring(0, 8);
                    using (RegistryKey sk = plan.OpenSubKey(sub))
                    {
                        if (sk != null)
                        {
                            foreach (string set in sk.GetSubKeyNames())
                            {
                                if (!GuidRx.IsMatch(set)) continue;
                                using (RegistryKey st = sk.OpenSubKey(set))
                                {
                                    if (st == null) continue;
                                    var item = new SettingInfo();
                                    item.Guid = set.ToLowerInvariant();
                                    string qn = NameOf(item.Guid, names);
                                    item.Name = qn.Length > 0 ? qn : "设置 " + item.Guid.Substring(0, 8);
                                    // Exists is false when no local name was found, in other words
                                    // when the placeholder label is in use.
                                    item.Exists = (qn.Length > 0);
                                    item.Unit = UnitOf(item.Guid);
                                    int v;
                                    // HasAC and HasDC stay false when a value is absent or cannot
                                    // be read as an integer, so AC and DC then keep their
                                    // defaults.
                                    if (ReadDword(st, "ACSettingIndex", out v)) { item.HasAC = true; item.AC = v; }
                                    if (ReadDword(st, "DCSettingIndex", out v)) { item.HasDC = true; item.DC = v; }
                                    group.Items.Add(item);
                                    tree.Count++;
                                }
                            }
                        }
                    }
                    if (group.Items.Count > 0) tree.Groups.Add(group);
                }
            }
            return tree;
        }

        // ------------------------------------------------------------------
        // 解析 .pow 配置单元文件
        // ------------------------------------------------------------------

        /// <summary>
        /// 把 .pow 当成扩展 hive 加载到 HKLM 下的临时名字，读完就卸载。
        /// 失败时返回 null，error 给出原因。
        /// </summary>
        public static PlanTree ParseFile(string path, out string error)
        {
            // Steps: reject UNC paths, check the file exists, copy it to a temp file with a random
            // name, reg load it into HKLM\<root>, read it, then in finally unload it and delete
            // the copy and its logs. Every failure, including an empty result, returns null with
            // error set.
            error = "";
            var tree = new PlanTree();
            tree.FromFile = true;
            tree.Subtitle = "文件 · " + Path.GetFileName(path);

            // reg.exe 的 load/unload 要求一个「当前没被任何人挂载」的名字。
            // 随机化可避免撞车。
            string root = "POWATELIER_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Set only after a successful load, so finally unloads only a hive that this call
            // mounted.
            bool loaded = false;
            string tempCopy = "";

            try
            {
                if (path.StartsWith(@"\\"))
                {
                    error = "注册表配置单元不能从网络路径加载，请先把 .pow 复制到本地磁盘（例如桌面）再导入。";
                    return null;
                }
                if (!File.Exists(path))
                {
                    error = "文件不存在或没有读取权限：" + path;
                    return null;
                }

                // 复制到临时目录再加载。否则加载时 Windows 会在源文件旁边生成
                // .LOG1/.LOG2，把用户选的文件所在目录弄脏——这是对配置文件「只读解析」的明确承诺。
                string tempDir = Path.Combine(Path.GetTempPath(), "PowAtelier");
                try { Directory.CreateDirectory(tempDir); } catch { }
                // The copy reuses the random root name, so parses running at the same time do not
                // overwrite each other's temp file.
                tempCopy = Path.Combine(tempDir, root + ".pow");
                try { File.Copy(path, tempCopy, true); }
                catch (Exception ce) { error = "无法复制文件到临时目录：" + ce.Message; return null; }

                int code;
                Reg("load HKLM\\" + root + " \"" + SanitizeName(tempCopy) + "\"", out code);
                // Any non-zero code, including Run's -1 or -2, is reported as an invalid file.
                if (code != 0)
                {
                    error = "这个文件不是有效的 .pow 注册表配置单元（reg load 失败）。";
                    return null;
                }
                loaded = true;

                // The hive root is read with the same shape as a scheme key: FriendlyName and
                // Description values plus group-GUID subkeys. The title falls back to the file
                // name without extension when FriendlyName is missing, not a string, or blank.
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(root))
                {
                    if (rk == null) { error = "加载后读不到内容。"; return null; }
                    object fn = rk.GetValue("FriendlyName");
                    object desc = rk.GetValue("Description");
                    string ft = (fn is string) ? (string)fn : "";
                    if (ft.Trim().Length == 0) ft = Path.GetFileNameWithoutExtension(path);
                    tree.Title = ft.Trim();
                    if ((desc is string) && ((string)desc).Trim().Length > 0)
                        tree.Subtitle = "文件 · " + ((string)desc).Trim();

                    // Names come from this machine's table, so groups or settings unknown locally
                    // get the 8-hex placeholder and Exists is false.
                    var names = NameMap();
                    foreach (string sub in rk.GetSubKeyNames())
                    {
                        if (!GuidRx.IsMatch(sub)) continue;
                        var group = new GroupInfo();
                        group.Guid = sub.ToLowerInvariant();
                        string gn = NameOf(group.Guid, names);
                        group.Name = gn.Length > 0 ? gn : "分组 " + group.Guid.Substring(0, 8);
                        using (RegistryKey sk = rk.OpenSubKey(sub))
                        {
                            if (sk != null)
                            {
                                foreach (string set in sk.GetSubKeyNames())
                                {
                                    if (!GuidRx.IsMatch(set)) continue;
                                    using (RegistryKey st = sk.OpenSubKey(set))
                                    {
                                        if (st == null) continue;
                                        var item = new SettingInfo();
                                        item.Guid = set.ToLowerInvariant();
                                        string qn = NameOf(item.Guid, names);
                                        item.Name = qn.Length > 0 ? qn : "设置 " + item.Guid.Substring(0, 8);
                                        item.Exists = (qn.Length > 0);
                                        item.Unit = UnitOf(item.Guid);
                                        int v;
                                        if (ReadDword(st, "ACSettingIndex", out v)) { item.HasAC = true; item.AC = v; }
                                        if (ReadDword(st, "DCSettingIndex", out v)) { item.HasDC = true; item.DC = v; }
                                        group.Items.Add(item);
                                        tree.Count++;
                                    }
                                }
                            }
                        }
                        if (group.Items.Count > 0) tree.Groups.Add(group);
                    }
                }
            }
            catch (Exception ex)
            {
                // The finally block still runs after this return, so the hive is unloaded and the
                // temp files are removed.
                error = ex.Message;
                return null;
            }
            finally
            {
                // 无论成功失败都卸载，留下 hive 会让注册表一直占着这个名字
                if (loaded)
                {
                    int c;
                    // The unload exit code is ignored; nothing else can be done with a failure
                    // here.
                    Reg("unload HKLM\\" + root, out c);
                }
                // 删掉临时副本，顺带清掉被 reg load 顺手写在旁边的 .LOG1/.LOG2
                if (tempCopy.Length > 0)
                {
                    try { if (File.Exists(tempCopy)) File.Delete(tempCopy); } catch { }
                    try { if (File.Exists(tempCopy + ".LOG1")) File.Delete(tempCopy + ".LOG1"); } catch { }
                    try { if (File.Exists(tempCopy + ".LOG2")) File.Delete(tempCopy + ".LOG2"); } catch { }
                }
            }

            // Reached only when no earlier return ran; a file with no settings counts as a
            // failure.
            if (tree.Groups.Count == 0)
            {
                error = "文件里没有找到任何电源设置。";
                return null;
            }
            return tree;
        }

        /// <summary>
        /// 把一个 .pow 导入成一个新方案，可选激活。
        ///
        /// 先用 powercfg /import 原生导入。
        /// 原生导入失败时，退化为「复制基准方案（优先平衡方案，否则当前方案）再逐项写入 tree 里的值」。
        /// </summary>
        public static ImportReport ImportFile(string path, PlanTree tree, string newName, bool activate)
        {
            // Same as the full overload, without progress reporting or cancellation.
            return ImportFile(path, tree, newName, activate, null, null);
        }

        /// <param name="progress">逐项重建的进度回调（done, total）。回调在工作线程，调用方自己 Invoke。</param>
        /// <param name="cancelled">每项写入前查一次；返回 true 表示已经取消。</param>
        public static ImportReport ImportFile(string path, PlanTree tree, string newName, bool activate,
                                              Action<int, int> progress, Func<bool> cancelled)
        {
            var rep = new ImportReport();
            string guid = NewGuid();
            rep.Guid = guid;
            // The name is sanitized first, defaults to a fixed label when empty, and is cut to 60
            // characters.
            string name = SanitizeName(newName);
            if (name.Length == 0) name = "导入的电源方案";
            if (name.Length > 60) name = name.Substring(0, 60);

            // 先把文件复制到临时目录，再把副本喂给 powercfg /import。
            string feedPath = null;
            int code;
            string output;
            try
            {
                string tempDir = Path.Combine(Path.GetTempPath(), "PowAtelier");
                Directory.CreateDirectory(tempDir);
                // The temp file name is built from the first 8 hex digits of the new scheme GUID.
                feedPath = Path.Combine(tempDir, "IMPORT_" + guid.Substring(0, 8) + ".pow");
                File.Copy(path, feedPath, true);
            }
            catch (Exception ex)
            {
                // feedPath is non-null once the path was built, so a partial copy left by a failed
                // File.Copy is removed.
                if (feedPath != null) { try { File.Delete(feedPath); } catch { } }
                rep.Ok = false;
                rep.Message = "无法创建临时副本（" + ex.Message + "），已中止导入，原始文件没有被改动。";
                return rep;
            }
            try
            {
                // code and output are always assigned here, and finally deletes the temp copy
                // whether or not powercfg succeeded.
                Cfg("/import \"" + feedPath + "\" " + guid, out code, out output);
            }
            finally
            {
                if (feedPath != null) { try { File.Delete(feedPath); } catch { } }
            }
            if (code == 0)
            {
                // On the native path, cancellation is checked only once, after the import. A
                // cancelled import deletes the new scheme.
                if (cancelled != null && cancelled())
                {
                    CancelAndDelete(rep, guid, "已取消导入（原生导入已完成的部分）");
                    return rep;
                }
                rep.Ok = true;
                rep.Mode = "原生导入";
                rep.Message = "已用 powercfg /import 原生导入，设置与原文件完全一致。";
                // 原生导入沿用文件里的方案名，这里改成用户输入的名字。
                Cfg("/changename " + guid + " \"" + name + "\"", out code, out output);
                // A failed rename is recorded and does not stop the import; Ok stays true.
                if (code != 0)
                {
                    rep.RenameFailed = true;
                    rep.RenameError = output == null ? "" : output.Trim();
                }
                // A null skipped set means every setting in the tree is read back.
                Verify(guid, tree, rep, null);
                if (activate) ActivateChecked(rep, guid);
                return rep;
            }

            // ---- 原生导入失败：退化为 复制基准 + 逐项写入 ----
            var plans = ListPlans();
            string baseGuid = "";
            foreach (var p in plans)
            {
                if (p.Guid == "381b4222-f694-41f0-9685-ff5bb260df2e") { baseGuid = p.Guid; break; }
            }
            if (baseGuid.Length == 0)
            {
                string a = ActiveGuid();
                baseGuid = a.Length > 0 ? a : (plans.Count > 0 ? plans[0].Guid : "");
            }
            // Returns without setting Ok, so the caller sees the failure through the report.
            if (baseGuid.Length == 0) { rep.Message = "找不到可以复制的基准方案。"; return rep; }

            // The new scheme starts as a full copy of the base, so any setting the tree does not
            // carry keeps the base scheme's value.
            Cfg("/duplicatescheme " + baseGuid + " " + guid, out code, out output);
            if (code != 0) { rep.Message = "复制基准方案失败：" + output; return rep; }

            string note = "由 电源计划工坊 从 " + SanitizeName(Path.GetFileName(path)) + " 重建";
            // The second quoted argument is the scheme description, recording the source file
            // name.
            Cfg("/changename " + guid + " \"" + name + "\" \"" + note + "\"", out code, out output);
            // 改名失败意味着新方案还叫基准方案的副本名，必须如实告诉用户。
            if (code != 0)
            {
                rep.RenameFailed = true;
                rep.RenameError = output == null ? "" : output.Trim();
            }

            // 重建失败的设置列进 skipped——Verify 不再重复统计它们。
            var skipped = new HashSet<string>();
            // Progress counts every setting, including failures and settings with no AC or DC
            // value, so done reaches total when the loop finishes.
            int total = tree.Count;
            int done = 0;
            foreach (GroupInfo g in tree.Groups)
            {
                foreach (SettingInfo s in g.Items)
                {
                    if (cancelled != null && cancelled())
                    {
                        CancelAndDelete(rep, guid, "已取消导入");
                        return rep;
                    }
                    bool acOk = true, dcOk = true;
                    if (s.HasAC)
                    {
                        Cfg("/setacvalueindex " + guid + " " + g.Guid + " " + s.Guid + " " + s.AC, out code, out output);
                        acOk = (code == 0);
                    }
                    if (s.HasDC)
                    {
                        Cfg("/setdcvalueindex " + guid + " " + g.Guid + " " + s.Guid + " " + s.DC, out code, out output);
                        dcOk = (code == 0);
                    }
                    // A setting fails if either side fails, and it is counted once even when both
                    // sides fail.
                    if (!acOk || !dcOk)
                    {
                        // The "group|setting" key lets Verify skip this setting so it is not
                        // counted twice.
                        skipped.Add(Key(g.Guid, s.Guid));
                        CountSkip(rep, g, s);
                    }
                    done++;
                    if (progress != null) progress(done, total);
                }
            }

            // A cancellation that arrives after the last setting still deletes the rebuilt scheme.
            if (cancelled != null && cancelled())
            {
                CancelAndDelete(rep, guid, "已取消导入");
                return rep;
            }

            Verify(guid, tree, rep, skipped);
            if (activate) ActivateChecked(rep, guid);
            // Ok is true even if some settings ended up Locked or Missing; those counts and
            // Details describe the partial result.
            rep.Ok = true;
            rep.Mode = "逐项重建";
            rep.Message = "原生导入被系统拦截（多为组策略冲突），已复制基准方案后逐项写入。";
            return rep;
        }

        /// <summary>删掉已经建出来的方案，并如实报告是否删干净了。</summary>
        private static void CancelAndDelete(ImportReport rep, string guid, string note)
        {
            // Always sets Ok to false; the message depends on whether /delete returned 0.
            int code;
            string output;
            Cfg("/delete " + guid, out code, out output);
            rep.Ok = false;
            if (code == 0) rep.Message = note + "，未完成的方案已删除。";
            else rep.Message = note + "，但删除未完成的方案失败（" + (output == null ? "" : output.Trim()) + "），请到「控制面板 → 电源选项」手动删除该方案。";
        }

        /// <summary>激活方案；失败时明确告诉用户方案已建好但未激活。</summary>
        private static void ActivateChecked(ImportReport rep, string guid)
        {
            int code;
            string output;
            // Failure is recorded in the report instead of being thrown, so the scheme stays
            // created but inactive.
            Cfg("/setactive " + guid, out code, out output);
            if (code == 0) { rep.Activated = true; return; }
            rep.ActivateFailed = true;
            rep.ActivateError = (output == null) ? "" : output.Trim();
        }

        /// <summary>
        /// Reads the new scheme back and sorts each setting into Written, Missing or Locked. If the
        /// scheme key is missing, every setting with a value is Missing; if a group key is missing,
        /// that group's settings are; if a setting key is missing, that setting is; if a value
        /// differs from the tree, the setting is Locked.
        /// </summary>
        private static void Verify(string guid, PlanTree tree, ImportReport rep, HashSet<string> skipped)
        {
            using (RegistryKey plan = Registry.LocalMachine.OpenSubKey(SchemesRoot + "\\" + guid))
            {
                if (plan == null)
                {
                    int n = 0;
                    foreach (GroupInfo g in tree.Groups)
                        foreach (SettingInfo s in g.Items)
                            if (s.HasAC || s.HasDC)
                            {
                                if (skipped != null && skipped.Contains(Key(g.Guid, s.Guid))) continue;
                                rep.Missing++; n++;
                            }
                    if (n > 0) rep.Details.Add("方案根键不存在 · 共 " + n + " 项无法回读");
                    return;
                }
                foreach (GroupInfo g in tree.Groups)
                {
                    using (RegistryKey gk = plan.OpenSubKey(g.Guid))
                    {
                        if (gk == null)
                        {
                            int n = 0;
                            foreach (SettingInfo s in g.Items)
                                if (s.HasAC || s.HasDC)
                                {
                                    if (skipped != null && skipped.Contains(Key(g.Guid, s.Guid))) continue;
                                    rep.Missing++; n++;
                                }
                            if (n > 0) rep.Details.Add("整组缺失 · " + g.Name + "（" + n + " 项）");
                            continue;
                        }
                        foreach (SettingInfo s in g.Items)
                        {
                            // A setting with neither AC nor DC value counts as Written without any
                            // read. Such settings never reach skipped, because only issued
                            // commands can fail.
                            if (!s.HasAC && !s.HasDC) { rep.Written++; continue; }
                            if (skipped != null && skipped.Contains(Key(g.Guid, s.Guid))) continue;
                            using (RegistryKey sk = gk.OpenSubKey(s.Guid))
                            {
                                if (sk == null)
                                {
                                    rep.Missing++;
                                    rep.Details.Add("跳过（本机没有这个设置）· " + s.Name);
                                    continue;
                                }
                                int ac, dc;
                                bool hasAc = ReadDword(sk, "ACSettingIndex", out ac);
                                bool hasDc = ReadDword(sk, "DCSettingIndex", out dc);
                                // A side with no value in the tree always passes. For example,
                                // tree AC=3 with the registry reading 3 and no DC passes both
                                // checks and counts as Written; a registry value of 1 makes it
                                // Locked.
                                bool okAc = (!s.HasAC || (hasAc && ac == s.AC));
                                bool okDc = (!s.HasDC || (hasDc && dc == s.DC));
                                if (okAc && okDc) rep.Written++;
                                else
                                {
                                    rep.Locked++;
                                    rep.Details.Add("跳过（被组策略锁定）· " + s.Name);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// GUIDs contain no '|', so each key maps back to exactly one group and setting pair.
        /// </summary>
        private static string Key(string sub, string set) { return sub + "|" + set; }

        private static void CountSkip(ImportReport rep, GroupInfo g, SettingInfo s)
        {
            // 写不进去不等于被锁定——本机登记了这个设置才算被锁定（→ Locked），否则算不存在（→ Missing）。
            bool exists = LocalSettingExists(g.Guid, s.Guid);
            if (exists)
            {
                rep.Locked++;
                rep.Details.Add("跳过（被组策略锁定）· " + s.Name);
            }
            else
            {
                rep.Missing++;
                rep.Details.Add("跳过（本机无此设置）· " + s.Name);
            }
        }

        /// <summary>
        /// Checks HKLM PowerSettings\&lt;group&gt;\&lt;setting&gt;. Any exception counts as not
        /// existing, which CountSkip reports as Missing.
        /// </summary>
        private static bool LocalSettingExists(string sub, string set)
        {
            try
            {
                using (RegistryKey r = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Power\PowerSettings\" + sub + "\\" + set))
                    return r != null;
            }
            catch { return false; }
        }

        // ------------------------------------------------------------------
        // 磁盘里现成的 .pow
        // ------------------------------------------------------------------

        /// <summary>
        /// 在桌面、下载、用户文档、各盘根目录一级子目录里找 .pow。
        /// 不做全盘递归——那会让界面假死。
        /// </summary>
        public static List<string> FindPowFiles()
        {
            // Stops at 60 results or an 8-second deadline. seen compares directories
            // case-insensitively, so a folder reached from two roots is scanned once.
            var found = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // 8 秒的硬性时限：宁可少找几个，也不能让枚举一直卡住。
            DateTime deadline = DateTime.Now.AddSeconds(8);

            // 优先级从高到低：用户最可能存放方案文件的地方靠前。
            var roots = new List<string>();
            roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
            roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.Personal)); // 文档
            foreach (string r in roots)
            {
                if (string.IsNullOrEmpty(r) || !Directory.Exists(r)) continue;
                // Depth 2 scans the root, its children and its grandchildren; drive roots below
                // get depth 1.
                Walk(r, 2, found, seen, deadline);
                if (found.Count >= 60 || DateTime.Now > deadline) break;
            }
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                if (found.Count >= 60 || DateTime.Now > deadline) break;
                try
                {
                    // Only fixed drives that report ready are walked. Exceptions from querying a
                    // drive skip just that drive.
                    if (!d.IsReady || d.DriveType != DriveType.Fixed) continue;
                    Walk(d.RootDirectory.FullName, 1, found, seen, deadline);
                }
                catch { }
            }
            return found;
        }

        private static void Walk(string dir, int depth, List<string> found, HashSet<string> seen, DateTime deadline)
        {
            // Each level down lowers depth by one; at depth 0 only files are collected and
            // subdirectories are not opened.
            if (found.Count >= 60 || depth < 0 || DateTime.Now > deadline) return;
            try
            {
                if (seen.Contains(dir)) return;
                seen.Add(dir);
                // Files are listed one directory at a time, not recursively; recursion happens
                // through Walk.
                string[] files = Directory.GetFiles(dir, "*.pow");
                for (int i = 0; i < files.Length; i++)
                {
                    // Linear, case-insensitive check against a list that never exceeds 60 entries.
                    if (!ContainsIgnoreCase(found, files[i]))
                    {
                        found.Add(files[i]);
                        if (found.Count >= 60) return;
                    }
                }
                if (depth == 0) return;
                string[] subs = Directory.GetDirectories(dir);
                for (int i = 0; i < subs.Length; i++)
                {
                    if (DateTime.Now > deadline || found.Count >= 60) return;
                    string n = Path.GetFileName(subs[i]);
                    // Skips the Windows directory, dollar-prefixed directories and node_modules at
                    // any level.
                    if (n.Equals("Windows", StringComparison.OrdinalIgnoreCase)) continue;
                    if (n.StartsWith("$")) continue; // $Recycle.bin 等，进去了也很可能拒绝访问
                    if (n.Equals("node_modules", StringComparison.OrdinalIgnoreCase)) continue;
                    if (subs[i].Length > 190) continue; // 接近 MAX_PATH 的子树大概率含超长路径，遍历器整节点会摔
                    Walk(subs[i], depth - 1, found, seen, deadline);
                }
            }
            catch { /* 无权读取或路径过长，跳过这一支，别让一个坏目录炸掉整个枚举 */ }
        }

        private static bool ContainsIgnoreCase(List<string> list, string s)
        {
            // A plain ordinal, case-insensitive comparison; paths that differ only in spelling,
            // such as a trailing separator, count as different.
            for (int i = 0; i < list.Count; i++)
                if (string.Equals(list[i], s, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
