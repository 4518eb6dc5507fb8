/*
 * Reads command-line switches, matched trimmed and case-insensitively, and takes one path:
 * uninstall (confirmed by a dialog unless silent), a silent install with no UI, or the interactive
 * setup window. Uninstall wins over a silent install when both are given.
 */
using System;
using System.Windows.Forms;

namespace BrinoNix
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

            bool uninstall = false; bool silent = false;
            if (args != null)
                foreach (var a in args)
                {
                    var s = (a ?? "").Trim().ToLowerInvariant();
                    if (s == "/uninstall" || s == "-uninstall" || s == "--uninstall") uninstall = true;
                    if (s == "/silent" || s == "/s" || s == "-silent") silent = true;
            // Also inside the loop, so the flag is set before either install path reads it.
            if (s == "--force-webview2" || s == "/force-webview2" || s == "-force-webview2") ForceWv2 = true;
                }

            if (uninstall)
            {
                if (!silent)
                {
                    var r = MessageBox.Show(
                        "确定要卸载「足云管家」吗？\r\n\r\n" +
                        "桌面与开始菜单的快捷方式、程序文件都会被删除。\r\n" +
                        "（保存的登录状态在 %LOCALAPPDATA%\\GarraRoGuanJia.Desktop，不受影响）",
                        "足云管家 卸载",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    // Any answer but Yes, including closing the dialog, cancels the uninstall.
                    if (r != DialogResult.Yes) return;
                }
                try { Installer.Uninstall(); }
                catch (Exception ex)
                {
                    if (!silent) MessageBox.Show("卸载过程中出现问题：" + ex.Message, "足云管家",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // On failure the success message is skipped; when silent, the error is dropped
                    // too.
                    return;
                }
                if (!silent)
                    MessageBox.Show("已卸载「足云管家」。\r\n\r\n程序文件会在几秒内清理完毕。",
                        "足云管家", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (silent)
            {
                // Any exception is discarded, so a failed silent install just exits.
                try { Installer.Install(true, true, null, ForceWv2); } catch { }
                return;
            }

            Application.Run(new SetupForm());
        }
        /// <summary>
        /// Set during argument parsing in Main before the install call reads it.
        /// </summary>
        public static bool ForceWv2 = false;
    }
}
