/*
 * Carries out installation and uninstallation. Install runs on the form's BackgroundWorker thread
 * in a fixed order: OS check, WebView2 runtime via Wv2.Ensure, extraction of the embedded zip,
 * copying this executable as uninstall.exe, registration under the HKCU uninstall key, shortcuts,
 * and a shell refresh. A fault in any program-file step throws to the caller. A WebView2 problem
 * comes back as the returned notice text instead, so the program files are still installed.
 * Uninstall reverses these steps, ignores every error, and ends by launching a temporary batch
 * script that removes the install folder after this process has exited.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BrinoNix
{
    // ---------- 安装逻辑 ----------
    internal static class Installer
    {
        [DllImport("shell32.dll")]
        static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// With a null worker, or one that does not report progress, the steps run silently. The
        /// percentages are fixed milestones, not measured work.
        /// </summary>
        static void Report(BackgroundWorker worker, int percent, string text)
        {
            if (worker != null && worker.WorkerReportsProgress)
            {
                worker.ReportProgress(percent, text);
            }
        }

        public static string Install(bool desktop, bool startMenu, BackgroundWorker worker, bool forceWv2)
        {
            string dir = Cfg.InstallDir;
            string wv2Notice = null;

            Report(worker, 2, "正在检查系统版本...");
            // The check comes before any file or registry write, so an unsupported system is left
            // untouched.
            if (!Cfg.OsSupported)
            {
                throw new InvalidOperationException(
                    "本机是 " + Cfg.OsText + "（" + Cfg.ArchText + "），系统版本过低，无法安装。\r\n\r\n" +
                    "「足云管家」桌面版依赖 WebView2 运行环境，而 WebView2 官方最低要求 Windows 10（32 位或 64 位均可）。\r\n" +
                    "Windows 7 / 8 / 8.1 装不上，强行安装就会出现「无法定位程序输入点 …于动态链接库 KERNEL32.dll」这类报错。\r\n\r\n" +
                    "可选方案：\r\n" +
                    "1) 把本机升级到 Windows 10 后再装（推荐，58mm 小票静默打印只有这个版本能做）；\r\n" +
                    "2) 老系统暂时用 Chrome 109 打开 https://app.example/GarraRoGuanJia/login.php，用 --app= 快捷方式当桌面应用（打印会弹系统对话框）。");
            }

            Report(worker, 3, "正在检查运行环境...");
            // The running installer itself later becomes uninstall.exe, and the registered
            // UninstallString runs it with /uninstall.
            string selfPath = Application.ExecutablePath;
            // Ensure returns null when the runtime is ready and a message otherwise. Installation
            // continues either way, and the detected version it outputs is discarded.
            wv2Notice = Wv2.Ensure(forceWv2, (pct, txt) => Report(worker, pct, txt), out _);

            Report(worker, 8, "正在创建安装目录...");
            Directory.CreateDirectory(dir);

            Report(worker, 20, "正在释放程序文件...");
            Assembly myAsm = Assembly.GetExecutingAssembly();
            // The resource is chosen by OS bitness. A missing resource throws here, before any
            // file is written to the folder.
            using (Stream zipStream = myAsm.GetManifestResourceStream(Cfg.PayloadName))
            {
                if (zipStream == null)
                {
                    throw new InvalidOperationException("安装包内容缺失（" + Cfg.PayloadName + " 资源为空）。");
                }
                ExtractAll(zipStream, dir);
            }

            Report(worker, 62, "正在写入卸载程序...");
            string uninstallPath = Path.Combine(dir, "uninstall.exe");
            // Overwriting is allowed so an upgrade replaces the previous uninstaller.
            File.Copy(selfPath, uninstallPath, true);

            Report(worker, 72, "正在登记卸载信息...");
            RegisterUninstall(dir);

            Report(worker, 84, "正在创建快捷方式...");
            // The ",0" suffix selects the first icon embedded in the executable. The same format
            // is used for DisplayIcon.
            string iconSpec = Cfg.AppPath + ",0";
            if (desktop)
            {
                CreateShortcut(Cfg.DesktopLnk, Cfg.AppPath, dir, iconSpec, "足云管家 收银管理");
            }
            if (startMenu)
            {
                CreateShortcut(Cfg.StartMenuLnk, Cfg.AppPath, dir, iconSpec, "足云管家 收银管理");
            }

            Report(worker, 96, "正在刷新桌面...");
            RefreshShell();
            Report(worker, 100, "安装完成");

            return wv2Notice;
        }

        static void ExtractAll(Stream zipStream, string targetDir)
        {
            using (ZipArchive za = new ZipArchive(zipStream, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in za.Entries)
                {
                    // Entries whose Name is empty are folder entries and are skipped. Folders are
                    // instead created from each file's parent path.
                    if (entry == null || string.IsNullOrEmpty(entry.Name)) continue;
                    string rel = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    string full = Path.Combine(targetDir, rel);
                    string parent = Path.GetDirectoryName(full);
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    // An existing config.ini is kept during an upgrade, so it is written only when
                    // it does not exist yet.
                    if (string.Equals(entry.Name, "config.ini", StringComparison.OrdinalIgnoreCase) && File.Exists(full))
                    {
                        continue;
                    }
                    try
                    {
                        // 覆盖前解除只读属性
                        if (File.Exists(full)) File.SetAttributes(full, FileAttributes.Normal);
                    }
                    catch { }
                    // Every other file is overwritten, including ones in use, which fails with an
                    // exception if the program is still running.
                    entry.ExtractToFile(full, true);
                }
            }
        }

        public static void RegisterUninstall(string dir)
        {
            // EstimatedSize is in KB, so the byte total is divided by 1024 below: 5,242,880 bytes
            // becomes 5120.
            long bytes = 0;
            try
            {
                // The size total is best effort. Unreadable files add nothing, and a failed
                // listing leaves the total at 0.
                string[] files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
                foreach (string f in files)
                {
                    try { bytes += new FileInfo(f).Length; } catch { }
                }
            }
            catch { }

            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Cfg.UninstallKey))
            {
                // If the key cannot be created, registration is skipped silently rather than
                // failing the install.
                if (k == null) return;
                k.SetValue("DisplayName", Cfg.AppName, RegistryValueKind.String);
                k.SetValue("DisplayIcon", Cfg.AppPath + ",0", RegistryValueKind.String);
                k.SetValue("DisplayVersion", Cfg.Version, RegistryValueKind.String);
                k.SetValue("Publisher", Cfg.Publisher, RegistryValueKind.String);
                k.SetValue("InstallLocation", dir, RegistryValueKind.String);
                // The path is quoted because the user's profile folder can contain spaces.
                k.SetValue("UninstallString", "\"" + Path.Combine(dir, "uninstall.exe") + "\" /uninstall", RegistryValueKind.String);
                // NoModify and NoRepair hide the Modify and Repair choices in the
                // installed-programs list, leaving only Uninstall.
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                k.SetValue("EstimatedSize", (int)(bytes / 1024), RegistryValueKind.DWord);
            }
        }

        public static void CreateShortcut(string lnkPath, string target, string workDir, string icon, string desc)
        {
            object shell = null;
            object sc = null;
            try
            {
                // The Windows Script Host shell object is created from its ProgID and driven by
                // reflection. CreateShortcut only builds the object in memory, and the .lnk file
                // is written when Save is called.
                shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                if (shell == null) throw new InvalidOperationException("无法创建快捷方式（WScript.Shell 不可用）。");
                sc = shell.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                if (sc == null) throw new InvalidOperationException("无法创建快捷方式对象。");
                Type st = sc.GetType();
                st.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target });
                st.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { workDir });
                st.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { icon });
                st.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { desc });
                // WindowStyle 1 starts the target in a normal window.
                st.InvokeMember("WindowStyle", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { 1 });
                st.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
            }
            finally
            {
                // Both COM objects are released even when a step throws, the shortcut before the
                // shell object.
                if (sc != null) { try { Marshal.ReleaseComObject(sc); } catch { } }
                if (shell != null) { try { Marshal.ReleaseComObject(shell); } catch { } }
            }
        }

        public static void RefreshShell()
        {
            try
            {
                // SHCNE_ASSOCCHANGED(0x08000000) 让资源管理器刷新图标
                SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
            }
            catch { }
        }

        /// <summary>卸载：关闭本程序、删除图标、移除卸载登记、延迟删除目录</summary>
        public static void Uninstall()
        {
            // 先关闭可能运行中的本程序
            try
            {
                // Process names are matched without the .exe extension.
                Process[] procs = Process.GetProcessesByName("足云管家");
                foreach (Process p in procs)
                {
                    // Each process gets up to 3 seconds to exit. A process that cannot be killed
                    // is skipped and uninstallation carries on.
                    try { p.Kill(); p.WaitForExit(3000); } catch { }
                }
            }
            catch { }
            // A short pause gives the killed processes time to release their files before anything
            // is deleted.
            System.Threading.Thread.Sleep(500);
            // 删图标
            try { if (File.Exists(Cfg.DesktopLnk)) File.Delete(Cfg.DesktopLnk); } catch { }
            try { if (File.Exists(Cfg.StartMenuLnk)) File.Delete(Cfg.StartMenuLnk); } catch { }
            // 移除卸载登记
            try { Registry.CurrentUser.DeleteSubKeyTree(Cfg.UninstallKey, false); } catch { }
            RefreshShell();
            // 延迟删目录（当前 exe 在目录内，需脱离后删除）
            try
            {
                // A random file name keeps separate runs from clashing in the temp folder.
                string helper = Path.Combine(Path.GetTempPath(), "zyb_uninstall_" + Guid.NewGuid().ToString("N") + ".cmd");
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("@echo off");
                // The 2-second wait lets this uninstaller exit and release uninstall.exe before rd
                // removes the folder. The last line, using %~f0, deletes the script itself.
                sb.AppendLine("timeout /t 2 /nobreak >nul");
                sb.AppendLine("rd /s /q \"" + Cfg.InstallDir + "\"");
                sb.AppendLine("del /f /q \"%~f0\"");
                // Encoding.Default writes the install path in the system ANSI code page, which cmd
                // reads by default.
                File.WriteAllText(helper, sb.ToString(), Encoding.Default);
                Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + helper + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
            }
            catch { }
        }
    }
}
