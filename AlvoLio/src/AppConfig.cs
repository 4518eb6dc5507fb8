/*
 * Holds the client's settings as static fields with built-in defaults, and reads and writes them
 * as key=value lines in config.ini next to the executable. Load makes sure the WebView2 data
 * directory exists, writes a fresh file through Save when none is present, and otherwise feeds
 * each setting line to Apply. Apply matches keys case-insensitively and keeps the existing value
 * for unknown, empty or out-of-range entries. Save rebuilds the whole file from the current
 * fields, so any hand-added notes or unknown keys in it are lost.
 */
using System;
using System.IO;
using System.Text;

namespace AlvoLio
{
    /// <summary>
    /// 桌面客户端配置：读写 config.ini
    /// 放在与 exe 同目录；首次运行自动生成。
    /// </summary>
    internal static class AppConfig
    {
        /// <summary>
        /// Used as the start page whenever the file omits HomeUrl or leaves it empty.
        /// </summary>
        public const string DefaultUrl = "https://portal.example/app/login.php";

        /// <summary>exe 所在目录</summary>
        public static string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>config.ini 完整路径</summary>
        public static string IniPath = Path.Combine(BaseDir, "config.ini");
        /// <summary>WebView2 用户数据目录（缓存/登录态）</summary>
        public static string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarraRoGuanJia.Desktop");
        /// <summary>WebView2 配置目录</summary>
        public static string ProfileDir = Path.Combine(DataDir, "WebView2");

        // ---- 可配项 ----
        /// <summary>启动打开的网址</summary>
        public static string HomeUrl = DefaultUrl;
        /// <summary>true=静默打印，网页调用打印时不弹预览框直接出纸</summary>
        public static bool SilentPrint = true;
        /// <summary>窗口标题</summary>
        public static string AppTitle = "足云管家";
        /// <summary>首次打开窗口宽高</summary>
        public static int WindowWidth = 1280, WindowHeight = 840;
        /// <summary>是否显示顶部工具栏（false=全屏纯业务界面）</summary>
        public static bool ShowToolbar = false;
        /// <summary>是否开启开发者工具（F12），排障用</summary>
        public static bool EnableDevTools = false;
        /// <summary>是否记住上次窗口尺寸/位置</summary>
        public static bool RememberBounds = true;
        /// <summary>上次窗口宽高/是否最大化（程序内部写入）</summary>
        public static int LastWidth = 1280, LastHeight = 840;
        public static bool LastMaximized = false;
        /// <summary>是否把站外链接交给系统默认浏览器打开（支付宝扫码等需要）</summary>
        public static bool OpenExternalInBrowser = true;

        /// <summary>
        /// Trims and lowercases first, so "Yes " gives true. Anything unrecognised, including an
        /// empty string, yields def: "maybe" returns def.
        /// </summary>
        static bool ParseBool(string v, bool def)
        {
            if (v == null) return def;
            string s = v.Trim().ToLowerInvariant();
            if (s == "1" || s == "true" || s == "yes" || s == "on" || s == "开") return true;
            if (s == "0" || s == "false" || s == "no" || s == "off" || s == "关") return false;
            return def;
        }

        /// <summary>
        /// Directory creation errors are ignored; a read failure leaves every field at its default.
        /// </summary>
        public static void Load()
        {
            try { Directory.CreateDirectory(DataDir); } catch { }
            // On first run the defaults are written out as a commented template, and those
            // defaults stay in effect.
            if (!File.Exists(IniPath)) { Save(); return; }
            string[] lines;
            try { lines = File.ReadAllLines(IniPath, Encoding.UTF8); }
            catch { return; }
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // Only whole-line comments are skipped. A trailing note is kept in the value:
                // "SilentPrint=false # test" reaches ParseBool as "false # test" and falls back to
                // true.
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
                int eq = line.IndexOf('=');
                // Skips lines with no '=' and lines that start with '=', since they have no key.
                if (eq <= 0) continue;
                // Splits at the first '=' only, so a value may itself contain '='. A query string
                // such as "?a=1" in HomeUrl survives intact.
                string key = line.Substring(0, eq).Trim();
                string val = line.Substring(eq + 1).Trim();
                Apply(key, val);
            }
        }

