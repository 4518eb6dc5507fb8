// Stand-in for the WebView2 control and runtime (a Microsoft Edge browser engine) and the printer
// behind it, which can't run here. It holds only what AlvoLio's MainForm calls, plus the page's
// own actions (PostMessageFromPage, RequestNewWindowFromPage, RequestPermissionFromPage), since no
// script runs here. Documents are loaded from file: and http(s): addresses and shown as plain text;
// printing writes the document into the folder that WEBVIEW2_PRINTER_DIR names.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }
    public enum CoreWebView2PrintDialogKind { Browser, System }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, HostNameNotResolved, ConnectionAborted, OperationCanceled }

    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
        public CoreWebView2PrintSettings CreatePrintSettings() { return new CoreWebView2PrintSettings(); }
    }

    public class CoreWebView2PrintSettings
    {
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; }
        public double ScaleFactor { get; set; }
    }

    /// <summary>
    /// Only AreDevToolsEnabled is read in this stub, by OpenDevToolsWindow; the other settings are
    /// stored and have no effect, unlike WebView2, where each turns a browser feature such as
    /// context menus, zoom, swipe or autofill on or off.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    /// <summary>
    /// These arguments carry no Uri and no Cancel in this stub, so a handler can neither see nor
    /// stop the navigation as it can in WebView2.
    /// </summary>
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    /// <summary>
    /// Leaving Handled false does nothing in this stub, unlike WebView2, which then opens the page
    /// in a new popup window.
    /// </summary>
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public string ResultFilePath { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal string Message;
        public string TryGetWebMessageAsString() { return Message; }
    }

    public class CoreWebView2
    {
        // One loaded document: its address, its bytes and how to read them.
        class Doc { public string Url, Html, Attachment; public byte[] Body; public bool IsHtml; }

        readonly WinForms.WebView2 view;
        readonly SynchronizationContext ui;
        readonly List<Doc> history = new List<Doc>();
        readonly List<string> scripts = new List<string>();
        int index = -1, printed, started;
        bool loading;
        Doc current;

        internal CoreWebView2(WinForms.WebView2 view, CoreWebView2Environment environment)
        {
            this.view = view;
            Environment = environment;
            ui = SynchronizationContext.Current ?? new SynchronizationContext();
        }

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string DocumentTitle { get; private set; } = "";
        public bool CanGoBack { get { return index > 0; } }
        public bool CanGoForward { get { return index < history.Count - 1; } }

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            // The script is only stored and counted here and never runs, unlike WebView2, which
            // runs it in every new document before the page's own scripts.
            scripts.Add(javaScript);
            return Task.FromResult("script-" + scripts.Count);
        }

        public void Navigate(string uri) { Go(new Doc { Url = uri }, -1); }
        public void NavigateToString(string htmlContent) { Go(new Doc { Url = "about:blank", Html = htmlContent }, -1); }
        public void GoBack() { if (CanGoBack) Go(history[index - 1], index - 1); }
        public void GoForward() { if (CanGoForward) Go(history[index + 1], index + 1); }
        public void Reload() { if (index >= 0) Go(history[index], index); }

        // Starts a navigation: the page is fetched off the UI thread, and the result is handed
        // back to it after Navigate has returned. target is the history index, -1 for a new entry.
        void Go(Doc entry, int target)
        {
            int id = ++started;
            NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs());
            // A navigation that is still loading is cancelled by the new one; its result is dropped.
            if (loading) ui.Post(_ => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled }), null);
            loading = true;
            Task.Run(() =>
            {
                Doc doc = new Doc { Url = entry.Url, Html = entry.Html, IsHtml = entry.Html != null };
                CoreWebView2NavigationCompletedEventArgs result = new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true };
                try { Fetch(doc); }
                catch (WebException ex)
                {
                    result.IsSuccess = false;
                    result.WebErrorStatus = ex.Status == WebExceptionStatus.NameResolutionFailure ? CoreWebView2WebErrorStatus.HostNameNotResolved
                        : ex.Status == WebExceptionStatus.ConnectFailure ? CoreWebView2WebErrorStatus.CannotConnect
                        : CoreWebView2WebErrorStatus.Unknown;
                }
                catch (Exception) { result.IsSuccess = false; }
                ui.Post(_ => { if (id == started) Finish(entry, doc, target, result); }, null);
            });
        }

        static void Fetch(Doc doc)
        {
            if (doc.Html != null || doc.Url == "about:blank") { doc.Body = Encoding.UTF8.GetBytes(doc.Html ?? ""); return; }
            Uri u = new Uri(doc.Url);
            if (u.IsFile)
            {
                doc.Body = File.ReadAllBytes(u.LocalPath);
                string ext = Path.GetExtension(u.LocalPath).ToLowerInvariant();
                doc.IsHtml = ext == ".html" || ext == ".htm";
                return;
            }
            if (u.Scheme != "http" && u.Scheme != "https") throw new NotSupportedException(u.Scheme);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(u);
            req.Timeout = 15000;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                doc.Body = ms.ToArray();
                doc.IsHtml = (resp.ContentType ?? "").StartsWith("text/html", StringComparison.OrdinalIgnoreCase);
                Match m = Regex.Match(resp.Headers["Content-Disposition"] ?? "", "^\\s*attachment\\s*(;\\s*filename=\"?([^\";]*))?", RegexOptions.IgnoreCase);
                if (m.Success) doc.Attachment = m.Groups[2].Success && m.Groups[2].Value.Length > 0 ? m.Groups[2].Value : Path.GetFileName(u.LocalPath);
            }
        }

        void Finish(Doc entry, Doc doc, int target, CoreWebView2NavigationCompletedEventArgs result)
        {
            loading = false;
            if (result.IsSuccess && doc.Attachment != null)
            {
                // A download leaves the document as it is; the body goes where the handler says,
                // and the navigation ends as aborted.
                CoreWebView2DownloadStartingEventArgs d = new CoreWebView2DownloadStartingEventArgs
                {
                    ResultFilePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads", Path.GetFileName(doc.Attachment))
                };
                DownloadStarting?.Invoke(this, d);
                Directory.CreateDirectory(Path.GetDirectoryName(d.ResultFilePath));
                File.WriteAllBytes(d.ResultFilePath, doc.Body);
                result.IsSuccess = false;
                result.WebErrorStatus = CoreWebView2WebErrorStatus.ConnectionAborted;
            }
            if (result.IsSuccess)
            {
                if (target < 0)
                {
                    history.RemoveRange(index + 1, history.Count - index - 1);
                    history.Add(entry);
                    target = history.Count - 1;
                }
                index = target;
                current = doc;
                string text = Encoding.UTF8.GetString(doc.Body);
                string title = Path.GetFileName(new Uri(doc.Url).LocalPath);
                if (doc.IsHtml)
                {
                    Match m = Regex.Match(text, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    title = m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value.Trim()) : "";
                    text = Regex.Replace(text, "<(head|script|style)[^>]*>.*?</\\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(text, "<(br|/p|/div|/h\\d|/li)[^>]*>", "\r\n", RegexOptions.IgnoreCase), "<[^>]*>", ""));
                }
                else if (Array.IndexOf(doc.Body, (byte)0) >= 0 || text.StartsWith("%PDF"))
                {
                    text = "(" + doc.Body.Length + " bytes)";
                }
                view.ShowDocument(doc.Url + "\r\n\r\n" + text.Trim());
                if (title != DocumentTitle)
                {
                    DocumentTitle = title;
                    DocumentTitleChanged?.Invoke(this, null);
                }
            }
            NavigationCompleted?.Invoke(this, result);
        }

        // The printer: the document goes into the WEBVIEW2_PRINTER_DIR folder; with none, as with
        // no default printer, nothing is printed.
        internal CoreWebView2PrintStatus PrintNow()
        {
            string dir = System.Environment.GetEnvironmentVariable("WEBVIEW2_PRINTER_DIR");
            if (current == null) return CoreWebView2PrintStatus.OtherError;
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return CoreWebView2PrintStatus.PrinterUnavailable;
            string name = Path.GetFileName(new Uri(current.Url).LocalPath);
            if (current.Html != null || name.Length == 0) name = "page.html";
            File.WriteAllBytes(Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd-HHmmss-") + (++printed) + "-" + name), current.Body);
            return CoreWebView2PrintStatus.Succeeded;
        }

        public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
        {
            // printSettings is ignored and the document's bytes are written as they were loaded,
            // unlike WebView2, which lays the page out with those settings and sends it to the
            // printer.
            CoreWebView2PrintStatus status = PrintNow();
            return Task.Run(() => status);
        }

        /// <summary>
        /// printDialogKind is ignored: this stub always shows its own small window whose button
        /// prints at once, while WebView2 opens the browser's print preview or the system print
        /// dialog, as the kind asks.
        /// </summary>
        public void ShowPrintUI(CoreWebView2PrintDialogKind printDialogKind)
        {
            Form f = new Form { Text = "打印", Size = new Size(360, 150), StartPosition = FormStartPosition.CenterParent };
            Label l = new Label { Text = "打印：" + DocumentTitle, Bounds = new Rectangle(12, 12, 320, 40) };
            Button b = new Button { Text = "打印", Bounds = new Rectangle(230, 64, 100, 30) };
            b.Click += (s, e) =>
            {
                CoreWebView2PrintStatus st = PrintNow();
                if (st == CoreWebView2PrintStatus.Succeeded) f.Close();
                else l.Text = "打印未完成（" + st + "）";
            };
            f.Controls.Add(l);
            f.Controls.Add(b);
            f.Show(view.FindForm());
        }

        public void OpenDevToolsWindow()
        {
            if (!Settings.AreDevToolsEnabled || current == null) return;
            // The window here shows the loaded bytes as text, where WebView2 would open its
            // developer tools.
            Form f = new Form { Text = "DevTools - " + current.Url, Size = new Size(640, 480) };
            f.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = Encoding.UTF8.GetString(current.Body) });
            f.Show();
        }

        // What a page's script would do.
        public void PostMessageFromPage(string message)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Message = message });
        }

        public bool RequestNewWindowFromPage(string uri)
        {
            CoreWebView2NewWindowRequestedEventArgs e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            NewWindowRequested?.Invoke(this, e);
            return e.Handled;
        }

        public CoreWebView2PermissionState RequestPermissionFromPage(string uri)
        {
            CoreWebView2PermissionRequestedEventArgs e = new CoreWebView2PermissionRequestedEventArgs { Uri = uri };
            PermissionRequested?.Invoke(this, e);
            return e.Handled ? e.State : CoreWebView2PermissionState.Default;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    // Shows the current document as plain text: its address, then its text.
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, environment ?? new CoreWebView2Environment());
            return Task.FromResult(0);
        }

        internal void ShowDocument(string text) { Text = text; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
        }
    }
}
