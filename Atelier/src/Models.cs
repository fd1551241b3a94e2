/*
 * Data holders with no behaviour: settings carrying AC and DC values, groups of settings, plans, a
 * titled plan tree of groups, and an import result with counts and error text.
 */
using System.Collections.Generic;

namespace Atelier
{
    /// <summary>
    /// Strings default to "" rather than null, and Exists defaults to true.
    /// </summary>
    internal class SettingInfo { public string Guid=""; public string Name=""; public string Unit=""; public int AC, DC; public bool HasAC, HasDC; public bool Exists=true; }
    internal class GroupInfo { public string Guid=""; public string Name=""; public List<SettingInfo> Items = new List<SettingInfo>(); }
    internal class PlanInfo { public string Guid=""; public string Name=""; public bool Active; }
    internal class PlanTree
    {
        public string Title="", Guid="", Subtitle="";
        public int Count;
        public List<GroupInfo> Groups = new List<GroupInfo>();
        public bool FromFile;
    }

    /// <summary>
    /// Counts start at 0 and all message and error strings at "", so unset fields read as empty.
    /// </summary>
    internal class ImportReport
    {
        public bool Ok;
        public string Mode="", Guid="", Message="";
        public List<string> Details = new List<string>();
        public int Written, Locked, Missing;
        public bool Activated, ActivateFailed;
        public string ActivateError="";
        public bool RenameFailed;
        public string RenameError="";
    }
}
