/*
 * Runs the toolbox form's built-in music player through MCI, installs cursor files from embedded
 * resources, draws the player as two cached bitmaps, sways the wheat or apple-tree image row by
 * row, and spawns falling particles. Track indices go from tracks into playQueue, then trk.
 * EnsureTrackFile copies that track's MP3 to local app data, and OpenCurrent opens it under the
 * alias svm. PlayFrom, PauseMusic and ApplySeek then drive the device, and MusicTick polls its
 * position and advances the queue. These share posMs, lenMs, playing, musicOpen and musicBroken,
 * and set playerDirty and playerDynDirty so RebuildPlayer and RebuildPlayerDyn know which bitmap
 * to redraw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace WelriVik
{
    // ToolboxForm：音乐播放器、光标包、稻草人 / 苹果树背景层与落叶。
    partial class ToolboxForm : Form
    {
        // 播放器点击某季 = 该季曲目优先播，其后接默认队列。
        void SelectSeasonTrack(int s, bool playNow)
        {
            // Takes the first track whose Season equals s; if none matches, the method returns and
            // the queue is left unchanged.
            int idx = -1; for (int i = 0; i < tracks.Length; i++) if (tracks[i].Season == s) { idx = i; break; }
            if (idx < 0) return;
            // The new queue is the chosen track followed by the whole default queue, so it is one
            // entry longer. For example, default {0,1,2} with idx 2 gives {2,0,1,2}, so that track
            // comes up twice in one lap.
            int[] nQ = new int[defaultQueue.Length + 1];
            nQ[0] = idx;
            for (int j = 0; j < defaultQueue.Length; j++) nQ[j + 1] = defaultQueue[j];
            playQueue = nQ;
            // Playback restarts at 0, and the stored track length is used until OpenCurrent reads
            // the real length from MCI.
            queuePos = 0; trk = idx; posMs = 0; lenMs = tracks[trk].Ms;
            playerDirty = true; playerDynDirty = true;
            // Before startup music has begun, only the selection state changes; nothing is opened
            // yet.
            if (startupMusicStarted) OpenCurrent(playNow);
        }

        // —— 内置 MP3：拷贝到本机应用数据目录，再用 MCI 打开 ——
        static string MusicDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sylva工具箱", "music"); } }
        /// <summary>
        /// Copies the embedded resource of track i into MusicDir under a two-digit, one-based name
        /// (i = 0 gives "01.mp3"). A missing resource throws, and OpenCurrent turns that exception
        /// into MusicError.
        /// </summary>
        string EnsureTrackFile(int i)
        {
            Directory.CreateDirectory(MusicDir);
            string path = Path.Combine(MusicDir, string.Format("{0:00}.mp3", i + 1));
            using (Stream src = typeof(ToolboxForm).Assembly.GetManifestResourceStream(tracks[i].Res))
            {
                if (src == null) throw new Exception("内置音乐缺失");
                // Comparing lengths is the only freshness check, so an existing file of the same
                // size is reused as is.
                if (!File.Exists(path) || new FileInfo(path).Length != src.Length)
                {
                    // FileMode.Create truncates any existing file before the resource bytes are
                    // written.
                    using (FileStream dst = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                        src.CopyTo(dst);
                }
            }
            return path;
        }

        // —— ani/cur 都从 exe 资源读取，安装到本机应用数据目录，再交给 Cursor 构造 ——
        // 资源缺失或加载失败时退回 .cur 静态光标，再不行退回系统光标。
        static string CursorDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sylva工具箱", "cursor"); } }

        /// <summary>
        /// Uses the same copy-if-size-differs rule as EnsureTrackFile, but returns null instead of
        /// throwing when the resource is absent; callers treat null as "use the fallback".
        /// </summary>
        string EnsureCursorFile(string resName, string fileName)
        {
            Directory.CreateDirectory(CursorDir);
            string path = Path.Combine(CursorDir, fileName);
            using (Stream src = typeof(ToolboxForm).Assembly.GetManifestResourceStream(resName))
            {
                if (src == null) return null;
                if (!File.Exists(path) || new FileInfo(path).Length != src.Length)
                {
                    using (FileStream dst = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                        src.CopyTo(dst);
                }
            }
            return path;
        }

        /// <summary>
        /// Tries the animated file first, through the native handle from LoadCursorFromFile. A zero
        /// handle, a null path or any exception moves on to the static .cur, and that in turn falls
        /// back to the given cursor.
        /// </summary>
        Cursor LoadPackCursor(string resName, string aniName, string curRes, string curName, Cursor fallback)
        {
            // 优先：.ani 动图 -> LoadCursorFromFile
            try { string p = EnsureCursorFile(resName, aniName); if (p != null) { IntPtr h = LoadCursorFromFile(p); if (h != IntPtr.Zero) return new Cursor(h); } } catch { }
            return LoadStaticCursor(curRes, curName, fallback);
        }

        Cursor LoadStaticCursor(string resName, string fileName, Cursor fallback)
        {
            try
            {
                string path = EnsureCursorFile(resName, fileName);
                if (path == null) return fallback;
                return new Cursor(path);
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Each field first gets a system cursor, so every fallback passed below is non-null. The
        /// normal and link cursors try animated then static; the two resize cursors only try static
        /// files.
        /// </summary>
        void LoadCursorPack()
        {
            curNormal = Cursors.Default;      // 兜底：系统标准光标
            curHand   = Cursors.Hand;         // 兜底：系统手型
            curSizeWE = Cursors.SizeWE;       // 兜底：左右拖动
            curSizeNS = Cursors.SizeNS;       // 兜底：上下拖动
            curNormal = LoadPackCursor("Calrovo.cursor.normal.ani", "normal_anim.ani", "Calrovo.cursor.normal.cur", "normal.cur", curNormal);
            curHand   = LoadPackCursor("Calrovo.cursor.link.ani", "link_anim.ani", "Calrovo.cursor.link.cur", "link.cur", curHand);
            curSizeWE = LoadStaticCursor("Calrovo.cursor.horiz.cur", "horiz.cur", curSizeWE);
            curSizeNS = LoadStaticCursor("Calrovo.cursor.vert.cur", "vert.cur", curSizeNS);
        }

        // 同时设置 Form.Cursor 并用 SetCursor 立即生效；同一光标只调用一次 SetCursor。
        void ApplyCursor(Cursor c)
        {
            // A null cursor is ignored and the current one stays.
            if (c == null) return;
            // cursorApplied records whether SetCursor has been sent for the current Form.Cursor.
            // Changing the cursor clears it, so SetCursor runs once per change rather than on
            // every call with the same cursor.
            if (this.Cursor != c) { this.Cursor = c; cursorApplied = false; }
            if (!cursorApplied) { SetCursor(c.Handle); cursorApplied = true; }
        }

        /// <summary>
        /// The form cursor goes back to curNormal, but the native cursor is forced to the system
        /// default. cursorApplied is cleared so the next ApplyCursor re-sends its cursor.
        /// </summary>
        void ResetCursorOut()
        {
            this.Cursor = curNormal; cursorApplied = false;
            SetCursor(Cursors.Default.Handle);   // 强制恢复系统默认光标
        }

        // —— MCI 音乐播放 ——
        static string Mci(string cmd)
        {
            // Replies are read into a 512-character buffer. The MCI return code is not checked
            // here, so a failed command shows up only as empty or non-numeric text.
            StringBuilder sb = new StringBuilder(512);
            mciSendString(cmd, sb, sb.Capacity, IntPtr.Zero);
            return sb.ToString().Trim();
        }
        static int MciInt(string cmd)
        {
            // An empty or non-numeric reply, as on an MCI error, yields 0.
            int v = 0; int.TryParse(Mci(cmd), out v); return v;
        }

        // 音乐出错：标记不可用，并在状态栏提示。
        void MusicError(string msg)
        {
            // While musicBroken is set, PlayAction refuses every button and DrawPlayer shows the
            // failure title; only a successful OpenCurrent clears it.
            musicBroken = true;
            musicOpen = false;
            playing = false;
            statusKind = 3; status = "音乐播放失败"; statusSub = "· " + msg; statusAt = DateTime.Now;
            glassDirty = true; playerDirty = true; playerDynDirty = true;
        }

        void CloseMusic()
        {
            // The close is sent only while musicOpen is set, so a second call sends nothing.
            if (musicOpen) mciSendString("close svm", null, 0, IntPtr.Zero);
            musicOpen = false; playing = false;
        }

        /// <summary>
        /// The order is: close the old device, install the file, open it, switch to milliseconds,
        /// read the length, then optionally play. Any failure before the open completes leaves
        /// musicOpen false.
        /// </summary>
        void OpenCurrent(bool autoplay)
        {
            if (tracks == null || tracks.Length == 0) return;
            // 切曲先关闭旧音乐；失败时只在状态栏提示，不弹错误窗口
            CloseMusic();
            string f;
            try { f = EnsureTrackFile(trk); }
            catch (Exception ex) { MusicError(ex.Message); return; }
            // A nonzero return is the MCI error code, which is put into the status text.
            int er = mciSendString("open \"" + f + "\" type mpegvideo alias svm", null, 0, IntPtr.Zero);
            if (er != 0) { MusicError("MCI 打开失败（" + er + "）"); return; }
            // Milliseconds keep the length, position, "play from" and "seek to" values in the same
            // unit as posMs and lenMs.
            Mci("set svm time format milliseconds");
            int len = MciInt("status svm length");
            // If MCI reports 0 or an unparsable length, the stored tracks[trk].Ms is used instead.
            lenMs = len > 0 ? len : tracks[trk].Ms;
            int pos = posMs < 0 ? 0 : posMs;
            // A resume point within 300 ms of the end restarts the track. For example, lenMs
            // 180000 and posMs 179800 gives pos 0.
            if (pos > lenMs - 300) pos = 0;
            musicOpen = true; musicBroken = false;
            if (autoplay) PlayFrom(pos);
            // PlayFrom already sets playing when autoplay is true; without autoplay the device
            // stays open but is never started.
            playing = autoplay;
            playerDirty = true; playerDynDirty = true;
        }

        void PlayFrom(int ms)
        {
            if (!musicOpen) return;
            if (ms < 0) ms = 0;
            // Uses the same 300 ms end rule as OpenCurrent, so a play request at the very end
            // restarts from 0.
            if (ms > lenMs - 300) ms = 0;
            mciSendString("play svm from " + ms, null, 0, IntPtr.Zero);
            playing = true; posMs = ms;
            playerDirty = true; playerDynDirty = true;
        }

        void PauseMusic()
        {
            if (!musicOpen) return;
            // The device position is read before pausing, so a later PlayFrom(posMs) resumes where
            // sound actually stopped.
            int p = MciInt("status svm position");
            if (p >= 0) posMs = p;
            mciSendString("pause svm", null, 0, IntPtr.Zero);
            playing = false;
            playerDirty = true; playerDynDirty = true;
        }

        // 播放 / 暂停；未打开时先打开当前曲目并播放
        void ToggleMusic()
        {
            if (tracks == null || tracks.Length == 0) { MusicError("曲目列表为空"); return; }
            if (!musicOpen) { OpenCurrent(true); return; }
            // Resuming within 400 ms of the end restarts at 0. This is a wider margin than
            // PlayFrom's own 300 ms check.
            if (playing) PauseMusic(); else PlayFrom(posMs >= lenMs - 400 ? 0 : posMs);
        }

        // 上一首/下一首：队列循环；保持原来的播放/暂停状态
        void SwitchTrack(int dir)
        {
            if (playQueue == null || playQueue.Length == 0) return;
            bool was = playing, wasOpen = musicOpen;
            // Length is added before the modulo so a step back from the first entry wraps to the
            // last: (0 - 1 + 5) % 5 = 4.
            queuePos = (queuePos + dir + playQueue.Length) % playQueue.Length;
            trk = playQueue[queuePos]; posMs = 0; lenMs = tracks[trk].Ms;
            playerDirty = true; playerDynDirty = true;
            // If the player was neither open nor playing, only the selection changes. An open but
            // paused player reopens the new track without starting it.
            if (wasOpen || was) OpenCurrent(was);
        }

        // 跳转到指定位置（不超过曲末前 300ms）
        void ApplySeek(int ms)
        {
            // The clamps run in order: negative becomes 0, then the cap is lenMs - 300, then 0
            // again for tracks shorter than 300 ms. For example, lenMs 200000 and ms 205000 gives
            // 199700.
            if (ms < 0) ms = 0;
            if (lenMs > 0 && ms > lenMs - 300) ms = lenMs - 300;
            if (ms < 0) ms = 0;
            posMs = ms;
            playerDirty = true; playerDynDirty = true;
            if (!musicOpen) return;
            // The cap above equals PlayFrom's limit exactly, so PlayFrom does not reset the
            // position to 0. When paused, "seek" moves the position without starting playback.
            if (playing) PlayFrom(posMs);
            else mciSendString("seek svm to " + posMs, null, 0, IntPtr.Zero);
        }

        // MCI 进度轮询（140ms 节流）；播完自动切到队列下一首
        void MusicTick()
        {
            if (!musicOpen) return;
            // Environment.TickCount subtraction still gives the right gap across the int
            // wraparound, so polling is throttled to one query per 140 ms.
            int now = Environment.TickCount;
            if (now - lastMusicPoll < 140) return;
            lastMusicPoll = now;
            int p = MciInt("status svm position");
            // The dynamic layer is marked dirty only when the position actually changed.
            if (p >= 0 && p != posMs) { posMs = p; playerDynDirty = true; }
            if (playing)
            {
                if (playQueue == null || playQueue.Length == 0) return;
                string st = Mci("status svm mode");
                // A track counts as finished when MCI reports "stopped" after 1.5 s of playback,
                // or when the position is within 250 ms of lenMs. The 1.5 s guard ignores a stop
                // reported right at the start. The queue then wraps forward and the next track
                // opens playing.
                if ((st == "stopped" && posMs > 1500) || posMs >= lenMs - 250 )
                {
                    queuePos = (queuePos + 1) % playQueue.Length;
                    trk = playQueue[queuePos]; posMs = 0; lenMs = tracks[trk].Ms;
                    OpenCurrent(true);
                }
            }
        }

        /// <summary>
        /// Converts to whole seconds and formats as minutes:seconds. For example, 125999 gives 125
        /// s, shown as "02:05". Minutes are not capped at 59, so 3600000 shows "60:00".
        /// </summary>
        static string FmtTime(int ms)
        {
            if (ms < 0) ms = 0;
            int s = ms / 1000; return string.Format("{0:00}:{1:00}", s / 60, s % 60);
        }

        // —— 播放器按钮位置（命中判定与绘图共用）——
        float PlayBtnX(int i)
        {
            // Centre X of each button in player-local coordinates; PlayHit and DrawPlayerButton
            // both use these, so hit areas follow the drawing.
            if (i == 0) return 310f;   // 上一首
            if (i == 1) return 334f;   // 快退 10s
            if (i == 2) return 362f;   // 播放/暂停
            if (i == 3) return 390f;   // 快进 10s
            return           414f;     // 下一首
        }
        /// <summary>
        /// The middle play/pause button has radius 10.5; the other four have radius 8.
        /// </summary>
        float PlayBtnR(int i) { return i == 2 ? 10.5f : 8f; }

        /// <summary>
        /// Shifts the client point into player-local coordinates, then returns the first button
        /// whose enlarged circle contains it, or -1. Buttons 0 and 1 are 24 apart, with hit radius
        /// 13 each, so their circles overlap; the lower index wins because the loop returns at the
        /// first hit.
        /// </summary>
        int PlayHit(PointF p)
        {
            float mx = p.X - PANEL_X - 190f;          // 播放器内坐标
            float my = p.Y - PLAY_Y;
            for (int i = 0; i < 5; i++)
            {
                float dx = mx - PlayBtnX(i), dy = my - P_BTN_CY;
                float r = PlayBtnR(i) + 5f;           // 命中区域略大于按钮
                if (dx * dx + dy * dy <= r * r) return i;
            }
            return -1;
        }

        bool InPlayer(PointF p) { return p.X >= 436f && p.X <= 884f && p.Y >= 250f && p.Y <= 296f; }
        bool InProgress(PointF p) { return p.X >= 446f && p.X <= 874f && p.Y >= 279f && p.Y <= 290f; }
        // 点击/拖动进度条：先更新显示，再跳转
        void SeekToX(float clientX)
        {
            SeekVisual(clientX);
            ApplySeek(posMs);
        }
        // 只按鼠标 X 更新显示的播放位置
        void SeekVisual(float clientX)
        {
            // Clamps the local x to 10..430 and divides by the 420-unit track. For example, bx 220
            // gives ratio 0.5, so posMs becomes half of lenMs. This matches the 10 + 420 × ratio
            // mapping used when drawing.
            float bx = clientX - (PANEL_X + 190f);
            if (bx < 10f) bx = 10f; if (bx > 430f) bx = 430f;
            float ratio = (bx - 10f) / 420f;
            posMs = (int)(ratio * lenMs);
            if (posMs < 0) posMs = 0;
            playerDirty = true; playerDynDirty = true;
        }

        void PlayAction(int b)
        {
            // Once musicBroken is set, every button only shows this status; none of them retries
            // opening.
            if (musicBroken)
            {
                statusKind = 3; status = "音乐不可用"; statusSub = "· 系统缺少 MCI 播放组件"; statusAt = DateTime.Now; glassDirty = true;
                return;
            }
            // Rewind clamps to 0 here; fast-forward relies on ApplySeek's end cap instead.
            if (b == 0) SwitchTrack(-1);                                  // 上一首
            else if (b == 1) ApplySeek(posMs - 10000 >= 0 ? posMs - 10000 : 0);  // 快退 10s
            else if (b == 2) ToggleMusic();                               // 播放/暂停
            else if (b == 3) ApplySeek(posMs + 10000);                       // 快进 10s
            else SwitchTrack(1);                                          // 下一首
        }

        // —— 播放器静态底板（底条、边框、音符、标题、波形底层、按钮）——
        void RebuildPlayer()
        {
            // Canvas size is 488 × 86 units times S, rounded up. The bitmap is reallocated only
            // when that pixel size changes, and the transform below adds a 24-unit margin before
            // drawing.
            int wPx = (int)Math.Ceiling(488f * S), hPx = (int)Math.Ceiling(86f * S);
            if (playerBmp == null || playerBmpW != wPx || playerBmpH != hPx)
            {
                if (playerBmp != null) playerBmp.Dispose();
                playerBmp = new Bitmap(wPx, hPx, PixelFormat.Format32bppPArgb);
                playerBmpW = wPx; playerBmpH = hPx;
            }
            using (Graphics pg = Graphics.FromImage(playerBmp))
            {
                pg.Clear(Color.Transparent);
                pg.SmoothingMode = SmoothingMode.AntiAlias;
                pg.PixelOffsetMode = PixelOffsetMode.Half;
                pg.CompositingQuality = CompositingQuality.Default;
                pg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                pg.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                pg.ScaleTransform(S, S);
                pg.TranslateTransform(24f, 24f);
                DrawPlayer(pg);
            }
            // A static rebuild also marks the dynamic layer dirty, so both layers are redrawn
            // together.
            playerDirty = false;
            playerDynDirty = true;
        }

        // —— 播放器动态层（已播放波形 + 进度条）——
        void RebuildPlayerDyn()
        {
            int wPx = (int)Math.Ceiling(488f * S), hPx = (int)Math.Ceiling(86f * S);
            if (playerDynBmp == null || playerDynW != wPx || playerDynH != hPx)
            {
                if (playerDynBmp != null) playerDynBmp.Dispose();
                playerDynBmp = new Bitmap(wPx, hPx, PixelFormat.Format32bppPArgb);
                playerDynW = wPx; playerDynH = hPx;
            }
            using (Graphics dg = Graphics.FromImage(playerDynBmp))
            {
                dg.Clear(Color.Transparent);
                dg.SmoothingMode = SmoothingMode.AntiAlias;
                dg.PixelOffsetMode = PixelOffsetMode.Half;
                dg.CompositingQuality = CompositingQuality.Default;
                dg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                dg.ScaleTransform(S, S);
                dg.TranslateTransform(24f, 24f);
                // An empty or null track list passes null, and the wave drawers then use their
                // flat default shape.
                TrackInfo ti = (tracks != null && tracks.Length > 0) ? tracks[trk] : null;
                DrawPlayerWavePlayed(dg, ti);
                DrawPlayerProgress(dg);
            }
            playerDynDirty = false;
        }
        void DrawPlayer(Graphics g)
        {
            // UiTheme 1 selects the night palette throughout the player drawing.
            bool night = (UiTheme == 1);
            TrackInfo ti = (tracks != null && tracks.Length > 0) ? tracks[trk] : null;
            // 封底条
            using (GraphicsPath pp = PP(-7f, -6f, 454f, 50f, 12f))
            using (LinearGradientBrush lg = new LinearGradientBrush(new RectangleF(-7f, -6f, 454f, 50f),
                                                                    night ? C(172, 2, 20, 22) : C(176, 32, 18, 4),
                                                                    night ? C(104, 2, 20, 22) : C(104, 32, 18, 4),
                                                                    LinearGradientMode.Vertical))
            {
                g.FillPath(lg, pp);
                using (Pen pp0 = new Pen(night ? C(86, 150, 240, 220) : C(86, 255, 226, 150), 1f)) g.DrawPath(pp0, pp);
            }
            // 音符装饰
            Txt(g, "♪", FPlayCN, night ? C(120, 2, 20, 24) : C(120, 40, 22, 6), 7.8f, 3.8f);   // 音符阴影
            Txt(g, "♪", FPlayCN, night ? C(230, 178, 255, 245) : C(230, 255, 226, 152), 7f, 2.8f);
            // The title is the track's Cn text, or a fallback when there are no tracks. The next
            // line overrides it with the failure text whenever musicBroken is set, even when
            // tracks exist.
            string ttl = ti != null ? ti.Cn : (musicBroken ? "音乐加载失败" : "星露谷物语 · 背景音乐");
            if (musicBroken) ttl = "音乐加载失败";
            // Leaves 58 units at the right of the text width for the counter drawn below.
            string fitTtl = Fit(g, ttl, FPlayCN, P_TEXT_W - 58f);
            // The same text is drawn 0.8 right and 1 down in a darker color first, giving a shadow
            // under the main text.
            Txt(g, fitTtl, FPlayCN, night ? C(130, 2, 18, 22) : C(130, 40, 22, 8), 19.8f, 3.8f);
            Txt(g, fitTtl, FPlayCN, night ? C(255, 244, 255, 252) : C(255, 255, 253, 246), 19f, 2.8f);
            // The counter shows the queue position, not the track index; for example, queuePos 0
            // shows "01".
            string count = string.Format("{0:00}/{1:00}", queuePos + 1, TrackCount);
            float cw = TW(g, count, FPlayMeta);
            Txt(g, count, FPlayMeta, night ? C(205, 186, 250, 244) : C(205, 255, 238, 196), P_TEXT_W - cw, 6f);
            // 波形底层
            DrawPlayerWaveBase(g, ti);
            // 控制按钮
            for (int b = 0; b < 5; b++) DrawPlayerButton(g, b, pBtnHover[b]);
        }

        // 动态层：细进度条 + 进度指针
        void DrawPlayerProgress(Graphics g)
        {
            bool night = (UiTheme == 1);
            // 进度比例
            float ratio = lenMs > 0 ? (float)posMs / lenMs : 0f;
            if (ratio < 0f) ratio = 0f; if (ratio > 1f) ratio = 1f;
            float finger = 10f + 420f * ratio;
            // 进度条背景线
            using (Pen bg = new Pen(night ? C(90, 108, 220, 214) : C(90, 232, 190, 126), 0.8f)) g.DrawLine(bg, 10f, P_BAR_Y, 430f, P_BAR_Y);
            // 已播放部分
            using (Pen lfg = new Pen(night ? C(255, 186, 255, 244) : C(255, 255, 236, 176), 1.1f)) g.DrawLine(lfg, 10f, P_BAR_Y, finger, P_BAR_Y);
            // 进度指针（三角形）
            using (SolidBrush tk = new SolidBrush(night ? C(255, 196, 255, 248) : C(255, 255, 238, 186)))
            {
                // A small triangle, 5.2 units wide, with its apex at y 28.5 pointing up at the
                // bar.
                PointF[] tri = new PointF[] { new PointF(finger, 28.5f), new PointF(finger - 2.6f, 34.2f), new PointF(finger + 2.6f, 34.2f) };
                g.FillPolygon(tk, tri);
            }
        }

        // 静态层：完整波形（淡色底）
        void DrawPlayerWaveBase(Graphics g, TrackInfo ti)
        {
            // Uses the track's Env bytes when there are more than 8; otherwise draws 260 flat
            // segments of value 120. Each bar is 1 unit wide at a spacing of 420/segs. Height is
            // 1.8 + e/255 × 10.5, so e = 255 gives 12.3 and e = 120 gives about 6.74.
            int segs = ti != null && ti.Env != null && ti.Env.Length > 8 ? ti.Env.Length : 260;
            float step = 420f / segs;
            using (SolidBrush wb = new SolidBrush(UiTheme == 1 ? C(118, 120, 226, 214) : C(118, 250, 212, 148)))
            {
                for (int i = 0; i < segs; i++)
                {
                    byte e = (ti != null && ti.Env != null && ti.Env.Length > 8) ? ti.Env[i] : (byte)120;
                    float amp = 1.8f + e / 255f * 10.5f;
                    g.FillRectangle(wb, 10f + i * step, P_WAVE_CY - amp / 2f, 1.0f, amp);
                }
            }
        }

        // 动态层：波形已播放部分（暖）——按进度 clip
        void DrawPlayerWavePlayed(Graphics g, TrackInfo ti)
        {
            // Uses the same segment layout as the base layer, but each bar is 0.4 taller, so the
            // played bars fully cover the base bars beneath them.
            int segs = ti != null && ti.Env != null && ti.Env.Length > 8 ? ti.Env.Length : 260;
            float step = 420f / segs;
            float ratio = lenMs > 0 ? (float)posMs / lenMs : 0f;
            if (ratio < 0f) ratio = 0f; if (ratio > 1f) ratio = 1f;
            float played = 10f + 420f * ratio;
            // With less than half a unit of progress there is nothing visible, so the method skips
            // drawing.
            if (played <= 10.5f) return;
            // The clip runs from x 10 to the progress point, so only the already-played part of
            // the waveform is shown.
            g.SetClip(new RectangleF(10f, 20.5f, played - 10f, 13f));
            using (SolidBrush pk = new SolidBrush(UiTheme == 1 ? C(235, 178, 255, 246) : C(235, 255, 238, 188)))
            {
                for (int i = 0; i < segs; i++)
                {
                    byte e = (ti != null && ti.Env != null && ti.Env.Length > 8) ? ti.Env[i] : (byte)120;
                    float amp = 2.2f + e / 255f * 10.5f;
                    g.FillRectangle(pk, 10f + i * step, P_WAVE_CY - amp / 2f, 1.0f, amp);
                }
            }
            // Clearing the clip lets the progress bar drawn next on this Graphics go past the
            // played region.
            g.ResetClip();
        }

        // 播放器按钮：hover 时颜色提亮
        void DrawPlayerButton(Graphics g, int i, float hov)
        {
            float cx = PlayBtnX(i), cy = P_BTN_CY;
            // hov blends from the normal color toward the bright one, so each button's hover value
            // in pBtnHover sets how light it is.
            Color col = (UiTheme == 1) ? LerpC(C(250, 180, 250, 240), C(255, 246, 255, 255), hov)
                                       : LerpC(C(250, 255, 240, 178), C(255, 255, 250, 235), hov);
            using (SolidBrush br = new SolidBrush(col))
            {
                if (i == 0)        // 上一首 ⏮
                {
                    g.FillRectangle(br, cx - 7f, cy - 5f, 1.5f, 10f);
                    g.FillPolygon(br, new PointF[] { new PointF(cx + 4.5f, cy - 5f), new PointF(cx - 4f, cy), new PointF(cx + 4.5f, cy + 5f) });
                }
                else if (i == 1)   // 快退 ⏪
                {
                    g.FillPolygon(br, new PointF[] { new PointF(cx + 1f, cy - 4f), new PointF(cx - 4f, cy), new PointF(cx + 1f, cy + 4f) });
                    g.FillPolygon(br, new PointF[] { new PointF(cx + 6.5f, cy - 4f), new PointF(cx + 1.5f, cy), new PointF(cx + 6.5f, cy + 4f) });
                }
                else if (i == 2)   // 播放 / 暂停 ▶ ‖
                {
                    // The glyph follows the playing flag at rebuild time. PlayFrom and PauseMusic
                    // set playerDirty so the static layer is redrawn when that flag changes.
                    if (playing)
                    {
                        g.FillRectangle(br, cx - 3.6f, cy - 5.5f, 2.4f, 11f);
                        g.FillRectangle(br, cx + 1.2f, cy - 5.5f, 2.4f, 11f);
                    }
                    else
                    {
                        g.FillPolygon(br, new PointF[] { new PointF(cx - 4.5f, cy - 6.5f), new PointF(cx + 6f, cy), new PointF(cx - 4.5f, cy + 6.5f) });
                    }
                }
                else if (i == 3)   // 快进 ⏩
                {
                    g.FillPolygon(br, new PointF[] { new PointF(cx - 1f, cy - 4f), new PointF(cx + 4f, cy), new PointF(cx - 1f, cy + 4f) });
                    g.FillPolygon(br, new PointF[] { new PointF(cx - 6.5f, cy - 4f), new PointF(cx - 1.5f, cy), new PointF(cx - 6.5f, cy + 4f) });
                }
                else              // 下一首 ⏭
                {
                    g.FillPolygon(br, new PointF[] { new PointF(cx - 4.5f, cy - 5f), new PointF(cx + 4f, cy), new PointF(cx - 4.5f, cy + 5f) });
                    g.FillRectangle(br, cx + 5.5f, cy - 5f, 1.5f, 10f);
                }
            }
        }

        // —— 稻草人 / 苹果树：逐行水平偏移，模拟随风摆动 ——
        void EnsureWheatBuffers()
        {
            // Buffers are rebuilt only on the first call or when theme changes; theme 1 uses the
            // apple tree image.
            Bitmap img = theme == 1 ? Res.AppleTree : Res.Wheat;
            if (img == null) return;
            if (wheatLayer != null && wheatBufTheme == theme) return;
            if (wheatLayer != null) { wheatLayer.Dispose(); wheatLayer = null; }
            wheatBufTheme = theme;
            wnW = img.Width; wnH = img.Height;
            // 规范化原始像素为 32bppArgb
            using (Bitmap src = new Bitmap(wnW, wnH, PixelFormat.Format32bppArgb))
            {
                using (Graphics sg = Graphics.FromImage(src))
                {
                    // SourceCopy writes alpha unchanged into a 32bppArgb copy, so every row has a
                    // known 4-byte-per-pixel layout for the byte copies later.
                    sg.CompositingMode = CompositingMode.SourceCopy;
                    sg.DrawImage(img, 0, 0, wnW, wnH);
                }
                BitmapData sd = src.LockBits(new Rectangle(0, 0, wnW, wnH), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                wnStride = sd.Stride;
                wheatSrcBuf = new byte[wnStride * wnH];
                Marshal.Copy(sd.Scan0, wheatSrcBuf, 0, wheatSrcBuf.Length);
                src.UnlockBits(sd);
            }
            // The layer is WL_PAD pixels wider on each side, so a row shifted by up to ±WL_PAD
            // still fits. It is locked here only to learn its stride.
            wheatLayer = new Bitmap(wnW + 2 * WL_PAD, wnH, PixelFormat.Format32bppArgb);
            BitmapData ld = wheatLayer.LockBits(new Rectangle(0, 0, wheatLayer.Width, wnH), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            wlStride = ld.Stride;
            wheatLayer.UnlockBits(ld);
            wheatLayerBuf = new byte[wlStride * wnH];
        }
        // 每帧重排各行并绘制
        void DrawWheat(Graphics g)
        {
            EnsureWheatBuffers();
            if (wheatLayerBuf == null) return;

            // 摆动幅度：两个正弦叠加，再乘一个缓慢变化的系数
            float slow = (float)(Math.Sin(t * 1.55f + 0.55f) * 0.72 + Math.Sin(t * 0.68f + 2.3f) * 0.38);
            float sway = 1f + 0.24f * (float)Math.Sin(t * 0.19f + 1.1f);
            float amp  = 9f * sway * slow;

            // Clearing each frame leaves the area uncovered by shifted rows transparent.
            Array.Clear(wheatLayerBuf, 0, wheatLayerBuf.Length);
            for (int iy = 0; iy < wnH; iy++)
            {
                float v = 1f - (float)iy / wnH;                    // 顶部为 1，底部趋近 0
                // Offset scales with v^1.75: the top row moves by the full amp, the middle row (v
                // = 0.5) by about 0.30 × amp, and the bottom row barely moves.
                int off = (int)Math.Round(amp * (float)Math.Pow(v, 1.75));   // 越靠上偏移越大
                if (off >  WL_PAD) off =  WL_PAD;
                if (off < -WL_PAD) off = -WL_PAD;                  // 偏移限制在 ±WL_PAD 内
                // Rows are copied one at a time because the source and layer strides differ. Each
                // row lands at x = WL_PAD + off.
                Buffer.BlockCopy(wheatSrcBuf, iy * wnStride, wheatLayerBuf, iy * wlStride + (WL_PAD + off) * 4, wnW * 4);
            }
            BitmapData ld = wheatLayer.LockBits(new Rectangle(0, 0, wheatLayer.Width, wnH), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(wheatLayerBuf, 0, ld.Scan0, wheatLayerBuf.Length);
            wheatLayer.UnlockBits(ld);

            InterpolationMode om = g.InterpolationMode; PixelOffsetMode pm = g.PixelOffsetMode;
            // Nearest-neighbor scaling is used only for this draw; the caller's interpolation and
            // pixel-offset modes are restored afterwards.
            g.InterpolationMode = InterpolationMode.NearestNeighbor; g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(wheatLayer, new RectangleF(884f * S, (theme == 1 ? 246f : WH_Y) * S, 223f * S, (theme == 1 ? TREE_H : WH_H) * S));
            g.InterpolationMode = om; g.PixelOffsetMode = pm;
        }

        // 苹果树主题下的落叶 / 落花；返回是否需要重绘
        bool UpdateFall(float dt)
        {
            // Particles run only with seasonOn, theme 1, and season other than 0 or 3. Otherwise
            // the list is cleared, and true is returned only on the frame that clears it.
            if (!seasonOn || theme != 1 || season == 0 || season == 3)
            {
                if (fall.Count > 0) { fall.Clear(); return true; }
                return false;
            }
            bool changed = false;
            fallNext -= dt;
            if (fallNext <= 0f)
            {
                // Season 2 spawns a batch every 0.42..0.97 s; other active seasons every
                // 0.78..1.47 s.
                fallNext = season == 2 ? 0.42f + frnd.Next(0, 56) / 100f : 0.78f + frnd.Next(0, 70) / 100f;
                // There is a 40% chance of three columns (0, 2, 1); otherwise only columns 0 and
                // 2. baseX gives 922, 995.5 and 1069 for c = 0, 1 and 2.
                int[] cols = frnd.NextDouble() < 0.4 ? new int[] { 0, 2, 1 } : new int[] { 0, 2 };
                foreach (int c in cols)
                {
                    FallP np = new FallP();
                    float baseX = 922f + 147f * (c / 2f);
                    // X is jittered by -6..6, Y starts in 414..491, VX is -10..9, VY is 28..53,
                    // lifetime is 3.4..5.19 s, and Kind is 0 about 70% of the time.
                    np.X = baseX + frnd.Next(-6, 7);
                    np.Y = 414f + frnd.Next(0, 78);
                    np.VX = -10 + frnd.Next(0, 20);
                    np.VY = 28 + frnd.Next(0, 26);
                    np.Max = 3.4f + frnd.Next(0, 180) / 100f;
                    np.Life = 0f;
                    np.Kind = frnd.NextDouble() < 0.7 ? 0 : 1;
                    np.Seed = frnd.Next(0, 100) / 100f;
                    fall.Add(np);
                }
                changed = true;
            }
            // Iterating backwards lets RemoveAt drop particles without skipping the next one. Each
            // particle drifts with a sine sway whose phase comes from Seed, falls faster by 20
            // units/s each second, and is removed below y 540 or past its lifetime.
            for (int i = fall.Count - 1; i >= 0; i--)
            {
                FallP p = fall[i];
                p.Life += dt;
                p.X += p.VX * dt + (float)Math.Sin(t * 2.2f + p.Seed * 6.28f) * 8f * dt;
                p.Y += p.VY * dt;
                p.VY += 20f * dt;
                if (p.Y > 540f || p.Life > p.Max) fall.RemoveAt(i);
                // Any live particle sets changed, so the method asks for a redraw on every frame
                // while particles exist.
                changed = true;
            }
            return changed;
        }
    }
}
