/*
 * Draws an animated cursor image that follows the mouse, using a topmost, click-through layered
 * window, but only while the pointer is inside a set screen rectangle. The constructor reads a zip
 * archive: it scans manifest.json with regular expressions for named roles, each with a hot spot,
 * a frame rate and PNG frames converted to premultiplied-alpha bitmaps. Start runs a background
 * STA thread that creates the window and calls Step about every 2 ms between message pumps.
 * SetRole and SetRegion hand values from other threads to that loop through volatile fields and a
 * lock. Dispose sets the stop flag, asks the window thread to exit, waits up to a second, then
 * disposes the frames.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Atelier
{
    /// <summary>
    /// A borderless 1x1 form whose pixels and placement are set entirely by UpdateLayeredWindow
    /// with per-pixel alpha; it caches a GDI handle per Bitmap and skips native calls when neither
    /// the bitmap nor the position changed.
    /// </summary>
    internal class LayeredWindow : Form
    {
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr obj);
        [DllImport("user32.dll")]
        private static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref POINT pptDst, ref SIZE psize, IntPtr hdcSrc, ref POINT pprSrc, int crKey, ref BLENDFUNCTION pblend, int dwFlags);

        /// <summary>
        /// Field order matches the native BLENDFUNCTION: operation, flags, constant alpha, alpha
        /// format.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct BLENDFUNCTION
        {
            public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat;
        }
        private struct POINT { public int X, Y; }
        private struct SIZE { public int cx, cy; }

        /// <summary>
        /// Created lazily by MemDc, reused for every Paint and released in Dispose.
        /// </summary>
        private IntPtr memDc = IntPtr.Zero;
        /// <summary>
        /// Keyed by Bitmap reference and never pruned before Dispose, so each distinct bitmap ever
        /// painted holds one GDI handle for the window's lifetime.
        /// </summary>
        private Dictionary<Bitmap, IntPtr> hbitmaps = new Dictionary<Bitmap, IntPtr>();
        private Bitmap lastBmp;
        /// <summary>
        /// int.MinValue guarantees the first Paint never matches the cache.
        /// </summary>
        private Point lastPos = new Point(int.MinValue, int.MinValue);
        /// <summary>
        /// Set after the first successful UpdateLayeredWindow and never cleared, not even by
        /// ResetCache; volatile because CatCursor.Painted reads it from another thread.
        /// </summary>
        public volatile bool Painted;

        public LayeredWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            // The real size and position come from each UpdateLayeredWindow call, not from this.
            Size = new Size(1, 1);
        }

        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x80;      // WS_EX_TOOLWINDOW (never taskbar)
                cp.ExStyle |= 0x00080000; // WS_EX_LAYERED
                cp.ExStyle |= 0x00000020; // WS_EX_TRANSPARENT (click-through)
                cp.ExStyle |= 0x08000000; // WS_EX_NOACTIVATE
                return cp;
            }
        }

        /// <summary>
        /// Step calls this after hiding, so reappearing at the same spot with the same frame still
        /// repaints.
        /// </summary>
        public void ResetCache() { lastBmp = null; lastPos = new Point(int.MinValue, int.MinValue); }

        private IntPtr MemDc()
        {
            if (memDc == IntPtr.Zero) memDc = CreateCompatibleDC(IntPtr.Zero);
            return memDc;
        }

        /// <summary>
        /// Returns true once the window shows bitmap at screenPos; e.g. painting the same bitmap at
        /// (100,200) twice returns Painted on the second call without any native call.
        /// </summary>
        public bool Paint(Bitmap bitmap, Point screenPos)
        {
            if (bitmap == null) return false;
            if (bitmap == lastBmp && screenPos.X == lastPos.X && screenPos.Y == lastPos.Y) return Painted;

            IntPtr h;
            if (!hbitmaps.TryGetValue(bitmap, out h) || h == IntPtr.Zero)
            {
                // The handle is created once per bitmap and reused from the cache on later frames.
                h = bitmap.GetHbitmap(Color.FromArgb(0));
                hbitmaps[bitmap] = h;
            }

            IntPtr mem = MemDc();
            if (mem == IntPtr.Zero) return false;
            // The bitmap is selected only for this call; finally reselects the previous object so
            // the cached handle stays free to delete in Dispose.
            IntPtr old = SelectObject(mem, h);
            try
            {
                SIZE size = new SIZE { cx = bitmap.Width, cy = bitmap.Height };
                POINT src = new POINT { X = 0, Y = 0 };
                POINT dst = new POINT { X = screenPos.X, Y = screenPos.Y };
                // Constant alpha 255 leaves per-pixel alpha as is; AlphaFormat 1 is AC_SRC_ALPHA,
                // which treats source pixels as premultiplied, matching the PArgb frames.
                BLENDFUNCTION blend = new BLENDFUNCTION
                {
                    BlendOp = 0, BlendFlags = 0, SourceConstantAlpha = 255, AlphaFormat = 1
                };
                const int ULW_ALPHA = 2;
                // This one call moves, resizes and repaints the window; on failure the cache isn't
                // updated, so the next call retries.
                if (!UpdateLayeredWindow(Handle, IntPtr.Zero, ref dst, ref size, mem, ref src, 0, ref blend, ULW_ALPHA))
                    return false;
                lastBmp = bitmap;
                lastPos = screenPos;
                Painted = true;
                return true;
            }
            finally
            {
                SelectObject(mem, old);
            }
        }

        /// <summary>
        /// Frees cached GDI handles and the memory DC before disposing the form; cleanup errors are
        /// swallowed so base.Dispose still runs.
        /// </summary>
        public new void Dispose()
        {
            try
            {
                foreach (var kv in hbitmaps) if (kv.Value != IntPtr.Zero) DeleteObject(kv.Value);
                hbitmaps.Clear();
                if (memDc != IntPtr.Zero) { DeleteDC(memDc); memDc = IntPtr.Zero; }
            }
            catch { }
            base.Dispose();
        }
    }

    // Role = a named cursor animation. Each role has its own
    // frames, hot spot and frame rate from the theme manifest.
    internal class CursorRole
    {
        /// <summary>
        /// Hot spot in image pixels, subtracted from the mouse position so that point of the image
        /// sits under the pointer; 0 when the manifest omits it.
        /// </summary>
        public int Hx, Hy;
        /// <summary>
        /// Milliseconds per frame; the constructor replaces a missing or zero value with 100.
        /// </summary>
        public int Rate;
        public Bitmap[] Frames = new Bitmap[0];
        /// <summary>
        /// Index and Next are the frame clock, changed only by Step on the cursor thread.
        /// </summary>
        public int Index;
        public DateTime Next = DateTime.MinValue;
    }

    internal class CatCursor : IDisposable
    {
        [DllImport("winmm.dll", SetLastError=false)]
        private static extern uint timeBeginPeriod(uint ms);
        [DllImport("winmm.dll", SetLastError=false)]
        private static extern uint timeEndPeriod(uint ms);

        /// <summary>
        /// Created and used on the cursor thread; other threads only read Painted and post to it in
        /// Dispose.
        /// </summary>
        private LayeredWindow win;
        private Thread th;
        /// <summary>
        /// Filled only by the constructor and only read afterwards.
        /// </summary>
        private Dictionary<string, CursorRole> roles = new Dictionary<string, CursorRole>();
        private volatile bool stop;
        /// <summary>
        /// roleReq is written by SetRole from any thread; roleNow is the role Step last started and
        /// is "" while the pointer is outside the region, so re-entry restarts at frame 0.
        /// </summary>
        private volatile string roleReq = "default";
        private volatile string roleNow = "";
        private volatile bool loading;
        private readonly object gate = new object();
        /// <summary>
        /// Left, top, exclusive right and bottom, guarded by gate; all zero until SetRegion is
        /// called, so no point counts as inside and nothing is drawn.
        /// </summary>
        private int rl, rt, rr, rb;
        private int total;

        /// <summary>
        /// True once at least one role loaded with at least one frame.
        /// </summary>
        public bool Ready { get { return roles.Count > 0; } }
        public int FrameCount { get { return total; } }
        public bool Painted { get { LayeredWindow w = win; return w != null && w.Painted; } }
        public bool Alive { get { Thread t = th; return t != null && t.IsAlive; } }

        // Load every role from the theme zip: manifest.json plus each role's PNG frames from its folder.
        public CatCursor(Stream zipStream)
        {
            try
            {
                loading = true;
                // leaveOpen is true; the stream is disposed in finally instead, even when the
                // manifest is missing or loading fails.
                using (ZipArchive z = new ZipArchive(zipStream, ZipArchiveMode.Read, true))
                {
                    Dictionary<string, ZipArchiveEntry> byName = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                    // Backslashes are normalised and lookup ignores case, so "Walk\01.png" and
                    // "walk/01.png" find the same entry; a later duplicate replaces an earlier
                    // one.
                    foreach (ZipArchiveEntry e in z.Entries) byName[e.FullName.Replace('\\', '/')] = e;
                    string text = "";
                    ZipArchiveEntry me;
                    // Without a manifest no roles load, Ready stays false and Start does nothing.
                    if (!byName.TryGetValue("manifest.json", out me)) { return; }
                    using (StreamReader sr = new StreamReader(me.Open())) text = sr.ReadToEnd();
                    // Matches "name": { ... } where the body runs to the first closing brace, e.g.
                    // "walk": {"hx": 4, "rate": 80, "frames": ["a.png"]} gives role walk; nested
                    // objects aren't treated as nested.
                    Regex blocks = new Regex("\"([A-Za-z0-9_]+)\"\\s*:\\s*\\{([^}]*)\\}", RegexOptions.Singleline);
                    foreach (Match b in blocks.Matches(text))
                    {
                        string name = b.Groups[1].Value;
                        string body = b.Groups[2].Value;
                        // Only blocks whose body mentions "frames" anywhere become roles.
                        if (!body.Contains("frames")) continue;
                        CursorRole role = new CursorRole();
                        Regex hx = new Regex("\"hx\"\\s*:\\s*(-?\\d+)");
                        Regex hy = new Regex("\"hy\"\\s*:\\s*(-?\\d+)");
                        Regex rate = new Regex("\"rate\"\\s*:\\s*(\\d+)");
                        Match m;
                        // An unparsable or overflowing number throws into the outer catch, which
                        // ends loading of all remaining roles.
                        if ((m = hx.Match(body)).Success) role.Hx = int.Parse(m.Groups[1].Value);
                        if ((m = hy.Match(body)).Success) role.Hy = int.Parse(m.Groups[1].Value);
                        if ((m = rate.Match(body)).Success) role.Rate = int.Parse(m.Groups[1].Value);
                        // Every quoted string ending in .png is a frame, in order of appearance,
                        // looked up in the folder named after the role, e.g. walk/a.png.
                        Regex fr = new Regex("\"([^\"]*\\.png)\"");
                        List<Bitmap> list = new List<Bitmap>();
                        foreach (Match fm in fr.Matches(body))
                        {
                            string fname = fm.Groups[1].Value;
                            string full = name + "/" + fname;
                            ZipArchiveEntry pe;
                            if (!byName.TryGetValue(full, out pe)) continue;
                            try
                            {
                                using (Stream s = pe.Open())
                                using (Image img = Image.FromStream(s))
                                {
                                    // SourceCopy copies alpha as is instead of blending it onto
                                    // the empty bitmap, and the premultiplied format matches
                                    // AlphaFormat in Paint.
                                    Bitmap bmp = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppPArgb);
                                    using (Graphics g = Graphics.FromImage(bmp))
                                    {
                                        g.CompositingMode = CompositingMode.SourceCopy;
                                        g.DrawImage(img, 0, 0, img.Width, img.Height);
                                    }
                                    list.Add(bmp);
                                }
                            }
                            catch { }
                        }
                        // Roles with no loadable frame are dropped, so every stored role has at
                        // least one frame.
                        if (list.Count == 0) continue;
                        role.Frames = list.ToArray();
                        if (role.Rate <= 0) role.Rate = 100;
                        // A repeated role name replaces the earlier role, yet total still counts
                        // both sets of frames.
                        roles[name] = role;
                        total += list.Count;
                    }
                }
            }
            catch { }
            finally
            {
                loading = false;
                // The constructor owns zipStream and always disposes it.
                try { if (zipStream != null) zipStream.Dispose(); }
                catch { }
            }
        }

        public void Start()
        {
            // Does nothing without roles or when already started, so each instance runs at most
            // one thread.
            if (!Ready || th != null) return;
            th = new Thread(delegate()
            {
                // Main loop: raise the timer resolution for smooth frames,
                // pump messages and update the layered window. Exits only on Dispose.
                try
                {
                    timeBeginPeriod(1);
                    // Created on this thread so its messages are pumped by the DoEvents call in
                    // the loop below.
                    win = new LayeredWindow();
                    win.Show();
                    while (!stop)
                    {
                        Step();
                        // The short sleep with 1 ms timer resolution keeps the image close to the
                        // pointer; animation speed is governed separately by each role's Rate.
                        Thread.Sleep(2);
                        Application.DoEvents();
                    }
                    try { win.Dispose(); }
                    catch { }
                    timeEndPeriod(1);
                }
                catch (Exception ex)
                {
                    // Step catches its own errors, so this is reached mainly when creating or
                    // showing the window fails; the thread then ends.
                    string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PowAtelier2\\cursor.log");
                    LogFile.Append(logPath, DateTime.Now.ToString("HH:mm:ss") + " thread: " + ex.GetType().Name + " " + ex.Message + "\r\n");
                }
            });
            // Windows Forms needs an STA thread; IsBackground keeps it from holding the process
            // open.
            th.SetApartmentState(ApartmentState.STA);
            th.IsBackground = true;
            th.Start();
        }

        // Ask for a role by name; falls back to the default role.
        public void SetRole(string r)
        {
            if (r == null) r = "default";
            // Unknown names fall back to "default", else the first loaded role; FirstKey returns
            // "default" when nothing loaded.
            if (!roles.ContainsKey(r)) r = roles.ContainsKey("default") ? "default" : FirstKey();
            roleReq = r;
        }
        // Only animate inside the given screen rectangle so it never intrudes
        // on other programs; outside it the mouse is free.
        public void SetRegion(Rectangle screenRect)
        {
            // The lock keeps Step from reading a mix of old and new edges.
            lock (gate)
            {
                rl = screenRect.Left; rt = screenRect.Top; rr = screenRect.Right; rb = screenRect.Bottom;
            }
        }

        /// <summary>
        /// Returns the first key in dictionary order, or "default" when the dictionary is empty.
        /// </summary>
        private string FirstKey() { foreach (string k in roles.Keys) return k; return "default"; }

        // One display frame: figure out where the mouse is, pick the current role's
        // animation, advance the frame clock and repaint the overlay.
        private void Step()
        {
            try
            {
                if (stop) { Application.ExitThread(); return; }
                if (!Ready || win == null) return;
                Point p = Cursor.Position;
                int L, T, R, B;
                lock (gate) { L = rl; T = rt; R = rr; B = rb; }
                // Right and bottom are exclusive: for a region at (0,0) sized 800x600, x runs 0 to
                // 799.
                bool inside = p.X >= L && p.X < R && p.Y >= T && p.Y < B;
                if (!inside)
                {
                    // Hiding also resets the paint cache so the next showing repaints.
                    if (win.Visible) { win.Hide(); win.ResetCache(); }
                    roleNow = "";
                    return;
                }
                string rn = roleReq;
                CursorRole role;
                // Covers a requested name that isn't loaded, such as the initial "default" in a
                // theme without that role.
                if (!roles.TryGetValue(rn, out role)) { rn = FirstKey(); role = roles[rn]; }
                if (rn != roleNow)
                {
                    role.Index = 0; role.Next = DateTime.Now.AddMilliseconds(role.Rate); // restart animation at frame 0
                    roleNow = rn;
                }
                if (role.Frames.Length == 0) return;
                DateTime now = DateTime.Now;
                // At most one frame advances per Step, so a delayed loop shows frames late rather
                // than skipping; e.g. with rate 80 and four frames the index runs 0,1,2,3,0 at
                // least 80 ms apart.
                if (role.Next <= now)
                {
                    role.Index = (role.Index + 1) % role.Frames.Length;
                    role.Next = now.AddMilliseconds(role.Rate);
                }
                if (!win.Visible) win.Show();
                // With the mouse at (500,300) and hot spot (4,2) the window goes to (496,298).
                win.Paint(role.Frames[role.Index], new Point(p.X - role.Hx, p.Y - role.Hy));
            }
            catch (Exception ex)
            {
                // Logged and swallowed so the loop keeps running.
                CLog("step: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void CLog(string msg)
        {
            string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PowAtelier2\\cursor.log");
            LogFile.Append(logPath, DateTime.Now.ToString("HH:mm:ss.fff") + " " + msg + "\r\n");
        }

        public void Dispose()
        {
            stop = true;
            // ExitThread is posted to the window's own thread because the message loop it ends
            // belongs to that thread.
            try { if (win != null && win.IsHandleCreated) win.BeginInvoke(new Action(delegate() { Application.ExitThread(); })); }
            catch { }
            // Frames are disposed only after this wait, up to one second.
            try { if (th != null && th.IsAlive) th.Join(1000); }
            catch { }
            foreach (CursorRole r in roles.Values)
                foreach (Bitmap b in r.Frames) { try { b.Dispose(); } catch { } }
        }
    }
}
