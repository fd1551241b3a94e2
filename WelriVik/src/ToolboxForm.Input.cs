/*
 * Turns mouse, wheel and key input on the form into state changes, runs the per-frame update, and
 * loads and saves the local settings file. Every hit test works in logical coordinates, which are
 * pixels divided by S, against fixed rectangles, rows and circular buttons. Input handlers change
 * state and raise dirty flags such as glassDirty, playerDirty and bgDirty. OnTick then eases
 * hover, scroll and fade values toward their targets, rebuilds the glass layer when it is flagged,
 * and calls Render only when something changed. The setting toggles write the file through
 * SaveSettings after they change state, and LoadSettings reads the same keys back.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.IO.Compression;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace WelriVik {
    internal partial class ToolboxForm : Form {
        /// <summary>
        /// The right edge grows with VisibleW, so the hit zone follows the visible list width plus
        /// a 10-unit margin. Callers only use it when MaxScroll shows the list can scroll.
        /// </summary>
        bool InListArea(PointF p) { return p.X >= 430f && p.X <= 440f + VisibleW + 10f && p.Y >= 298f && p.Y <= 458f; }
        /// <summary>
        /// This wider panel rectangle is used only for the mouse wheel, so wheel scrolling works
        /// anywhere over the panel and not just over the cards.
        /// </summary>
        bool InPanelArea(PointF p) { return p.X >= 258f && p.X <= 892f && p.Y >= 250f && p.Y <= 526f; }
        // 圆形区域（透明按钮）
        bool InButton(float x, float y, float cx) { float dx = x - cx, dy = y - BTN_CY; return dx * dx + dy * dy <= 225f;    /* 半径15px */ }

        // ---------- 本地设置持久化 ----------
        internal static string CfgDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sylva工具箱"); } }
        /// <summary>
        /// If the file is missing, the fields keep their defaults. Unknown keys are ignored, and a
        /// repeated key lets the later line win. An exception goes to the outer catch, which keeps
        /// fields set so far and skips the remaining lines.
        /// </summary>
        void LoadSettings()
        {
            try
            {
                string p = Path.Combine(CfgDir, "settings.ini");
                if (!File.Exists(p)) return;
                foreach (string line in File.ReadAllLines(p))
                {
                    string l = line.Trim(); int e = l.IndexOf('=');
                    // A line with no '=' gives e = -1, and a line starting with '=' gives e = 0,
                    // so both are skipped.
                    if (e <= 0) continue;
                    // Only the first '=' splits the line, so "weatherplace=a=b" stores "a=b". Keys
                    // are matched case-insensitively, and values are compared mostly as written.
                    string k = l.Substring(0, e).Trim().ToLowerInvariant(), v = l.Substring(e + 1).Trim();
                    // Only "1" or "true" in any case turns the flag on; an empty or other value
                    // turns it off. season_on below works the other way: it stays on unless the
                    // value is explicitly off.
                    if (k == "autoplay") autoPlayMusic = (v == "1" || v.ToLowerInvariant() == "true");
                    else if (k == "autostart") autoStart = (v == "1" || v.ToLowerInvariant() == "true");
                    else if (k == "weatherplace") weatherPlace = v.Trim();
                    else if (k == "theme") theme = (v == "apple" || v == "1") ? 1 : 0;   // 0=黄金麦田 1=青汁果园像素
                    else if (k == "season")
                    {
                        // seasonMode stores the season id plus one, with 0 meaning follow the
                        // calendar. Any unrecognised value, including "auto", falls to 0.
                        string sv = v.ToLowerInvariant();
                        if (sv == "spring" || sv == "1") seasonMode = 1;
                        else if (sv == "summer" || sv == "2") seasonMode = 2;
                        else if (sv == "autumn" || sv == "3") seasonMode = 3;
                        else if (sv == "winter" || sv == "4") seasonMode = 4;
                        else seasonMode = 0;
                    }
                    else if (k == "season_on") { string sv = v.ToLowerInvariant(); seasonOn = !(sv == "0" || sv == "false" || sv == "off"); }
                    else if (k == "skip_update") skipUpdateVersion = v.Trim();
                }
            }
            catch { }
        }
        /// <summary>
        /// Rewrites the whole file with all six keys, in the spellings LoadSettings accepts, so a
        /// save followed by a load gives back the same state. Errors are swallowed, so a failed
        /// write leaves memory changed and the file as it was.
        /// </summary>
        void SaveSettings()
        {
            try
            {
                Directory.CreateDirectory(CfgDir);
                // Any seasonMode above 3 is written as "winter".
                string sm = seasonMode == 0 ? "auto" : seasonMode == 1 ? "spring" : seasonMode == 2 ? "summer" : seasonMode == 3 ? "autumn" : "winter";
                // A null weatherPlace or skipUpdateVersion is written as an empty value. Any theme
                // other than 1 is written as "wheat".
                File.WriteAllText(Path.Combine(CfgDir, "settings.ini"),
                    "autoplay=" + (autoPlayMusic ? "1" : "0") + "\r\nautostart=" + (autoStart ? "1" : "0") + "\r\nweatherplace=" + (weatherPlace ?? "")
                    + "\r\ntheme=" + (theme == 1 ? "apple" : "wheat")
                    + "\r\nseason=" + sm
                    + "\r\nseason_on=" + (seasonOn ? "1" : "0")
                    + "\r\nskip_update=" + (skipUpdateVersion ?? "") + "\r\n", Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// The dialog starts with the current place. If it is cancelled, nothing changes and
        /// nothing is saved. dirtyNow is called only while the settings panel is open.
        /// </summary>
        void ChooseWeatherPlace()
        {
            using (WeatherPlaceForm f = new WeatherPlaceForm(weatherPlace))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                weatherPlace = f.SelectedPlace;
                SaveSettings();
                settingsDirty = true;
                glassDirty = true;
                if (settingsOpen) dirtyNow();
            }
        }

        // ---------- 季节特效 ----------
        static int AutoSeason(DateTime now)
        {
            // Returns a season id from 0 to 3, where 0 is spring. This is one less than the
            // seasonMode numbering. For example, month 7 fails the checks for 2 or less and 5 or
            // less, then passes the check for 8 or less and returns 1.
            int m = now.Month;
            if (m <= 2 || m == 12) return 3;     // 冬：12、1、2月
            if (m <= 5) return 0;                // 春：3、4、5月
            if (m <= 8) return 1;                // 夏：6、7、8月
            return 2;                            // 秋：9、10、11月
        }
        /// <summary>
        /// For example, seasonMode 3 (autumn) resolves to id 2, and seasonMode 0 asks AutoSeason
        /// for the current month.
        /// </summary>
        int ResolveSeason() { return seasonMode > 0 ? seasonMode - 1 : AutoSeason(DateTime.Now); } // season id: 0春1夏2秋3冬
        /// <summary>
        /// Any id outside 0 to 3, such as the -1 stored while effects are off, gives the "off"
        /// label.
        /// </summary>
        static string SeasonName(int s) { switch (s) { case 0: return "春"; case 1: return "夏"; case 2: return "秋"; case 3: return "冬"; default: return "关闭"; } }
        /// <summary>
        /// This is the longer text. In auto mode it also shows the resolved season in parentheses;
        /// SeasonChipText below leaves that out.
        /// </summary>
        string SeasonLabel()
        {
            if (!seasonOn) return "关闭";
            return seasonMode == 0 ? "自动（" + SeasonName(season) + "）" : SeasonName(season);
        }
        string SeasonChipText()
        {
            if (!seasonOn) return "关闭";
            return seasonMode == 0 ? "自动" : SeasonName(season);
        }
        /// <summary>
        /// While effects are off, ns is ignored: season becomes -1 and the particles are cleared.
        /// Otherwise the particles restart with one burst. This method does not save, so callers
        /// persist the change.
        /// </summary>
        void ApplySeason(int ns, bool announce, bool forceMusic)
        {
            if (!seasonOn) { season = -1; seasonFx.Clear(); seasonSpawn = 0f; glassDirty = true; return; }
            // An out-of-range id, such as 5, falls back to 0.
            if (ns < 0 || ns > 3) ns = 0;
            season = ns;
            seasonFx.Clear(); seasonSpawn = 0f;
            SpawnSeasonBurst();                  // 开场一把季节粒子
            if (announce) { status = seasonMode == 0 ? ("四季特效：自动 · " + SeasonName(season) + "（跟随电脑时间）") : ("四季特效：" + SeasonName(season)); statusKind = 2; statusAt = DateTime.Now; }
            // musicSeason records the season of the playlist last chosen, so the periodic calendar
            // check does not pick the same playlist again. Music keeps playing if it was playing
            // or if autoplay is on.
            if (startupMusicStarted && (forceMusic || musicSeason != ns))
            {
                SelectSeasonTrack(ns, playing || autoPlayMusic);
                musicSeason = ns;
            }
            glassDirty = true;
        }
        /// <summary>
        /// When effects are off, the first click only turns them on and keeps the current mode.
        /// Later clicks advance the mode modulo 5, so winter (4) returns to auto (0).
        /// </summary>
        void CycleSeason()
        {
            if (!seasonOn) { seasonOn = true; ApplySeason(ResolveSeason(), true, true); SaveSettings(); return; }
            seasonMode = (seasonMode + 1) % 5;   // 自动 → 春 → 夏 → 秋 → 冬 → 自动 …
            ApplySeason(ResolveSeason(), true, true);
            SaveSettings();
        }
        /// <summary>
        /// In the on branch, the status set here replaces the announcement that ApplySeason has
        /// just made.
        /// </summary>
        void ToggleSeason()
        {
            if (!seasonOn)
            {
                seasonOn = true;
                ApplySeason(ResolveSeason(), true, true);
                status = "四季特效：已开启 · " + (seasonMode == 0 ? "自动跟随电脑月份" : SeasonName(season));
                statusKind = 2; statusAt = DateTime.Now;
            }
            else
            {
                // The player state is captured before anything is cleared, because the branch
                // below needs to know whether music was open or playing.
                bool wasPlaying = playing, wasOpen = musicOpen;
                // The bounds checks make a null or empty track list, or an invalid trk, count as a
                // non-seasonal track.
                bool wasSeasonTrack = tracks != null && tracks.Length > 0 && trk >= 0 && trk < tracks.Length && tracks[trk].Season >= 0;
                int oldTrack = trk;
                seasonOn = false;
                season = -1;
                musicSeason = -1;            // 关闭时固定回到本主题常规歌单；不会切到另一个季节歌单
                seasonFx.Clear();
                seasonSpawn = 0f;
                fall.Clear();                // 关闭特效时立即清掉正在飘落的粒子
                // The default queue is rebuilt before the old track is searched for in it.
                BuildDefaultQueue();
                if (!wasSeasonTrack)
                {
                    // If the old track is not in the rebuilt queue, this loop leaves queuePos and
                    // trk as they are.
                    for (int i = 0; i < playQueue.Length; i++) if (playQueue[i] == oldTrack) { queuePos = i; trk = oldTrack; lenMs = tracks[trk].Ms; break; }   // 恢复关闭前播放的常规歌曲，但不立刻开启播放
                }
                else
                {
                    // This reads trk as BuildDefaultQueue left it. The player reopens only if it
                    // was open or playing, and passing wasPlaying keeps a paused player paused.
                    posMs = 0;
                    lenMs = tracks[trk].Ms;
                    if (startupMusicStarted && (wasOpen || wasPlaying))
                        OpenCurrent(wasPlaying);   // 当前正音乐是被关闭的季节歌时，安全切回常规歌单
                }
                status = "四季特效：已关闭 · 季节动画与季节歌单停用";
                statusKind = 2; statusAt = DateTime.Now;
                playerDirty = true; playerDynDirty = true;
            }
            // Both branches persist the change and flag the glass for a redraw.
            SaveSettings();
            glassDirty = true;
        }

        // 开机自动启动：写/删 HKCU\Software\Microsoft\Windows\CurrentVersion\Run
        static void ApplyAutoStart(bool on)
        {
            // CreateSubKey opens the per-user Run key, creating it if needed. A null key throws,
            // so ToggleAutoStart can report the failure.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                if (key == null) throw new Exception("无法打开启动项注册表");
                // The executable path is quoted, so a path containing spaces is read as a single
                // command. Deleting passes throwOnMissing false and swallows any other error, so
                // turning autostart off never throws from here.
                if (on) key.SetValue("Sylva工具箱", "\"" + Application.ExecutablePath + "\"", RegistryValueKind.String);
                else { try { key.DeleteValue("Sylva工具箱", false); } catch { } }
            }
        }
        /// <summary>
        /// This changes only what happens at the next start; music currently playing is not
        /// touched.
        /// </summary>
        void ToggleAutoPlay() { autoPlayMusic = !autoPlayMusic; SaveSettings(); status = autoPlayMusic ? "已开启 · 下次启动自动播放" : "已关闭 · 下次启动不自动播放"; statusKind = 2; statusAt = DateTime.Now; glassDirty = true; }
        void ToggleAutoStart()
        {
            // autoStart flips only after the registry write succeeds. If the write fails, the flag
            // and the file stay unchanged and status kind 3 reports the error.
            bool want = !autoStart;
            try { ApplyAutoStart(want); autoStart = want; SaveSettings(); status = autoStart ? "已开启 · 开机自动启动" : "已关闭 · 开机不再启动"; statusKind = 2; }
            catch { status = "启动项写入失败 · 请检查权限"; statusKind = 3; }
            // The timestamp and redraw are set on both the success path and the failure path.
            statusAt = DateTime.Now; glassDirty = true;
        }

        // ---------- “碾过麦田”主题切换 ----------
        void SwitchTheme()
        {
            // A click during a running animation is ignored, so the snapshot and themeFrom cannot
            // be overwritten halfway.
            if (themeSwitching) return;
            int nt = theme != 0 ? 0 : 1;
            // theme still holds the old value here, so BuildGlass and BuildBg refill the caches
            // with the old look before the panel snapshot is taken.
            settingsOpen = false; tipAlpha = 0f; glassDirty = true;
            BuildGlass();
            BuildBg();
            if (bgCache != null)
            {
                // 截取旧主题的面板画面，供切换动画使用
                if (themeOldPanel != null) themeOldPanel.Dispose();
                // Converts the logical panel rectangle to pixels by multiplying by S and rounding;
                // the top edge uses 246 rather than a named constant.
                int px = (int)Math.Round(PANEL_X * S), py = (int)Math.Round(246f * S);
                int pw = (int)Math.Round(PANEL_W * S), ph = (int)Math.Round(PANEL_H * S);
                // These steps clip the rectangle to bgCache. For example, px = -4 becomes 0, and
                // pw shrinks by 4 to keep the right edge in place.
                if (px < 0) { pw += px; px = 0; }
                if (py < 0) { ph += py; py = 0; }
                if (px + pw > bgCache.Width) pw = bgCache.Width - px;
                if (py + ph > bgCache.Height) ph = bgCache.Height - py;
                // If clipping leaves zero or negative size, no snapshot is made.
                if (pw > 0 && ph > 0)
                {
                    themeOldPanel = new Bitmap(pw, ph, PixelFormat.Format32bppPArgb);
                    using (Graphics g = Graphics.FromImage(themeOldPanel))
                    {
                        // SourceCopy copies the pixels and their alpha straight into the
                        // premultiplied bitmap instead of blending them onto its transparent
                        // start.
                        g.CompositingMode = CompositingMode.SourceCopy;
                        g.DrawImage(bgCache, new Rectangle(0, 0, pw, ph), new Rectangle(px, py, pw, ph), GraphicsUnit.Pixel);
                    }
                }
            }
            // themeFrom lets the animation draw the old theme. themeAnimT is advanced by OnTick,
            // and resetting themeDirtDone lets the dirt burst fire once for this switch.
            themeFrom = theme;
            theme = nt;
            themeSwitching = true; themeAnimT = 0f; themeDirtDone = false;
            playerDirty = true; playerDynDirty = true;
            // The new theme is saved right away, so it is kept even if the window closes
            // mid-animation.
            SaveSettings();
            status = theme == 1 ? "正在换到青汁果园…" : "正在换回黄金麦田…"; statusKind = 1; statusAt = DateTime.Now;
            bgDirty = true; glassDirty = true;
        }
        /// <summary>
        /// OnTick calls this once themeAnimT reaches 1. It pins the value at 1 and frees the
        /// old-panel snapshot.
        /// </summary>
        void FinishThemeSwitch()
        {
            themeSwitching = false;
            themeAnimT = 1f;
            if (themeOldPanel != null) { themeOldPanel.Dispose(); themeOldPanel = null; }
            playerDirty = true; playerDynDirty = true;
            status = theme == 1 ? "已切换到青汁果园 · 青色像素界面" : "已切换回黄金麦田"; statusKind = 2; statusAt = DateTime.Now;
            glassDirty = true;
        }

        bool PublishChipVisible { get { return false; } }
        /// <summary>
        /// The settings rectangle is only hit while the panel is open.
        /// </summary>
        bool InSettings(PointF p) { return settingsOpen && p.X >= SET_X && p.X <= 900f && p.Y >= 294f && p.Y <= 490f; }
        /// <summary>
        /// Rows 0 to 4 are spaced 32 units apart, and each hit box is 30 tall, leaving a 2-unit
        /// gap. For example, row 3 has top = 327 + 3 × 32 = 423 and is hit for y from 423 to 453.
        /// </summary>
        bool InSettingsRow(float x, float y, int row) { if (!settingsOpen || row < 0 || row > 4) return false; float top = 327f + row * 32f; return x >= 614f && x <= 892f && y >= top && y <= top + 30f; }
        /// <summary>
        /// The update chip sits in a band ending at y = 324, just above row 0, which starts at 327.
        /// </summary>
        bool InSettingsChip(PointF p) { return settingsOpen && p.X >= SET_CHIP_X && p.X <= 890f && p.Y >= SET_CHIP_Y && p.Y <= 324f; }
        bool InSettingsPublishChip(PointF p) { return settingsOpen && PublishChipVisible && p.X >= SET_PUB_X && p.X <= 762f && p.Y >= SET_CHIP_Y && p.Y <= 324f; }
        /// <summary>
        /// The result chooses between HTCLIENT and HTCAPTION in WndProc. A point where this returns
        /// false drags the window. The list area counts only while the list can scroll.
        /// </summary>
        bool Interactive(PointF p)
        {
            if (InButton(p.X, p.Y, BTN_GEAR_X)) return true;
            if (InSettings(p) || InSettingsRow(p.X, p.Y, 0) || InSettingsRow(p.X, p.Y, 1)) return true;
            if (IndexAt(p) >= 0) return true;
            if (InButton(p.X, p.Y, BTN_MIN_X) || InButton(p.X, p.Y, BTN_CLOSE_X)) return true;
            if (InPlayer(p)) return true;
            return MaxScroll > 0.5f && InListArea(p);
        }

        // ---------- 鼠标命中 / 悬停 / 拖动 / 点击 ----------
        protected override void WndProc(ref Message m) {
            if (m.Msg == 0x84) {   // WM_NCHITTEST —— 透明区域点击穿透
                // lParam packs the screen x and y as 16-bit words. Casting to short keeps them
                // signed, so coordinates on monitors left of or above the primary stay negative.
                int sx = (short)(m.LParam.ToInt64() & 0xFFFF), sy = (short)((m.LParam.ToInt64() >> 16) & 0xFFFF);
                Point c = PointToClient(new Point(sx, sy));
                // -1 is HTTRANSPARENT: the hit goes to the window underneath.
                if (c.X < 0 || c.Y < 0 || c.X >= Width || c.Y >= Height) { m.Result = (IntPtr)(-1); return; }
                // Pixels with alpha below 12 out of 255 are treated as empty, so clicks pass
                // through the form's see-through parts.
                if (AlphaAt(c.X, c.Y) < 12) { m.Result = (IntPtr)(-1); return; }        // HTTRANSPARENT
                // Converting to logical units lets the same hit tests used by the mouse handlers
                // decide the result.
                PointF lp = new PointF(c.X / S, c.Y / S);
                // Answering HTCAPTION over opaque but non-interactive areas lets Windows move the
                // window when it is dragged there.
                m.Result = (IntPtr)(Interactive(lp) ? 1 : 2);                           // HTCLIENT / HTCAPTION
                return;
            }
            if (m.Msg == 0x0203) return;                                                // WM_LBUTTONDBLCLK —— 禁用，双击只触发一次点击
            if (m.Msg == 0x020A) {   // WM_MOUSEWHEEL —— 横向滚动（透明鼠标可用）
                long wp = m.WParam.ToInt64();
                // The high word of wParam is the signed wheel delta, 120 per notch. For example,
                // one notch toward the user (-120) scrolls by +CardStep.
                int delta = (short)((wp >> 16) & 0xFFFF);
                long lp = m.LParam.ToInt64();
                int mx = (short)(lp & 0xFFFF), my = (short)((lp >> 16) & 0xFFFF);
                Point c = PointToClient(new Point(mx, my));
                PointF pp = new PointF(c.X / S, c.Y / S);
                // A handled wheel returns without calling base, so the message is consumed.
                // Otherwise it falls through to the default handling.
                if (MaxScroll > 0.5f && (InPanelArea(pp) || InListArea(pp))) { ScrollBy(-delta / 120f * CardStep); return; }
            }
            base.WndProc(ref m);
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            PointF p = new PointF(e.X / S, e.Y / S);
            // During a scrub, moves only update the visual position. The seek is committed in
            // OnMouseUp or OnMouseLeave.
            if (scrubbing) { SeekVisual(p.X); ApplyCursor(curSizeWE); return; }   // 拖动进度手柄
            // 悬停播放控制按钮
            int newPHov = InPlayer(p) ? PlayHit(p) : -1;
            if (newPHov != playHoverIdx) { playHoverIdx = newPHov; playerDirty = true; playerDynDirty = true; }
            // Dragging is only possible after a press on a card (pressed >= 0) and while the list
            // can scroll.
            if (pressed >= 0 && MaxScroll > 0.5f)
            {
                float dx = p.X - dragX0;
                // Movement of 5 logical units or less still counts as a click.
                if (!dragScroll && Math.Abs(dx) > 5f) dragScroll = true;   // 超过阈值才算拖动
                // New scroll = start scroll − dx, clamped to 0 through MaxScroll. For example, a
                // start of 100 and dx = 30 gives 70. scrollTarget is set as well, so the easing in
                // OnTick does not pull the list back.
                if (dragScroll) { float ns = dragScroll0 - dx; if (ns < 0) ns = 0; if (ns > MaxScroll) ns = MaxScroll; scrollF = ns; scrollTarget = ns; hovered = -1; for (int q = 0; q < hover.Length; q++) hover[q] = 0f; glassDirty = true; ApplyCursor(curSizeWE); return; }   // 拖动过程中不做悬停反馈
            }
            int idx = IndexAt(p);
            // 仅重绘发生变化的控件，避免悬停时按钮反复重绘
            float mg = (InButton(p.X, p.Y, BTN_GEAR_X)) ? 1f : 0f;
            // Each hover value is exactly 0 or 1, so the comparison below is a plain change test
            // against the stored fields.
            float ms1 = InSettingsRow(p.X, p.Y, 0) ? 1f : 0f, ms2 = InSettingsRow(p.X, p.Y, 1) ? 1f : 0f, ms3 = InSettingsRow(p.X, p.Y, 2) ? 1f : 0f, ms4 = InSettingsRow(p.X, p.Y, 3) ? 1f : 0f, ms5 = InSettingsRow(p.X, p.Y, 4) ? 1f : 0f, msp = InSettingsChip(p) ? 1f : 0f, msPub = InSettingsPublishChip(p) ? 1f : 0f;
            if (mg != hoverBtnGear || ms1 != hoverSet1 || ms2 != hoverSet2 || ms3 != hoverSet3 || ms4 != hoverSet4 || ms5 != hoverSet5 || msp != hoverUpdateChip || msPub != hoverPublishChip) { hoverBtnGear = mg; hoverSet1 = ms1; hoverSet2 = ms2; hoverSet3 = ms3; hoverSet4 = ms4; hoverSet5 = ms5; hoverUpdateChip = msp; hoverPublishChip = msPub; glassDirty = true; }
            // Over the settings panel, cards lose hover. The hand cursor appears only over the
            // gear, a row or a chip.
            if (InSettings(p)) { if (hovered != -1) { hovered = -1; glassDirty = true; } ApplyCursor(((mg + ms1 + ms2 + ms3 + ms4 + ms5 + msp + msPub) > 0f) ? curHand : curNormal); return; }   // 面板内仅行悬停、无需播放来源卡片悬停
            if (idx != hovered) {
                hovered = idx;
                // Resetting tipAlpha makes OnTick fade the tip in again for the new card.
                if (idx >= 0 && tipIndex != idx) { tipIndex = idx; tipAlpha = 0f; }   // 新卡片重新淡入
                ApplyCursor((idx >= 0) ? curHand : curNormal);
                glassDirty = true;
            }
            float mm = (InButton(p.X, p.Y, BTN_MIN_X)) ? 1f : 0f, mc = (InButton(p.X, p.Y, BTN_CLOSE_X)) ? 1f : 0f;
            if (mm != hoverBtnMin || mc != hoverBtnClose) {
                hoverBtnMin = mm; hoverBtnClose = mc; glassDirty = true;
                ApplyCursor((mm + mc + mg) > 0f ? curHand : (hovered >= 0 ? curHand : curNormal));
            }
            // These last checks run in priority order and override any cursor set earlier in the
            // method.
            if (newPHov >= 0) { ApplyCursor(curHand); return; }                  // 播放控制按钮悬停
            if (InProgress(p)) { ApplyCursor(curSizeWE); return; }               // 进度条定位
            if (hovered >= 0 || (mm + mc + mg) > 0f) { ApplyCursor(curHand); return; }
            ApplyCursor(curNormal);                                               // 透明区域：箭头
        }
        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            if (hovered != -1) { hovered = -1; glassDirty = true; }
            if (hoverBtnMin > 0f || hoverBtnClose > 0f || hoverBtnGear > 0f || hoverSet1 > 0f || hoverSet2 > 0f || hoverSet3 > 0f || hoverSet4 > 0f || hoverSet5 > 0f || hoverUpdateChip > 0f || hoverPublishChip > 0f) { hoverBtnMin = 0f; hoverBtnClose = 0f; hoverBtnGear = 0f; hoverSet1 = 0f; hoverSet2 = 0f; hoverSet3 = 0f; hoverSet4 = 0f; hoverSet5 = 0f; hoverUpdateChip = 0f; hoverPublishChip = 0f; glassDirty = true; }
            if (playHoverIdx != -1) { playHoverIdx = -1; playerDirty = true; playerDynDirty = true; }
            // posMs holds the last position set by SeekVisual, so that position is the one
            // committed.
            if (scrubbing) { scrubbing = false; ApplySeek(posMs); }   // 移到窗口外松开：按当前拖动位置落定
            // Clearing pressed as well means the later mouse-up cannot launch the card.
            if (dragScroll) { dragScroll = false; pressed = -1; SnapScroll(); }   // 拖动中鼠标移出窗口：收手停止拖动
            ResetCursorOut();
        }
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            PointF p = new PointF(e.X / S, e.Y / S);
            // 关闭 / 最小化按钮
            if (InButton(p.X, p.Y, BTN_CLOSE_X)) { Close(); return; }
            if (InButton(p.X, p.Y, BTN_MIN_X)) { WindowState = FormWindowState.Minimized; return; }
            if (InButton(p.X, p.Y, BTN_GEAR_X)) { settingsOpen = !settingsOpen; glassDirty = true; return; }   // 设置齿轮（仅一个设置入口）
            int si;
            // While the panel is open, a click that misses both the panel and the player only
            // closes the panel and never reaches the cards.
            if (settingsOpen) {
                if (InSettingsPublishChip(p)) { OpenPublisher(); return; }
                if (InSettingsChip(p)) { CheckForUpdates(true); return; }
                if (InSettingsRow(p.X, p.Y, 0)) { ToggleAutoPlay(); return; }
                if (InSettingsRow(p.X, p.Y, 1)) { ToggleAutoStart(); return; }
                if (InSettingsRow(p.X, p.Y, 2)) { SwitchTheme(); return; }                 // 主题行：黄金麦田 ↔ 青汁果园像素
                // Row 3 is split by x: between 784 and 832 it turns effects on or off; to the left
                // or right of that span it cycles the mode.
                if (InSettingsRow(p.X, p.Y, 3)) { if (p.X >= 832f) CycleSeason(); else if (p.X >= 784f) ToggleSeason(); else CycleSeason(); return; }   // 季节：开关 / 手动轮换（自动 → 春 → 夏 → 秋 → 冬）
                if (InSettingsRow(p.X, p.Y, 4)) { ChooseWeatherPlace(); return; }
                if (InSettings(p)) return;                       // 面板内其它地方：保持打开
                if (InPlayer(p))
                {
                    si = PlayHit(p);
                    if (si >= 0) { PlayAction(si); return; }
                    // A press on the progress track jumps there immediately through SeekToX and
                    // starts a scrub, which the move and up handlers continue.
                    if (InProgress(p)) { scrubbing = true; SeekToX(p.X); ApplyCursor(curSizeWE); }
                    return;
                }
                settingsOpen = false; glassDirty = true; return;
            }
            int pi;
            if (InPlayer(p))                                      // 音乐控制面板内：先看按钮
            {
                pi = PlayHit(p);
                if (pi >= 0) { PlayAction(pi); return; }
                if (InProgress(p)) { scrubbing = true; SeekToX(p.X); ApplyCursor(curSizeWE); }   // 点击/按下进度轨
                return;
            }
            // The card's visible width is the overlap of [cx, cx + CARD_W] with the viewport [440,
            // 440 + VisibleW].
            int it = IndexAt(p);
            if (it >= 0)
            {
                // 卡片被遮住过多时先滚动到可见；否则记录按下，留待区分拖动与点击
                float cx = CardX(it), l = 440f, r = 440f + VisibleW;
                float vis = Math.Min(cx + CARD_W, r) - Math.Max(cx, l);
                // A card showing less than 81.84 units is scrolled by its overhang instead of
                // being pressed. For example, cx = 420 gives ScrollBy(-20).
                if (vis < 81.84f) { if (cx < l) ScrollBy(cx - l); else ScrollBy((cx + CARD_W) - r); }
                else
                {
                    // No launch happens at press. The start x and scroll position are recorded so
                    // that OnMouseMove can tell a drag from a click.
                    pressed = it; dragScroll = false; dragX0 = p.X; dragScroll0 = scrollF; glassDirty = true;
                }
            }
        }
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            PointF p = new PointF(e.X / S, e.Y / S);
            if (scrubbing) { scrubbing = false; SeekVisual(p.X); ApplySeek(posMs); ApplyCursor(curHand); return; }   // 松开：按拖动位置落定
            if (dragScroll) { dragScroll = false; pressed = -1; SnapScroll(); return; }               // 拖动结束：不触发点击
            // A card launches only when the release is over the same card that was pressed; moving
            // off it cancels the click.
            if (pressed >= 0 && IndexAt(p) == pressed) { int it = pressed; pressed = -1; Launch(it, p.X, p.Y); return; }
            pressed = -1; glassDirty = true;
        }
        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            // The first Esc closes the settings panel; Esc with the panel already closed closes
            // the window.
            if (e.KeyCode == Keys.Escape) { if (settingsOpen) { settingsOpen = false; glassDirty = true; } else Close(); return; }
            if (e.Control && e.Shift && e.KeyCode == Keys.P) { e.Handled = true; return; }
            if (e.KeyCode == Keys.Space) { ToggleMusic(); e.Handled = true; return; }   // 播放/暂停本机音乐
            // The arrow keys step one card and the page keys step two. Home and End set only
            // scrollTarget, and OnTick eases the list there.
            if (MaxScroll > 0.5f)
            {
                if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Left) { ScrollBy(CardStep); return; }
                if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Right) { ScrollBy(-CardStep); return; }
                if (e.KeyCode == Keys.Next) { ScrollBy(CardStep * 2f); return; }
                if (e.KeyCode == Keys.Prior) { ScrollBy(-CardStep * 2f); return; }
                if (e.KeyCode == Keys.Home) { scrollTarget = 0f; glassDirty = true; return; }
                if (e.KeyCode == Keys.End) { scrollTarget = MaxScroll; glassDirty = true; return; }
            }
        }

        // ---------- 主循环 ----------
        void OnTick(object sender, EventArgs e)
        {
            // lastMs is not updated while minimized, so the first frame after restoring gets the
            // 0.12 clamp below.
            if (WindowState == FormWindowState.Minimized || Width <= 0 || Height <= 0) { MusicTick(); return; }   // 最小化不渲染，省 CPU/GPU；音乐照常切下一首
            int now = Environment.TickCount;
            // dt is clamped to between 2 ms and 120 ms. For example, a 500 ms stall counts as 0.12
            // s, so animations do not jump. Subtracting int ticks still gives the right gap when
            // TickCount wraps.
            float dt = (now - lastMs) / 1000f;
            if (dt < 0.002f) dt = 0.002f; if (dt > 0.12f) dt = 0.12f;
            lastMs = now;
            t += dt;

            bool anim = false, bobChanged = false;
            if (welcomeVisible)                                    // 新进首页欢迎卡
            {
                int el = now - welcomeStart;
                // The welcome card lasts 5000 ms. A negative elapsed time also ends it. Its bitmap
                // is freed, and welcomeClearPending is set for the renderer.
                if (el < 0 || el >= 5000)
                { welcomeVisible = false; welcomeClearPending = true; if (welcomeBmp != null) { welcomeBmp.Dispose(); welcomeBmp = null; welcomeBmpW = welcomeBmpH = -1; } }
                anim = true;
            }
            // Each tick reads the cursor position itself, so hover stays correct when content
            // moves under a still cursor with no mouse-move event.
            Point cp = PointToClient(Cursor.Position);
            bool inside = ClientRectangle.Contains(cp);
            PointF cur = new PointF(cp.X / S, cp.Y / S);
            bool inSettings = InSettings(cur);
            int newHov = (dragScroll || inSettings) ? -1 : IndexAt(cur);   // 面板内禁用底层卡片的光标/悬停反馈
            if (newHov != hovered)
            {
                hovered = newHov;
                if (newHov >= 0 && tipIndex != newHov) { tipIndex = newHov; tipAlpha = 0f; }
                if (!dragScroll) ApplyCursor((newHov >= 0) ? curHand : curNormal);
                glassDirty = true;
            }
            float mm = (InButton(cur.X, cur.Y, BTN_MIN_X)) ? 1f : 0f;
            float mc = (InButton(cur.X, cur.Y, BTN_CLOSE_X)) ? 1f : 0f;
            float mg = (InButton(cur.X, cur.Y, BTN_GEAR_X)) ? 1f : 0f;
            float ms1 = InSettingsRow(cur.X, cur.Y, 0) ? 1f : 0f, ms2 = InSettingsRow(cur.X, cur.Y, 1) ? 1f : 0f, ms3 = InSettingsRow(cur.X, cur.Y, 2) ? 1f : 0f, ms4 = InSettingsRow(cur.X, cur.Y, 3) ? 1f : 0f, msp = InSettingsChip(cur) ? 1f : 0f, ms5 = InSettingsRow(cur.X, cur.Y, 4) ? 1f : 0f;
            // When hover changes here, the hand cursor is set; the cursor chain further down still
            // gets the final word.
            if (mm != hoverBtnMin || mc != hoverBtnClose || mg != hoverBtnGear || ms1 != hoverSet1 || ms2 != hoverSet2 || ms3 != hoverSet3 || ms4 != hoverSet4 || msp != hoverUpdateChip) { hoverBtnMin = mm; hoverBtnClose = mc; hoverBtnGear = mg; hoverSet1 = ms1; hoverSet2 = ms2; hoverSet3 = ms3; hoverSet4 = ms4; hoverUpdateChip = msp; glassDirty = true; if (mc > 0f || mm > 0f || mg > 0f || (ms1 + ms2 + ms3 + ms4 + msp) > 0f) ApplyCursor(curHand); }   // 最小化/关闭/设置按钮：手型
            int newPHov = InPlayer(cur) ? PlayHit(cur) : -1;     // 播放按钮悬停
            if (newPHov != playHoverIdx) { playHoverIdx = newPHov; playerDirty = true; playerDynDirty = true; }
            // Each of the five player buttons moves 18% of the remaining gap per tick and snaps
            // once within 0.004. For example, 0 becomes 0.18, then 0.3276.
            for (int pi = 0; pi < 5; pi++)
            {
                // 播放按钮悬停过渡
                float tg = playHoverIdx == pi ? 1f : 0f;
                if (Math.Abs(pBtnHover[pi] - tg) > 0.001f)
                {
                    pBtnHover[pi] += (tg - pBtnHover[pi]) * 0.18f;
                    if (Math.Abs(pBtnHover[pi] - tg) < 0.004f) pBtnHover[pi] = tg;
                    playerDirty = true; playerDynDirty = true;
                }
            }
            MusicTick();
            if (themeSwitching)                                    // 黄麦田 ↔ 青汁果园像素的切换动画
            {
                themeAnimT += dt * 0.78f;                          // 约 1.28s 完成
                // The dirt burst fires once, when the animation passes 34%.
                if (!themeDirtDone && themeAnimT > 0.34f) { SpawnDirt(28); themeDirtDone = true; }   // 中途泥土喷起
                if (themeAnimT >= 1f) FinishThemeSwitch();
                anim = true;
            }
            // The single | runs both updates every tick; || would skip UpdateDirt whenever
            // UpdateFall returned true.
            if (UpdateFall(dt) | UpdateDirt(dt)) anim = true;        // 麦麸碎片下落 + 泥土颗粒飞散
            if (seasonOn && seasonMode == 0)                       // 四季自动：约 30s 兜底对时（避免跨月未切季节）
            {
                int cs = Environment.TickCount;
                // This runs at most once per 30000 ms of TickCount. It announces the new season
                // but passes forceMusic false, so the playlist changes only if musicSeason
                // differs.
                if (cs - lastSeasonCheck >= 30000) { lastSeasonCheck = cs; int ns = AutoSeason(DateTime.Now); if (ns != season) ApplySeason(ns, true, false); }
            }
            if (UpdateSeasonFx(dt)) anim = true;                   // 季节粒子（春樱/夏萤/秋叶/冬雪）
            if (playerDirty || playerDynDirty) anim = true;        // 播放控制面板需重绘
            if (dragScroll) ApplyCursor(curSizeWE);                 // 拖动中：持续保持拖动光标
            else if (playHoverIdx >= 0) ApplyCursor(curHand);      // 播放按钮悬停：手型
            else if (InProgress(cur)) ApplyCursor(curSizeWE);       // 进度条定位：悬停/拖动中
            else if (newHov >= 0 || (mm + mc + mg + ms1 + ms2 + ms3 + ms4 + ms5 + msp) > 0f) ApplyCursor(curHand);   // 卡片/按钮悬停：手型
            else if (inside) ApplyCursor(curNormal);                // 透明区域：箭头

            // Scrolling moves 22% of the remaining gap per tick and snaps within 0.35. For
            // example, a gap of 100 shrinks to 78, then 60.84.
            if (Math.Abs(scrollF - scrollTarget) > 0.02f) { scrollF += (scrollTarget - scrollF) * 0.22f;
                if (Math.Abs(scrollTarget - scrollF) < 0.35f) scrollF = scrollTarget; anim = true; }
            for (int i = 0; i < hover.Length; i++)
            {
                float tg = (hovered == i) ? 1f : 0f;
                // Each card's hover value eases 16% per tick toward 1 for the hovered card and 0
                // for the others.
                if (Math.Abs(hover[i] - tg) > 0.001f) { hover[i] += (tg - hover[i]) * 0.16f; if (Math.Abs(hover[i] - tg) < 0.004f) hover[i] = tg; anim = true; }
            }
            // 声明提示淡入淡出
            {
                // The tip fades in while any card is hovered and fades out otherwise.
                float tg = (hovered >= 0) ? 1f : 0f;
                if (Math.Abs(tipAlpha - tg) > 0.001f) { tipAlpha += (tg - tipAlpha) * 0.24f; anim = true; if (Math.Abs(tipAlpha - tg) < 0.004f) tipAlpha = tg; }
            }

            // 接收点脉动：偏移变化时重绘
            float bob = (float)Math.Sin(t * 0.85f) * 3.2f;
            // A change in bob alone causes a Render without rebuilding the glass.
            if (Math.Abs(bob - lastBob) > 0.006f) { lastBob = bob; bobChanged = true; }

            // 气泡涟漪
            if (rippling) { ripple += 0.04f; if (ripple >= 1f) rippling = false; anim = true; }

            // glassAnim records whether the glass was flagged before this tick. Any animation
            // forces a rebuild, which also marks the background and settings as dirty. Render runs
            // only when something changed, so an idle tick draws nothing.
            bool glassAnim = glassDirty;
            if (anim) glassDirty = true;
            if (glassDirty) { BuildGlass(); bgDirty = true; glassDirty = false; glassAnim = true; }
            if (glassAnim) settingsDirty = true;
            if (anim || glassAnim || bobChanged) Render();
        }
    }
}
