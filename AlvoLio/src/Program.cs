/*
 * Starts the desktop client. It routes unhandled exceptions into crash.log beside the executable
 * and allows only one running instance through a named mutex. It then loads AppConfig and runs
 * MainForm's message loop.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace AlvoLio
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // 捕获所有未处理异常 -> 写 crash.log，便于定位打印、闪退等问题
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs ev) {
                // Logging errors are swallowed so the handler cannot throw while reporting another
                // failure.
                try {
                    Exception er = ev.ExceptionObject as Exception;
                    File.AppendAllText(Path.Combine(AppConfig.BaseDir, "crash.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [unhandled] " + (er == null ? "unknown" : er.ToString()) + Environment.NewLine);
                } catch {}
            };
            Application.ThreadException += delegate(object s, ThreadExceptionEventArgs ev) {
                try {
                    File.AppendAllText(Path.Combine(AppConfig.BaseDir, "crash.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [thread] " + ev.Exception.ToString() + Environment.NewLine);
                } catch {}
            };
            // Sends UI-thread exceptions to the ThreadException handler instead of the default
            // dialog. It must be set before any window is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            // 单实例：避免同时开两个窗口抢同一个 WebView2 目录（已运行则提示并退出）
            bool created = false;
            // The Global\ prefix shares the name across user sessions. The mutex stays held until
            // Application.Run returns and the using block disposes it.
            using (var mtx = new Mutex(true, @"Global\GarraRoGuanJia.Desktop.SingleInstance", out created))
            {
                if (!created)
                {
                    MessageBox.Show("足云管家桌面客户端已经在运行，请在任务栏中切换。", "足云管家", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Must run before MainForm is constructed so the form sees the configured values.
                AppConfig.Load();
                Application.Run(new MainForm());
            }
        }
    }
}
