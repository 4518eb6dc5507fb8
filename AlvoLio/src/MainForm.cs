/*
 * Hosts a WebView2 browser under a toolbar and prints either the current page or a local file,
 * through the browser print dialog or straight to the default printer. The constructor builds the
 * controls. Load starts the asynchronous browser setup, which registers event handlers and two
 * page scripts, sets coreReady and then opens the home URL. Most actions do nothing until
 * coreReady is set. A direct file print sets pendingPrint and pendingSilent before navigating, and
 * the next completed navigation uses them up. Keys pressed in the page come back as web messages
 * and reach the same handlers as the toolbar. Window size and maximized state come from AppConfig
 * at startup and are written back on close.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace AlvoLio {
    /// <summary>
    /// 足云管家桌面客户端主窗口：内置工具栏 + WebView2 浏览器 + 静默打印/多格式化打印。
    /// </summary>
    internal class MainForm : Form {
        /// <summary>
        /// CoreWebView2 on this control stays null until EnsureCoreWebView2Async completes, which
        /// is why the actions check coreReady before touching it.
        /// </summary>
        private WebView2 web;
        private ToolStrip bar;
        private ToolStripButton btnBack, btnForward, btnReload, btnHome;
        private ToolStripButton btnPrint, btnSilent;
        private ToolStripDropDownButton btnFile;
        private ToolStripButton btnSettings;
        private ToolStripLabel lblStatus;

        /// <summary>
        /// Becomes true only after settings, handlers and both page scripts are registered, just
        /// before the first navigation. If setup throws it stays false, and the gated toolbar and
        /// printing actions return without doing anything.
        /// </summary>
        private bool coreReady = false;
        /// <summary>
        /// Set when the offline page is rendered and cleared by every NavigationStarting, so that a
        /// failure reported while that page is current does not render it again.
        /// </summary>
        private bool errorPageShown = false;
        private bool fullScreen = false;
        /// <summary>
        /// Hold the border style and window state from before entering full screen; they are only
        /// read while fullScreen is true.
        /// </summary>
        private FormBorderStyle oldBorder;
        private FormWindowState oldState;

        // 一键静默打印：载入文件/页面完成后自动打印
        private bool pendingPrint = false;
        /// <summary>
        /// Copied from AppConfig.SilentPrint when a file is picked for direct printing, and read
        /// only while pendingPrint is true.
        /// </summary>
        private bool pendingSilent = false;

        public MainForm() {
            Text = AppConfig.AppTitle;
            StartPosition = FormStartPosition.CenterScreen;
            // Matches the 880x600 floor used when a saved size is accepted below and when one is
            // stored on close.
            MinimumSize = new Size(880, 600);
            KeyPreview = true;

            // A saved size is used only if both sides meet the minimum. For example, a stored
            // 700x900 fails the width test, so the configured default size is used instead.
            if (AppConfig.RememberBounds && AppConfig.LastWidth >= 880 && AppConfig.LastHeight >= 600)
                Size = new Size(AppConfig.LastWidth, AppConfig.LastHeight);
            else
                Size = new Size(AppConfig.WindowWidth, AppConfig.WindowHeight);

            // If the icon cannot be read from the executable, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            web = new WebView2();
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = Color.White;

            bar = new ToolStrip();
            BuildToolbar();

            // The ToolStrip docks to the top by default. Because it is added after the Fill-docked
            // browser, it is laid out first and the browser takes the remaining area. With
            // ShowToolbar off the bar is built but never added.
            Controls.Add(web);
            if (AppConfig.ShowToolbar) Controls.Add(bar);

            Load += Form_Load;
            FormClosing += Form_Closing;
            KeyDown += Form_KeyDown;
        }

        /// <summary>
        /// Returns a text-only button with a tooltip. A null handler leaves the button with no
        /// click action.
        /// </summary>
        private ToolStripButton MakeButton(string text, string tip, EventHandler handler) {
            ToolStripButton b = new ToolStripButton(text);
            b.DisplayStyle = ToolStripItemDisplayStyle.Text;
            b.AutoToolTip = true;
            b.ToolTipText = tip;
            b.Padding = new Padding(4, 0, 4, 0);
            if (handler != null) b.Click += handler;
            return b;
        }

        private void BuildToolbar() {
            bar.GripStyle = ToolStripGripStyle.Hidden;
            bar.RenderMode = ToolStripRenderMode.Professional;
            bar.Padding = new Padding(6, 3, 6, 3);
            // If the font cannot be created, the bar keeps its default font.
            try { bar.Font = new Font("Microsoft YaHei", 9f, FontStyle.Regular); } catch { }

            btnBack = MakeButton("< 后退", "后退 (Alt+Left)", OnBack);
            btnForward = MakeButton("前进 >", "前进 (Alt+Right)", OnForward);
            btnReload = MakeButton("刷新", "刷新页面 (F5)", OnReload);
            btnHome = MakeButton("主页", "回到登录/首页", OnHome);
            btnPrint = MakeButton("打印", "弹出系统打印对话框打印当前页面", OnPrintDialog);
            btnSilent = MakeButton("静默打印", "不弹对话框，直接把当前页面送到默认打印机", OnSilentPrint);
            btnSettings = MakeButton("设置", "打开 config.ini 配置文件", OnSettings);

            btnFile = new ToolStripDropDownButton("文件打印");
            btnFile.DisplayStyle = ToolStripItemDisplayStyle.Text;
            btnFile.AutoToolTip = true;
            btnFile.ToolTipText = "打印本地文件：PDF、图片、HTML、TXT 等";
            // Direct print goes through OnPrintFileDirect and may print without further input.
            // Preview only loads the file and leaves printing to the user.
            ToolStripMenuItem fPrint = new ToolStripMenuItem("直接打印文件（按当前打印模式出纸）");
            fPrint.Click += OnPrintFileDirect;
            ToolStripMenuItem fPreview = new ToolStripMenuItem("打开文件预览（再点打印出纸）");
            fPreview.Click += OnPreviewFile;
            btnFile.DropDownItems.Add(fPrint);
            btnFile.DropDownItems.Add(fPreview);
            btnFile.DropDownItems.Add(new ToolStripSeparator());
            ToolStripMenuItem fHint = new ToolStripMenuItem("支持 PDF / JPG / PNG / BMP / GIF / WEBP / HTML / TXT");
            // The disabled item serves as a non-clickable note listing the formats.
            fHint.Enabled = false;
            btnFile.DropDownItems.Add(fHint);

            // Both stay disabled until the first NavigationCompleted calls UpdateNavButtons.
            btnBack.Enabled = false;
            btnForward.Enabled = false;

            lblStatus = new ToolStripLabel("正在启动...");
            lblStatus.Alignment = ToolStripItemAlignment.Right;
            lblStatus.ForeColor = Color.FromArgb(90, 90, 90);

            bar.Items.Add(btnBack);
            bar.Items.Add(btnForward);
            bar.Items.Add(new ToolStripSeparator());
            bar.Items.Add(btnReload);
            bar.Items.Add(btnHome);
            bar.Items.Add(new ToolStripSeparator());
            bar.Items.Add(btnPrint);
            bar.Items.Add(btnSilent);
            bar.Items.Add(btnFile);
            bar.Items.Add(new ToolStripSeparator());
            bar.Items.Add(btnSettings);
            // Items appear in the order they are added, except the status label, which its right
            // alignment pushes to the far end.
            bar.Items.Add(lblStatus);
        }

        /// <summary>
        /// The label exists even when the bar is not shown, so status updates are harmless in that
        /// case.
        /// </summary>
        private void SetStatus(string text) {
            if (lblStatus != null) lblStatus.Text = text;
        }

        // ====================== 启动 WebView2 ======================
        private void Form_Load(object sender, EventArgs e) {
            // Maximizing happens at Load, after the constructor has already applied the restored
            // or default size.
            if (AppConfig.RememberBounds && AppConfig.LastMaximized)
                WindowState = FormWindowState.Maximized;
            // The call is not awaited, so Load returns and the window appears while the browser is
            // still starting. InitWebViewAsync catches its own exceptions.
            StartAsync();
        }

        private async void StartAsync() {
            await InitWebViewAsync();
        }

        private async Task InitWebViewAsync() {
            SetStatus("正在启动内核...");
            try {
                Directory.CreateDirectory(AppConfig.ProfileDir);
                CoreWebView2EnvironmentOptions opts = new CoreWebView2EnvironmentOptions();
                // The switch can only be given when the environment is created, so changing
                // SilentPrint takes effect after a restart. With it, page-initiated window.print()
                // goes to the printer without a dialog.
                if (AppConfig.SilentPrint) {
                    // kiosk-printing：无预览/无对话框静默打印
                    opts.AdditionalBrowserArguments = "--kiosk-printing";
                }
                // A null browser folder selects the installed runtime. The profile folder holds
                // cookies, saved passwords and cache between runs.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, AppConfig.ProfileDir, opts);
                await web.EnsureCoreWebView2Async(env);
                CoreWebView2 core = web.CoreWebView2;

                core.Settings.AreDevToolsEnabled = AppConfig.EnableDevTools;
                core.Settings.AreDefaultContextMenusEnabled = true;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = false;
                core.Settings.IsSwipeNavigationEnabled = false;
                core.Settings.IsPasswordAutosaveEnabled = true;
                core.Settings.IsGeneralAutofillEnabled = true;

                // Handlers are attached before the first Navigate, so events from loading the home
                // page are already observed.
                core.NewWindowRequested += Core_NewWindowRequested;
                core.DocumentTitleChanged += Core_DocumentTitleChanged;
                core.NavigationStarting += Core_NavigationStarting;
                core.NavigationCompleted += Core_NavigationCompleted;
                core.DownloadStarting += Core_DownloadStarting;
                core.PermissionRequested += Core_PermissionRequested;
                core.WebMessageReceived += Core_WebMessageReceived;

                // 页面内快捷键（在页面 JS 层捕获，转发给宿主程序）
                string script = "(function(){try{document.addEventListener('keydown',function(e){if(window.top!==window)return;var k=(e.key||'').toLowerCase();if(e.ctrlKey&&!e.shiftKey&&!e.altKey&&k==='p'){e.preventDefault();window.print();}else if(e.ctrlKey&&e.shiftKey&&k==='p'){e.preventDefault();window.chrome.webview.postMessage('silent-print');}else if(e.ctrlKey&&!e.shiftKey&&!e.altKey&&k==='o'){e.preventDefault();window.chrome.webview.postMessage('print-file');}else if(e.ctrlKey&&e.altKey&&k==='s'){e.preventDefault();window.chrome.webview.postMessage('open-config');}},true);}catch(err){}})();";
                await core.AddScriptToExecuteOnDocumentCreatedAsync(script);

                // 空白 window.open 改为隐藏 iframe：打印照常进行，之后自动清理
                string scriptOpen = "(function(){try{if(window.__zybOpenPatched)return;window.__zybOpenPatched=true;var o=window.open;window.open=function(u,n,f){if(u&&u!=='about:blank'){try{return o?o.call(window,u,n,f):null}catch(e){return null}}var h=document.createElement('iframe');h.style.cssText='position:fixed;left:0;top:0;width:0;height:0;border:0';(document.body||document.documentElement).appendChild(h);var w=h.contentWindow;var p=w.print?w.print.bind(w):null;w.print=function(){try{if(p)p()}catch(e){}setTimeout(function(){try{if(h.parentNode)h.parentNode.removeChild(h)}catch(e2){}},5000)};w.close=function(){setTimeout(function(){try{if(h.parentNode)h.parentNode.removeChild(h)}catch(e2){}},5000)};try{w.focus=function(){};w.blur=function(){}}catch(e3){}return w};}catch(err){}})();";
                await core.AddScriptToExecuteOnDocumentCreatedAsync(scriptOpen);

                // Set only after every registration above has succeeded.
                coreReady = true;
                string modeTip = AppConfig.SilentPrint ? "静默打印已开启" : "打印将弹出对话框";
                SetStatus(modeTip + " | 正在打开...");
                core.Navigate(AppConfig.HomeUrl);
            } catch (Exception ex) {
                SetStatus("内核初始化失败");
                MessageBox.Show(this, "内置浏览器内核初始化失败：\r\n\r\n" + ex.Message +
                    "\r\n\r\n请确认本机已安装 Microsoft Edge WebView2 运行时（Win10 一般已自带）。\r\n" +
                    "若缺失，可到微软官网下载 Evergreen Runtime 安装后重试。",
                    AppConfig.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // 本系统页面的 JS 权限请求（打印、通知、剪贴板等）默认允许，避免打印被权限拦截；其它来源交由内核默认处理
        private void Core_PermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e) {
            try {
                Uri u = new Uri(e.Uri);
                Uri home = new Uri(AppConfig.HomeUrl);
                string scheme = u.Scheme.ToLowerInvariant();
                if ((scheme == "http" || scheme == "https") &&
                    string.Equals(u.Host, home.Host, StringComparison.OrdinalIgnoreCase)) {
                    e.State = CoreWebView2PermissionState.Allow;
                    e.Handled = true;
                }
            } catch { }
        }

        // 页面上报的快捷指令（快捷键触发）
        private void Core_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
            string msg = "";
            // The call throws when the page posted a non-string value, so such messages are
            // dropped. Unrecognised strings fall through with no action.
            try { msg = e.TryGetWebMessageAsString(); } catch { return; }
            // Passes quiet=false, so a failed silent print from the page shortcut also shows a
            // message box.
            if (msg == "silent-print") SilentPrintPage(false);
            else if (msg == "print-file") OnPrintFileDirect(null, EventArgs.Empty);
            else if (msg == "open-config") OnSettings(null, EventArgs.Empty);
        }

        private void Core_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e) {
            errorPageShown = false;
            SetStatus("正在加载...");
        }

        private void Core_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e) {
            // Runs on both success and failure so the back and forward buttons follow history
            // either way.
            UpdateNavButtons();
            if (!e.IsSuccess) {
                // A navigation replaced by a newer one ends as OperationCanceled and a download
                // ends as ConnectionAborted; neither means offline, so the page stays as it is.
                if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled ||
                    e.WebErrorStatus == CoreWebView2WebErrorStatus.ConnectionAborted) return;
                // A file that failed to load is not printed by the next page that loads.
                pendingPrint = false;
                // The status code's enum name is shown as the error code on the offline page.
                if (!errorPageShown) ShowOfflinePage(e.WebErrorStatus.ToString());
                return;
            }
            if (pendingPrint) {
                // The mode is copied before the flag is cleared so the delayed tick uses the value
                // from when the file was picked.
                bool silent = pendingSilent;
                pendingPrint = false;
                // A one-shot WinForms timer ticking on the UI thread: 700 ms after the load
                // completes, it stops and disposes itself, then prints.
                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
                t.Interval = 700;
                t.Tick += (object s2, EventArgs e2) => {
                    t.Stop();
                    t.Dispose();
                    // quiet=true: an automatic print failure updates only the status text, with no
                    // message box.
                    if (silent) SilentPrintPage(true);
                    else ShowPrintDialog();
                };
                t.Start();
                SetStatus("文件已载入，正在送印...");
            } else {
                string mode = AppConfig.SilentPrint ? "静默打印" : "弹窗打印";
                SetStatus("已就绪 | " + mode);
            }
        }

        private void Core_DocumentTitleChanged(object sender, object e) {
            try {
                // Empty title gives the app title. A title already containing the app title,
                // case-insensitively, is used as is. Anything else gets it appended; for example
                // "Orders" becomes "Orders - " followed by the app title.
                string t = web.CoreWebView2.DocumentTitle;
                if (string.IsNullOrEmpty(t)) this.Text = AppConfig.AppTitle;
                else if (t.IndexOf(AppConfig.AppTitle, StringComparison.OrdinalIgnoreCase) >= 0) this.Text = t;
                else this.Text = t + " - " + AppConfig.AppTitle;
            } catch { }
        }

        private void Core_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
            // Always marked handled, so no separate browser window is created. Every accepted URL
            // is either loaded in this view or passed to the shell.
            e.Handled = true;
            string url = e.Uri;
            if (string.IsNullOrEmpty(url)) return;
            try {
                Uri u = new Uri(url);
                Uri home = new Uri(AppConfig.HomeUrl);
                string scheme = u.Scheme.ToLowerInvariant();
                // file: URLs load in the same view. Other non-web schemes are only reported in the
                // status label.
                if (scheme == "file") {
                    web.CoreWebView2.Navigate(url);
                    return;
                }
                if (scheme != "http" && scheme != "https") {
                    SetStatus("已忽略内部链接：" + scheme);
                    return;
                }
                // Links to another host go to the system default browser only when
                // OpenExternalInBrowser is set; otherwise they also load here. Parse or launch
                // errors are swallowed.
                if (!string.Equals(u.Host, home.Host, StringComparison.OrdinalIgnoreCase) && AppConfig.OpenExternalInBrowser) {
                    System.Diagnostics.ProcessStartInfo p = new System.Diagnostics.ProcessStartInfo(url);
                    p.UseShellExecute = true;
                    System.Diagnostics.Process.Start(p);
                } else {
                    web.CoreWebView2.Navigate(url);
                }
            } catch { }
        }

        private void Core_DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e) {
            try {
                // Every download is redirected to the Downloads folder under the user profile,
                // keeping the runtime's suggested file name.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                Directory.CreateDirectory(dir);
                string name = Path.GetFileName(e.ResultFilePath);
                // With no usable name, a fixed prefix plus a 14-digit local timestamp is used.
                if (string.IsNullOrEmpty(name)) name = "garraro_" + DateTime.Now.ToString("yyyyMMddHHmmss");
                e.ResultFilePath = Path.Combine(dir, name);
                // Marking the event handled suppresses the runtime's own download UI.
                e.Handled = true;
                SetStatus("下载中：" + name);
            } catch { }
        }

        // 内置离线页（用 NavigateToString 渲染，服务器连不上时也能显示）
        private void ShowOfflinePage(string code) {
            // Set before navigating so that a failure reported while this page loads does not
            // trigger another render.
            errorPageShown = true;
            string url = AppConfig.HomeUrl;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("<!DOCTYPE html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\">");
            sb.Append("<title>无法连接服务器</title><style>");
            sb.Append("html,body{height:100%;margin:0;background:#f5f7fa;font-family:'Microsoft YaHei',sans-serif;}");
            sb.Append(".wrap{height:100%;display:flex;align-items:center;justify-content:center;}");
            sb.Append(".card{background:#fff;border-radius:14px;padding:46px 56px;box-shadow:0 10px 34px rgba(20,50,110,.10);text-align:center;max-width:560px;}");
            sb.Append("h1{font-size:22px;color:#1f2d3d;margin:0 0 14px;}");
            sb.Append("p{font-size:14px;color:#5b6b7f;line-height:1.9;margin:0 0 8px;}");
            sb.Append(".code{font-family:Consolas,monospace;font-size:12px;color:#97a4b5;margin-top:10px;}");
            sb.Append("a.btn{display:inline-block;margin-top:24px;padding:10px 30px;border-radius:8px;background:#1668e2;color:#fff;text-decoration:none;font-size:14px;}");
            sb.Append("a.btn:hover{background:#0f57c4;}");
            sb.Append("</style></head><body><div class=\"wrap\"><div class=\"card\">");
            sb.Append("<h1>暂时连不上服务器</h1>");
            sb.Append("<p>请检查网络连接，或确认足云管家服务端是否正常运行。</p>");
            sb.Append("<p>如果服务端在内网，请确认本机与服务器的网络是否互通。</p>");
            sb.Append("<div class=\"code\">错误代码：" + code + "</div>");
            // The reconnect link simply navigates back to the home URL, starting the normal load
            // path again.
            sb.Append("<a class=\"btn\" href=\"" + url + "\">重新连接</a>");
            sb.Append("</div></div></body></html>");
            // NavigateToString needs no network, so the page appears even when the server is
            // unreachable.
            try { web.CoreWebView2.NavigateToString(sb.ToString()); } catch { }
            SetStatus("连接失败：" + code);
        }

        private void UpdateNavButtons() {
            // Before the core exists, CanGoBack and CanGoForward cannot be read, so the buttons
            // keep their current state.
            if (!coreReady) return;
            try {
                btnBack.Enabled = web.CoreWebView2.CanGoBack;
                btnForward.Enabled = web.CoreWebView2.CanGoForward;
            } catch { }
        }

        // ====================== 工具栏动作 ======================
        private void OnBack(object sender, EventArgs e) {
            if (coreReady && web.CoreWebView2.CanGoBack) web.CoreWebView2.GoBack();
        }

        private void OnForward(object sender, EventArgs e) {
            if (coreReady && web.CoreWebView2.CanGoForward) web.CoreWebView2.GoForward();
        }

        private void OnReload(object sender, EventArgs e) {
            if (!coreReady) return;
            try { web.CoreWebView2.Reload(); } catch { }
        }

        private void OnHome(object sender, EventArgs e) {
            if (!coreReady) return;
            try { web.CoreWebView2.Navigate(AppConfig.HomeUrl); } catch { }
        }

        private void ShowPrintDialog() {
            if (!coreReady) return;
            try {
                // The Browser kind opens the runtime's own print preview dialog. Failures are
                // shown to the user, not swallowed.
                web.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
            } catch (Exception ex) {
                MessageBox.Show(this, "打开打印对话框失败：" + ex.Message, AppConfig.AppTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void OnPrintDialog(object sender, EventArgs e) {
            ShowPrintDialog();
        }

        // 静默打印：直接把当前页面送去默认打印机，不弹任何对话框
        private async void SilentPrintPage(bool quiet) {
            if (!coreReady) return;
            try {
                CoreWebView2PrintSettings s = web.CoreWebView2.Environment.CreatePrintSettings();
                s.ShouldPrintBackgrounds = true;
                s.ShouldPrintHeaderAndFooter = false;
                s.ScaleFactor = 1.0;
                SetStatus("正在送印...");
                CoreWebView2PrintStatus status = await web.CoreWebView2.PrintAsync(s);
                bool ok = status == CoreWebView2PrintStatus.Succeeded;
                SetStatus(ok ? "已送默认打印机" : "打印未完成（" + status.ToString() + "）");
                if (!ok && !quiet) {
                    MessageBox.Show(this,
                        "静默打印未完成，状态：" + status.ToString() +
                        "\r\n\r\n请确认打印机已连接、已设为默认打印机且无报错。",
                        AppConfig.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            } catch (Exception ex) {
                SetStatus("静默打印失败");
                if (!quiet) {
                    MessageBox.Show(this,
                        "静默打印失败：" + ex.Message +
                        "\r\n\r\n该功能需要较新的 WebView2 运行时支持。", AppConfig.AppTitle,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        private void OnSilentPrint(object sender, EventArgs e) {
            SilentPrintPage(false);
        }

        // 是否属于可在内置 Chromium 里直接预览的格式
        private static bool IsPreviewableExt(string ext) {
            if (ext == ".pdf" || ext == ".html" || ext == ".htm" || ext == ".txt") return true;
            if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".bmp") return true;
            if (ext == ".gif" || ext == ".webp" || ext == ".svg") return true;
            return false;
        }

        /// <summary>
        /// Returns null when the dialog is cancelled. CheckFileExists means a returned path named
        /// an existing file at selection time.
        /// </summary>
        private string PickFile() {
            using (OpenFileDialog ofd = new OpenFileDialog()) {
                ofd.Title = "选择要打印的文件";
                ofd.Filter = "常用打印文件|*.pdf;*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp;*.svg;*.html;*.htm;*.txt" +
                             "|PDF 文件|*.pdf" +
                             "|图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp;*.svg" +
                             "|网页与文本|*.html;*.htm;*.txt" +
                             "|所有文件|*.*";
                ofd.CheckFileExists = true;
                if (ofd.ShowDialog(this) != DialogResult.OK) return null;
                return ofd.FileName;
            }
        }

        private void NavigateLocalFile(string path) {
            Uri u = new Uri(path);
            web.CoreWebView2.Navigate(u.AbsoluteUri);
        }

        // 打开本地文件预览：在内置浏览器中展示所选文件
        private void OnPreviewFile(object sender, EventArgs e) {
            if (!coreReady) return;
            string path = PickFile();
            if (path == null) return;
            try {
                // Clears any pending automatic print so that merely previewing a file never sends
                // it to the printer.
                pendingPrint = false;
                NavigateLocalFile(path);
                SetStatus("预览：" + Path.GetFileName(path) + "，可点「打印」或「静默打印」出纸");
            } catch (Exception ex) {
                MessageBox.Show(this, "打开文件失败：" + ex.Message, AppConfig.AppTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // 直接打印：可预览类型先导到预览页后自动送印；其它类型交系统关联打印
        private void OnPrintFileDirect(object sender, EventArgs e) {
            if (!coreReady) return;
            string path = PickFile();
            if (path == null) return;
            // Extension is lowercased, so ".PDF" matches ".pdf". GetExtension returns empty for a
            // name with no extension, which then goes to the shell.
            string ext = (Path.GetExtension(path) ?? string.Empty).ToLowerInvariant();
            try {
                if (IsPreviewableExt(ext)) {
                    // Both flags are set before navigating so they are in place when
                    // NavigationCompleted fires for this file.
                    pendingSilent = AppConfig.SilentPrint;
                    pendingPrint = true;
                    NavigateLocalFile(path);
                    SetStatus("载入 " + Path.GetFileName(path) + " 后自动出纸...");
                } else {
                    // Types the browser cannot show, such as .docx, go to the associated
                    // application's print verb.
                    ShellPrintFile(path);
                }
            } catch (Exception ex) {
                MessageBox.Show(this, "打印文件失败：" + ex.Message, AppConfig.AppTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // 交给系统关联程序的 print 动词处理（适用于无法内置预览的格式）
        private void ShellPrintFile(string path) {
            try {
                // Succeeds only if some registered application handles the print verb for this
                // file type. Otherwise the catch offers a plain open.
                System.Diagnostics.ProcessStartInfo si = new System.Diagnostics.ProcessStartInfo(path);
                si.Verb = "print";
                si.UseShellExecute = true;
                si.WindowStyle = System.Diagnostics.ProcessWindowStyle.Minimized;
                System.Diagnostics.Process.Start(si);
                SetStatus("已交给系统程序打印：" + Path.GetFileName(path));
            } catch (Exception ex) {
                DialogResult r = MessageBox.Show(this,
                    "该类型文件无法直接送印（" + ex.Message + "）。\r\n\r\n是否用系统默认程序打开它，再按 Ctrl+P 打印？" +
                    "\r\n建议：先把文件另存为 PDF，再用「文件打印」打印 PDF 更稳。",
                    AppConfig.AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (r == DialogResult.Yes) {
                    try {
                        // Fallback: opens the file with its default application. Errors here are
                        // ignored.
                        System.Diagnostics.ProcessStartInfo si = new System.Diagnostics.ProcessStartInfo(path);
                        si.UseShellExecute = true;
                        System.Diagnostics.Process.Start(si);
                    } catch { }
                }
            }
        }

        // 打开配置文件
        private void OnSettings(object sender, EventArgs e) {
            try {
                // Writes a config file from current values first, so Notepad never opens a missing
                // file.
                if (!File.Exists(AppConfig.IniPath)) AppConfig.Save();
                System.Diagnostics.ProcessStartInfo p = new System.Diagnostics.ProcessStartInfo("notepad.exe");
                p.Arguments = "\"" + AppConfig.IniPath + "\"";
                p.UseShellExecute = true;
                System.Diagnostics.Process.Start(p);
                // Values such as the kiosk-printing switch and toolbar visibility are applied only
                // during startup, hence the restart note.
                SetStatus("已打开配置文件，修改保存后重启程序生效");
            } catch (Exception ex) {
                MessageBox.Show(this, "无法打开配置文件：" + ex.Message, AppConfig.AppTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void ToggleFullScreen() {
            if (!fullScreen) {
                oldBorder = FormBorderStyle;
                oldState = WindowState;
                // Borderless plus maximized covers the whole screen. The previous values are saved
                // first so the toggle can restore them.
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Maximized;
                if (bar != null) bar.Visible = false;
                fullScreen = true;
            } else {
                FormBorderStyle = oldBorder;
                WindowState = oldState;
                // The bar reappears only when ShowToolbar is on, so a bar that was never added to
                // the form stays hidden.
                if (bar != null && AppConfig.ShowToolbar) bar.Visible = true;
                fullScreen = false;
            }
        }

        private void Form_KeyDown(object sender, KeyEventArgs e) {
            // These keys reach the form because KeyPreview is on. Ctrl+P here always opens the
            // dialog, whatever the silent mode.
            if (e.Control && e.KeyCode == Keys.P) {
                e.Handled = true;
                ShowPrintDialog();
            } else if (e.KeyCode == Keys.F5) {
                e.Handled = true;
                OnReload(null, EventArgs.Empty);
            } else if (e.KeyCode == Keys.F11) {
                e.Handled = true;
                ToggleFullScreen();
            } else if (e.KeyCode == Keys.Escape && fullScreen) {
                e.Handled = true;
                ToggleFullScreen();
            } else if (e.Control && e.Shift && e.KeyCode == Keys.I && AppConfig.EnableDevTools) {
                e.Handled = true;
                try { web.CoreWebView2.OpenDevToolsWindow(); } catch { }
            }
        }

        private void Form_Closing(object sender, FormClosingEventArgs e) {
            try {
                // When maximized, only the flag is stored and the last Normal size is kept for
                // restoring. Minimized leaves both untouched, and sizes below 880x600 are not
                // stored.
                if (WindowState == FormWindowState.Maximized) {
                    AppConfig.LastMaximized = true;
                } else if (WindowState == FormWindowState.Normal) {
                    AppConfig.LastMaximized = false;
                    if (Width >= 880) AppConfig.LastWidth = Width;
                    if (Height >= 600) AppConfig.LastHeight = Height;
                }
                // Save failures are swallowed so that closing is never blocked.
                AppConfig.Save();
            } catch { }
        }
    }
}
