/*
 * Draws the whole interface into off-screen premultiplied-alpha bitmaps and pushes each composed
 * frame to a layered window, falling back to ordinary painting if that push fails. Drawing is
 * cached in tiers: a glass layer holds the static chrome, it is baked into a background cache
 * together with the panel and the seasonal ground, and each frame copies that cache before adding
 * the animated parts, the player bitmaps, the character, the welcome bubble, the settings layer
 * and the ripple. The constructor fixes the DPI scale S, the fonts, the settings, the cards and
 * the playlist before the timer exists. OnShown then renders once, starts the music, the weather
 * fetch and a silent update check. Background work runs on thread-pool threads and hands results
 * back through BeginInvoke, which sets fields that later frames pick up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace WelriVik
{
    // ToolboxForm：字段与布局常量、构造、分层窗口渲染、绘图工具、卡片启动。
    partial class ToolboxForm : Form
    {
        // —— 布局（逻辑单位 = 96 DPI 像素，乘 S 得设备像素）——
        const float WIN_W = 1170f, WIN_H = 610f;
        const float PANEL_X = 250f, PANEL_W = 650f, PANEL_H = 294f, PANEL_R = 28f;      // 主面板 y 246..540
        /// <summary>
        /// Render blits the player bitmaps at ((PANEL_X+190-24)*S, (PLAY_Y-24)*S), which at S = 1
        /// is pixel (416, 226).
        /// </summary>
        const float PLAY_Y = 250f;                                                       // 播放器原点 (PANEL_X+190, PLAY_Y)
        const float P_BTN_CY = 10f, P_WAVE_CY = 27f, P_BAR_Y = 34.5f, P_TEXT_W = 290f;
        const float BTN_CY = 210f, BTN_GEAR_X = 824f, BTN_MIN_X = 858f, BTN_CLOSE_X = 892f;
        const float CARD_W = 132f, LIST_Y = 304f;
        const float TIP_Y = 136f, TIP_W = 424f, TIP_H = 104f;                            // 使用说明卡：标题区上方
        const float HEADER_Y_BOTTOM = 232f, HEADER_RIGHT = 876f;
        const float SET_X = 606f, SET_H = 196f, SET_CHIP_X = 814f, SET_CHIP_Y = 300f, SET_CHIP_W = 76f, SET_PUB_X = 692f, SET_PUB_W = 70f;
        const float WH_Y = 282f, WH_H = 258f, TREE_H = 294f;
        const int WL_PAD = 14;
        /// <summary>
        /// Static and set only in the constructor, so every bitmap cache sized from it stays valid
        /// for the life of the process; a DPI of 96 or lower gives 1.
        /// </summary>
        static float S = 1f;

        // 歌单一行：资源名、时长、季节（-1 常规，0..3 春夏秋冬）、标题；Env 波形包络，占位曲没有（null，波形画成平的）
        class TrackInfo { public string Res, Cn; public int Ms, Season; public byte[] Env; }
        // 一张工具卡片；Res 为 exe 内嵌的工具资源名，File 为释放出的文件名
        class Card { public string Name, Version, Tag, Desc, Res, File; public Bitmap Icon; public bool NoAdmin; }
        class FallP { public float X, Y, VX, VY, Max, Life, Seed; public int Kind; }
        class DirtP { public float X, Y, VX, VY, Max, Life, Size; }
        class SeasonP { public float X, Y, VX, VY, Size, Max, Life, Seed; public int Kind; }

        /// <summary>
        /// The fonts are sized in pixels, so the S scale transform on each canvas scales the text
        /// with everything else.
        /// </summary>
        Font FTitle, FCard, FCardSub, FMeta, FFooter, FPlayCN, FPlayMeta, FTipLabel, FTipName, FTipBody;

        // —— 主题 ——
        int theme, themeFrom;
        bool themeSwitching, themeDirtDone;
        /// <summary>
        /// Drives the theme-switch animation; Render clamps it to at most 1 before timing the
        /// shovel.
        /// </summary>
        float themeAnimT;
        Bitmap themeOldPanel;
        // 切换动画期间标题、按钮、播放器仍用旧主题，动画结束（FinishThemeSwitch）整体换新
        int UiTheme { get { return themeSwitching ? themeFrom : theme; } }

        // —— 渲染：玻璃层 → 背景缓存 → 每帧合成 ——
        Bitmap glass, bgCache, setLayer, frame;
        /// <summary>
        /// The layered flag starts true and becomes false for good after the first failed
        /// UpdateLayeredWindow, which switches presentation to OnPaint.
        /// </summary>
        bool glassDirty = true, bgDirty = true, settingsDirty = true, layered = true;
        /// <summary>
        /// The two player bitmaps share the same origin and are drawn one over the other; each is
        /// rebuilt only when its dirty flag is set.
        /// </summary>
        Bitmap playerBmp, playerDynBmp; int playerBmpW, playerBmpH, playerDynW, playerDynH;
        bool playerDirty = true, playerDynDirty = true;
        Bitmap[] charPhases;
        Bitmap wheatLayer; int wheatBufTheme = -1, wnW, wnH, wnStride, wlStride; byte[] wheatSrcBuf, wheatLayerBuf;
        /// <summary>
        /// lastBob is added to the welcome bubble's y so that it follows the character's float.
        /// </summary>
        float t, lastBob; int lastMs;
        /// <summary>
        /// ripple runs from 0 to 1: the radius is 8+40*ripple and the alpha is 200*(1-ripple), so
        /// at 0.5 the ring is 28 units wide in radius at alpha 100.
        /// </summary>
        bool rippling; float ripple, rippleX, rippleY;
        /// <summary>
        /// A Windows Forms timer, so its ticks run on the UI thread alongside the BeginInvoke
        /// callbacks.
        /// </summary>
        Timer timer = new Timer();

        // —— 音乐 ——
        TrackInfo[] tracks;
        /// <summary>
        /// Both arrays hold indices into tracks, not track objects; playQueue starts as the same
        /// array as defaultQueue.
        /// </summary>
        int[] defaultQueue, playQueue;
        /// <summary>
        /// A musicSeason of -1 means the regular playlist, matching the Season convention in
        /// TrackInfo.
        /// </summary>
        int queuePos, trk, posMs, lenMs, musicSeason = -1, lastMusicPoll;
        bool playing, musicOpen, musicBroken, startupMusicStarted, scrubbing;
        float[] pBtnHover = new float[5];
        int playHoverIdx = -1;
        /// <summary>
        /// Returns 0 if it is read before BuildDefaultQueue has assigned playQueue.
        /// </summary>
        int TrackCount { get { return playQueue != null ? playQueue.Length : 0; } }

        // —— 光标、卡片、设置、粒子 ——
        Cursor curNormal, curHand, curSizeWE, curSizeNS; bool cursorApplied;
        /// <summary>
        /// hover is parallel to cards, with one animation value per card at the same index.
        /// </summary>
        Card[] cards; float[] hover;
        /// <summary>
        /// A value of -1 in any of these means no card.
        /// </summary>
        int hovered = -1, pressed = -1, tipIndex = -1;
        float tipAlpha, scrollF, scrollTarget, dragX0, dragScroll0; bool dragScroll;
        bool settingsOpen, autoPlayMusic = true, autoStart, seasonOn = true;
        string weatherPlace = "", skipUpdateVersion = "";
        /// <summary>
        /// season stays -1 while the seasonal effects are off.
        /// </summary>
        int seasonMode, season = -1, lastSeasonCheck;
        float hoverBtnMin, hoverBtnClose, hoverBtnGear, hoverSet1, hoverSet2, hoverSet3, hoverSet4, hoverSet5, hoverUpdateChip, hoverPublishChip;
        /// <summary>
        /// Each particle family has its own Random instance, so spawning in one family does not
        /// shift the sequence of another.
        /// </summary>
        List<FallP> fall = new List<FallP>(); Random frnd = new Random(); float fallNext;
        List<DirtP> dirts = new List<DirtP>(); Random drnd = new Random();
        List<SeasonP> seasonFx = new List<SeasonP>(); Random srnd = new Random(); float seasonSpawn;

        // —— 欢迎卡、更新检查（由欢迎/更新流程填写）与状态栏 ——
        bool welcomeVisible, welcomeClearPending; int welcomeStart; Bitmap welcomeBmp; int welcomeBmpW = -1, welcomeBmpH = -1; string welcomeText = "";
        bool updateChecking;
        /// <summary>
        /// Calls in this file pass 1 while checking, 2 for success, 3 for failure and 0 for a
        /// deferred update; statusAt records when the text was set.
        /// </summary>
        string status = "就绪 · 点击卡片启动工具", statusSub = ""; int statusKind; DateTime statusAt = DateTime.Now;

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)] static extern int mciSendString(string command, StringBuilder returnString, int returnLength, IntPtr hwndCallback);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr LoadCursorFromFile(string fileName);
        [DllImport("user32.dll")] static extern IntPtr SetCursor(IntPtr hCursor);
        /// <summary>
        /// Pushes a whole premultiplied bitmap as the window's content and position in a single
        /// call.
        /// </summary>
        [DllImport("user32.dll")] static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref Point pptDst, ref Size psize, IntPtr hdcSrc, ref Point pptSrc, int crKey, ref BLENDFUNCTION pblend, int dwFlags);
        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr hDC);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr hDC);
        [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr hObject);
        /// <summary>
        /// Pack = 1 keeps the struct to four bytes in the order Win32 expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)] struct BLENDFUNCTION { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }

        public ToolboxForm()
        {
            // 按屏幕 DPI 缩放，最小 1
            using (Graphics sg = Graphics.FromHwnd(IntPtr.Zero)) S = Math.Max(1f, sg.DpiX / 96f);
            Text = "Sylvaの工具箱";   // Program 按此标题查找已运行的实例
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            if (Res.AppIcon != null) Icon = Res.AppIcon;
            // Rounded up, so a fractional scaled size never clips the last row or column of the
            // frame.
            ClientSize = new Size((int)Math.Ceiling(WIN_W * S), (int)Math.Ceiling(WIN_H * S));
            DoubleBuffered = true;
            FTitle = UiFont(40f, FontStyle.Bold); FCard = UiFont(14f, FontStyle.Bold); FCardSub = UiFont(12.5f, FontStyle.Regular);
            FMeta = UiFont(10.5f, FontStyle.Regular); FFooter = UiFont(12f, FontStyle.Regular); FPlayCN = UiFont(13f, FontStyle.Bold);
            FPlayMeta = UiFont(10f, FontStyle.Regular); FTipLabel = UiFont(10f, FontStyle.Bold); FTipName = UiFont(15f, FontStyle.Bold);
            FTipBody = UiFont(12f, FontStyle.Regular);
            // Settings load before ApplySeason and OnShown, both of which read seasonOn and
            // autoPlayMusic.
            LoadSettings();
            LoadCursorPack();
            // 本产品内置的两个工具，均需管理员权限
            cards = new Card[]
            {
                new Card { Name = "电源计划工坊", Version = "v" + Program.AppVersion, Tag = "电源方案 · 导入导出", Icon = Res.IconPower,
                           Res = "Calrovo.Atelier.exe", File = "Atelier.exe", Desc = "查看、切换和修改本机电源计划，导入导出 .pow 方案，并评估当前方案的设置。" },
                new Card { Name = "系统优化", Version = "v" + Program.AppVersion, Tag = "系统设置 · 备份还原", Icon = Res.IconOptimizer,
                           Res = "Calrovo.CalrovoBox.exe", File = "CalrovoBox.exe", Desc = "按条目优化 Windows 系统设置，改动前自动备份，可一键还原。" },
            };
            // Needs cards, so it must come after the array above.
            hover = new float[cards.Length];
            tracks = ParsePlaylist(Res.Playlist);
            // The regular queue must exist before ApplySeason and OnShown can select or play a
            // track.
            BuildDefaultQueue();
            ApplySeason(ResolveSeason(), false, false);   // 特效关闭时 season = -1
            // Both timestamps start now, so the first tick measures its elapsed time from
            // construction.
            lastMs = lastSeasonCheck = Environment.TickCount;
            timer.Interval = 15;
            timer.Tick += OnTick;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                // Creating the window with these styles is what later lets Present use
                // UpdateLayeredWindow.
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x00080000;   // WS_EX_LAYERED：逐像素 alpha
                cp.Style |= 0x00020000;     // WS_MINIMIZEBOX：无边框窗口也能最小化、从任务栏还原
                return cp;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Renders a complete frame before the timer starts, so the window is not blank when it
            // first appears.
            dirtyNow();
            // 开场音乐：季节特效开启时先排该季曲目，否则按“自动播放”打开常规歌单
            startupMusicStarted = true;
            // For example, with season 2 and autoplay off, a summer track is queued without
            // playing it; with the effects off, season is -1 and this line is skipped.
            if (season >= 0) { musicSeason = season; SelectSeasonTrack(season, autoPlayMusic); }
            // Falls back to the regular playlist only when no seasonal selection has opened the
            // device and autoplay is on.
            if (!musicOpen && autoPlayMusic) OpenCurrent(true);
            timer.Start();
            StartWelcome();
            CheckForUpdates(false);   // 进入后静默检查一次
        }

        // 新进首页欢迎卡：后台取天气（登录账号 + 手动地区，空则按 IP 识别；最长约 10 秒，失败为通用问候），取到后显示 5 秒（OnTick 计时收起）
        void StartWelcome()
        {
            // The values are copied to locals before queuing, so the worker thread never reads
            // form fields.
            string user = AuthGate.UserName, place = weatherPlace;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string text = WelcomeWeather.Fetch(user, place);
                // BeginInvoke moves the result onto the UI thread; if the form's handle is already
                // gone, the exception is swallowed and the bubble never shows.
                try { BeginInvoke((MethodInvoker)delegate { welcomeText = text; welcomeVisible = true; welcomeStart = Environment.TickCount; }); } catch { }
            });
        }

        // 欢迎卡位图：气泡底图上写 4 行问候（首行加粗），按 S 缓存
        void BuildWelcome()
        {
            // The card is 300 by 140 logical units, rounded up to whole device pixels.
            welcomeBmpW = (int)Math.Ceiling(300f * S); welcomeBmpH = (int)Math.Ceiling(140f * S);
            welcomeBmp = new Bitmap(welcomeBmpW, welcomeBmpH, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(welcomeBmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                g.ScaleTransform(S, S);
                if (Res.Bubble != null) g.DrawImage(Res.Bubble, 0f, 0f, 300f, 140f);
                string[] lines = welcomeText.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                    Txt(g, lines[i], i == 0 ? FCard : FCardSub, theme == 1 ? C(255, 12, 62, 64) : C(255, 86, 50, 16), 26f, 22f + i * 24f);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The timer stops first, so no tick touches the music device after CloseMusic.
            timer.Stop();
            CloseMusic();
            base.OnFormClosed(e);
        }

        // 分层窗口不可用时（UpdateLayeredWindow 失败）同一帧走普通绘制
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // frame is already in device pixels, so it is drawn unscaled at the origin.
            if (frame != null) e.Graphics.DrawImageUnscaled(frame, 0, 0);
        }

        // 立即重绘，不等下一次计时
        void dirtyNow() { BuildGlass(); bgDirty = true; settingsDirty = true; glassDirty = false; Render(); }

        // 整窗大小的设备像素图层（预乘 alpha）；返回已清空、按 S 缩放的画布
        Graphics Canvas(ref Bitmap b)
        {
            // Created once at full window size and reused; the caller's reference is filled in on
            // the first call.
            if (b == null) b = new Bitmap((int)Math.Ceiling(WIN_W * S), (int)Math.Ceiling(WIN_H * S), PixelFormat.Format32bppPArgb);
            Graphics g = Graphics.FromImage(b);
            // Clearing is required because the same bitmap is redrawn on every call.
            g.Clear(Color.Transparent);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            // Callers draw in logical units; callers that blit device-pixel bitmaps reset this
            // transform first.
            g.ScaleTransform(S, S);
            return g;
        }

        // 玻璃层：标题、卡片、状态栏、使用说明、右上角按钮
        void BuildGlass()
        {
            using (Graphics g = Canvas(ref glass))
            {
                DrawTitle(g);
                // Places the sprig at x 396, y 190, just above the header's bottom edge.
                DrawSprig(g, 396f, HEADER_Y_BOTTOM - 42f, 36f, 230);
                DrawList(g);
                DrawFooter(g);
                DrawTipCard(g);
                DrawButtons(g);
            }
        }

        // 背景缓存：主面板底板 + 季节地面 + 玻璃层；换主题时从这里截取旧面板
        void BuildBg()
        {
            using (Graphics g = Canvas(ref bgCache))
            {
                bool fr = theme == 1;
                // The panel spans 250..900 horizontally and 246..540 vertically.
                RectangleF pr = new RectangleF(PANEL_X, 246f, PANEL_W, PANEL_H);
                using (GraphicsPath p = RP(pr.X, pr.Y, pr.Width, pr.Height, PANEL_R))
                using (LinearGradientBrush b = new LinearGradientBrush(pr, fr ? C(226, 10, 48, 50) : C(226, 70, 44, 16), fr ? C(240, 3, 20, 24) : C(240, 30, 17, 5), LinearGradientMode.Vertical))
                {
                    g.FillPath(b, p);
                    Stroke(g, p, fr ? C(140, 118, 232, 220) : C(140, 245, 200, 112), 1.2f);
                }
                DrawSeasonGround(g);
                // The glass is already in device pixels, so the scale is dropped to copy it pixel
                // for pixel.
                g.ResetTransform();
                g.DrawImageUnscaled(glass, 0, 0);
            }
            bgDirty = false;
        }

        // 一帧：背景缓存 → 麦田/苹果树 → 积雪、落叶、季节粒子 → 播放器 → 小人（换主题时为切换动画和铲子）→ 设置面板 → 涟漪
        void Render()
        {
            // The background is rebuilt before the player bitmaps, and both are complete before
            // the frame canvas is used.
            if (bgDirty || bgCache == null) BuildBg();
            if (playerDirty) RebuildPlayer();
            if (playerDynDirty) RebuildPlayerDyn();
            using (Graphics g = Canvas(ref frame))
            {
                g.ResetTransform();
                // SourceCopy overwrites every pixel, alpha included, which replaces the cleared
                // frame in one pass; later layers blend with SourceOver.
                g.CompositingMode = CompositingMode.SourceCopy;
                g.DrawImageUnscaled(bgCache, 0, 0);
                g.CompositingMode = CompositingMode.SourceOver;
                DrawWheat(g);
                // The logical-unit scale is saved and restored, so the device-pixel blits that
                // follow are not scaled twice.
                GraphicsState st = g.Save();
                g.ScaleTransform(S, S);
                DrawSeasonTreeSnow(g);
                DrawFall(g);
                DrawSeasonFx(g);
                g.Restore(st);
                int px = (int)Math.Round((PANEL_X + 190f - 24f) * S), py = (int)Math.Round((PLAY_Y - 24f) * S);
                g.DrawImageUnscaled(playerBmp, px, py);
                g.DrawImageUnscaled(playerDynBmp, px, py);
                if (themeSwitching)
                {
                    DrawThemeTransition(g);
                    // 铲子：前 34% 插进麦田（此时泥土喷起），之后扬起并淡出
                    float k = Math.Min(1f, themeAnimT);
                    // dig rises from 0 to 1 over the first 34% of the animation and then falls
                    // back, for example dig = 1 at k = 0.34 and 0.5 at about k = 0.67.
                    float dig = k < 0.34f ? EaseT(k / 0.34f) : 1f - EaseT((k - 0.34f) / 0.66f);
                    // The alpha is 255*min(8k, 5(1-k)), so the shovel fades in over the first
                    // 12.5% and out over the last 20%; at k = 0.05 the alpha is 102.
                    DrawPixelShovel(g, 410f, 470f + 50f * dig, -30f + 40f * dig, 1f, (int)(255f * Math.Min(1f, Math.Min(k * 8f, (1f - k) * 5f))));
                }
                else DrawCharTransition(g);   // 不在切换时 themeAnimT 为 0 或 1：即静止站立、随 lastBob 浮动的小人
                if (welcomeVisible)           // 欢迎卡在小人头部右侧，随小人浮动
                {
                    if (welcomeBmp == null) BuildWelcome();
                    // The bubble's top-left corner is at logical (118, 78+lastBob).
                    g.DrawImageUnscaled(welcomeBmp, (int)Math.Round(118f * S), (int)Math.Round((78f + lastBob) * S));
                }
                if (settingsOpen)
                {
                    // The settings layer is redrawn only when it is marked dirty; otherwise the
                    // cached bitmap is reused.
                    if (settingsDirty || setLayer == null) { using (Graphics sg = Canvas(ref setLayer)) DrawSettings(sg); settingsDirty = false; }
                    g.DrawImageUnscaled(setLayer, 0, 0);
                }
                if (rippling)
                {
                    // After Restore the transform is the identity again, so scaling here puts the
                    // ripple back in logical units.
                    g.ScaleTransform(S, S);
                    float rr = 8f + 40f * ripple;
                    int a = (int)(200f * (1f - ripple));
                    using (Pen rp = new Pen(theme == 1 ? C(a, 150, 244, 236) : C(a, 255, 229, 165), 2f)) g.DrawEllipse(rp, rippleX - rr, rippleY - rr, rr * 2f, rr * 2f);
                }
            }
            Present();
        }

        // 交给分层窗口显示
        void Present()
        {
            if (layered && IsHandleCreated)
            {
                // GetHbitmap creates a new GDI bitmap that this method owns and must delete.
                IntPtr screen = GetDC(IntPtr.Zero), mem = CreateCompatibleDC(screen), hbmp = frame.GetHbitmap(Color.FromArgb(0)), old = SelectObject(mem, hbmp);
                Point dst = Location, src = Point.Empty; Size size = frame.Size;
                // AlphaFormat 1 declares per-pixel premultiplied alpha, which matches the PArgb
                // frame bitmap.
                BLENDFUNCTION bf = new BLENDFUNCTION(); bf.SourceConstantAlpha = 255; bf.AlphaFormat = 1;   // AC_SRC_OVER, AC_SRC_ALPHA
                // Passing Location as the destination updates the window's position and content
                // together.
                layered = UpdateLayeredWindow(Handle, screen, ref dst, ref size, mem, ref src, 0, ref bf, 2);   // ULW_ALPHA
                // The old bitmap is selected back into the DC before the new one is deleted,
                // because a GDI object cannot be deleted while selected.
                SelectObject(mem, old); DeleteObject(hbmp); DeleteDC(mem); ReleaseDC(IntPtr.Zero, screen);
            }
            // 失败后不再尝试，由 OnPaint 画同一帧
            if (!layered) Invalidate();
        }

        // 当前帧该像素的 alpha（WM_NCHITTEST 用）
        int AlphaAt(int x, int y)
        {
            // Any point outside the frame counts as fully transparent.
            if (frame == null || x < 0 || y < 0 || x >= frame.Width || y >= frame.Height) return 0;
            return frame.GetPixel(x, y).A;
        }

        // 小人 8 个亚像素相位：按 S 缩放，第 k 张下移 k/8 像素
        void EnsureCharCache()
        {
            // The cache is built once; because S never changes after construction, it is never
            // rebuilt.
            if (charPhases != null || Res.Char == null) return;
            float w = Res.Char.Width * S, h = Res.Char.Height * S;
            charPhases = new Bitmap[8];
            for (int k = 0; k < 8; k++)
            {
                // The extra row holds the image once it has been shifted down by up to 7/8 of a
                // pixel.
                charPhases[k] = new Bitmap((int)Math.Ceiling(w), (int)Math.Ceiling(h) + 1, PixelFormat.Format32bppPArgb);
                using (Graphics g = Graphics.FromImage(charPhases[k]))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    // Half pixel offset aligns sampling with pixel centres, so each phase shifts
                    // cleanly without a half-pixel blur.
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    // For example, phase 4 draws the image half a device pixel lower.
                    g.DrawImage(Res.Char, new RectangleF(0f, k / 8f, w, h));
                }
            }
        }

        // playlist.txt 每行一首：资源名|时长ms|季节(-1 常规，0..3 春夏秋冬)|标题；空行跳过
        static TrackInfo[] ParsePlaylist(string[] lines)
        {
            List<TrackInfo> list = new List<TrackInfo>();
            if (lines != null)
                foreach (string line in lines)
                {
                    string[] f = line.Split('|');
                    // Empty lines and any line with fewer than four fields are skipped; fields
                    // beyond the fourth are ignored.
                    if (f.Length < 4) continue;
                    TrackInfo ti = new TrackInfo();
                    // The duration and season fields must be integers for int.Parse; only the
                    // resource name and the title are trimmed.
                    ti.Res = f[0].Trim(); ti.Ms = int.Parse(f[1]); ti.Season = int.Parse(f[2]); ti.Cn = f[3].Trim();
                    list.Add(ti);
                }
            return list.ToArray();
        }

        // 常规歌单 = 所有非季节曲目，按表顺序；播放队列回到它的开头
        void BuildDefaultQueue()
        {
            List<int> q = new List<int>();
            // For example, seasons [-1, 2, -1] give the queue [0, 2].
            for (int i = 0; i < tracks.Length; i++) if (tracks[i].Season < 0) q.Add(i);
            defaultQueue = q.ToArray();
            playQueue = defaultQueue; queuePos = 0;
            // With an empty queue, trk and lenMs keep their previous values.
            if (playQueue.Length > 0) { trk = playQueue[0]; lenMs = tracks[trk].Ms; }
            playerDirty = true; playerDynDirty = true;
        }

        // 启动卡片上的工具：从 exe 资源释放到本机应用数据目录后运行，需管理员权限的以 runas 提权；结果报在状态栏
        void Launch(int index, float x, float y)
        {
            Card c = cards[index];
            // The ripple starts at the click point whether or not the launch succeeds.
            rippleX = x; rippleY = y; ripple = 0f; rippling = true;   // 点击处的气泡涟漪
            try
            {
                string path = Path.Combine(CfgDir, c.File);
                using (Stream src = typeof(ToolboxForm).Assembly.GetManifestResourceStream(c.Res))
                using (MemoryStream ms = new MemoryStream())
                {
                    // Thrown inside the try block, so it ends up in the failure status text like
                    // any other error.
                    if (src == null) throw new Exception("内置工具缺失");
                    Directory.CreateDirectory(CfgDir);
                    // 内容不同才重写：更新后的工具可能与旧版大小相同
                    src.CopyTo(ms);
                    byte[] data = ms.ToArray();
                    // The file is written only when it is missing or differs in at least one byte;
                    // an identical file is left as it is.
                    if (!File.Exists(path) || !System.Linq.Enumerable.SequenceEqual(data, File.ReadAllBytes(path))) File.WriteAllBytes(path, data);
                }
                ProcessStartInfo psi = new ProcessStartInfo(path);
                // Shell execution is required for the runas verb to take effect.
                psi.UseShellExecute = true;
                psi.WorkingDirectory = CfgDir;
                // Neither shown card sets NoAdmin, so both request elevation; declining the prompt
                // makes Process.Start throw, which reports a failure.
                if (!c.NoAdmin) psi.Verb = "runas";
                Process.Start(psi);
                SetStatus("已启动 · " + c.Name, "", 2);
            }
            catch (Exception ex) { SetStatus("启动失败 · " + c.Name, "· " + ex.Message, 3); }
        }

        // 检查更新：后台取清单，有新版弹窗（立即更新 / 稍后 / 跳过此版本），下载并校验后交给内置更新器，本窗口关闭由它替换并重启。
        // manual 为设置里的“检查更新”；静默检查只在有新版时出声，跳过的版本不再提示（强制更新除外）
        void CheckForUpdates(bool manual)
        {
            // Ignores a second request while one is in flight; the callback clears the flag.
            if (updateChecking) return;
            // Marks the glass for a rebuild so the checking state can show.
            updateChecking = true; glassDirty = true;
            if (manual) SetStatus("正在检查更新…", "", 1);
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                UpdateInfo info = null; Exception error = null;
                try { info = UpdateChecker.Fetch(Program.UpdateManifestUrl); } catch (Exception ex) { error = ex; }
                try { BeginInvoke((MethodInvoker)delegate { updateChecking = false; glassDirty = true; UpdateChecked(info, error, manual); }); } catch { }
            });
        }

        void UpdateChecked(UpdateInfo info, Exception error, bool manual)
        {
            // Failures are reported only for manual checks; silent checks stay quiet.
            if (error != null) { if (manual) SetStatus("检查更新失败", "· " + error.Message, 3); return; }
            if (!UpdateChecker.IsNewer(info.Version, Program.AppVersion)) { if (manual) SetStatus("已是最新版本 · v" + Program.AppVersion, "", 2); return; }
            // A silent check skips the version the user chose to skip unless the manifest forces
            // it; manual checks always prompt.
            if (!manual && !info.Force && info.Version == skipUpdateVersion) return;
            UpdateChoice choice;
            // The dialog is modal, so the form waits here until a choice is made.
            using (UpdatePromptForm dlg = new UpdatePromptForm(info, Program.AppVersion)) { dlg.ShowDialog(this); choice = dlg.Choice; }
            if (choice == UpdateChoice.Skip) { skipUpdateVersion = info.Version; SaveSettings(); SetStatus("已跳过 v" + info.Version + " · 不再自动提示", "", 2); return; }
            // Any choice other than Skip or Update is treated as a deferral.
            if (choice != UpdateChoice.Update) { SetStatus("发现新版本 v" + info.Version + " · 稍后更新", "", 0); return; }
            try
            {
                using (UpdateProgressForm pf = new UpdateProgressForm(info))
                {
                    pf.ShowDialog(this);
                    if (!pf.Success) { SetStatus("更新下载失败", "· " + pf.Error, 3); return; }
                    // 下载只管传输：大小与 SHA-256 不符的文件删掉，不交给更新器
                    if (!UpdateChecker.Verify(pf.SavedPath, info)) { try { File.Delete(pf.SavedPath); } catch { } SetStatus("更新文件校验失败 · 已删除", "", 3); return; }
                    // Close is reached only if Apply returns without throwing; every failure path
                    // returns before it.
                    UpdateInstaller.Apply(pf.SavedPath);
                }
            }
            catch (Exception ex) { SetStatus("更新失败", "· " + ex.Message, 3); return; }
            Close();   // 更新器等本进程退出后替换主程序并重新打开
        }

        /// <summary>
        /// Every status change marks the glass dirty, because the status bar is part of the glass
        /// layer.
        /// </summary>
        void SetStatus(string text, string sub, int kind) { status = text; statusSub = sub; statusKind = kind; statusAt = DateTime.Now; glassDirty = true; }

        // 发布入口：PublishChipVisible 恒为 false，到不了这里
        void OpenPublisher() { }

        // —— 绘图工具（逻辑坐标）——
        static Color C(int a, int r, int g, int b) { return Color.FromArgb(a, r, g, b); }
        /// <summary>
        /// Sizes are in pixels, not points, so the text does not also scale with DPI on top of the
        /// S transform.
        /// </summary>
        static Font UiFont(float px, FontStyle st) { return new Font("Microsoft YaHei UI", px, st, GraphicsUnit.Pixel); }

        // 圆弧圆角矩形
        static GraphicsPath RP(float x, float y, float w, float h, float r)
        {
            // RoundPath is given a diameter capped at the shorter side, so the main panel (r = 28,
            // 650 by 294) gets 56.
            return WeatherPlaceForm.RoundPath(x, y, w, h, Math.Min(r * 2f, Math.Min(w, h)));
        }
        // 像素风圆角：每个角切成两级台阶
        static GraphicsPath PP(float x, float y, float w, float h, float r)
        {
            // q is half the corner size, giving each corner two steps of q; with r = 8 the top
            // edge starts at x+8 and steps down at x+4 and at x.
            float q = r / 2f, R = x + w, B = y + h;
            GraphicsPath p = new GraphicsPath();
            // The polygon has twenty points, five per corner, traced clockwise from the top-left
            // end of the top edge.
            p.AddPolygon(new PointF[] {
                new PointF(x + r, y), new PointF(R - r, y), new PointF(R - r, y + q), new PointF(R - q, y + q), new PointF(R - q, y + r), new PointF(R, y + r),
                new PointF(R, B - r), new PointF(R - q, B - r), new PointF(R - q, B - q), new PointF(R - r, B - q), new PointF(R - r, B), new PointF(x + r, B),
                new PointF(x + r, B - q), new PointF(x + q, B - q), new PointF(x + q, B - r), new PointF(x, B - r), new PointF(x, y + r), new PointF(x + q, y + r),
                new PointF(x + q, y + q), new PointF(x + r, y + q) });
            return p;
        }
        static void Fill(Graphics g, GraphicsPath p, Color c) { using (SolidBrush b = new SolidBrush(c)) g.FillPath(b, p); }
        static void Stroke(Graphics g, GraphicsPath p, Color c, float width) { using (Pen pen = new Pen(c, width)) g.DrawPath(pen, p); }
        // 径向柔光：中心为 c，到边缘淡到 alpha k
        static void Radial(Graphics g, RectangleF r, Color c, int k)
        {
            using (GraphicsPath p = new GraphicsPath())
            {
                p.AddEllipse(r);
                using (PathGradientBrush b = new PathGradientBrush(p))
                {
                    // One surround colour covers the whole rim; k = 0 fades the rim to fully
                    // transparent.
                    b.CenterColor = c; b.SurroundColors = new Color[] { Color.FromArgb(k, c) };
                    g.FillPath(b, p);
                }
            }
        }

        // Txt 与 TW 用同一排版格式（含尾随空格），测量与绘制才对得上
        static readonly StringFormat Typo = new StringFormat(StringFormat.GenericTypographic) { FormatFlags = StringFormat.GenericTypographic.FormatFlags | StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap };
        static void Txt(Graphics g, string s, Font f, Color c, float x, float y)
        {
            // Null or empty text draws nothing, just as TW measures it as 0.
            if (string.IsNullOrEmpty(s)) return;
            using (SolidBrush b = new SolidBrush(c)) g.DrawString(s, f, b, x, y, Typo);
        }
        static float TW(Graphics g, string s, Font f) { return string.IsNullOrEmpty(s) ? 0f : g.MeasureString(s, f, PointF.Empty, Typo).Width; }
        // 在 (x, y, w, h) 内竖直居中，左对齐
        static void TxtMid(Graphics g, string s, Font f, Color c, float x, float y, float w, float h) { Txt(g, s, f, c, x, y + (h - f.GetHeight(g)) / 2f); }
        // 在 r 内水平居中，k 为文字顶边距
        static void TxtCenter(Graphics g, string s, Font f, Color c, RectangleF r, float k) { Txt(g, s, f, c, r.X + (r.Width - TW(g, s, f)) / 2f, r.Y + k); }
        // 字距加宽：每个字前进其宽度再加 tracking
        static void TxtTracked(Graphics g, string s, Font f, Color c, float x, float y, float tracking, out float width)
        {
            float cx = x;
            // Each character is measured on its own; the width includes the tracking after the
            // last character, so "ab" with tracking 2 gives width(a)+width(b)+4.
            foreach (char ch in s) { Txt(g, ch.ToString(), f, c, cx, y); cx += TW(g, ch.ToString(), f) + tracking; }
            width = cx - x;
        }
    }
}
