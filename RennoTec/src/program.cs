/*
 * Replaces a program's executable with a newly downloaded one and restarts it. Main reads the
 * --pid, --old and --new arguments and waits for that process to exit. It then retries copying the
 * new file over the old one. If every attempt fails, the new file is copied to the desktop or to a
 * local app-data folder, the user is told where, and that copy is launched instead. After a
 * successful launch, Cleanup removes the downloaded file and tries to delete this updater's own
 * executable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace RennoTec
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            int pid = 0;
            string oldExe = null;
            string newExe = null;

            // The loop stops one short of the end so args[i + 1] always exists; a flag given as
            // the last argument is ignored. A repeated flag overwrites the earlier value. An
            // unparsable pid leaves pid at 0, which the check below rejects.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--pid") int.TryParse(args[i + 1], out pid);
                else if (args[i] == "--old") oldExe = args[i + 1];
                else if (args[i] == "--new") newExe = args[i + 1];
            }

            if (pid <= 0 || string.IsNullOrEmpty(oldExe) || string.IsNullOrEmpty(newExe))
            {
                Fail("更新参数不完整。\n请重新打开工具箱后再试。");
                return;
            }

            // If the process has already exited, GetProcessById throws and the exception is
            // swallowed. The wait is capped at 30 seconds, after which replacement is attempted
            // anyway.
            try
            {
                Process old = Process.GetProcessById(pid);
                old.WaitForExit(30000);
            }
            catch { }

            Thread.Sleep(350);

            Exception lastError = null;
            // Up to 40 attempts 250 ms apart, roughly ten seconds, give a still-locked file time
            // to be released. lastError is reset on success, so the check below only sees a
            // failure when all attempts failed.
            for (int attempt = 0; attempt < 40; attempt++)
            {
                try
                {
                    if (!File.Exists(newExe))
                        throw new FileNotFoundException("新程序不存在", newExe);

                    // File.Copy with overwrite fails on a read-only destination, so that attribute
                    // is removed first.
                    if (File.Exists(oldExe))
                        ClearReadOnly(oldExe);

                    File.Copy(newExe, oldExe, true);
                    lastError = null;
                    break;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    Thread.Sleep(250);
                }
            }

            if (lastError != null)
            {
                // 自动替换失败（EXE 被安全软件/资源管理器锁住、Program Files 无写权限等）。
                // 绝不能丢下用户：先把新版放到桌面（实在不行就放到 %LOCALAPPDATA%\Sylva工具箱），
                // 然后弹窗说明路径，并直接为用户打开新版。
                string fallback = TryCopyToDesktop(newExe);
                if (fallback != null)
                {
                    MessageBox.Show(
                        "自动替换原文件失败，新版已经放到这里：\n\n" + fallback +
                        "\n\n现在为你打开新版。以后请直接使用这个文件。",
                        "Sylva工具箱更新",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    if (!Launch(fallback))
                    {
                        Fail("新版已经放到桌面，但自动打开失败。\n\n请手动双击：\n" + fallback);
                        return;
                    }
                    Cleanup(newExe, fallback);
                    return;
                }

                Fail("自动更新失败：\n" + lastError.Message +
                     "\n\n新版文件在：\n" + newExe +
                     "\n\n桌面也无法写入，请手动把这个文件复制到可写目录后运行。");
                return;
            }

            if (!Launch(oldExe))
            {
                Fail("新版本已替换，但启动失败。\n\n请手动打开：\n" + oldExe);
                return;
            }

            Cleanup(newExe, oldExe);
        }

        private static void ClearReadOnly(string path)
        {
            try
            {
                FileAttributes attr = File.GetAttributes(path);
                if ((attr & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(path, attr & ~FileAttributes.ReadOnly);
            }
            catch { }
        }

        /// <summary>把新版放到桌面；桌面不可写则退到 %LOCALAPPDATA%\Sylva工具箱。返回实际路径或 null。</summary>
        private static string TryCopyToDesktop(string newExe)
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrEmpty(desktop))
                desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop");

            string p = CopyToFolder(desktop, newExe);
            if (p != null) return p;

            string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sylva工具箱");
            // A failure here is ignored because CopyToFolder creates the folder again and returns
            // null itself if the copy cannot be made.
            try { Directory.CreateDirectory(local); } catch { }
            return CopyToFolder(local, newExe);
        }

        private static string CopyToFolder(string folder, string newExe)
        {
            if (string.IsNullOrEmpty(folder)) return null;
            string path = Path.Combine(folder, "Sylva工具箱.exe");

            // 若桌面已有同名文件且被占用，换个名字再试
            for (int i = 0; i < 4; i++)
            {
                try
                {
                    Directory.CreateDirectory(folder);
                    if (File.Exists(path)) ClearReadOnly(path);
                    File.Copy(newExe, path, true);
                    return path;
                }
                catch
                {
                    if (i == 0) path = Path.Combine(folder, "Sylva工具箱_新版.exe");
                    else path = Path.Combine(folder, "Sylva工具箱_新版 (" + (i + 1) + ").exe");
                }
            }
            return null;
        }

        private static bool Launch(string exe)
        {
            try
            {
                // The shell starts the file with its working directory set to the file's own
                // folder. Any exception from starting is reported as false.
                ProcessStartInfo psi = new ProcessStartInfo(exe);
                psi.UseShellExecute = true;
                psi.WorkingDirectory = Path.GetDirectoryName(exe);
                Process.Start(psi);
                return true;
            }
            catch { return false; }
        }

        private static void Cleanup(string newExe, string launchedExe)
        {
            try
            {
                // 只在新版文件不是刚启动的那个（即替换成功）时删除下载副本
                if (!string.Equals(Path.GetFullPath(newExe), Path.GetFullPath(launchedExe), StringComparison.OrdinalIgnoreCase))
                    File.Delete(newExe);
            }
            catch { }
            // Deletes this updater's own executable; any exception is ignored.
            try { File.Delete(Application.ExecutablePath); }
            catch { }
        }

        private static void Fail(string message)
        {
            // Exceptions from showing the message box are swallowed, so Fail never throws.
            try
            {
                MessageBox.Show(message, "Sylva工具箱更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch { }
        }

    }
}