        /// <summary>
        /// Keys later in the file overwrite earlier duplicates, and unknown keys are ignored.
        /// </summary>
        static void Apply(string key, string val)
        {
            switch (key.ToLowerInvariant())
            {
                case "homeurl": if (val.Length > 0) HomeUrl = val; break;
                // An unparseable boolean resets to the fixed default given here rather than
                // keeping the current value. Numbers below keep their current value instead.
                case "silentprint": SilentPrint = ParseBool(val, true); break;
                // Non-numeric or too small values are ignored: WindowWidth=640 leaves 1280. Widths
                // need at least 800 and heights at least 600.
                case "windowwidth": { int w; if (int.TryParse(val, out w) && w >= 800) WindowWidth = w; } break;
                case "windowheight": { int h; if (int.TryParse(val, out h) && h >= 600) WindowHeight = h; } break;
                case "title": if (val.Length > 0) AppTitle = val; break;
                case "showtoolbar": ShowToolbar = ParseBool(val, false); break;
                case "enabledevtools": EnableDevTools = ParseBool(val, false); break;
                case "rememberbounds": RememberBounds = ParseBool(val, true); break;
                case "lastwidth": { int w; if (int.TryParse(val, out w) && w >= 800) LastWidth = w; } break;
                case "lastheight": { int h; if (int.TryParse(val, out h) && h >= 600) LastHeight = h; } break;
                case "lastmaximized": LastMaximized = ParseBool(val, false); break;
                case "openexternalinbrowser": OpenExternalInBrowser = ParseBool(val, true); break;
            }
        }

        /// <summary>把当前配置写回 config.ini（带注释说明）</summary>
        public static void Save()
        {
            // Keys are written with the same spellings Apply matches, so a saved file loads back
            // to the same values.
            var sb = new StringBuilder();
            sb.AppendLine("# ============================================================");
            sb.AppendLine("# 足云管家桌面客户端 配置文件");
            sb.AppendLine("# 修改后保存，重启程序生效（工具栏「设置」按钮可直接打开本文件）");
            sb.AppendLine("# ============================================================");
            sb.AppendLine();
            sb.AppendLine("# 启动时打开的网址");
            sb.AppendLine("HomeUrl=" + HomeUrl);
            sb.AppendLine();
            sb.AppendLine("# 静默打印：true 时网页调用打印直接送默认打印机、不弹预览对话框");
            sb.AppendLine("#             false 时每次打印都弹出系统打印对话框");
            sb.AppendLine("SilentPrint=" + (SilentPrint ? "true" : "false"));
            sb.AppendLine();
            sb.AppendLine("# 窗口标题");
            sb.AppendLine("Title=" + AppTitle);
            sb.AppendLine();
            sb.AppendLine("# 首次打开的窗口尺寸");
            // The invariant culture keeps the digits in a form int.TryParse reads back.
            sb.AppendLine("WindowWidth=" + WindowWidth.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine("WindowHeight=" + WindowHeight.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine();
            sb.AppendLine("# 是否显示顶部工具栏（false 则为纯全屏业务界面）");
            sb.AppendLine("ShowToolbar=" + (ShowToolbar ? "true" : "false"));
            sb.AppendLine();
            sb.AppendLine("# 是否允许 F12 开发者工具（排障时改 true）");
            sb.AppendLine("EnableDevTools=" + (EnableDevTools ? "true" : "false"));
            sb.AppendLine();
            sb.AppendLine("# 是否记住窗口位置尺寸（程序自动写入以下三项，一般不用手改）");
            sb.AppendLine("RememberBounds=" + (RememberBounds ? "true" : "false"));
            sb.AppendLine("LastWidth=" + LastWidth.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine("LastHeight=" + LastHeight.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine("LastMaximized=" + (LastMaximized ? "true" : "false"));
            sb.AppendLine();
            sb.AppendLine("# 站外链接是否用系统默认浏览器打开");
            sb.AppendLine("OpenExternalInBrowser=" + (OpenExternalInBrowser ? "true" : "false"));
            try
            {
                Directory.CreateDirectory(BaseDir);
                // Written as UTF-8 with a byte order mark. A write failure is swallowed, so
                // settings may silently not persist.
                File.WriteAllText(IniPath, sb.ToString(), new UTF8Encoding(true));
            }
            catch { }
        }
    }
}
