/*
 * Detects and installs the WebView2 runtime. InstalledVersion checks the registry "pv" value in
 * three places and then falls back to version-named folders. Ensure uses it to skip installation
 * unless forced. Otherwise it finds a setup program next to the installer or in the working
 * folder, or extracts the embedded one to the temp folder, runs it elevated and silently, and
 * waits up to 15 minutes. It then polls detection for up to 30 seconds. Every failure becomes a
 * user-facing message, and null means the runtime is ready. Ensure blocks the calling thread,
 * which is the installer's worker thread.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BrinoNix
{
    // ---------- WebView2 运行环境 ----------
    internal static class Wv2
    {
        const string ClientGuid = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        const string SubWow = @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\" + ClientGuid;
        /// <summary>
        /// Both registry paths use the same client key and differ only in whether the 32-bit
        /// registry view is used.
        /// </summary>
        const string SubNative = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + ClientGuid;

        /// <summary>已装版本号，未检测到返回 null。判据：注册表 pv 键（pv=0.0.0.0 不算已装）</summary>
        public static string InstalledVersion()
        {
            // 先查 WOW6432Node，再查原生视图，最后查当前用户
            string v = ReadPv(Registry.LocalMachine, SubWow);
            if (IsReal(v)) return v;
            v = ReadPv(Registry.LocalMachine, SubNative);
            if (IsReal(v)) return v;
            v = ReadPv(Registry.CurrentUser, SubNative);
            if (IsReal(v)) return v;
            // 注册表里没有时，再看 Application 目录下是否有版本子目录
            try
            {
                string[] roots = new string[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\EdgeWebView\Application"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\EdgeWebView\Application"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\EdgeWebView\Application")
                };
                // The Application folder is a fallback for when the registry has no usable pv. The
                // name of the first subfolder that reads as a version number is returned; other
                // folders, such as ones left after an uninstall, are passed over.
                foreach (string r in roots)
                {
                    if (!Directory.Exists(r)) continue;
                    string[] subs = Directory.GetDirectories(r);
                    foreach (string d in subs)
                    {
                        Version ver;
                        if (Version.TryParse(Path.GetFileName(d), out ver)) return Path.GetFileName(d);
                    }
                }
            }
            catch { }
            return null;
        }

        static bool IsReal(string v)
        {
            return !string.IsNullOrEmpty(v) && v != "0.0.0.0";
        }
        static string ReadPv(RegistryKey root, string sub)
        {
            try
            {
                using (RegistryKey k = root.OpenSubKey(sub))
                {
                    if (k == null) return null;
                    object v = k.GetValue("pv");
                    // ToString turns any non-string value into text as well.
                    return v == null ? null : v.ToString();
                }
            }
            catch { return null; }
        }

        /// <summary>若未安装，则静默安装。返回 null 表示可继续；否则返回给用户的提示文本。</summary>
        public static string Ensure(bool force, Action<int, string> report, out string installedVer)
        {
            installedVer = InstalledVersion();
            // With force set, setup runs even when a version is already detected.
            if (!force && installedVer != null) return null;
            // 优先用安装包旁边的安装程序，没有再释放安装包内嵌的安装程序
            string localSetup = FindLocalInstaller();
            string setupPath = localSetup;
            if (setupPath == null)
            {
                string extractError;
                setupPath = ExtractEmbedded(out extractError);
                // An error is set only when extraction throws. A null path with no error means the
                // resource is not embedded.
                if (extractError != null) return extractError;
                if (setupPath == null) return "安装包内未包含 WebView2 运行环境安装程序（WEBVIEW2SETUP 资源缺失）。";
            }
            if (report != null) report(5, "正在安装 WebView2 运行环境（可能弹出「用户账户控制」，请点“是”授权）...");
            try
            {
                // 以管理员身份启动，并轮询等待其结束
                using (Process p = Process.Start(new ProcessStartInfo(setupPath, "/silent /install")
                { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }))
                {
                    if (p == null) return "无法启动 WebView2 安装程序。";
                    // 最长等待 15 分钟
                    DateTime wv2Deadline = DateTime.Now.AddMinutes(15);
                    int idleTick = 0;
                    // Detection polls once per second. Every fifth tick, about every 5 seconds,
                    // the status is re-sent at 5% so the form shows the wait is still alive.
                    while (!p.HasExited && DateTime.Now < wv2Deadline)
                    {
                        System.Threading.Thread.Sleep(1000);
                        idleTick++;
                        if (report != null && (idleTick % 5 == 0))
                        {
                            report(5, "正在安装 WebView2 运行环境，请稍候（联网下载，约 1-3 分钟，请勿关闭窗口）...");
                        }
                    }
                    // On timeout the setup process is killed, and the finally block still deletes
                    // any extracted copy.
                    if (!p.HasExited)
                    {
                        try { p.Kill(); } catch { }
                        return "WebView2 运行环境安装超时（可能网络较慢），请稍后手动安装。";
                    }
                }
            }
            catch (Win32Exception wex)
            {
                // Native error 1223 is treated as the user declining the UAC prompt.
                if (wex.NativeErrorCode == 1223) return "已取消管理员授权，WebView2 运行环境未安装。程序已装好但打不开，需要再装运行环境。";
                return "无法运行 WebView2 安装程序：" + wex.Message;
            }
            catch (Exception ex)
            {
                return "WebView2 运行环境安装失败：" + ex.Message;
            }
            finally
            {
                // Only a copy extracted to the temp folder is deleted, never a local installer the
                // user supplied. This runs on every exit from the try block, including early
                // returns.
                if (localSetup == null && setupPath != null)
                {
                    try { File.Delete(setupPath); } catch { }
                }
            }
            // 安装结束后最多再等 30 秒确认已装
            for (int wait = 0; wait < 30; wait++)
            {
                installedVer = InstalledVersion();
                if (installedVer != null) return null;
                System.Threading.Thread.Sleep(1000);
            }
            return "WebView2 运行环境安装后仍未检测到，请手动安装后使用。";
        }
        static string FindLocalInstaller()
        {
            try
            {
                string selfDir = Path.GetDirectoryName(Application.ExecutablePath);
                if (string.IsNullOrEmpty(selfDir)) return null;
                foreach (string n in Cfg.Wv2LocalNames)
                {
                    string p = Path.Combine(selfDir, n);
                    if (File.Exists(p)) return p;
                }
                // 当前工作目录
                string wd = Directory.GetCurrentDirectory();
                foreach (string n in Cfg.Wv2LocalNames)
                {
                    string p = Path.Combine(wd, n);
                    // The working-folder pass skips any path already checked in the executable's
                    // folder.
                    if (p != Path.Combine(selfDir, n) && File.Exists(p)) return p;
                }
            }
            catch { }
            return null;
        }
        static string ExtractEmbedded(out string error)
        {
            error = null;
            try
            {
                Assembly a = Assembly.GetExecutingAssembly();
                using (Stream s = a.GetManifestResourceStream(Cfg.WebView2Resource))
                {
                    if (s == null) return null;
                    // A unique temp name prevents collisions with earlier runs that left copies
                    // behind.
                    string dest = Path.Combine(Path.GetTempPath(), "zygj_wv2_" + Guid.NewGuid().ToString("N") + ".exe");
                    using (FileStream fs = new FileStream(dest, FileMode.Create, FileAccess.Write))
                    {
                        // The resource is copied to the file in 80 KB chunks until Read returns 0.
                        byte[] buf = new byte[81920];
                        int n;
                        while ((n = s.Read(buf, 0, buf.Length)) > 0) fs.Write(buf, 0, n);
                    }
                    return dest;
                }
            }
            catch (Exception ex)
            {
                error = "无法释放 WebView2 运行环境安装程序：" + ex.Message;
                return null;
            }
        }
    }
}
