/*
 * Provides the single-window installer UI. The constructor lays out fixed-position controls,
 * detects an upgrade from an existing executable, shows the OS and WebView2 status, and disables
 * installing on an unsupported system. The install button closes running copies of the program,
 * locks the inputs and starts the BackgroundWorker with the two checkbox states. OnDoWork calls
 * Installer.Install on the worker thread and stores either its notice text or the exception as the
 * result. OnProgress and OnCompleted run on the UI thread and update the bar, the status and the
 * button, whose click closes the window once installation has succeeded.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace BrinoNix
{
    // ---------- 主界面 ----------
    internal sealed class SetupForm : Form
    {
        Label lblTitle;
        Label lblPath;
        Label lblStatus;
        CheckBox chkDesktop;
        CheckBox chkStartMenu;
        Button btnInstall;
        ProgressBar bar;
        BackgroundWorker worker;
        /// <summary>
        /// This flag is set only after a successful run, and it turns the install button into a
        /// close button.
        /// </summary>
        bool installed;

        public SetupForm()
        {
            Text = "足云管家 安装程序";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(470, 316);
            Font = new Font("Microsoft YaHei", 9, FontStyle.Regular);
            try
            {
                // If the icon cannot be extracted, the form keeps its default icon.
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { }

            // Upgrade mode is decided only by whether the installed executable exists. It changes
            // the wording, not the install steps.
            bool upgrading = File.Exists(Cfg.AppPath);

            // 标题区（左侧放安装程序自身的图标）
            PictureBox pic = new PictureBox();
            pic.Bounds = new Rectangle(22, 20, 48, 48);
            pic.SizeMode = PictureBoxSizeMode.Zoom;
            try
            {
                pic.Image = Icon.ExtractAssociatedIcon(Application.ExecutablePath).ToBitmap();
            }
            catch { }
            Controls.Add(pic);

            lblTitle = new Label();
            lblTitle.Text = upgrading ? "足云管家 安装程序（升级）" : "足云管家 安装程序";
            lblTitle.Font = new Font("Microsoft YaHei", 13, FontStyle.Bold);
            lblTitle.Bounds = new Rectangle(84, 22, 360, 30);
            Controls.Add(lblTitle);

            // The runtime version is read once at construction and is not refreshed after
            // installation.
            string wvVer = Wv2.InstalledVersion();
            // 不满足系统版本时直接提示到界面上
            string sysInfo;
            // For example, on 64-bit Windows 10 with no runtime detected, the second line reads
            // "系统 Windows 10 · 64 位 · 将自动安装 WebView2".
            if (Cfg.OsSupported)
            {
                sysInfo = "系统 " + Cfg.OsText + " · " + Cfg.ArchText
                    + (wvVer == null ? " · 将自动安装 WebView2" : " · WebView2 已就绪（" + wvVer + "）");
            }
            else
            {
                sysInfo = "警告：本机 " + Cfg.OsText + "（" + Cfg.ArchText + "），低于 Windows 10，无法安装。";
            }
            Label lblDesc = new Label();
            lblDesc.Text = (upgrading
                ? "已检测到旧版本，将覆盖升级，配置文件与登录状态保留。"
                : "将「足云管家」安装到本机，安装完成后桌面会生成程序图标。") + "\r\n" + sysInfo;
            lblDesc.Bounds = new Rectangle(84, 50, 372, 46);
            lblDesc.ForeColor = Color.FromArgb(90, 90, 90);
            Controls.Add(lblDesc);

            GroupBox gb = new GroupBox();
            gb.Text = "安装位置";
            gb.Bounds = new Rectangle(22, 128, 426, 62);
            Controls.Add(gb);
            lblPath = new Label();
            lblPath.Text = Cfg.InstallDir;
            lblPath.Bounds = new Rectangle(12, 26, 400, 22);
            lblPath.AutoEllipsis = true;
            gb.Controls.Add(lblPath);

            chkDesktop = new CheckBox();
            chkDesktop.Text = "在桌面创建快捷方式（推荐）";
            chkDesktop.Checked = true;
            chkDesktop.Bounds = new Rectangle(24, 200, 240, 22);
            Controls.Add(chkDesktop);
            chkStartMenu = new CheckBox();
            chkStartMenu.Text = "在开始菜单创建快捷方式";
            chkStartMenu.Checked = true;
            chkStartMenu.Bounds = new Rectangle(24, 224, 240, 22);
            Controls.Add(chkStartMenu);

            bar = new ProgressBar();
            bar.Bounds = new Rectangle(24, 256, 300, 16);
            bar.Minimum = 0;
            bar.Maximum = 100;
            bar.Value = 0;
            Controls.Add(bar);

            btnInstall = new Button();
            btnInstall.Text = "立即安装";
            btnInstall.Bounds = new Rectangle(336, 248, 112, 32);
            btnInstall.Click += OnInstall;
            Controls.Add(btnInstall);

            lblStatus = new Label();
            lblStatus.Text = "点击「立即安装」开始。";
            lblStatus.Bounds = new Rectangle(24, 284, 424, 22);
            lblStatus.ForeColor = Color.FromArgb(90, 90, 90);
            Controls.Add(lblStatus);

            // Installer.Install also rejects an unsupported system, but disabling the button here
            // means the worker is never started.
            if (!Cfg.OsSupported)
            {
                btnInstall.Enabled = false;
                btnInstall.Text = "不支持本系统";
                lblStatus.Text = "本机系统过低，需要 Windows 10 及以上（32 位或 64 位均可）。";
                lblStatus.ForeColor = Color.Firebrick;
                lblDesc.ForeColor = Color.Firebrick;
            }

            // The worker reports progress but does not support cancellation, so a started install
            // runs to completion or failure.
            worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += OnDoWork;
            worker.ProgressChanged += OnProgress;
            worker.RunWorkerCompleted += OnCompleted;
        }

        void OnInstall(object sender, EventArgs e)
        {
            // Once installed is set, clicking closes the window instead of starting another
            // install.
            if (installed)
            {
                // 安装完成后这个按钮就是「完成」，直接关窗
                Close();
                return;
            }
            // 安装前先确认目标程序没在运行，否则 exe 被占用、升级必失败
            try
            {
                // Without this, extraction would fail on the executable while the program holds it
                // open.
                Process[] running = Process.GetProcessesByName("足云管家");
                if (running.Length > 0)
                {
                    DialogResult ans = MessageBox.Show(this,
                        "「足云管家」正在运行，安装前需要先关闭。\r\n\r\n是否现在关闭并继续安装？",
                        "足云管家 安装程序", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    // Answering No leaves the form unchanged and ready for another click.
                    if (ans != DialogResult.Yes) return;
                    foreach (Process p in running)
                    {
                        try { p.Kill(); p.WaitForExit(3000); } catch { }
                    }
                    // A fixed pause lets the killed processes release their files before
                    // extraction.
                    System.Threading.Thread.Sleep(800);
                }
            }
            catch { }
            btnInstall.Enabled = false;
            chkDesktop.Enabled = false;
            chkStartMenu.Enabled = false;
            bar.Value = 3;
            lblStatus.Text = "正在准备安装...";
            // The checkbox states are read here on the UI thread and passed as an array: index 0
            // is the desktop choice and index 1 is the Start menu choice, in the order OnDoWork
            // reads them.
            worker.RunWorkerAsync(new bool[] { chkDesktop.Checked, chkStartMenu.Checked });
        }

        void OnDoWork(object sender, DoWorkEventArgs e)
        {
            bool[] opt = (bool[])e.Argument;
            try
            {
                // Exceptions are caught and stored as the result, so OnCompleted tells failure
                // from success by the result's type rather than by e.Error.
                e.Result = Installer.Install(opt[0], opt[1], worker, Program.ForceWv2);
            }
            catch (Exception ex)
            {
                e.Result = ex;
            }
        }

        void OnProgress(object sender, ProgressChangedEventArgs e)
        {
            // The bar only moves forward. WebView2 waits keep reporting 5, so once the bar shows 8
            // those reports leave it alone while the status text still updates.
            if (e.ProgressPercentage > bar.Value) bar.Value = e.ProgressPercentage;
            if (e.UserState is string) lblStatus.Text = (string)e.UserState;
        }

        void OnCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A result that is an Exception means failure. A string is a WebView2 notice after the
            // program files were installed, and null means everything finished.
            Exception ex = e.Result as Exception;
            if (ex != null)
            {
                MessageBox.Show(this, "安装未完成：\r\n\r\n" + ex.Message, "足云管家 安装程序", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The inputs are unlocked so the user can retry with the same or changed options.
                btnInstall.Enabled = true;
                chkDesktop.Enabled = true;
                chkStartMenu.Enabled = true;
                bar.Value = 0;
                lblStatus.Text = "安装失败，可重试。";
                return;
            }
            installed = true;
            bar.Value = 100;
            lblStatus.Text = "安装完成！桌面已生成「足云管家」图标，双击即可使用。";
            btnInstall.Text = "完成";
            btnInstall.Enabled = true;
            lblPath.Text = Cfg.InstallDir;
            string wv2Notice = e.Result as string;
            // The success text set just above is replaced when a notice exists, and the warning
            // dialog explains it.
            if (!string.IsNullOrEmpty(wv2Notice))
            {
                // 程序文件已装好，但 WebView2 运行环境没装上：明确提示用户
                lblStatus.Text = "程序已装好，但运行环境未就绪。";
                MessageBox.Show(this,
                    "程序文件已安装完成，但 WebView2 运行环境未装好：\r\n\r\n" + wv2Notice +
                    "\r\n\r\n请手动安装 WebView2 运行环境后使用（双击桌面图标会提示缺少运行环境）：\r\n" +
                    "https://go.microsoft.com/fwlink/p/?LinkId=2124703\r\n\r\n" +
                    "或者把离线安装包 MicrosoftEdgeWebView2RuntimeInstallerX64.exe 放到安装程序同一目录，再运行一次安装程序。",
                    "足云管家 安装程序", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
