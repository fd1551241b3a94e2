/*
 * Self-update runs in three stages. UpdateChecker.Fetch pulls a small JSON manifest over https,
 * picks its fields out with regular expressions, and IsNewer compares its version with a local
 * one. UpdatePromptForm offers update, later or skip, showing only update when the manifest sets
 * force. UpdateProgressForm downloads the new executable to a version-based name in the temp
 * update folder and exposes Success, Error and SavedPath; Verify can then check size and SHA-256.
 * UpdateInstaller.Apply writes the embedded updater into the same folder and starts it with this
 * process's id and the old and new executable paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Drawing;
using System.Text.RegularExpressions;

namespace WelriVik {
    // ==================== 更新清单解析 + 获取 ====================
    // 服务器上的 update.json（轻量 key/value，用正则取值）:
    // {"version":"2.1","url":"https://x/Setup.exe","sha256":"<64位hex>","notes":"修复与改进","size":3350528,"force":false}
    internal sealed class UpdateInfo {
        /// <summary>
        /// Fields default to empty strings, and Fetch throws when version, url or sha256 is still
        /// empty after parsing.
        /// </summary>
        public string Version = "";
        public string Url = "";
        public string Sha256 = "";
        public string Notes = "";
        /// <summary>
        /// Expected byte count; 0 when absent or unparsable, which Verify treats as "skip the size
        /// check".
        /// </summary>
        public long Size;
        /// <summary>
        /// True only for a literal true value of force, matched case-insensitively; absent or any
        /// other value means false.
        /// </summary>
        public bool Force;
    }

    internal static class UpdateChecker {
        // 获取清单（仅 https）。带随机 query 防 CDN 缓存。超时 8 秒。
        public static UpdateInfo Fetch(string manifestUrl) {
            Uri manifestUri;
            if (manifestUrl == null || !Uri.TryCreate(manifestUrl, UriKind.Absolute, out manifestUri) || manifestUri.Scheme != Uri.UriSchemeHttps)
                throw new Exception("更新清单地址不是有效的 https 地址");
            // The cache-busting parameter is joined with & when a query already exists, e.g.
            // "a.json?x=1" becomes "a.json?x=1&t=<ticks>", otherwise with ?.
            string url = manifestUrl + (manifestUrl.IndexOf('?') >= 0 ? "&" : "?") + "t=" + DateTime.Now.Ticks;
            string json = HttpGet(url);
            UpdateInfo info = new UpdateInfo();
            // A leading v is dropped, so "v2.1" and "2.1" both store as "2.1".
            info.Version = Field(json, "version").Trim().TrimStart('v', 'V');
            info.Url = Field(json, "url").Trim();
            // Spaces are removed and letters upper-cased to match the uppercase hex from Sha256,
            // though Verify compares ignoring case anyway.
            info.Sha256 = Field(json, "sha256").Trim().Replace(" ", "").ToUpperInvariant();
            info.Notes = Field(json, "notes").Trim();
            // Matched anywhere in the text, not only at the top level of the object.
            info.Force = Regex.IsMatch(json, "\"force\"\\s*:\\s*true", RegexOptions.IgnoreCase);
            Match mSize = Regex.Match(json, "\"size\"\\s*:\\s*(\\d+)", RegexOptions.IgnoreCase);
            // A missing size or a number too large for long leaves Size at 0, since TryParse
            // writes 0 on failure.
            if (mSize.Success) long.TryParse(mSize.Groups[1].Value, out info.Size);
            if (info.Version.Length == 0) throw new Exception("更新清单缺少 version");
            if (info.Url.Length == 0) throw new Exception("更新清单缺少 url");
            if (info.Sha256.Length == 0) throw new Exception("更新清单缺少 sha256");
            // The download URL follows the same https-only rule as the manifest address.
            Uri uri; if (!Uri.TryCreate(info.Url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps)
                throw new Exception("更新地址不是有效的 https 地址");
            if (info.Notes.Length == 0) info.Notes = "包含最新修复与改进。";
            return info;
        }

        // 取 "name": "value" 的值；找不到返回 ""。值若出现 \" \\ 简单转义则 unescape。
        private static string Field(string json, string name) {
            // The value group accepts any character other than a quote or backslash, or a
            // backslash plus any character, so an escaped quote does not end the match. Only the
            // first occurrence counts, and non-string values such as numbers or booleans give no
            // match. The name is placed into the pattern as is.
            Match m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase);
            if (!m.Success) return "";
            return JsonUnescape(m.Groups[1].Value);
        }
        private static string JsonUnescape(string s) {
            // One pass, so an escaped backslash before "n" stays a backslash and an "n".
            return Regex.Replace(s, "\\\\([rn\"\\\\])", m => m.Groups[1].Value == "r" ? "\r" : m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value);
        }

        private static string HttpGet(string url) {
            // The first timeout limits waiting for the response and the second limits each read of
            // the body, both at 8 seconds.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 8000; req.ReadWriteTimeout = 8000;
            req.UserAgent = "WelriVik-Updater/1.0";
            // The header and the cache policy are each set in their own try, so if the framework
            // refuses one the request still goes out.
            try { req.Headers[HttpRequestHeader.CacheControl] = "no-cache"; } catch { }
            try { req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore); } catch { }
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                // ResponseUri reflects any redirects the request followed, so a redirect that ends
                // on plain http is rejected even though the starting URL was https.
                if (resp.ResponseUri == null || resp.ResponseUri.Scheme != Uri.UriSchemeHttps)
                    throw new Exception("更新清单地址不是有效的 https 地址");
                // The body is decoded as UTF-8 whatever charset the response declares.
                return sr.ReadToEnd();
            }
        }

        // 版本比较：把 "v2.1" / "2.1.3" 等按点分段解析成 [2,1,3,0] 比较
        public static bool IsNewer(string remote, string local) {
            // Compares segment by segment from the left and stops at the first difference, e.g.
            // remote "2.1.3" against local "2.0.2" gives [2,1,3,0] vs [2,0,2,0] and returns true
            // at index 1; equal versions return false.
            int[] r = VersionParts(remote), l = VersionParts(local);
            for (int i = 0; i < 4; i++) {
                if (r[i] > l[i]) return true;
                if (r[i] < l[i]) return false;
            }
            return false;
        }
        private static int[] VersionParts(string v) {
            // Always four slots: missing segments stay 0, so "2.1" equals "2.1.0", and anything
            // past the fourth segment is ignored.
            int[] o = new int[4];
            if (v == null) return o;
            v = v.Trim().TrimStart('v', 'V');
            string[] parts = v.Split(new char[] { '.' });
            for (int i = 0; i < parts.Length && i < 4; i++) {
                string p = parts[i]; string digits = "";
                // Only the leading digits of a segment count, e.g. "3-beta" gives 3 and "rc1"
                // gives 0; a digit run too long for int also leaves 0.
                for (int k = 0; k < p.Length; k++) { char c = p[k]; if (c < '0' || c > '9') break; digits += c; }
                int n; if (int.TryParse(digits, out n)) o[i] = n;
            }
            return o;
        }

        // 算文件 SHA256（大写 hex）
        public static string Sha256(string file) {
            // FileShare.Read lets other readers open the file while it is being hashed.
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create()) {
                byte[] h = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(h.Length * 2);
                // X2 writes two uppercase hex digits per byte, so the 32-byte digest becomes 64
                // characters.
                for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("X2"));
                return sb.ToString();
            }
        }

        // 校验临时文件：存在、清单给出大小时大小相符、SHA256 == info.Sha256
        public static bool Verify(string file, UpdateInfo info) {
            // The size test comes before hashing, so a file of the wrong length is rejected
            // without reading it all.
            if (!File.Exists(file)) return false;
            FileInfo fi = new FileInfo(file);
            if (info.Size > 0 && fi.Length != info.Size) return false;
            string got = Sha256(file);
            return string.Equals(got, info.Sha256, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Divides by 1024 and keeps one decimal, e.g. 3350528 bytes gives "3.2 MB" and 1536 gives
        /// "1.5 KB"; zero or negative means the size is unknown.
        /// </summary>
        public static string FormatSize(long bytes) {
            if (bytes <= 0) return "大小未知";
            if (bytes >= 1024 * 1024) return (bytes / 1048576.0).ToString("0.0") + " MB";
            if (bytes >= 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
            return bytes + " B";
        }
    }

    // ==================== 发现新版本（主线程弹窗） ====================
    internal sealed class UpdatePromptForm : Form {
        /// <summary>
        /// Starts as Later, so a close that bypasses the three buttons still reports Later.
        /// </summary>
        public UpdateChoice Choice = UpdateChoice.Later;

        public UpdatePromptForm(UpdateInfo info, string currentVersion) {
            Text = "发现新版本";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            TopMost = true;
            MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            ClientSize = new Size(480, 338);
            BackColor = Color.FromArgb(26, 18, 10);
            ForeColor = Color.FromArgb(246, 228, 190);

            Label title = new Label(); title.Text = "发现新版本  v" + info.Version;
            title.Font = new Font("Microsoft YaHei UI", 16F, FontStyle.Bold, GraphicsUnit.Point);
            title.ForeColor = Color.FromArgb(255, 226, 158);
            title.AutoSize = false; title.Location = new Point(24, 22); title.Size = new Size(430, 34);
            Controls.Add(title);

            Label sub = new Label(); sub.Text = "当前版本 v" + currentVersion + "   ·   " + UpdateChecker.FormatSize(info.Size);
            // The four-argument FromArgb takes alpha first, so these colours carry transparency.
            sub.ForeColor = Color.FromArgb(188, 213, 194, 158);
            sub.AutoSize = false; sub.Location = new Point(26, 62); sub.Size = new Size(430, 22);
            Controls.Add(sub);

            Label notes = new Label(); notes.Text = info.Notes;
            notes.ForeColor = Color.FromArgb(238, 236, 224, 208);
            notes.AutoSize = false; notes.Location = new Point(26, 96); notes.Size = new Size(428, 128);
            Controls.Add(notes);

            Label hint = new Label(); hint.Text = "更新只替换主程序，设置、音乐和备份都会保留。";
            hint.ForeColor = Color.FromArgb(172, 188, 172, 147);
            hint.AutoSize = false; hint.Location = new Point(26, 230); hint.Size = new Size(428, 20);
            Controls.Add(hint);

            Button btnUpdate = MakeButton("立即更新", 24, 270, 144, 40, true);
            // Each button sets both Choice and a distinct DialogResult before closing, so a caller
            // can read either one.
            btnUpdate.Click += delegate { Choice = UpdateChoice.Update; DialogResult = DialogResult.OK; Close(); };
            Controls.Add(btnUpdate);

            Button btnLater = MakeButton("稍后", 180, 270, 88, 40, false);
            btnLater.Click += delegate { Choice = UpdateChoice.Later; DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnLater);

            Button btnSkip = MakeButton("跳过此版本", 280, 270, 176, 40, false);
            btnSkip.Click += delegate { Choice = UpdateChoice.Skip; DialogResult = DialogResult.Ignore; Close(); };
            Controls.Add(btnSkip);

            // 强制更新：隐藏稍后/跳过，只保留立即更新
            if (info.Force) { btnLater.Visible = false; btnSkip.Visible = false; btnUpdate.Location = new Point(24, 270); btnUpdate.Size = new Size(432, 40); ControlBox = false; }

            AcceptButton = btnUpdate; CancelButton = btnLater;
        }

        /// <summary>
        /// primary selects the bold, brighter style; only the Update button uses it.
        /// </summary>
        private static Button MakeButton(string text, int x, int y, int w, int h, bool primary) {
            Button b = new Button();
            b.Text = text; b.Location = new Point(x, y); b.Size = new Size(w, h);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = primary ? Color.FromArgb(255, 204, 116) : Color.FromArgb(112, 196, 168, 110);
            b.BackColor = primary ? Color.FromArgb(118, 82, 30) : Color.FromArgb(42, 32, 21);
            b.ForeColor = primary ? Color.FromArgb(255, 240, 205) : Color.FromArgb(220, 226, 206, 170);
            b.Font = new Font("Microsoft YaHei UI", 9F, primary ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
            b.Cursor = Cursors.Hand;
            return b;
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // DialogResult is still None only when no button closed the form, in which case Choice
            // falls back to Later.
            if (DialogResult == DialogResult.None) Choice = UpdateChoice.Later;
            base.OnFormClosing(e);
        }
    }

    // ==================== 下载进度窗口（异步下载 + 主线程更新） ====================
    internal sealed class UpdateProgressForm : Form {
        private UpdateInfo info;
        private WebClient wc;
        private ProgressBar bar;
        private Label label;
        private Button cancelBtn;
        private bool finished;          // 下载已结束（完成/失败/取消）
        private bool cancelled;         // 用户主动取消
        /// <summary>
        /// Success becomes true only when the download completes without cancel or error; otherwise
        /// Error holds the reason.
        /// </summary>
        public bool Success;
        public string Error = "";
        public string SavedPath = "";

        /// <summary>
        /// The constructor prepares the target before anything is shown: it creates the temp folder
        /// and deletes an earlier file with the same version name, ignoring a failed delete.
        /// </summary>
        public UpdateProgressForm(UpdateInfo info) {
            this.info = info;
            Text = "正在下载更新";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            TopMost = true;
            MaximizeBox = false; MinimizeBox = false; ControlBox = false; // 不让用户关掉
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            ClientSize = new Size(440, 174);
            BackColor = Color.FromArgb(26, 18, 10);
            ForeColor = Color.FromArgb(246, 228, 190);

            Label t = new Label(); t.Text = "正在下载 v" + info.Version;
            t.Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold, GraphicsUnit.Point);
            t.ForeColor = Color.FromArgb(255, 226, 158);
            t.AutoSize = false; t.Location = new Point(22, 18); t.Size = new Size(396, 28);
            Controls.Add(t);

            label = new Label(); label.Text = "准备连接…";
            label.ForeColor = Color.FromArgb(206, 212, 198, 174);
            label.AutoSize = false; label.Location = new Point(22, 54); label.Size = new Size(396, 22);
            Controls.Add(label);

            bar = new ProgressBar();
            bar.Location = new Point(22, 82); bar.Size = new Size(396, 18);
            // 总长度未知时用 Marquee 动画；拿到长度后 SetProgress 再切回 Blocks
            bar.Style = ProgressBarStyle.Marquee;
            bar.MarqueeAnimationSpeed = 28;
            Controls.Add(bar);

            cancelBtn = new Button();
            cancelBtn.Text = "取消下载"; cancelBtn.Location = new Point(326, 116); cancelBtn.Size = new Size(92, 32);
            cancelBtn.FlatStyle = FlatStyle.Flat;
            cancelBtn.FlatAppearance.BorderSize = 1;
            cancelBtn.FlatAppearance.BorderColor = Color.FromArgb(112, 196, 168, 110);
            cancelBtn.BackColor = Color.FromArgb(42, 32, 21);
            cancelBtn.ForeColor = Color.FromArgb(220, 226, 206, 170);
            cancelBtn.Cursor = Cursors.Hand;
            cancelBtn.Click += delegate { CancelDownload(); };
            Controls.Add(cancelBtn);

            // 目标文件：临时目录下 WelriVik_v<ver>.exe
            string tempDir = Path.Combine(Path.GetTempPath(), "CalrovoUpdate");
            Directory.CreateDirectory(tempDir);
            // The name depends only on the version, e.g. version 2.1 saves as WelriVik_v2.1.exe,
            // which the startup sweep in Program removes once it is more than six hours old.
            SavedPath = Path.Combine(tempDir, "WelriVik_v" + info.Version + ".exe");
            try { if (File.Exists(SavedPath)) File.Delete(SavedPath); } catch { }
        }

        /// <summary>
        /// Starting here makes the form visible before any progress event arrives; a synchronous
        /// failure closes it right away with Cancel and the message in Error.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            try {
                wc = new WebClient();
                wc.Headers.Add("User-Agent", "WelriVik-Updater/1.0");
                wc.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs ev) {
                    SetProgress(ev.ProgressPercentage, ev.BytesReceived, ev.TotalBytesToReceive);
                };
                wc.DownloadFileCompleted += delegate(object sender, System.ComponentModel.AsyncCompletedEventArgs ev) {
                    OnDownloadCompleted(ev);
                };
                // Returns at once; completion, including after CancelAsync with Cancelled set,
                // arrives through DownloadFileCompleted.
                wc.DownloadFileAsync(new Uri(info.Url), SavedPath);
            } catch (Exception ex) {
                Error = ex.Message;
                finished = true;
                DialogResult = DialogResult.Cancel;
                Close();
            }
        }

        // 主线程：更新进度条（DownloadProgressChanged 不一定在主线程，用 BeginInvoke）
        private void SetProgress(int percent, long received, long total) {
            // The IsDisposed check drops events that arrive after the form is gone, and a failing
            // BeginInvoke is swallowed for the same race.
            if (IsDisposed) return;
            if (InvokeRequired) { try { BeginInvoke((MethodInvoker)delegate { SetProgress(percent, received, total); }); } catch { } return; }
            if (cancelled) return;
            // When the server sends no length, total is not positive, so the marquee keeps running
            // and only the received bytes are shown.
            if (total > 0) {
                if (bar.Style != ProgressBarStyle.Blocks) bar.Style = ProgressBarStyle.Blocks;
                // Clamped to 0..100 because ProgressBar.Value throws outside its range.
                bar.Value = percent < 0 ? 0 : (percent > 100 ? 100 : percent);
                label.Text = "已下载 " + UpdateChecker.FormatSize(received) + " / " + UpdateChecker.FormatSize(total) + "（" + percent + "%）";
            } else {
                label.Text = "已下载 " + UpdateChecker.FormatSize(received);
            }
        }

        /// <summary>
        /// finished is set before branching, so a close that follows is not treated as cancelling
        /// an active transfer.
        /// </summary>
        private void OnDownloadCompleted(System.ComponentModel.AsyncCompletedEventArgs ev) {
            // 这里就是 WebClient 的 AsyncOperationCompleted（主线程上下文），但保险起见还是用 InvokeRequired
            if (IsDisposed) return;
            if (InvokeRequired) { try { BeginInvoke((MethodInvoker)delegate { OnDownloadCompleted(ev); }); } catch { } return; }
            finished = true;
            // Both the local flag and ev.Cancelled are checked, and the partial file is removed on
            // cancel.
            if (cancelled || ev.Cancelled) {
                Error = "已取消下载";
                TryDeleteQuiet(SavedPath);
                DialogResult = DialogResult.Cancel;
                Close();
                return;
            }
            if (ev.Error != null) {
                Error = ev.Error.Message;
                TryDeleteQuiet(SavedPath);
                DialogResult = DialogResult.Cancel;
                Close();
                return;
            }
            // Success here only means the transfer ended cleanly; size and hash are checked
            // separately by UpdateChecker.Verify.
            Success = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        // 取消下载：下载线程无法“杀”，只能 CancelAsync 后就绪态锁死输入。
        private void CancelDownload() {
            // Once the download has ended, the button only closes the form.
            if (finished) { Close(); return; }
            cancelled = true;
            cancelBtn.Enabled = false;
            label.Text = "正在取消…";
            // The form is not closed here; it closes when DownloadFileCompleted reports the
            // cancellation.
            try { if (wc != null) wc.CancelAsync(); } catch { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // Closing while the transfer is still running requests cancellation from the
            // WebClient.
            if (!finished && wc != null) {
                cancelled = true;
                try { wc.CancelAsync(); } catch { }
            }
            base.OnFormClosing(e);
        }
        protected override void OnFormClosed(FormClosedEventArgs e) {
            // The WebClient is disposed only after the form has closed.
            if (wc != null) { try { wc.Dispose(); } catch { } wc = null; }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Used on cancel and error to try to remove the partial file; a failed delete is ignored.
        /// </summary>
        private static void TryDeleteQuiet(string file) {
            try { if (File.Exists(file)) File.Delete(file); } catch { }
        }
    }

    // ==================== 安装阶段：释放并启动 RennoTec.exe ====================
    internal static class UpdateInstaller {
        // newExe: 新版本的临时路径。
        public static void Apply(string newExe) {
            // Uses the same temp folder as the download, so the new executable and the updater sit
            // side by side.
            string tempDir = Path.Combine(Path.GetTempPath(), "CalrovoUpdate");
            Directory.CreateDirectory(tempDir);

            // 把内置更新器（托管资源 .bin）释放到临时目录
            string updaterPath = Path.Combine(tempDir, "RennoTec_" + Process.GetCurrentProcess().Id + ".exe");
            using (Stream src = typeof(Program).Assembly.GetManifestResourceStream("Calrovo.updater.bin")) {
                // Throws before any file is written or process started when the updater resource
                // is absent.
                if (src == null) throw new Exception("内置更新器缺失");
                // FileMode.Create overwrites a leftover updater from an earlier run that had the
                // same process id.
                using (FileStream dst = new FileStream(updaterPath, FileMode.Create, FileAccess.Write, FileShare.None))
                src.CopyTo(dst);
            }
            string oldExe = Application.ExecutablePath;
            // The paths are wrapped in double quotes so directories containing spaces stay single
            // arguments.
            string args = "--pid " + Process.GetCurrentProcess().Id + " --old \"" + oldExe + "\" --new \"" + newExe + "\"";
            ProcessStartInfo psi = new ProcessStartInfo(updaterPath, args);
            // No shell and no console window; Apply returns as soon as the process starts and does
            // not wait for it.
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.WorkingDirectory = tempDir;
            Process.Start(psi);
        }
    }
}
