/*
 * Holds the installer's fixed settings and the paths built from them. The payload resource name
 * and the architecture text follow whether the operating system is 64-bit. The install folder, the
 * executable path and both shortcut paths come from the current user's special folders, which
 * matches the per-user uninstall entry under HKCU. The OS version check used to block unsupported
 * systems is also here. Every property is recomputed on each read, and nothing is cached.
 */
using System;
using System.IO;

namespace BrinoNix
{
    // ---------- 常量配置 ----------
    internal static class Cfg
    {
        public const string AppName = "足云管家";
        public const string AppExe = "足云管家.exe";
        public const string Version = "1.4.0";
        public const string Publisher = "足云管家";
        public const string PayloadX64 = "PAYLOAD_X64";
        public const string PayloadX86 = "PAYLOAD_X86";
        public const string WebView2Resource = "WEBVIEW2SETUP";

        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\足云管家";

        public static bool Target64Bit
        {
            // Bitness is taken from the operating system, not from this process, so a 32-bit
            // installer process on 64-bit Windows still picks the x64 payload and shows "64 位".
            get { return Environment.Is64BitOperatingSystem; }
        }
        public static string PayloadName
        {
            get { return Target64Bit ? PayloadX64 : PayloadX86; }
        }
        public static string ArchText
        {
            get { return Target64Bit ? "64 位" : "32 位"; }
        }
        // ---------------- 系统版本 ----------------
        // WebView2 运行环境官方最低要求：Windows 10（32 位 / 64 位均可）。
        // 所以安装前必须先查系统版本，版本不够就明确提示，而不是让用户装完打不开。
        public static int WindowsMajor
        {
            get
            {
                try
                {
                    // The registry value is read first because Environment.OSVersion can report
                    // major version 6 on Windows 10 for a process without a compatibility
                    // manifest. A missing key, a missing value or any exception falls through to
                    // the environment value below.
                    using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    {
                        if (k != null)
                        {
                            object v = k.GetValue("CurrentMajorVersionNumber");
                            if (v != null) return Convert.ToInt32(v);
                        }
                    }
                }
                catch { }
                // If this read throws as well, 6 is returned, which makes OsSupported false and
                // blocks installation.
                try { return Environment.OSVersion.Version.Major; }
                catch { return 6; }
            }
        }
        public static bool OsSupported { get { return WindowsMajor >= 10; } }
        public static string OsText
        {
            get
            {
                string n = "Windows " + WindowsMajor;
                // Major version 6 covers Windows 7, 8 and 8.1. Any other value below 10 keeps the
                // generic text, so a major version of 5 reads "Windows 5".
                if (WindowsMajor == 6) n = "Windows 7 / 8 / 8.1";
                else if (WindowsMajor == 10) n = "Windows 10";
                else if (WindowsMajor >= 11) n = "Windows 11";
                return n;
            }
        }
        public static string InstallDir
        {
            get
            {
                // The folder is per-user local application data, so the same computer can hold one
                // copy per Windows account.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    @"Programs\GarraRoGuanJia");
            }
        }

        public static string AppPath
        {
            get { return Path.Combine(InstallDir, AppExe); }
        }
        public static string DesktopLnk
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    AppName + ".lnk");
            }
        }
        public static string StartMenuLnk
        {
            get
            {
                // SpecialFolder.Programs is the current user's Start menu Programs folder, so the
                // shortcut is visible only to this account.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                    AppName + ".lnk");
            }
        }
        // 若安装包旁边已经有 WebView2 安装程序，就用它
        public static readonly string[] Wv2LocalNames =
        {
            "MicrosoftEdgeWebView2RuntimeInstallerX64.exe",
            "MicrosoftEdgeWebView2Setup.exe"
        };
    }
}
