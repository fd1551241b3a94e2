using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Atelier
{
    // The window: the state Canvas lays out and paints from, and the controller behind every id its
    // hit test reports. Core calls run on pool threads under the busy overlay and hand their results
    // back through BeginInvoke; dialogs open on the UI thread.
    internal class MainForm : Form
    {
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wp, int lp);

        // Layout, computed by Canvas.LayoutAll.
        public Rectangle headerR, btnClose, btnMax, btnMin, btnRefresh, dropCard, plansCard, rightCard, btnPick, btnFind, searchR;
        public Rectangle btnBack, btnImport, btnUse, btnExport, btnDel, btnAudit, btnReaudit, btnTree, busyRect, busyCancelR;
        public List<PlanRow> planRows = new List<PlanRow>();
        public List<SetRow> setRows = new List<SetRow>();
        public int plansScroll, plansMaxScroll, setScroll, setMaxScroll;
        // Model and view. A view is always a new PlanTree object, since the layout key hashes it;
        // plansVersion moves whenever plans changes.
        public List<PlanInfo> plans = new List<PlanInfo>();
        public int plansVersion;
        public string searchText = "", activeGuid = "", viewKind = "hero";
        public PlanTree view;
        public bool auditOpen;
        public AuditResult audit;
        public bool busy, importBusy;
        public volatile bool cancelling;
        public string busyText = "", toast;
        // Artwork (none ships, Canvas draws without it) and the bitmaps Canvas caches here.
        public Image bg, bgSoft, mascot;
        public Bitmap bgCompose, mascotScaled, busyLayer;
        public Size bgComposeSize;
        public int mascotScaledH;
        public string busyLayerKey;
        public string hoverId = "", pressId = "";
        public TextBox search;

        Canvas canvas;
        CatCursor cursor;
        string currentFilePath = "";
        int auditRun;
        System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer(), toastTimer = new System.Windows.Forms.Timer();

        public MainForm()
        {
            Text = "电源计划工坊";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1180, 760);
            MinimumSize = new Size(1060, 700);
            DoubleBuffered = true;
            BackColor = T.Deep;

            canvas = new Canvas(this);
            canvas.Dock = DockStyle.Fill;
            canvas.AllowDrop = true;
            canvas.DragEnter += (s, e) => { e.Effect = !busy && PowPath(e.Data) != null ? DragDropEffects.Copy : DragDropEffects.None; };
            canvas.DragDrop += (s, e) => { string p = PowPath(e.Data); if (!busy && p != null) OpenFile(p); };
            search = new TextBox();
            search.BorderStyle = BorderStyle.None;
            search.BackColor = Color.FromArgb(24, 31, 50);
            search.ForeColor = T.Ink;
            search.Font = T.F(13f);
            search.Visible = false;
            search.TextChanged += (s, e) => { searchText = search.Text; plansScroll = 0; canvas.Invalidate(); };
            canvas.Controls.Add(search);
            Controls.Add(canvas);

            // The spinner's angle follows the clock, so a tick repaints only its box: busyRect grown
            // by the ring's pen, which reaches past it, and the cancel button.
            tick.Interval = 33;
            tick.Tick += (s, e) =>
            {
                if (busy)
                {
                    Rectangle r = Rectangle.Inflate(busyRect, 8, 8);
                    canvas.Invalidate(busyCancelR.IsEmpty ? r : Rectangle.Union(r, busyCancelR));
                }
                if (cursor != null) cursor.SetRole(busy ? "busy" : hoverId.Length > 0 && hoverId != "header:drag" ? "pointer" : "default");
            };
            toastTimer.Interval = 2800;
            toastTimer.Tick += (s, e) => { toastTimer.Stop(); toast = null; canvas.Invalidate(); };

            Stream zip = typeof(MainForm).Assembly.GetManifestResourceStream("Atelier.cursor.zip");
            if (zip != null) cursor = new CatCursor(zip);
            Move += (s, e) => PlaceCursor(true);
            Resize += (s, e) => PlaceCursor(true);
            Activated += (s, e) => PlaceCursor(true);
            Deactivate += (s, e) => PlaceCursor(false);
            Shown += (s, e) =>
            {
                tick.Start();
                canvas.Focus();
                if (cursor != null) cursor.Start();
                PlaceCursor(true);
                Work("正在读取本机电源方案…", "读取失败", () => Core.ListPlans(), SetPlans);
            };
            FormClosed += (s, e) =>
            {
                tick.Stop();
                toastTimer.Stop();
                if (cursor != null) cursor.Dispose();
                foreach (Bitmap b in new Bitmap[] { bgCompose, mascotScaled, busyLayer }) if (b != null) b.Dispose();
            };
        }

        // The cursor overlay animates only over this window's client area while it is in front.
        void PlaceCursor(bool front)
        {
            if (cursor != null) cursor.SetRegion(front && WindowState != FormWindowState.Minimized ? RectangleToScreen(ClientRectangle) : Rectangle.Empty);
        }

        public void StartDrag()
        {
            // As Dlg does: the press becomes a drag of the (absent) caption.
            ReleaseCapture();
            SendMessage(Handle, 0xA1, 0x2, 0);
        }

        public void Act(string id)
        {
            // A click takes focus from the search box, so the wheel reaches Canvas where the system sends
            // it to the focused control.
            if (id != "search") canvas.Focus();
            int colon = id.IndexOf(':');
            string arg = colon > 0 ? id.Substring(colon + 1) : "";
            switch (id)
            {
                case "busycancel": cancelling = true; canvas.Invalidate(); return;
                case "header:close": Close(); return;
                case "header:max": WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; return;
                case "header:min": WindowState = FormWindowState.Minimized; return;
                case "header:refresh": Reload(); return;
                case "pick": PickFile(); return;
                case "find": FindFiles(); return;
                case "audit": StartAudit(); return;
                case "auditback": auditOpen = false; audit = null; auditRun++; setScroll = 0; canvas.Invalidate(); return;
                case "auditrowblock": Toast("评估打开时不能操作方案，请先返回"); return;
                case "search": search.Focus(); return;
                case "tree": if (activeGuid.Length == 0) Toast("没有读到当前启用的方案"); else ViewPlan(activeGuid); return;
                case "back": GoHero(); return;
                case "import": ImportFile(); return;
                case "use:disabled":
                case "use": UsePlan(view.Guid); return;
                case "export": ExportPlan(view.Guid); return;
                case "delete": DeletePlan(view.Guid); return;
            }
            if (id.StartsWith("plan:") || id.StartsWith("planview:")) ViewPlan(arg);
            else if (id.StartsWith("planuse:")) UsePlan(arg);
            else if (id.StartsWith("planexp:")) ExportPlan(arg);
            else if (id.StartsWith("pldel:")) DeletePlan(arg);
        }

        // Runs job on a pool thread under the busy overlay, then done with its result on the UI thread,
        // or shows the exception's message under failTitle.
        void Work<R>(string text, string failTitle, Func<R> job, Action<R> done)
        {
            busy = true;
            busyText = text;
            canvas.Invalidate();
            ThreadPool.QueueUserWorkItem(delegate
            {
                R r = default(R);
                Exception err = null;
                try { r = job(); }
                catch (Exception ex) { err = ex; }
                Ui(delegate
                {
                    busy = importBusy = cancelling = false;
                    canvas.Invalidate();
                    if (err != null) DialogRunner.Info(failTitle, "", err.Message);
                    else done(r);
                });
            });
        }

        void Ui(Action a)
        {
            try { if (!IsDisposed) BeginInvoke(a); }
            catch (InvalidOperationException) { }
        }

        void Toast(string text)
        {
            toast = text;
            toastTimer.Stop();
            toastTimer.Start();
            canvas.Invalidate();
        }

        void SetPlans(List<PlanInfo> list)
        {
            plans = list;
            activeGuid = "";
            foreach (PlanInfo p in list) if (p.Active) activeGuid = p.Guid;
            plansVersion++;
            canvas.Invalidate();
        }

        string NameOf(string guid)
        {
            foreach (PlanInfo p in plans) if (p.Guid == guid) return p.Name;
            return guid;
        }

        void ShowTree(PlanTree t, string kind)
        {
            view = t;
            viewKind = kind;
            auditOpen = false;
            audit = null;
            auditRun++;
            setScroll = 0;
            canvas.Invalidate();
        }

        void GoHero()
        {
            view = null;
            viewKind = "hero";
            setScroll = 0;
            canvas.Invalidate();
        }

        void Reload()
        {
            string guid = viewKind == "plan" && view != null ? view.Guid : "";
            Work("正在刷新本机电源方案…", "刷新失败", () =>
            {
                List<PlanInfo> list = Core.ListPlans();
                PlanInfo p = list.Find(x => x.Guid == guid);
                return Tuple.Create(list, p == null ? null : Core.LoadPlan(p.Guid, p.Name));
            }, r =>
            {
                SetPlans(r.Item1);
                if (guid.Length > 0)
                {
                    if (r.Item2 == null) GoHero();
                    else { view = r.Item2; canvas.Invalidate(); }
                }
                Toast("已刷新 · " + plans.Count + " 个方案");
            });
        }

        void ViewPlan(string guid)
        {
            string name = NameOf(guid);
            Work("正在读取「" + name + "」的设置…", "读取失败", () => Core.LoadPlan(guid, name), t =>
            {
                // The tree view does not show Subtitle, where LoadPlan says why it read nothing.
                if (t.Count == 0) Toast(t.Subtitle);
                ShowTree(t, "plan");
            });
        }

        void UsePlan(string guid)
        {
            if (guid == activeGuid) { Toast("这个方案已经启用"); return; }
            string name = NameOf(guid);
            Work("正在启用「" + name + "」…", "启用失败", () => { Core.Activate(guid); return Core.ListPlans(); }, list =>
            {
                SetPlans(list);
                Toast("已启用：" + name);
            });
        }

        void ExportPlan(string guid)
        {
            string name = NameOf(guid);
            using (SaveFileDialog d = new SaveFileDialog())
            {
                d.Title = "导出电源方案";
                d.Filter = "电源方案 (*.pow)|*.pow";
                d.FileName = Core.SafeFileName(name) + ".pow";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                string path = d.FileName;
                Work("正在导出「" + name + "」…", "导出失败", () => { Core.Export(path, guid); return path; }, p => Toast("已导出到 " + p));
            }
        }

        void DeletePlan(string guid)
        {
            string name = NameOf(guid);
            if (!DialogRunner.Confirm("删除电源方案", name, "删除后不能恢复。确定要删除「" + name + "」吗？")) return;
            Work("正在删除「" + name + "」…", "删除失败", () => { Core.Delete(guid); return Core.ListPlans(); }, list =>
            {
                SetPlans(list);
                if (view != null && view.Guid == guid) GoHero();
                Toast("已删除：" + name);
            });
        }

        void PickFile()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Title = "选择 .pow 文件";
                d.Filter = "电源方案 (*.pow)|*.pow|所有文件 (*.*)|*.*";
                if (d.ShowDialog(this) == DialogResult.OK) OpenFile(d.FileName);
            }
        }

        void FindFiles()
        {
            Work("正在查找本机的 .pow 文件…", "查找失败", () => Core.FindPowFiles(), list =>
            {
                string p = DialogRunner.Pick("本机的 .pow 文件", "在桌面、下载、文档和各盘根目录里找到 " + list.Count + " 个", list);
                if (p.Length > 0) OpenFile(p);
            });
        }

        static string PowPath(IDataObject data)
        {
            string[] files = data.GetData(DataFormats.FileDrop) as string[];
            if (files != null) foreach (string f in files) if (f.EndsWith(".pow", StringComparison.OrdinalIgnoreCase)) return f;
            return null;
        }

        void OpenFile(string path)
        {
            string err = "";
            Work("正在解析 " + Path.GetFileName(path) + " …", "无法打开这个文件", () => Core.ParseFile(path, out err), t =>
            {
                if (t == null) { DialogRunner.Info("无法打开这个文件", Path.GetFileName(path), err); return; }
                currentFilePath = path;
                ShowTree(t, "file");
            });
        }

        void ImportFile()
        {
            bool activate, ok;
            string name = DialogRunner.Input("导入为新方案", Path.GetFileName(currentFilePath), view.Title, "导入后立即启用", out activate, out ok);
            if (!ok) return;
            string path = currentFilePath;
            PlanTree tree = view;
            importBusy = true;
            Work("正在导入 " + Path.GetFileName(path) + " …", "导入失败", () =>
            {
                ImportReport rep = Core.ImportFile(path, tree, name, activate,
                    (done, total) => Ui(delegate { busyText = "正在逐项写入 " + done + " / " + total; canvas.Invalidate(); }), () => cancelling);
                return Tuple.Create(rep, Core.ListPlans());
            }, r =>
            {
                SetPlans(r.Item2);
                Report(r.Item1);
            });
        }

        void Report(ImportReport rep)
        {
            string body = rep.Message;
            if (rep.Ok) body += "\n写入 " + rep.Written + " 项 · 被锁定 " + rep.Locked + " 项 · 本机没有 " + rep.Missing + " 项";
            if (rep.RenameFailed) body += "\n改名失败：" + rep.RenameError;
            if (rep.Activated) body += "\n已启用新方案。";
            if (rep.ActivateFailed) body += "\n方案已建好，但启用失败：" + rep.ActivateError;
            // The dialog body holds about eight lines, so only the first details are listed.
            for (int i = 0; i < rep.Details.Count && i < 3; i++) body += "\n" + rep.Details[i];
            if (rep.Details.Count > 3) body += "\n……另有 " + (rep.Details.Count - 3) + " 条";
            Toast(rep.Ok ? "已导入为新方案：" + NameOf(rep.Guid) : "导入没有完成");
            DialogRunner.Info(rep.Ok ? "导入完成" : "导入没有完成", rep.Mode, body);
        }

        // Audits the tree on view (a plan or a file) or, from the hero view, the active plan; re-audit
        // takes the same target. It runs off the UI thread with audit null meanwhile ("正在分析…"), and a
        // result that arrives after the audit was closed or restarted is dropped.
        void StartAudit()
        {
            PlanTree t = viewKind == "hero" ? null : view;
            string guid = t == null ? activeGuid : t.Guid;
            if (t == null && guid.Length == 0) { Toast("没有读到当前启用的方案"); return; }
            string name = t == null ? NameOf(guid) : t.Title;
            bool isActive = (t == null || !t.FromFile) && guid == activeGuid;
            auditOpen = true;
            audit = null;
            setScroll = 0;
            int run = ++auditRun;
            canvas.Invalidate();
            ThreadPool.QueueUserWorkItem(delegate
            {
                AuditResult r = null;
                string err = "";
                try { r = AuditEngine.Evaluate(t ?? Core.LoadPlan(guid, name), isActive, CpuInfo.Read()); }
                catch (Exception ex) { err = ex.Message; }
                Ui(delegate
                {
                    if (run != auditRun) return;
                    if (r == null) { auditOpen = false; DialogRunner.Info("评估失败", name, err); }
                    else audit = r;
                    canvas.Invalidate();
                });
            });
        }
    }

    internal class PlanRow
    {
        public PlanInfo Plan;
        public Rectangle R, View, Use, Export, Del;
    }

    internal class SetRow
    {
        public bool IsGroup;
        public GroupInfo Group;
        public SettingInfo Setting;
        public Rectangle R;
    }
}
