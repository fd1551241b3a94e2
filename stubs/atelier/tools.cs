// Stand-in for Windows' powercfg.exe and reg.exe (not the real tools), so the power-plan tool (Atelier)
// runs under Mono. stubs/atelier/setup.sh builds it with mcs and copies it under both names into a working
// folder; the name it runs under picks the tool. Plans are kept in Mono's registry (MONO_REGISTRY_PATH)
// under the PowerSchemes key that Core reads directly, and the output is the lines Core's parsers read.
// A .pow is this stand-in's own plain format: the scheme key written as .reg text, which /import and
// `reg load` read back; `reg import` reads the same format with full key names (used to seed a registry).
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;

static class Tools
{
    const string Power = @"SYSTEM\CurrentControlSet\Control\Power";
    const string Schemes = Power + @"\User\PowerSchemes", Settings = Power + @"\PowerSettings";
    const string Header = "Windows Registry Editor Version 5.00", Hklm = "HKEY_LOCAL_MACHINE";
    static readonly RegistryKey LM = Registry.LocalMachine;
    static readonly TextWriter Out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };

    static int Main(string[] a)
    {
        try
        {
            string cmd = a.Length > 0 ? a[0].ToLowerInvariant() : "";
            if (System.Reflection.Assembly.GetEntryAssembly().Location.EndsWith("reg.exe", StringComparison.OrdinalIgnoreCase)) return Reg(cmd, a);
            using (RegistryKey root = LM.CreateSubKey(Schemes)) return PowerCfg(cmd, a, root);
        }
        catch (Exception e) { return Fail("ERROR: " + e.Message); }
    }

    static int Fail(string msg)
    {
        Console.Error.WriteLine(msg);
        return 1;
    }

    static int PowerCfg(string cmd, string[] a, RegistryKey root)
    {
        string active = (root.GetValue("ActivePowerScheme") as string) ?? "";
        if (cmd == "/list")
        {
            foreach (string g in root.GetSubKeyNames()) Out.WriteLine(Line("Power Scheme GUID", g, root, g) + (g == active ? " *" : ""));
            return 0;
        }
        if (cmd == "/getactivescheme")
        {
            if (!Has(root, active)) return Fail("No active power scheme.");
            Out.WriteLine(Line("Power Scheme GUID", active, root, active));
            return 0;
        }
        if (cmd == "/duplicatescheme" && Has(root, a[1]))
        {
            using (RegistryKey src = root.OpenSubKey(a[1])) using (RegistryKey dst = root.CreateSubKey(a[2].ToLowerInvariant())) Copy(src, dst);
            return 0;
        }
        if (cmd == "/import")
        {
            string g = a[2].ToLowerInvariant();
            bool ok;
            using (RegistryKey dst = root.CreateSubKey(g)) ok = File.Exists(a[1]) && Read(a[1], dst, null);
            if (!ok) { root.DeleteSubKeyTree(g); return Fail("The file is not a valid power scheme file."); }
            return 0;
        }
        int gi = cmd == "/export" ? 2 : 1;
        if (a.Length <= gi || !Has(root, a[gi])) return Fail("Invalid Parameters -- the power scheme does not exist.");
        string s = a[gi].ToLowerInvariant();
        if (cmd == "/delete")
        {
            if (s == active) return Fail("The active power scheme cannot be deleted.");
            root.DeleteSubKeyTree(s);
            return 0;
        }
        using (RegistryKey k = root.OpenSubKey(s, true))
        {
            switch (cmd)
            {
                case "/query":
                    Out.WriteLine(Line("Power Scheme GUID", s, root, s));
                    foreach (string sub in k.GetSubKeyNames())
                        using (RegistryKey sk = k.OpenSubKey(sub))
                        {
                            Out.WriteLine(Line("  Subgroup GUID", sub, LM, Settings + "\\" + sub));
                            foreach (string set in sk.GetSubKeyNames())
                                Out.WriteLine(Line("    Power Setting GUID", set, LM, Settings + "\\" + sub + "\\" + set));
                        }
                    return 0;
                case "/setactive":
                    root.SetValue("ActivePowerScheme", s);
                    root.Flush();
                    return 0;
                case "/export":
                    StringBuilder sb = new StringBuilder(Header + "\r\n");
                    Dump(k, Hklm + "\\" + Schemes + "\\" + s, sb);
                    File.WriteAllText(a[1], sb.ToString());
                    return 0;
                case "/changename":
                    k.SetValue("FriendlyName", a[2]);
                    if (a.Length > 3) k.SetValue("Description", a[3]);
                    k.Flush();
                    return 0;
                case "/setacvalueindex":
                case "/setdcvalueindex":
                    using (RegistryKey known = LM.OpenSubKey(Settings + "\\" + a[2] + "\\" + a[3]))
                        if (known == null) return Fail("The power setting " + a[3] + " does not exist on this system.");
                    int v2 = int.Parse(a[4]);
                    using (RegistryKey st = k.CreateSubKey(a[2].ToLowerInvariant() + "\\" + a[3].ToLowerInvariant()))
                    {
                        st.SetValue(cmd == "/setacvalueindex" ? "ACSettingIndex" : "DCSettingIndex", v2, RegistryValueKind.DWord);
                        st.Flush();
                    }
                    return 0;
            }
        }
        return Fail("Invalid Parameters -- unknown command or missing arguments.");
    }

    static int Reg(string cmd, string[] a)
    {
        // Mono splits a command line as a shell does, so an unquoted "HKLM\KEY" arrives as "HKLMKEY".
        string name = a.Length > 1 ? System.Text.RegularExpressions.Regex.Replace(a[1], @"^(HKLM|HKEY_LOCAL_MACHINE)\\?", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase) : "";
        if (cmd == "import") return Read(a[1], LM, Hklm) ? 0 : Fail("ERROR: Error accessing the registry.");
        if (cmd == "unload" && name.Length > 0)
        {
            LM.DeleteSubKeyTree(name, false);
            return 0;
        }
        if (cmd == "load" && name.Length > 0)
        {
            bool ok;
            using (RegistryKey k = LM.CreateSubKey(name)) ok = Read(a[2], k, null);
            if (ok) return 0;
            LM.DeleteSubKeyTree(name, false);
            return Fail("ERROR: The system was unable to load the hive.");
        }
        return Fail("ERROR: Invalid syntax.");
    }

    static bool Has(RegistryKey root, string g)
    {
        if (g.Length == 0) return false;
        using (RegistryKey k = root.OpenSubKey(g.ToLowerInvariant())) return k != null;
    }

    // "Label: GUID  (name)", the name being the FriendlyName of key path under root.
    static string Line(string label, string g, RegistryKey root, string path)
    {
        string n = "";
        using (RegistryKey k = root.OpenSubKey(path)) if (k != null) n = (k.GetValue("FriendlyName") as string) ?? "";
        return label + ": " + g + "  (" + n + ")";
    }

    static void Copy(RegistryKey src, RegistryKey dst)
    {
        foreach (string v in src.GetValueNames()) dst.SetValue(v, src.GetValue(v), src.GetValueKind(v));
        dst.Flush();
        foreach (string s in src.GetSubKeyNames())
            using (RegistryKey a = src.OpenSubKey(s)) using (RegistryKey b = dst.CreateSubKey(s)) Copy(a, b);
    }

    static void Dump(RegistryKey k, string name, StringBuilder sb)
    {
        sb.Append("\r\n[" + name + "]\r\n");
        foreach (string v in k.GetValueNames())
        {
            object o = k.GetValue(v);
            sb.Append("\"" + v + "\"=" + (o is int ? "dword:" + ((int)o).ToString("x8") : "\"" + Convert.ToString(o).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"") + "\r\n");
        }
        foreach (string s in k.GetSubKeyNames())
            using (RegistryKey c = k.OpenSubKey(s)) Dump(c, name + "\\" + s, sb);
    }

    // Reads .reg text into target. Key names start with prefix (the first key's name when null), which
    // maps to target itself. A file without the header line or without keys is not valid.
    static bool Read(string path, RegistryKey target, string prefix)
    {
        string[] lines = File.ReadAllLines(path);
        if (lines.Length == 0 || lines[0].Trim() != Header) return false;
        RegistryKey cur = null;
        bool any = false;
        foreach (string raw in lines)
        {
            string l = raw.Trim();
            if (l.StartsWith("[") && l.EndsWith("]"))
            {
                string name = l.Substring(1, l.Length - 2);
                if (prefix == null) prefix = name;
                if (!(name + "\\").StartsWith(prefix + "\\")) return false;
                if (cur != null && cur != target) { cur.Flush(); cur.Close(); }
                string rel = name.Substring(prefix.Length).Trim('\\');
                cur = rel.Length == 0 ? target : target.CreateSubKey(rel);
                any = true;
            }
            else if (l.StartsWith("\"") && cur != null && l.Contains("\"="))
            {
                int eq = l.IndexOf("\"=");
                string v = l.Substring(eq + 2);
                if (v.StartsWith("dword:")) cur.SetValue(l.Substring(1, eq - 1), unchecked((int)Convert.ToUInt32(v.Substring(6), 16)), RegistryValueKind.DWord);
                else cur.SetValue(l.Substring(1, eq - 1), v.Substring(1, v.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\"));
            }
        }
        if (cur != null) { cur.Flush(); if (cur != target) cur.Close(); }
        return any;
    }
}
