/*
 * Starts the toolbox as a single instance: a second launch only restores and focuses the first
 * one's window, then exits. The first instance raises the timer resolution to 1 ms and sweeps old
 * update leftovers from the temp folder. It then turns on DPI awareness and TLS 1.2, and shows a
 * one-time disclaimer keyed on a marker file. After that it loads the embedded images, icon and
 * playlist into the static Res fields. A cached login is tried on a worker thread behind a splash
 * form, with the interactive login as fallback, and the main toolbox form runs only after one of
 * them succeeds.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Media;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Text;

namespace WelriVik
{
    // ==================== 资源 ====================
    internal static class Res
    {
        /// <summary>
        /// Shared images, filled once by Load; a field whose resource name is not found stays null,
        /// so drawing code reading them has to allow for null.
        /// </summary>
        public static Bitmap Char, Wheat, WheatRow, WheatIcon, WheatField, AppleTree;
        public static Bitmap IconPower, IconDual, IconTimer, IconYongjie, IconOptimizer, IconMover;
        public static Bitmap Logo;
        public static Bitmap Bubble;
        public static Icon AppIcon;
        /// <summary>
        /// One entry per line of the embedded text file; stays null if the resource is missing or
        /// reading fails.
        /// </summary>
        public static string[] Playlist;

        /// <summary>
        /// Must run before any form reads these fields, which is why Main calls it before login.
        /// Icon and playlist failures are swallowed, but an image resource that exists and fails to
        /// decode throws out of Load.
        /// </summary>
        public static void Load()
        {
            Char      = Img("Calrovo.char.png");
            Bubble    = Img("Calrovo.bubble.png");
            Wheat     = Img("Calrovo.wheat.png");
            WheatRow  = Img("Calrovo.wheat_row.png");
            WheatIcon = Img("Calrovo.wheat_icon.png");
            WheatField = Img("Calrovo.wheat_field.png");
            AppleTree = Img("Calrovo.apple_tree.png");
            IconPower     = Img("Calrovo.icon1.png");
            IconDual      = Img("Calrovo.icon2.png");
            IconTimer     = Img("Calrovo.icon3.png");
            IconYongjie   = Img("Calrovo.icon4.png");
            IconOptimizer = Img("Calrovo.icon5.png");
            IconMover     = Img("Calrovo.icon6.png");
            Logo = Img("Calrovo.logo.png");

            // 窗口图标：取 app.ico 里 256x256 一档
            try
            {
                using (Stream ico = Asm.GetManifestResourceStream("Calrovo.app.ico"))
                {
                    if (ico != null) AppIcon = new Icon(ico, 256, 256);
                }
            }
            catch { }

            try
            {
                // playlist.txt：逐行一个条目
                using (Stream ms = Asm.GetManifestResourceStream("Calrovo.playlist.txt"))
                {
                    if (ms != null)
                    using (StreamReader sr = new StreamReader(ms, Encoding.UTF8))
                    {
                        // Stripping carriage returns first makes CRLF and LF files split alike,
                        // e.g. "a\r\nb\r\n" becomes ["a","b",""], so a trailing newline leaves one
                        // empty last entry.
                        Playlist = sr.ReadToEnd().Replace("\r", "").Split('\n');
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Every resource name is looked up in the assembly that contains Res.
        /// </summary>
        private static Assembly Asm { get { return typeof(Res).Assembly; } }

        /// <summary>
        /// Returns an independent copy of the embedded image, or null when no resource has that
        /// name.
        /// </summary>
        private static Bitmap Img(string name)
        {
            // 锁定 assembly 内清单流（先 using 再 from-stream 复制 bitmap）
            using (Stream s = Asm.GetManifestResourceStream(name))
            {
                if (s == null) return null;
                using (Bitmap src = new Bitmap(s))
                {
                    // Returning src directly would hand out a bitmap whose backing stream the
                    // using blocks have already disposed.
                    return new Bitmap(src); // 深度克隆，释放原 stream 依赖
                }
            }
        }
    }

    // 程序入口
    public static class Program
    {
        public const string AppVersion = "2.0.2";
        // 自动更新清单地址（仅 https）
        public const string UpdateManifestUrl = "https://updates.example/updates/update.json";
        // 登录/授权服务器地址（仅 https），其下 login / register / refresh
        public const string AuthServerUrl = "https://auth.example/api/";
        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
        /// <summary>
        /// The named mutex lives for the whole process; a second launch finds it already existing
        /// and gets createdNew false.
        /// </summary>
        private const string MutexName = "WelriVik_SingleInstance_v1";
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("winmm.dll")] static extern int timeBeginPeriod(int ms);
        [DllImport("winmm.dll")] static extern int timeEndPeriod(int ms);

        // 启动时清理旧版本更新器临时文件（RennoTec_<pid>.exe，更新时才会生成）
        // 以及更新下载时遗留的 WelriVik_v*.exe 缓存。跳过最近 6 小时内还有改动的文件。
        private static void CleanupUpdateTemp() {
            // The sweep is best effort: a missing folder ends it, and a locked or inaccessible
            // file is only skipped.
            try {
                string tempDir = Path.Combine(Path.GetTempPath(), "CalrovoUpdate");
                if (!Directory.Exists(tempDir)) return;
                DateTime now = DateTime.Now;
                foreach (string f in Directory.GetFiles(tempDir)) {
                    try {
                        string fn = Path.GetFileName(f);
                        bool updaterStale = fn.StartsWith("RennoTec_", StringComparison.OrdinalIgnoreCase);
                        bool downloadStale = fn.StartsWith("WelriVik_v", StringComparison.OrdinalIgnoreCase);
                        if ((updaterStale || downloadStale)
                            && (now - File.GetLastWriteTime(f)).TotalHours > 6) {
                            File.Delete(f);
                        }
                    } catch { }
                }
            } catch { }
        }

        [STAThread]
        public static void Main()
        {
            // 重复启动：已有实例则聚前激活，不新开
            bool createdNew;
            // With initiallyOwned true, a newly created mutex is owned by this thread, which is
            // what lets the finally block release it.
            System.Threading.Mutex mutex = new System.Threading.Mutex(true, MutexName, out createdNew);
            if (!createdNew)
            {
                // The running instance is found by its exact window caption, so renaming the main
                // window's title stops this activation; the second process returns either way.
                IntPtr existing = FindWindow(null, "Sylvaの工具箱");
                if (existing != IntPtr.Zero)
                {
                    ShowWindow(existing, 9); // SW_RESTORE
                    SetForegroundWindow(existing);
                }
                return;
            }
            try
            {
                // The 1 ms timer resolution holds for the rest of the process; the matching
                // timeEndPeriod in finally must pass the same value.
                timeBeginPeriod(1);
                CleanupUpdateTemp();
                SetProcessDPIAware();
                Application.EnableVisualStyles();
                // WinForms throws if this is called after the first window has been created, so it
                // has to stay ahead of every form below.
                Application.SetCompatibleTextRenderingDefault(false);
                // 更新清单/下载走 https：显式启用 TLS1.2
                try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; } catch { }

            // 首次启动弹一次声明
            string accDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sylva工具箱");
            // Only the marker's existence is checked; its text is never read back.
            string firstRunMark = Path.Combine(accDir, "firstrun_v1104.ini");
            if (!File.Exists(firstRunMark))
            {
                using (DisclaimerForm dlg = new DisclaimerForm())
                {
                    dlg.ShowDialog();
                }
                // If creating the folder or writing the marker fails, the disclaimer simply
                // appears again on the next launch.
                try { Directory.CreateDirectory(accDir); File.WriteAllText(firstRunMark, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 已阅读首次使用说明"); } catch { }
            }

                Res.Load();
                if (AuthGate.CanAutoLogin)
                {
                    bool autoOk = false;
                    using (LoginSplashForm splash = new LoginSplashForm())
                    {
                        // TryAutoLogin runs off the UI thread so the splash keeps painting; the
                        // result returns via BeginInvoke, and an exception counts as a failed
                        // login.
                        System.Threading.ThreadPool.QueueUserWorkItem(delegate
                        {
                            bool ok = false;
                            try { ok = AuthGate.TryAutoLogin(); } catch { }
                            try { splash.BeginInvoke((MethodInvoker)delegate { splash.Finish(ok); }); } catch { }
                        });
                        // Blocks until the splash form closes; Success is read only after that.
                        Application.Run(splash);
                        autoOk = splash.Success;
                    }

                    // 缓存/网络不可用时不能把付费窗口直接暴露出来。
                    // 缓存自动登录失败后再走正常登录，登录成功才启动主工具箱。
                    if (!autoOk)
                    {
                        // Returning here skips the toolbox, but the finally block still ends the
                        // timer period and releases the mutex.
                        if (!AuthGate.EnsureLogin(false)) return;
                    }
                }
                else if (!AuthGate.EnsureLogin(false))
                {
                    return;
                }
                // Reached only after a successful cached or interactive login.
                Application.Run(new ToolboxForm());
            }
            finally
            {
                timeEndPeriod(1);
                mutex.ReleaseMutex();
            }
        }
    }
}
