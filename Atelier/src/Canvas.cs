/*
 * Paints the whole window on one control and turns mouse input into string action ids for the
 * owning form. All shared state lives on the MainForm instance `F`: each paint first runs
 * LayoutAll, which writes every card, button and row rectangle into `F`. The Draw* methods and Hit
 * then read those same rectangles, so drawing and hit-testing always agree. Mouse handlers store
 * the ids Hit returns in F.hoverId and F.pressId, map them back to rectangles through RectFor for
 * partial repaints, and pass an id to F.Act only when press and release land on the same target.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace Atelier
{
    // Immediate-mode painter. Every rectangle is computed once per layout key (size +
    // content state) and cached in MainForm, so hot paths (hover, animation) only repaint.
    internal class Canvas : Control
    {
        /// <summary>
        /// M is the outer margin and Gap the spacing between cards. LeftW is the fixed width of the
        /// left column. PlanRowH is the vertical stride of one plan row, and it is also the unit
        /// that plan-list scrolling snaps to, both in LayoutAll and in the wheel handler.
        /// </summary>
        const int M = 20, HeaderH = 76, LeftW = 372, Gap = 14, PlanRowH = 56;
        /// <summary>
        /// The owning form, which holds every rectangle, scroll offset, cached bitmap and piece of
        /// view state that this control reads and writes.
        /// </summary>
        MainForm F;
        public Canvas(MainForm f)
        {
            F = f;
            // With user painting, all painting in WM_PAINT and optimized double buffering, each
            // frame is composed off-screen and background erasing is skipped, so repeated partial
            // invalidations do not flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = T.Deep;
        }

        /// <summary>
        /// Holds the layout key from the last completed layout. A built key always contains the
        /// size separator, so it can never equal this starting value, and the first paint always
        /// performs a full layout.
        /// </summary>
        string lastLayoutKey = "";

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;

            // Layout has to run before any Draw call, because every Draw method and Hit reads the
            // rectangles that LayoutAll stores on the form.
            LayoutAll();
            // When the POW_TRACE environment variable is exactly "1", each paint appends
            // millisecond timings per section to a paint log. Environment.TickCount advances in
            // coarse steps, so short sections often show 0.
            bool trace = Environment.GetEnvironmentVariable("POW_TRACE") == "1";
            int t0 = Environment.TickCount;
            DrawBackground(g);
            int t1 = Environment.TickCount;
            DrawHeader(g);
            int t2 = Environment.TickCount;
            DrawDropCard(g);
            int t3 = Environment.TickCount;
            DrawPlansCard(g);
            int t4 = Environment.TickCount;
            // An open audit replaces both the hero and the tree views in the right card, whatever
            // viewKind holds.
            if (F.auditOpen) DrawAudit(g);
            else if (F.viewKind == "hero") DrawHero(g);
            else DrawTree(g);
            int t5 = Environment.TickCount;
            DrawBusy(g);
            DrawToast(g);
            int t6 = Environment.TickCount;
            if (trace)
            {
                // The log goes to a paint.log file under the local application-data folder. Each
                // line holds the total time, a split per section, and the size of the clip
                // rectangle that was repainted.
                string tp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PowAtelier2\\paint.log");
                LogFile.Append(tp, DateTime.Now.ToString("HH:mm:ss.fff") + " total=" + (t6 - t0) + " bg=" + (t1 - t0) + " head=" + (t2 - t1) + " drop=" + (t3 - t2) + " plans=" + (t4 - t3) + " right=" + (t5 - t4) + " overl=" + (t6 - t5) + " clip=" + e.ClipRectangle.Width + "x" + e.ClipRectangle.Height + "\r\n");
            }
        }

        /// <summary>
        /// Recomputes every rectangle only when the layout key changes. It sizes the header and the
        /// three cards, positions buttons, builds the visible plan rows and the setting rows,
        /// clamps both scroll offsets, and places the search TextBox. Hover and press changes are
        /// not part of the key, so they only repaint.
        /// </summary>
        void LayoutAll()
        {
            // The key joins the client size, plans version, search text, both scroll offsets, busy
            // flag, active plan GUID, view kind, the view's hash code, the audit flag and the
            // audit score and list counts. A change in any of these forces a new layout.
            string key = Width + "x" + Height + "|" + F.plansVersion + "|" + F.searchText + "|" + F.plansScroll + "|" + F.setScroll + "|" + F.busy + "|" + F.activeGuid + "|" + F.viewKind + "|" + (F.view == null ? "-" : F.view.GetHashCode().ToString()) + "|" + F.auditOpen + "|" + (F.audit == null ? "n" : F.audit.Score + ":" + F.audit.Goods.Count + ":" + F.audit.Bads.Count + ":" + F.audit.Mismatch.Count + ":" + F.audit.Tips.Count);
            // Unchanged key: the rectangles from the previous layout remain valid, so the method
            // returns without doing any work.
            if (key == lastLayoutKey) return; lastLayoutKey = key;

            int w = Width, h = Height;
            F.headerR = new Rectangle(M, M, w - M * 2, HeaderH);
            Rectangle h1 = F.headerR; int bw = 34, bh = 30;
            // The window buttons are placed right to left, each 34×30 and 2 px apart. Close sits
            // Gap pixels inside the header's right edge and is centred vertically in the header
            // height.
            F.btnClose = new Rectangle(h1.Right - Gap - bw, h1.Y + (HeaderH - bh) / 2, bw, bh);
            F.btnMax = new Rectangle(F.btnClose.X - bw - 2, F.btnClose.Y, bw, bh);
            F.btnMin = new Rectangle(F.btnMax.X - bw - 2, F.btnMax.Y, bw, bh);
            // Refresh is a larger 34×34 button that starts 46 px left of the minimize button. That
            // leaves a 12 px gap.
            F.btnRefresh = new Rectangle(F.btnMin.X - 46, h1.Y + 21, 34, 34);
            int top = h1.Bottom + Gap;
            int bottom = h - M;
            // The drop card has a fixed height of 236. The plans card takes all remaining height
            // below it, and the right card spans from the top of the drop card down to the bottom
            // margin.
            F.dropCard = new Rectangle(M, top, LeftW, 236);
            F.plansCard = new Rectangle(M, F.dropCard.Bottom + Gap, LeftW, bottom - F.dropCard.Bottom - Gap);
            F.rightCard = new Rectangle(M + LeftW + Gap, top, w - M * 2 - LeftW - Gap, bottom - top);

            // The pick and find buttons sit 64 px above the drop card's bottom edge, side by side
            // with a 10 px gap.
            Rectangle d = F.dropCard; int bY = d.Bottom - 42 - 22;
            F.btnPick = new Rectangle(d.X + 26, bY, 118, 40);
            F.btnFind = new Rectangle(F.btnPick.Right + 10, bY, 146, 40);

            Rectangle pc = F.plansCard;
            F.searchR = new Rectangle(pc.X + 18, pc.Y + 52, pc.Width - 36, 36);
            // The plan rows are rebuilt from scratch. Only rows that fit entirely inside the list
            // area are kept, so hit-testing can never reach a row that is partly hidden.
            F.planRows.Clear();
            // ys is where the list starts, 18 px below the search box, and areaBottom leaves a 16
            // px margin above the card's bottom edge. visH is the height available to rows.
            int ys = F.searchR.Bottom + 18, rh = PlanRowH, areaBottom = pc.Bottom - 16, visH = areaBottom - ys;
            List<PlanInfo> shown = FilteredPlans();
            // Counts whole rows that fit. The +4 allows for the last row not needing its trailing
            // 4 px gap. Example: visH 300 gives 304 / 56 = 5 rows, and the Math.Max keeps the
            // count at 1 or more.
            int visCount = Math.Max(1, (visH + 4) / rh);
            // The largest scroll offset in rows and then in pixels. Example: 8 filtered plans with
            // 5 visible gives maxOff 3 and plansMaxScroll 168.
            int maxOff = Math.Max(0, shown.Count - visCount);
            F.plansMaxScroll = maxOff * rh;
            // The offset is clamped into range first, so filtering or resizing never leaves the
            // list scrolled past its end.
            if (F.plansScroll < 0) F.plansScroll = 0; if (F.plansScroll > F.plansMaxScroll) F.plansScroll = F.plansMaxScroll;
            // The offset is then snapped down to a whole row, so the first visible row always
            // aligns with the top of the list. Example: 130 becomes (130 / 56) × 56 = 112.
            F.plansScroll = (F.plansScroll / rh) * rh;
            for (int i = 0; i < shown.Count; i++)
            {
                PlanRow pr = new PlanRow(); pr.Plan = shown[i];
                // Each row is placed at its unscrolled slot minus the scroll offset. Its rectangle
                // is 4 px shorter than the stride, which gives a gap between rows.
                int y = ys + i * rh - F.plansScroll;
                pr.R = new Rectangle(pc.X + 12, y, pc.Width - 26, rh - 4);
                // The four 26 px action icons sit 30 px apart in a 120 px strip ending 4 px inside
                // the row. The view icon is leftmost and the delete icon rightmost.
                int x0 = pr.R.Right - 4 - 120;
                pr.View = new Rectangle(x0, pr.R.Y + (pr.R.Height - 26) / 2, 26, 26);
                pr.Use = new Rectangle(x0 + 30, pr.View.Y, 26, 26);
                pr.Export = new Rectangle(x0 + 60, pr.View.Y, 26, 26);
                pr.Del = new Rectangle(x0 + 90, pr.View.Y, 26, 26);
                // A row is kept only if its top is at ys or below (one pixel of tolerance) and its
                // bottom is at areaBottom or above. Rows outside that range are discarded even
                // though their rectangles were built.
                if (y >= ys - 1 && y + rh - 4 <= areaBottom) F.planRows.Add(pr);
            }

            Rectangle c = F.rightCard; int bx = c.X + 22, by = c.Y + 24;
            F.btnBack = new Rectangle(bx, by, 34, 34);
            // Every right-card action button is reset to empty here. Only the branch for the
            // current mode sets the buttons it needs, and Hit and the Draw methods skip empty
            // rectangles.
            F.btnImport = F.btnUse = F.btnExport = F.btnDel = F.btnAudit = F.btnReaudit = Rectangle.Empty;
            if (F.auditOpen)
            {
                F.btnTree = Rectangle.Empty;
                F.setRows.Clear();
                // The visible audit height matches the clipped view in DrawAudit: the card height
                // minus a 120 px header band and a 16 px bottom margin.
                int aVis = c.Height - 120 - 16;
                F.setMaxScroll = Math.Max(0, AuditContentHeight() - aVis);
                if (F.setScroll < 0) F.setScroll = 0;
                if (F.setScroll > F.setMaxScroll) F.setScroll = F.setMaxScroll;
                // Re-audit is the only action button in the audit view. It sits top right, 26 px
                // in from the card's right edge.
                F.btnReaudit = new Rectangle(c.Right - 26 - 96, c.Y + 22, 96, 34);
            }
            else if (F.viewKind == "hero")
            {
                // The tree button sits 88 px above the card bottom, and the audit button sits 52
                // px above it, at the same x and width.
                int xb = c.X + 44, yb = c.Bottom - 44 - 44;
                F.btnTree = new Rectangle(xb, yb, 232, 44);
                F.btnAudit = new Rectangle(xb, yb - 52, 232, 44);
                F.setRows.Clear(); F.setMaxScroll = 0;
            }
            else
            {
                F.btnTree = Rectangle.Empty;
                int rx = c.Right - 26, by2 = c.Y + 22, bh2 = 36;
                // Action buttons are packed right to left, with rx tracking the left edge of the
                // next free slot. A file view gets one 150 px import button. A plan view gets
                // delete, export and use, each 80 px wide with 8 px gaps. The audit button then
                // takes the next slot in both cases.
                if (F.viewKind == "file") { F.btnImport = new Rectangle(rx - 150, by2, 150, bh2); rx = F.btnImport.X - 10; }
                else
                {
                    F.btnDel = new Rectangle(rx - 80, by2, 80, bh2); rx = F.btnDel.X - 8;
                    F.btnExport = new Rectangle(rx - 80, by2, 80, bh2); rx = F.btnExport.X - 8;
                    F.btnUse = new Rectangle(rx - 80, by2, 80, bh2); rx = F.btnUse.X - 8;
                }
                F.btnAudit = new Rectangle(rx - 80, by2, 80, bh2);
                F.setRows.Clear();
                // arow is the visible list area below the AC/DC column headings. DrawTree rebuilds
                // the same rectangle for clipping, and Hit uses the same top and bottom offsets.
                Rectangle arow = new Rectangle(c.X + M, c.Y + 128, c.Width - M * 2, c.Height - 128 - 16);
                int y2 = arow.Y, idx = 0;
                if (F.view != null)
                {
                    foreach (GroupInfo gr in F.view.Groups)
                    {
                        // Group headers are 40 px tall and setting rows 56 px. idx is the running
                        // offset from the list top, so rows are first laid out as if the list were
                        // unscrolled.
                        SetRow sr = new SetRow(); sr.IsGroup = true; sr.Group = gr; sr.R = new Rectangle(arow.X, y2 + idx, arow.Width, 40); F.setRows.Add(sr); idx += 40;
                        foreach (SettingInfo si in gr.Items)
                        {
                            SetRow r2 = new SetRow(); r2.Group = gr; r2.Setting = si; r2.R = new Rectangle(arow.X, y2 + idx, arow.Width, 56); F.setRows.Add(r2); idx += 56;
                        }
                        // An 8 px gap follows each group. Example: two groups with 3 and 1 items
                        // give 40 + 168 + 8 + 40 + 56 + 8 = 320 px of content.
                        idx += 8;
                    }
                }
                // How far the content runs past the visible area. With 320 px of content and a 250
                // px area, the maximum scroll is 70, and content that fits gives 0.
                F.setMaxScroll = Math.Max(0, idx - arow.Height);
                if (F.setScroll > F.setMaxScroll) F.setScroll = F.setMaxScroll;
                for (int i = 0; i < F.setRows.Count; i++)
                {
                    // The scroll is subtracted only after every row is built, so each stored
                    // rectangle is already in screen coordinates. That screen Y is also part of
                    // the setting hover ids.
                    Rectangle rr = F.setRows[i].R; rr.Y -= F.setScroll; F.setRows[i].R = rr;
                }
            }

            // The native TextBox is moved only when it is hidden or its bounds differ from the
            // spot inside the search field (38 px in to clear the search icon, 9 px down).
            // Otherwise the child control is left alone.
            if (!F.search.Visible || F.search.Bounds != new Rectangle(F.searchR.X + 38, F.searchR.Y + 9, F.searchR.Width - 52, 20))
            {
                F.search.Bounds = new Rectangle(F.searchR.X + 38, F.searchR.Y + 9, F.searchR.Width - 52, 20);
                F.search.Visible = true;
            }
        }

        /// <summary>
        /// Returns the plans that match the trimmed, lower-cased search text, keeping their
        /// original order. An empty or null query returns every plan. The name is lower-cased
        /// before the substring test, and the GUID is tested as stored.
        /// </summary>
        List<PlanInfo> FilteredPlans()
        {
            string s = (F.searchText ?? "").Trim().ToLowerInvariant(); List<PlanInfo> o = new List<PlanInfo>();
            foreach (PlanInfo p in F.plans) if (s.Length == 0 || p.Name.ToLowerInvariant().Contains(s) || p.Guid.Contains(s)) o.Add(p);
            return o;
        }

        // Backdrop composed once per client size and blitted as one image.
        void DrawBackground(Graphics g)
        {
            Rectangle rc = ClientRectangle;
            // A client area under 2 px in either direction draws nothing and leaves the cached
            // backdrop unchanged.
            if (rc.Width < 2 || rc.Height < 2) return;
            if (F.bgCompose == null || F.bgComposeSize != rc.Size)
            {
                // The previous bitmap is disposed before it is replaced, so resizing does not pile
                // up GDI+ bitmaps. Any exception from disposal is ignored.
                if (F.bgCompose != null) { try { F.bgCompose.Dispose(); } catch { } }
                F.bgCompose = new Bitmap(rc.Width, rc.Height, PixelFormat.Format32bppPArgb);
                using (Graphics bg = Graphics.FromImage(F.bgCompose))
                {
                    bg.SmoothingMode = SmoothingMode.AntiAlias;
                    bg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    bg.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    using (SolidBrush b = new SolidBrush(T.Deep)) bg.FillRectangle(b, rc);
                    if (F.bg != null)
                    {
                        // Scales the image to cover the client area while keeping its aspect
                        // ratio, by taking the larger of the two scale factors. Example: a
                        // 1200×800 client and a 1920×1080 image give s = max(0.625, 0.741), so the
                        // image is drawn at 1422×800.
                        float s = Math.Max((float)rc.Width / F.bg.Width, (float)rc.Height / F.bg.Height);
                        int nw = (int)(F.bg.Width * s), nh = (int)(F.bg.Height * s);
                        // Centres the scaled image, so any overflow is cropped evenly. In the
                        // example above, x = (1200 − 1422) / 2 = −111, which trims about 111 px
                        // from each side.
                        Rectangle dest = new Rectangle((rc.Width - nw) / 2, (rc.Height - nh) / 2, nw, nh);
                        if (F.bgSoft != null) bg.DrawImage(F.bgSoft, dest);
                        else bg.DrawImage(F.bg, dest);
                        // A vertical dark gradient, more opaque toward the bottom, plus a wide
                        // dark glow below the bottom edge, darken the photo so the glass cards and
                        // text stay readable.
                        using (LinearGradientBrush v = new LinearGradientBrush(rc, Color.FromArgb(86, 6, 10, 18), Color.FromArgb(132, 4, 7, 13), 90f))
                            bg.FillRectangle(v, rc);
                        T.Glow(bg, rc.Width / 2, rc.Height + 120, (int)(rc.Width * 0.75f), Color.FromArgb(60, 2, 4, 8), 150);
                    }
                    // These two coloured glows are drawn whether or not a background image exists.
                    // One is blue at the top right and one teal at the bottom left.
                    T.Glow(bg, rc.Width - 180, 120, 460, Color.FromArgb(64, 80, 150, 255), 80);
                    T.Glow(bg, 120, rc.Height - 40, 420, Color.FromArgb(64, 60, 205, 195), 70);
                }
                F.bgComposeSize = rc.Size;
            }
            // The size is stored only after composing finishes. Each later paint at this size just
            // copies the cached bitmap at the origin.
            g.DrawImageUnscaled(F.bgCompose, 0, 0);
        }

        void DrawHeader(Graphics g)
        {
            Rectangle h = F.headerR;
            T.Glass(g, h, 18, 6);
            // Logo (rounded square + cyan power glyph).
            Rectangle lg = new Rectangle(h.X + 18, h.Y + 16, 44, 44);
            T.FillRound(g, lg, 12, Color.FromArgb(255, 30, 40, 64));
            T.StrokeRound(g, lg, 12, Color.FromArgb(90, 120, 235, 220), 1f);
            T.Icon(g, "power", Rectangle.Inflate(lg, -11, -11), T.Cyan);
            T.Txt(g, "电源计划工坊", new Rectangle(h.X + 76, h.Y + 14, 260, 26), T.FB(21f), T.Ink);
            T.Txt(g, "POWER PLAN ATELIER", new Rectangle(h.X + 77, h.Y + 40, 300, 20), T.F(11.5f), Color.FromArgb(120, 132, 166), TextFormatFlags.VerticalCenter);
            // status pills
            Rectangle pa = new Rectangle(h.Right - 470, h.Y + 24, 96, 28);
            // The first status pill, 96 px wide, starts 470 px left of the header's right edge.
            // The plan-count pill follows 8 px to its right.
            T.FillRound(g, pa, 14, Color.FromArgb(40, 60, 220, 190)); T.StrokeRound(g, pa, 14, Color.FromArgb(80, 90, 235, 210), 1f);
            T.Icon(g, "shield", new Rectangle(pa.X + 8, pa.Y + 6, 16, 16), T.Cyan);
            T.Txt(g, "管理员权限", new Rectangle(pa.X + 26, pa.Y, 68, 28), T.F(12f), Color.FromArgb(190, 240, 232));
            Rectangle pc = new Rectangle(pa.Right + 8, pa.Y, 96, 28);
            T.FillRound(g, pc, 14, Color.FromArgb(28, 36, 58));
            T.Txt(g, F.plans.Count + " 个方案", pc, T.F(12f), T.InkDim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // icon buttons
            DrawIconBtn(g, F.btnRefresh, "refresh", "header:refresh", Color.FromArgb(60, 20, 27, 44));
            // The window buttons pass Color.Empty, so they get no permanent plate and show a fill
            // only on hover.
            DrawIconBtn(g, F.btnMin, "min", "header:min", Color.Empty);
            DrawIconBtn(g, F.btnMax, "max", "header:max", Color.Empty);
            DrawIconBtn(g, F.btnClose, "close", "header:close", Color.Empty);
        }
        /// <summary>
        /// Draws one square icon button. Given a plate colour, it always gets a rounded plate and
        /// outline, lighter when hovered. Without one, only hover adds a fill. An empty rectangle
        /// draws nothing.
        /// </summary>
        void DrawIconBtn(Graphics g, Rectangle r, string icon, string id, Color bg)
        {
            if (r.IsEmpty) return;
            // The id must match what Hit returns for this area, since hover is detected by plain
            // string equality with F.hoverId.
            bool hot = F.hoverId == id;
            if (bg != Color.Empty)
            {
                T.FillRound(g, r, 10, hot ? Color.FromArgb(80, 40, 70, 110) : bg);
                T.StrokeRound(g, r, 10, Color.FromArgb(56, 120, 180, 235), 1f);
            }
            else if (hot) T.FillRound(g, r, 8, Color.FromArgb(46, 90, 130, 190));
            // Only the close button changes its icon to the danger colour on hover. All other
            // icons stay dim.
            Color cl = (id == "header:close" && hot) ? T.Danger : T.InkDim;
            T.Icon(g, icon, Rectangle.Inflate(r, -8, -8), cl);
        }

        /// <summary>
        /// Draws the drop-target card: a dashed rounded frame inset 16 px, a centred upload badge,
        /// three centred text lines, and the pick and find buttons at the rectangles set by
        /// LayoutAll.
        /// </summary>
        void DrawDropCard(Graphics g)
        {
            Rectangle c = F.dropCard;
            T.Glass(g, c, 18, 8);
            // The dashed frame has a 4-on, 3-off pattern in pen-width units.
            Rectangle dz = Rectangle.Inflate(c, -16, -16);
            using (GraphicsPath p = T.Round(dz, 14)) using (Pen pen = new Pen(Color.FromArgb(90, 110, 245, 220), 1.4f) { DashStyle = DashStyle.Dash, DashPattern = new float[] { 4, 3 } }) g.DrawPath(pen, p);
            Rectangle up = new Rectangle(c.X + (c.Width - 54) / 2, c.Y + 34, 54, 54);
            T.FillRound(g, up, 27, Color.FromArgb(60, 32, 44, 68)); T.StrokeRound(g, up, 27, Color.FromArgb(90, 120, 240, 220), 1f);
            T.Icon(g, "up", Rectangle.Inflate(up, -15, -15), T.Cyan);
            T.Txt(g, "把 .pow 拖到这里", new Rectangle(c.X + 16, c.Y + 100, c.Width - 32, 28), T.FB(19f), T.Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            T.Txt(g, "powercfg /export 导出的电源方案文件", new Rectangle(c.X + 16, c.Y + 128, c.Width - 32, 20), T.F(12.5f), T.InkDim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            T.Txt(g, "拖入后立即解析并生成可视化预览", new Rectangle(c.X + 16, c.Y + 148, c.Width - 32, 20), T.F(12.5f), Color.FromArgb(110, 140, 170, 210), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // Pick is drawn as the primary (gradient) button and find as a secondary one. Their
            // ids match the "pick" and "find" strings that Hit returns.
            DrawButton(g, F.btnPick, "选择文件", "file", "pick", true, false);
            DrawButton(g, F.btnFind, "查找本机 .pow", "search", "find", false, false);
        }

        /// <summary>
        /// Draws the plan list from F.planRows, so only rows LayoutAll kept as fully visible
        /// appear. The filtered list is fetched again only for the count badge and the empty-result
        /// message.
        /// </summary>
        void DrawPlansCard(Graphics g)
        {
            Rectangle c = F.plansCard; T.Glass(g, c, 18, 6);
            T.Txt(g, "本机电源方案", new Rectangle(c.X + 18, c.Y + 16, 200, 26), T.FB(15.5f), T.Ink);
            List<PlanInfo> shown = FilteredPlans();
            // The badge shows the plain total when no filter removes anything, and "shown / total"
            // otherwise, for example "3 / 12".
            string cnt = (shown.Count == F.plans.Count) ? F.plans.Count.ToString() : (shown.Count + " / " + F.plans.Count);
            Rectangle cp = new Rectangle(c.Right - 18 - 34, c.Y + 16, 34, 20);
            T.FillRound(g, cp, 10, Color.FromArgb(36, 46, 70));
            T.Txt(g, cnt, cp, T.F(11.5f), T.InkDim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            Rectangle sr = F.searchR; T.FillRound(g, sr, 10, Color.FromArgb(24, 31, 50)); T.StrokeRound(g, sr, 10, Color.FromArgb(56, 120, 160, 210), 1f);
            T.Icon(g, "search", new Rectangle(sr.X + 10, sr.Y + 9, 18, 18), T.InkFaint);

            // Clip to the list region so hover / scrolled rows never cover header or search.
            GraphicsState gsPl = g.Save();
            // The clip height is kept at 1 or more, so a very short card still produces a valid
            // clip rectangle.
            g.SetClip(new Rectangle(c.X + 6, F.searchR.Bottom + 10, c.Width - 12, Math.Max(1, (c.Bottom - 10) - (F.searchR.Bottom + 10))));
            foreach (PlanRow pr in F.planRows)
            {
                // Skips rows that end at or above 12 px below the search box. Such a row would lie
                // entirely in the search area.
                Rectangle r = pr.R; if (r.Bottom <= F.searchR.Bottom + 12) continue;
                bool hot = F.hoverId == "plan:" + pr.Plan.Guid;
                // A row counts as selected only while a plan, not a file, is open and its GUID
                // matches the open view. Selection styling replaces the hover fill.
                bool sel = F.view != null && F.viewKind == "plan" && F.view.Guid == pr.Plan.Guid;
                if (sel) T.FillRound(g, r, 12, Color.FromArgb(52, 40, 150, 150));
                else if (hot) T.FillRound(g, r, 12, Color.FromArgb(34, 90, 150, 210));
                if (sel) T.StrokeRound(g, r, 12, Color.FromArgb(120, 90, 240, 215), 1f);
                int dx = r.X + 16, dy = r.Y + r.Height / 2;
                // The status dot is cyan with an extra glow for the active plan and grey for the
                // others.
                using (SolidBrush eb = new SolidBrush(pr.Plan.Active ? T.Cyan : Color.FromArgb(80, 100, 120, 150)))
                    g.FillEllipse(eb, dx - 4, dy - 4, 8, 8);
                if (pr.Plan.Active) T.Glow(g, dx, dy, 14, Color.FromArgb(70, 97, 245, 216), 60);
                // Name and GUID text stop 132 px short of the row's right edge, which leaves room
                // for the 120 px action strip.
                T.Txt(g, pr.Plan.Name, new Rectangle(r.X + 32, r.Y + 3, r.Width - 32 - 132, 24), T.FB(14.5f), T.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                T.Txt(g, pr.Plan.Guid, new Rectangle(r.X + 32, r.Y + 26, r.Width - 32 - 132, 18), T.F(11.0f), Color.FromArgb(110, 124, 158), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                DrawMini(g, pr.View, "eye", "planview:" + pr.Plan.Guid, Color.FromArgb(150, 240, 220));
                DrawMini(g, pr.Use, "power", "planuse:" + pr.Plan.Guid, Color.FromArgb(150, 210, 235));
                DrawMini(g, pr.Export, "down", "planexp:" + pr.Plan.Guid, Color.FromArgb(160, 190, 225));
                DrawMini(g, pr.Del, "trash", "pldel:" + pr.Plan.Guid, Color.FromArgb(200, 140, 160));
            }
            g.Restore(gsPl);
            // scrollbar for the plan list
            if (F.plansMaxScroll > 0)
                DrawScrollbar(g, new Rectangle(c.Right - 8, F.searchR.Bottom + 18, 4, (c.Bottom - 16) - (F.searchR.Bottom + 18)), F.plansScroll, F.plansMaxScroll);
            // When the filter matches nothing, a centred message appears just below the search
            // box.
            if (shown.Count == 0) T.Txt(g, "没有匹配的方案", new Rectangle(c.X, F.searchR.Bottom + 34, c.Width, 24), T.F(12.5f), T.InkFaint, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        /// <summary>
        /// Draws one 26 px row action icon, with a hover fill when its id is the hovered one.
        /// </summary>
        void DrawMini(Graphics g, Rectangle r, string icon, string id, Color c)
        {
            if (r.IsEmpty) return;
            // While the form is busy, the "use" icon is drawn greyed out. The other row icons keep
            // their colours.
            bool busyLock = id.StartsWith("planuse:") && F.busy;
            if (F.hoverId == id) T.FillRound(g, r, 8, Color.FromArgb(48, 90, 140, 200));
            T.Icon(g, icon, Rectangle.Inflate(r, -7, -7), busyLock ? Color.FromArgb(70, 80, 100) : c);
        }

        /// <summary>
        /// Draws a vertical scrollbar whose thumb size reflects how much content is visible.
        /// Nothing is drawn when there is nothing to scroll or the track is 10 px tall or less.
        /// </summary>
        void DrawScrollbar(Graphics g, Rectangle track, int scroll, int max)
        {
            if (max <= 0 || track.Height <= 10) return;
            T.FillRound(g, track, 2, Color.FromArgb(26, 200, 220, 255));
            // The thumb is track² / (track + max), with a minimum of 28. Example: a 400 px track
            // and max 168 give 160000 / 568 = 281 px.
            int thumb = Math.Max(28, (int)((float)track.Height * track.Height / (track.Height + max)));
            // The thumb's travel is the track minus the thumb, scaled by scroll / max. With the
            // figures above and scroll 84, the thumb sits (119 × 84) / 168 = 59 px down the track.
            int ty = track.Y + (int)((float)(track.Height - thumb) * scroll / max);
            T.FillRound(g, new Rectangle(track.X, ty, track.Width, thumb), 2, Color.FromArgb(90, 130, 240, 220));
        }

        /// <summary>
        /// Draws the welcome view: an optional mascot image anchored to the bottom right, a heading
        /// and body text, three numbered steps, and the tree and audit buttons.
        /// </summary>
        void DrawHero(Graphics g)
        {
            Rectangle c = F.rightCard; T.Glass(g, c, 20, 10);
            // Mascot first, then the text drawn over it.
            if (F.mascot != null)
            {
                // The mascot is 62% of the card height, capped at 460 px, and its width follows
                // the image aspect. It is placed 6 px from the right edge and 2 px from the
                // bottom.
                int mh = Math.Min((int)(c.Height * 0.62f), 460);
                int mw = (int)(mh * ((float)F.mascot.Width / F.mascot.Height));
                Rectangle mr = new Rectangle(c.Right - mw - 6, c.Bottom - mh - 2, mw, mh);
                // The scaled copy is rebuilt only when the target height or width changes. Other
                // paints copy the cached bitmap without resampling.
                if (F.mascotScaled == null || F.mascotScaledH != mh || F.mascotScaled.Width != mw)
                {
                    if (F.mascotScaled != null) { try { F.mascotScaled.Dispose(); } catch { } }
                    F.mascotScaled = new Bitmap(mw, mh, PixelFormat.Format32bppPArgb);
                    using (Graphics ms = Graphics.FromImage(F.mascotScaled))
                    {
                        ms.SmoothingMode = SmoothingMode.AntiAlias;
                        ms.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        ms.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        using (ImageAttributes ia = new ImageAttributes())
                        {
                            // A default identity matrix with Matrix33 set to 0.98 keeps the
                            // colours and scales alpha to 98%, so the mascot is very slightly
                            // translucent.
                            ColorMatrix cm = new ColorMatrix(); cm.Matrix33 = 0.98f;
                            ia.SetColorMatrix(cm, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                            ms.DrawImage(F.mascot, new Rectangle(0, 0, mw, mh), 0, 0, F.mascot.Width, F.mascot.Height, GraphicsUnit.Pixel, ia);
                        }
                    }
                    F.mascotScaledH = mh;
                }
                g.DrawImageUnscaled(F.mascotScaled, mr.X, mr.Y);
            }
            int tw = c.Width - 40;
            // With a mascot, the text width is capped at 320 px less than the card width, which
            // keeps the text out of the image's usual area.
            if (F.mascot != null) tw = Math.Min(tw, c.Width - 320);
            int x = c.X + 44, y = c.Y + 70;
            T.Txt(g, "I M P O R T   ·   P R E V I E W   ·   A P P L Y", new Rectangle(x, y, tw, 20), T.F(11.5f), Color.FromArgb(120, 200, 230, 225), TextFormatFlags.VerticalCenter);
            T.Txt(g, "把一份电源方案", new Rectangle(x, y + 30, tw, 46), T.FB(34f), T.Ink);
            T.Txt(g, "读成可以看懂的结构", new Rectangle(x, y + 76, tw, 46), T.FB(34f), T.Cyan);
            string body = "拖入 .pow 后，工坊会读出方案名、子组与每一项交流/直流设置，逐项写入新方案；也能直接浏览本机已有方案的完整设置树。";
            T.TxtWrap(g, body, new Rectangle(x, y + 136, Math.Min(tw, 520), 76), T.F(13.5f), T.InkDim);
            string[] steps = { "拖入或搜索 .pow 文件，自动解析配置单元", "逐组核对设置项，被组策略锁定的条目会单独标出", "一键导入为独立方案，可选择立即启用" };
            // Each step line is 34 px below the previous one, with a two-digit badge ("01", "02",
            // …) drawn in a 20 px circle.
            for (int i = 0; i < steps.Length; i++)
            {
                int sy = y + 226 + i * 34;
                Rectangle num = new Rectangle(x, sy + 1, 20, 20);
                T.FillRound(g, num, 10, Color.FromArgb(52, 40, 200, 180));
                T.Txt(g, (i + 1).ToString("00"), num, T.F(11f), Color.FromArgb(180, 235, 228), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                T.Txt(g, steps[i], new Rectangle(x + 30, sy, tw - 30, 22), T.F(13f), Color.FromArgb(186, 198, 226), TextFormatFlags.VerticalCenter);
            }
            DrawButton(g, F.btnTree, "查看当前方案的设置树", "eye", "tree", true, false);
            // The audit button is drawn only when the hero layout gave it a rectangle.
            if (!F.btnAudit.IsEmpty)
                DrawButton(g, F.btnAudit, "评估当前电源方案", "", "audit", false, false);
        }

        // ---------------------------------------------------------------- audit
        int AuditSectionHeight(int count)
        {
            // Height of one audit list section: a 34 px title band, 72 px per item and a 10 px
            // tail. An empty section takes no space, matching DrawAuditSection, which draws
            // nothing for it.
            if (count <= 0) return 0;
            return 34 + count * 72 + 10;
        }
        /// <summary>
        /// Total scrollable height of the audit view. LayoutAll uses it to compute F.setMaxScroll
        /// while the audit is open.
        /// </summary>
        int AuditContentHeight()
        {
            AuditResult a = F.audit;
            // Before results exist, a fixed 220 px is reported, which is less than the visible
            // area in most layouts, so no scrolling is offered.
            if (a == null) return 220;
            // 116 px for the verdict card (100 px plus gap) and 92 px for the CPU card (78 px plus
            // gap), matching the values their Draw methods return.
            int h = 116 + 92; // cpu card + verdict
            h += AuditSectionHeight(a.Goods.Count);
            h += AuditSectionHeight(a.Bads.Count);
            h += AuditSectionHeight(a.Mismatch.Count);
            h += AuditSectionHeight(a.Tips.Count);
            // Example: 3 good items and 2 bad items, with the other lists empty, give 208 + 260 +
            // 188 + 20 = 676 px.
            return h + M;
        }

        /// <summary>
        /// Draws the audit view inside the right card: the fixed header with back and re-audit
        /// buttons, then a clipped and scrolled stack of CPU card, verdict card and four item
        /// sections. setScroll doubles as the audit scroll position.
        /// </summary>
        void DrawAudit(Graphics g)
        {
            Rectangle c = F.rightCard; T.Glass(g, c, 20, 10);
            DrawIconBtn(g, F.btnBack, "back", "auditback", Color.FromArgb(60, 20, 27, 44));
            T.TxtS(g, "电源评估", new Rectangle(c.X + 68, c.Y + 16, 220, 34), T.FB(23f), T.Ink, StringAlignment.Near);
            AuditResult a = F.audit;
            // While F.audit is null, the subtitle shows a progress message instead of the plan
            // name and active state.
            string sub = a == null ? "正在读取处理器信息并逐项比对…" : a.PlanName + (a.IsActive ? " · 当前启用" : " · 当前未启用");
            T.TxtS(g, sub, new Rectangle(c.X + 68, c.Y + 52, c.Width - 260 - 100, 20), T.F(11.5f), Color.FromArgb(120, 134, 168), StringAlignment.Near, true, false);
            if (!F.btnReaudit.IsEmpty)
                DrawButton(g, F.btnReaudit, "重新分析", "", "audit", false, false);
            using (Pen hr = new Pen(Color.FromArgb(34, 130, 170, 220))) g.DrawLine(hr, c.X + 22, c.Y + 104, c.Right - 22, c.Y + 104);

            // The clipped content area. It must match the 120 px top and 16 px bottom offsets
            // LayoutAll used for setMaxScroll, or the scroll range and drawn content would
            // disagree.
            Rectangle view = new Rectangle(c.X + M, c.Y + 120, c.Width - M * 2, c.Height - 120 - 16);
            GraphicsState gs = g.Save(); g.SetClip(view);
            if (a == null)
            {
                T.TxtS(g, "正在分析…", view, T.F(13f), T.InkFaint, StringAlignment.Center);
            }
            else
            {
                int x = c.X + 24, w = c.Width - 48;
                // Content starts 4 px below the view top and moves up by the current scroll. Rows
                // above the clip are still drawn but do not show.
                int y = view.Y + 4 - F.setScroll;
                // Each Draw* step returns the y where the next block starts. This chaining keeps
                // the stack in the same order and spacing that AuditContentHeight adds up.
                y = DrawAuditCpu(g, x, y, w, a);
                y = DrawAuditVerdict(g, x, y, w, a);
                y = DrawAuditSection(g, x, y, w, "这套方案的优点", a.Goods, Color.FromArgb(255, 108, 226, 170));
                y = DrawAuditSection(g, x, y, w, "要注意的地方", a.Bads, Color.FromArgb(255, 245, 176, 92));
                y = DrawAuditSection(g, x, y, w, "对本机 CPU 不生效的项", a.Mismatch, Color.FromArgb(255, 172, 158, 240));
                y = DrawAuditSection(g, x, y, w, "建议", a.Tips, T.Cyan);
            }
            g.Restore(gs);
            if (F.setMaxScroll > 0)
                DrawScrollbar(g, new Rectangle(c.Right - 12, view.Y, 4, view.Height), F.setScroll, F.setMaxScroll);
        }

        /// <summary>
        /// Draws the CPU summary card and returns y + 92, which leaves a 14 px gap below the 78 px
        /// card.
        /// </summary>
        int DrawAuditCpu(Graphics g, int x, int y, int w, AuditResult a)
        {
            Rectangle card = new Rectangle(x, y, w, 78);
            T.FillRound(g, card, 14, Color.FromArgb(24, 255, 255, 255));
            T.StrokeRound(g, card, 14, Color.FromArgb(46, 130, 190, 235), 1f);
            T.TxtS(g, AuditEngine.ShortName(a.Cpu), new Rectangle(x + 18, y + 10, w - 210, 30), T.FB(17f), T.Ink, StringAlignment.Near, true, false);
            T.TxtS(g, a.Cpu.Platform() + " · " + a.Cpu.Logical + " 个逻辑处理器", new Rectangle(x + 18, y + 44, w - 210, 22), T.F(11f), Color.FromArgb(130, 148, 178), StringAlignment.Near, true, false);
            // The vendor tag is blue for Intel, red for AMD, and grey for anything else.
            Color tag = a.Cpu.IsIntel ? Color.FromArgb(255, 104, 160, 245) : a.Cpu.IsAmd ? Color.FromArgb(255, 232, 106, 118) : Color.FromArgb(150, 150, 165, 190);
            Rectangle tagR = new Rectangle(x + w - 120, y + 22, 98, 34);
            T.FillRound(g, tagR, 10, Color.FromArgb(34, tag.R, tag.G, tag.B));
            T.StrokeRound(g, tagR, 10, Color.FromArgb(150, tag.R, tag.G, tag.B), 1f);
            T.TxtS(g, a.Cpu.Vendor, tagR, T.FB(13.5f), tag, StringAlignment.Center);
            return y + 92;
        }

        /// <summary>
        /// Draws the verdict card tinted by the score band and returns y + 116, a 16 px gap below
        /// the 100 px card.
        /// </summary>
        int DrawAuditVerdict(Graphics g, int x, int y, int w, AuditResult a)
        {
            int s = a.Score;
            // Score bands: 85 and above, 72–84, 58–71, and below 58, each with its own colour.
            // Example: a score of 72 uses the second band.
            Color bg = s >= 85 ? Color.FromArgb(255, 97, 245, 216) : s >= 72 ? Color.FromArgb(255, 124, 188, 250) : s >= 58 ? Color.FromArgb(255, 245, 186, 108) : Color.FromArgb(255, 240, 132, 162);
            Rectangle card = new Rectangle(x, y, w, 100);
            T.FillRound(g, card, 16, Color.FromArgb(26, bg.R, bg.G, bg.B));
            T.StrokeRound(g, card, 16, Color.FromArgb(110, bg.R, bg.G, bg.B), 1f);
            T.TxtS(g, a.Verdict, new Rectangle(x + 24, y + 16, w - 48, 40), T.FB(25f), bg, StringAlignment.Near);
            T.TxtS(g, a.VerdictSub, new Rectangle(x + 24, y + 58, w - 48, 26), T.F(11.5f), Color.FromArgb(168, 188, 216), StringAlignment.Near, true, false);
            return y + 116;
        }

        /// <summary>
        /// Draws a titled list of audit items and returns the y after it. The result is y + 34 + 72
        /// × count + 10, matching AuditSectionHeight.
        /// </summary>
        int DrawAuditSection(Graphics g, int x, int y, int w, string title, List<AuditItem> items, Color accent)
        {
            // A null or empty list draws nothing and returns y unchanged, so the following section
            // moves up into its place.
            if (items == null || items.Count == 0) return y;
            T.TxtS(g, title, new Rectangle(x, y, w, 26), T.FB(14f), accent, StringAlignment.Near);
            T.TxtS(g, items.Count + " 条", new Rectangle(x, y, w, 26), T.F(11f), Color.FromArgb(120, 138, 168), StringAlignment.Far);
            // The title and the right-aligned count share one 26 px line. Items start 34 px below
            // it.
            y += 34;
            using (SolidBrush bar = new SolidBrush(Color.FromArgb(200, accent.R, accent.G, accent.B)))
            {
                for (int i = 0; i < items.Count; i++)
                {
                    AuditItem it = items[i];
                    Rectangle r = new Rectangle(x, y, w, 64);
                    T.FillRound(g, r, 10, Color.FromArgb(16, 255, 255, 255));
                    g.FillRectangle(bar, x, y + 12, 3, 40);
                    T.TxtS(g, it.Title, new Rectangle(x + 18, y + 8, w - 36, 22), T.FB(13f), T.Ink, StringAlignment.Near, true, false);
                    T.TxtS(g, it.Detail, new Rectangle(x + 18, y + 30, w - 36, 30), T.F(11.5f), Color.FromArgb(150, 166, 196), StringAlignment.Near, true, true);
                    // Each item card is 64 px tall with an 8 px gap before the next. A 3 px accent
                    // bar runs down the card's left edge.
                    y += 72;
                }
            }
            // A 10 px margin separates this section from the next one.
            return y + 10;
        }

        /// <summary>
        /// Draws an open plan or parsed file: a title block, the action buttons for the view kind,
        /// AC/DC column headings, and the scrolled setting rows that LayoutAll positioned.
        /// </summary>
        void DrawTree(Graphics g)
        {
            Rectangle c = F.rightCard; T.Glass(g, c, 20, 10);
            // With no view loaded, only the empty glass card is drawn.
            if (F.view == null) return;
            DrawIconBtn(g, F.btnBack, "back", "back", Color.FromArgb(60, 20, 27, 44));
            // The title and subtitle stop 12 px before the audit button, or 40 px before the card
            // edge when there is none. Their width never falls below 180 px.
            int textRight = F.btnAudit.IsEmpty ? c.Right - 40 : F.btnAudit.X - 12;
            int textW = Math.Max(180, textRight - (c.X + 68));
            T.Txt(g, F.view.Title, new Rectangle(c.X + 68, c.Y + 20, textW, 34), T.FB(24f), T.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            // A file view shows its own subtitle. A plan view shows its GUID instead. Both add
            // group and setting counts.
            string sub = F.viewKind == "file"
                ? (F.view.Subtitle + " · " + F.view.Groups.Count + " 个子组 · " + F.view.Count + " 项设置")
                : "方案 GUID " + F.view.Guid + " · " + F.view.Groups.Count + " 个子组 · " + F.view.Count + " 项设置";
            T.Txt(g, sub, new Rectangle(c.X + 68, c.Y + 54, textW, 20), T.F(11.5f), Color.FromArgb(120, 134, 168), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            if (F.viewKind == "file") DrawButton(g, F.btnImport, "导入为新方案", "plus", "import", true, false);
            else
            {
                // When the open plan is already active, a static "enabled" badge is drawn in place
                // of the use button. Hit reports "use:disabled" for that area.
                bool active = F.view.Guid == F.activeGuid;
                if (active) DrawUseBadge(g, F.btnUse);
                else DrawButton(g, F.btnUse, "启用", "power", "use", false, false);
                DrawButton(g, F.btnExport, "导出", "down", "export", false, false);
                DrawButton(g, F.btnDel, "删除", "trash", "delete", false, true);
            }
            if (!F.btnAudit.IsEmpty)
                DrawButton(g, F.btnAudit, "评估", "", "audit", false, false);
            using (Pen hr = new Pen(Color.FromArgb(34, 130, 170, 220))) g.DrawLine(hr, c.X + 22, c.Y + 104, c.Right - 22, c.Y + 104);
            T.Txt(g, "交流 AC", new Rectangle(c.Right - 268, c.Y + 108, 118, 18), T.F(11f), Color.FromArgb(110, 200, 230, 220), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            T.Txt(g, "直流 DC", new Rectangle(c.Right - 142, c.Y + 108, 118, 18), T.F(11f), Color.FromArgb(160, 200, 220, 235), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            // The same list area LayoutAll used when it computed setMaxScroll, here used as the
            // clip for the rows.
            Rectangle arow = new Rectangle(c.X + M, c.Y + 128, c.Width - M * 2, c.Height - 128 - 16);
            GraphicsState gs = g.Save(); g.SetClip(arow);
            foreach (SetRow rr in F.setRows)
            {
                Rectangle r = rr.R;
                // Rows lying more than 4px outside the list area are skipped even though clipping
                // would hide them, saving text draws for off-screen rows; rows cut by an edge are
                // drawn and clipped.
                if (r.Bottom < arow.Y - 4 || r.Y > arow.Bottom + 4) continue;
                // Group rows show the name, the item count, the first 8 characters of the group
                // GUID, and a faint rule along the bottom.
                if (rr.IsGroup)
                {
                    T.Txt(g, rr.Group.Name, new Rectangle(r.X + 4, r.Y + 8, r.Width - 200, 24), T.FB(15f), Color.FromArgb(210, 228, 245), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                    // Math.Min keeps Substring in range when a GUID is shorter than 8 characters.
                    string sh = rr.Group.Guid.Substring(0, Math.Min(8, rr.Group.Guid.Length));
                    T.Txt(g, rr.Group.Items.Count + " 项 · " + sh, new Rectangle(r.Right - 190, r.Y + 8, 186, 24), T.F(11f), Color.FromArgb(104, 120, 154), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                    using (Pen tp = new Pen(Color.FromArgb(24, 140, 180, 230)))
                        g.DrawLine(tp, r.X, r.Bottom - 2, r.Right, r.Bottom - 2);
                }
                else
                {
                    SettingInfo s = rr.Setting;
                    // The hover id joins the setting GUID and the row's current screen Y, so the
                    // same GUID appearing in two groups still gives two distinct hover targets.
                    bool hot = F.hoverId == "set:" + s.Guid + rr.R.Y;
                    if (hot) T.FillRound(g, r, 8, Color.FromArgb(22, 90, 150, 210));
                    // Settings without Exists are drawn in a dimmer colour, and their label is
                    // prefixed with a marker instead of showing only the short GUID.
                    Color nm = s.Exists ? T.Ink : Color.FromArgb(150, 150, 165, 190);
                    T.Txt(g, s.Name, new Rectangle(r.X + 8, r.Y + 8, r.Width - 300, 22), T.FB(13.5f), nm, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                    string sg = s.Exists ? s.Guid.Substring(0, Math.Min(8, s.Guid.Length)) : ("名称未收录 · " + s.Guid.Substring(0, Math.Min(8, s.Guid.Length)));
                    T.Txt(g, sg, new Rectangle(r.X + 8, r.Y + 30, r.Width - 300, 18), T.F(10.5f), Color.FromArgb(100, 114, 148), TextFormatFlags.VerticalCenter);
                    // The AC and DC values sit in two 118 px boxes under the matching column
                    // headings. Each box shows a dash when that value is absent.
                    DrawValue(g, new Rectangle(r.Right - 268, r.Y + 12, 118, 32), s.AC, s.Unit, T.Cyan, s.HasAC);
                    DrawValue(g, new Rectangle(r.Right - 142, r.Y + 12, 118, 32), s.DC, s.Unit, Color.FromArgb(235, 190, 220), s.HasDC);
                }
            }
            g.Restore(gs);
            if (F.setMaxScroll > 0)
            {
                Rectangle track = new Rectangle(c.Right - 12, arow.Y, 4, arow.Height);
                DrawScrollbar(g, track, F.setScroll, F.setMaxScroll);
            }
            // The empty message is drawn over the list area when the view produced no rows,
            // including when every group was empty.
            if (F.setRows.Count == 0) T.Txt(g, "这个方案没有可显示的设置项。", arow, T.F(13f), T.InkFaint, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Draws one value box. When a unit is given, the number is centred in the box minus 36 px
        /// and the unit sits in a 38 px strip near the right edge. Example: a 118 px box centres
        /// the number in 82 px.
        /// </summary>
        void DrawValue(Graphics g, Rectangle r, int value, string unit, Color c, bool has)
        {
            T.FillRound(g, r, 8, Color.FromArgb(26, 255, 255, 255));
            // Without a value, only a centred dash is shown, whatever value and unit are passed.
            if (!has) { T.Txt(g, "—", r, T.FB(14f), Color.FromArgb(110, 120, 145), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); return; }
            bool hasUnit = unit != null && unit.Length > 0;
            Rectangle num = hasUnit ? new Rectangle(r.X, r.Y, r.Width - 36, r.Height) : r;
            T.Txt(g, value.ToString(), num, T.FB(15f), c, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            if (hasUnit) T.Txt(g, unit, new Rectangle(r.Right - 44, r.Y, 38, r.Height), T.F(10f), Color.FromArgb(155, c.R, c.G, c.B), TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Draws the non-clickable "enabled" badge with a check icon in the use button's rectangle.
        /// An empty rectangle draws nothing.
        /// </summary>
        void DrawUseBadge(Graphics g, Rectangle r)
        {
            if (r.IsEmpty) return;
            Color acc = Color.FromArgb(255, 112, 236, 206);
            T.FillRound(g, r, 12, Color.FromArgb(32, 62, 202, 180));
            T.StrokeRound(g, r, 12, Color.FromArgb(92, 92, 220, 196), 1f);
            T.Icon(g, "check", new Rectangle(r.X + 12, r.Y + (r.Height - 16) / 2, 16, 16), acc);
            T.Txt(g, "已启用", new Rectangle(r.X + 32, r.Y, r.Width - 36, r.Height), T.F(13f), acc, TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Draws a labelled button whose hover and press state come from string equality between id
        /// and F.hoverId or F.pressId. Primary buttons use a gradient with dark text. Secondary
        /// ones use a plate and outline, tinted red when danger is set.
        /// </summary>
        void DrawButton(Graphics g, Rectangle r, string label, string icon, string id, bool primary, bool danger)
        {
            if (r.IsEmpty) return;
            bool hot = F.hoverId == id, press = F.pressId == id;
            // While pressed, the whole button is drawn 1 px lower, which gives press feedback
            // without another layout.
            Rectangle rr = r; if (press) rr = new Rectangle(r.X, r.Y + 1, r.Width, r.Height);
            if (primary)
            {
                using (LinearGradientBrush lb = new LinearGradientBrush(new Rectangle(rr.X, rr.Y - 1, rr.Width, rr.Height + 2), hot ? Color.FromArgb(255, 120, 255, 226) : Color.FromArgb(255, 92, 238, 210), hot ? Color.FromArgb(255, 76, 214, 196) : Color.FromArgb(255, 54, 190, 178), 45f))
                using (GraphicsPath pp = T.Round(rr, 12)) g.FillPath(lb, pp);
                Color tc = Color.FromArgb(255, 8, 26, 30);
                int ix = rr.X + 16;
                // In a primary button the label starts at 16 px, or at 42 px when an icon precedes
                // it.
                if (!string.IsNullOrEmpty(icon)) { T.Icon(g, icon, new Rectangle(ix, rr.Y + (rr.Height - 18) / 2, 18, 18), tc); ix += 26; }
                T.Txt(g, label, new Rectangle(ix, rr.Y, rr.Width - (ix - rr.X) - 10, rr.Height), T.FB(13.5f), tc, TextFormatFlags.VerticalCenter);
            }
            else
            {
                T.FillRound(g, rr, 12, hot ? Color.FromArgb(64, 50, 78, 120) : Color.FromArgb(38, 30, 40, 62));
                // Danger buttons get a red outline. Hover raises the outline opacity, from 90 to
                // 190 for danger and from 72 to 150 otherwise.
                Color bd = danger ? Color.FromArgb(hot ? 190 : 90, 230, 130, 150) : Color.FromArgb(hot ? 150 : 72, 130, 190, 235);
                T.StrokeRound(g, rr, 12, bd, 1f);
                Color tc = danger ? Color.FromArgb(235, 180, 195) : T.Ink;
                if (!string.IsNullOrEmpty(icon)) { T.Icon(g, icon, new Rectangle(rr.X + 12, rr.Y + (rr.Height - 16) / 2, 16, 16), tc); T.Txt(g, label, new Rectangle(rr.X + 32, rr.Y, rr.Width - 40, rr.Height), T.F(13f), tc, TextFormatFlags.VerticalCenter); }
                else T.Txt(g, label, rr, T.F(13f), tc, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// Shows F.toast in a pill centred horizontally and 74 px above the bottom edge. Nothing is
        /// drawn when the toast is null or empty.
        /// </summary>
        void DrawToast(Graphics g)
        {
            if (string.IsNullOrEmpty(F.toast)) return;
            Rectangle rc = ClientRectangle; Font f = T.F(12.5f); Size s = TextRenderer.MeasureText(F.toast, f);
            // The pill is the text width plus 48 px of padding, capped at the client width minus
            // 80. Longer text is cut with an ellipsis.
            int w = Math.Min(rc.Width - 80, s.Width + 48);
            Rectangle tr = new Rectangle((rc.Width - w) / 2, rc.Bottom - 74, w, 40);
            T.FillRound(g, tr, 12, Color.FromArgb(230, 18, 24, 40)); T.StrokeRound(g, tr, 12, Color.FromArgb(90, 120, 200, 230), 1f);
            T.Txt(g, F.toast, tr, f, T.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// While busy, covers the window with a dimmed copy of the backdrop and a centred status
        /// box. The static part is cached, and the spinner and optional cancel button are drawn
        /// fresh each paint.
        /// </summary>
        void DrawBusy(Graphics g)
        {
            // Nothing is drawn unless busy. It runs after the cards, so when busy the overlay
            // hides them.
            if (!F.busy) return;
            Rectangle rc = ClientRectangle;
            if (rc.Width < 2 || rc.Height < 2) return;
            bool imp = F.importBusy;
            int boxH = imp ? 118 : 96;
            Rectangle box = new Rectangle((rc.Width - 320) / 2, (rc.Height - boxH) / 2, 320, boxH);
            // The cache key holds the client size, the box height and the busy text. A change in
            // any of them rebuilds the overlay bitmap, while spinner-only repaints reuse it.
            string key = rc.Width + "x" + rc.Height + "|" + boxH + "|" + F.busyText;
            if (F.busyLayer == null || F.busyLayerKey != key)
            {
                if (F.busyLayer != null) { try { F.busyLayer.Dispose(); } catch { } }
                F.busyLayer = new Bitmap(rc.Width, rc.Height, PixelFormat.Format32bppPArgb);
                using (Graphics bg = Graphics.FromImage(F.busyLayer))
                {
                    bg.SmoothingMode = SmoothingMode.AntiAlias;
                    // DrawBackground is called on the overlay's own Graphics, so the backdrop
                    // cached on the form is reused and not composed again.
                    DrawBackground(bg);
                    using (SolidBrush dim = new SolidBrush(Color.FromArgb(120, 4, 6, 12))) bg.FillRectangle(dim, rc);
                    T.Glass(bg, box, 16, 10);
                    Rectangle txt = new Rectangle(box.X + 60, box.Y + 4, box.Width - 76, imp ? 52 : 92);
                    T.Txt(bg, F.busyText, txt, T.F(13f), T.Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                }
                F.busyLayerKey = key;
            }
            // The cached overlay is copied first, and the moving parts are then drawn over it on
            // the window's Graphics.
            g.DrawImageUnscaled(F.busyLayer, 0, 0);
            // The spinner centre sits 34 px into the box. It is 26 px below the box top for import
            // (leaving room for the cancel button) and 46 px below it otherwise.
            int cx = box.X + 34, cy = box.Y + 4 + (imp ? 26 : 46), rad = 10;
            // The angle follows the current millisecond, so the arc makes one turn per second when
            // repainted often. Example: millisecond 250 gives a start angle of 90°.
            float ang = (float)(((DateTime.Now.Millisecond / 1000.0) * 360.0) % 360.0);
            using (Pen ringPen = new Pen(T.Cyan, 2.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawArc(ringPen, cx - rad - 1, cy - rad - 1, rad * 2 + 2, rad * 2 + 2, ang, 260f);
            // F.busyRect is set to the 46×56 area around the spinner at the box's top left.
            F.busyRect = new Rectangle(box.X + 16, box.Y + 2, 46, 56);
            // Only an import shows a cancel button. Otherwise its rectangle is cleared, so Hit
            // cannot return "busycancel".
            if (imp)
            {
                F.busyCancelR = new Rectangle(box.X + (box.Width - 100) / 2, box.Bottom - 44, 100, 32);
                // Hover is read from the live cursor position, not from F.hoverId. The button is
                // never shown as hot once cancelling has started.
                bool hotC = !F.cancelling && F.busyCancelR.Contains(PointToClient(Cursor.Position));
                Color bd = F.cancelling ? Color.FromArgb(96, 150, 162, 186) : hotC ? Color.FromArgb(230, 255, 150, 180) : Color.FromArgb(150, 255, 140, 175);
                Color bgC = F.cancelling ? Color.FromArgb(16, 150, 162, 186) : hotC ? Color.FromArgb(70, 240, 120, 160) : Color.FromArgb(28, 240, 120, 160);
                T.FillRound(g, F.busyCancelR, 9, bgC);
                T.StrokeRound(g, F.busyCancelR, 9, bd, 1f);
                T.Txt(g, F.cancelling ? "正在取消…" : "取消导入", F.busyCancelR, T.F(12.5f), F.cancelling ? Color.FromArgb(200, 205, 215, 235) : T.Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            else F.busyCancelR = Rectangle.Empty;
        }

        // ---------------------------------------------------------------- input
        internal string Hit(Point p)
        {
            // While busy, every target except an active import's cancel button returns an empty
            // id, so all clicks and hover feedback elsewhere are ignored.
            if (F.busy)
            {
                if (F.importBusy && !F.cancelling && !F.busyCancelR.IsEmpty && F.busyCancelR.Contains(p)) return "busycancel";
                return "";
            }
            // The header is checked before everything else. Any header point that is not a button
            // becomes "header:drag".
            if (F.headerR.Contains(p))
            {
                if (F.btnClose.Contains(p)) return "header:close";
                if (F.btnMax.Contains(p)) return "header:max";
                if (F.btnMin.Contains(p)) return "header:min";
                if (F.btnRefresh.Contains(p)) return "header:refresh";
                return "header:drag";
            }
            // With the audit open, only pick, find, re-audit, back and plan-row selection are
            // reachable.
            if (F.auditOpen)
            {
                if (!F.btnPick.IsEmpty && F.btnPick.Contains(p)) return "pick";
                if (!F.btnFind.IsEmpty && F.btnFind.Contains(p)) return "find";
                if (!F.btnReaudit.IsEmpty && F.btnReaudit.Contains(p)) return "audit";
                if (F.btnBack.Contains(p)) return "auditback";
                if (F.plansCard.Contains(p))
                    foreach (PlanRow pr in F.planRows)
                    {
                        // A plan row's action icons are checked before the row itself. In audit
                        // mode they give "auditrowblock", so clicking an icon does not count as
                        // selecting the row.
                        if (pr.View.Contains(p) || pr.Use.Contains(p) || pr.Export.Contains(p) || pr.Del.Contains(p)) return "auditrowblock";
                        if (pr.R.Contains(p)) return "plan:" + pr.Plan.Guid;
                    }
                return "";
            }
            // The order below matters where rectangles overlap: buttons first, then plan row icons
            // before their row, then setting rows.
            if (F.btnPick.Contains(p)) return "pick";
            if (F.btnFind.Contains(p)) return "find";
            if (F.searchR.Contains(p)) return "search";
            if (!F.btnTree.IsEmpty && F.btnTree.Contains(p)) return "tree";
            if (!F.btnAudit.IsEmpty && F.btnAudit.Contains(p)) return "audit";
            if (!F.btnBack.IsEmpty && F.btnBack.Contains(p)) return "back";
            if (!F.btnImport.IsEmpty && F.btnImport.Contains(p)) return "import";
            // Over the use button, viewing the already active plan gives "use:disabled", so the
            // action handler can tell that case apart.
            if (!F.btnUse.IsEmpty && F.btnUse.Contains(p)) return (F.view != null && F.view.Guid == F.activeGuid) ? "use:disabled" : "use";
            if (!F.btnExport.IsEmpty && F.btnExport.Contains(p)) return "export";
            if (!F.btnDel.IsEmpty && F.btnDel.Contains(p)) return "delete";
            foreach (PlanRow pr in F.planRows)
            {
                if (pr.View.Contains(p)) return "planview:" + pr.Plan.Guid;
                if (pr.Use.Contains(p)) return "planuse:" + pr.Plan.Guid;
                if (pr.Export.Contains(p)) return "planexp:" + pr.Plan.Guid;
                if (pr.Del.Contains(p)) return "pldel:" + pr.Plan.Guid;
                if (pr.R.Contains(p)) return "plan:" + pr.Plan.Guid;
            }
            // Rows scrolled out of view keep rectangles outside the list, so the Y test limits
            // hits to the visible band. Group headers are never targets.
            foreach (SetRow sr in F.setRows)
                if (sr.R.Contains(p) && !sr.IsGroup && p.Y >= F.rightCard.Y + 128 && p.Y <= F.rightCard.Bottom - 16) return "set:" + sr.Setting.Guid + sr.R.Y;
            return "";
        }

        /// <summary>
        /// Maps a hit id back to the rectangle to repaint. Unrecognised ids fall back to the whole
        /// right card, and an empty id, or a plan id whose row is no longer in the list, gives an
        /// empty rectangle.
        /// </summary>
        Rectangle RectFor(string id)
        {
            // An empty id means "nothing hovered". Returning Empty lets the callers skip it or
            // fall back to a full repaint.
            if (string.IsNullOrEmpty(id)) return Rectangle.Empty;
            // All header ids map to the whole header, which covers the drag area as well as every
            // window button.
            if (id.StartsWith("header:")) return F.headerR;
            if (id == "refresh") return F.btnRefresh;
            if (id == "min") return F.btnMin;
            if (id == "max") return F.btnMax;
            if (id == "close") return F.btnClose;
            if (id == "pick") return F.btnPick;
            if (id == "find") return F.btnFind;
            if (id == "search") return F.searchR;
            if (id == "tree") return F.btnTree;
            if (id == "back") return F.btnBack;
            if (id == "auditback") return F.btnBack;
            // "audit" is shared by the tree-view audit button and the re-audit button. Whichever
            // currently has a rectangle is returned.
            if (id == "audit") return F.btnAudit.IsEmpty ? F.btnReaudit : F.btnAudit;
            if (id == "import") return F.btnImport;
            if (id == "use" || id == "use:disabled") return F.btnUse;
            if (id == "export") return F.btnExport;
            if (id == "delete") return F.btnDel;
            if (id == "busycancel") return F.busyCancelR;
            // Composite ids have the form prefix:suffix. The suffix is a plan GUID, or for
            // settings a GUID joined with a Y value.
            int colon = id.IndexOf(':');
            if (colon > 0)
            {
                string pfx = id.Substring(0, colon), suffix = id.Substring(colon + 1);
                if (pfx == "set")
                {
                    foreach (SetRow sr in F.setRows) if (!sr.IsGroup && ("set:" + sr.Setting.Guid + sr.R.Y) == id) return sr.R;
                    // If scrolling has moved the row so no stored id matches, the whole right card
                    // is repainted instead.
                    return F.rightCard;
                }
                if (pfx == "plan" || pfx == "planview" || pfx == "planuse" || pfx == "planexp" || pfx == "pldel")
                {
                    foreach (PlanRow pr in F.planRows)
                    {
                        if (pr.Plan.Guid != suffix) continue;
                        if (pfx == "planview") return pr.View;
                        if (pfx == "planuse") return pr.Use;
                        if (pfx == "planexp") return pr.Export;
                        if (pfx == "pldel") return pr.Del;
                        return pr.R;
                    }
                    // The plan's row has been filtered or scrolled out of the list, so there is
                    // nothing specific to repaint.
                    return Rectangle.Empty;
                }
            }
            // Any remaining id repaints the right card.
            return F.rightCard;
        }
        /// <summary>
        /// Repaints only the old and new hover targets, grown by 8 px so rounded outlines and glows
        /// are fully redrawn.
        /// </summary>
        void InvalidateHover(string next)
        {
            if (next == F.hoverId) return;
            Rectangle a = RectFor(F.hoverId), b = RectFor(next);
            // Moving between two areas with no rectangle needs no repaint at all.
            if (a.IsEmpty && b.IsEmpty) return;
            Rectangle u = Rectangle.Union(a, b);
            // Only the old/new control rects repaint, not the full form.
            if (u.IsEmpty) Invalidate(); else Invalidate(Rectangle.Inflate(u, 8, 8));
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            string h = Hit(e.Location);
            InvalidateHover(h);
            // The stored hover id is updated only after InvalidateHover, which needs the previous
            // value to find the old rectangle.
            F.hoverId = h;
        }
        /// <summary>
        /// Clears hover when the pointer leaves the control, repainting the last hovered target. If
        /// nothing was hovered, it does nothing.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            if (F.hoverId.Length > 0) { InvalidateHover(""); F.hoverId = ""; }
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            string h = Hit(e.Location);
            F.pressId = h;
            // A press on the empty header area hands off to the form's window drag at once, with
            // no repaint.
            if (h == "header:drag") { F.StartDrag(); return; }
            Rectangle rect = RectFor(h);
            if (rect.IsEmpty) Invalidate(); else Invalidate(Rectangle.Inflate(rect, 8, 8));
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            string h = Hit(e.Location);
            string pressed = F.pressId;
            // The press id is cleared before repainting, so the pressed 1 px offset is removed in
            // the next frame.
            F.pressId = "";
            Rectangle a = RectFor(h), b = RectFor(pressed);
            if (a.IsEmpty && b.IsEmpty) Invalidate(); else Invalidate(Rectangle.Inflate(Rectangle.Union(a, b), 8, 8));
            // The action runs only when release and press hit the same non-empty id. Pressing a
            // button and releasing elsewhere cancels it.
            if (h.Length == 0 || h != pressed) return;
            F.Act(h);
        }
        /// <summary>
        /// Scrolls the plan list or the right card, whichever the pointer is over. Each only
        /// scrolls when its content overflows.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            Point p = e.Location;
            if (F.plansCard.Contains(p) && F.plansMaxScroll > 0)
            {
                // One wheel notch (120) moves one row. Smaller deltas from high-resolution wheels
                // round to 0 and are raised to a single row in the delta's direction. Example: a
                // delta of −240 scrolls down two rows (112 px).
                int step = e.Delta / 120; if (step == 0) step = e.Delta > 0 ? 1 : -1;
                F.plansScroll -= step * PlanRowH;
                if (F.plansScroll < 0) F.plansScroll = 0; if (F.plansScroll > F.plansMaxScroll) F.plansScroll = F.plansMaxScroll;
                // Snapping to whole rows keeps the offset on the same grid LayoutAll enforces, so
                // the list does not jump at the next layout.
                F.plansScroll = (F.plansScroll / PlanRowH) * PlanRowH;
                Invalidate();
            }
            else if (F.rightCard.Contains(p) && F.setMaxScroll > 0)
            {
                // The right card scrolls by half the wheel delta in pixels, 60 px per standard
                // notch, and is clamped to the range LayoutAll computed.
                F.setScroll -= e.Delta / 2;
                if (F.setScroll < 0) F.setScroll = 0; if (F.setScroll > F.setMaxScroll) F.setScroll = F.setMaxScroll;
                Invalidate();
            }
        }
    }
}
