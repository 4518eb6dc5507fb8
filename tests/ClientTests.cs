/*
 * Drives the whole client window against the WebView2 stub: each test writes a config.ini through
 * AppConfigTests.Fresh, loads it, shows MainForm, then acts through toolbar buttons, keys and the
 * stub's page actions, checking the window title, the status label and the shown text. MainForm's
 * private members are reached by name through Ui.Field and Ui.Call. The stub hands each navigation
 * result back through the UI thread's message queue, so tests wait with Ui.Until or Ui.Pump
 * instead of checking straight after an action. Printing shows up as files in the folder
 * WEBVIEW2_PRINTER_DIR names, one per printed document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AlvoLio;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace GarraRoGuanJia.Tests
{
    // The client as Program joins it: AppConfig.Load, then MainForm shown, on pages of this machine.
    public class ClientTests
    {
        /// <summary>
        /// site is the folder of test pages and printer the folder the stub prints into; Start sets
        /// both, and form, anew for each test.
        /// </summary>
        MainForm form;
        string site, printer;

        /// <summary>
        /// The stub shows the address exactly as it was navigated to, so tests build file:
        /// addresses with this one helper and compare the shown text against them.
        /// </summary>
        static string Url(string path) { return new Uri(path).AbsoluteUri; }
        WebView2 Web { get { return (WebView2)Ui.Field(form, "web"); } }
        CoreWebView2 Core { get { return Web.CoreWebView2; } }
        string Status { get { return ((ToolStripLabel)Ui.Field(form, "lblStatus")).Text; } }
        ToolStripItem Button(string name) { return (ToolStripItem)Ui.Field(form, name); }
        void Key(Keys k) { Ui.Call(form, "OnKeyDown", new KeyEventArgs(k)); }
        /// <summary>
        /// Sorted by name, which the stub starts with the time and a running count, so for the few
        /// prints a test makes the earliest comes first.
        /// </summary>
        string[] Printed() { return Directory.GetFiles(printer).OrderBy(f => f).ToArray(); }

        // Writes config.ini with the given lines, loads it and shows the window, then waits until
        // the home page has loaded.
        void Start(string ini, string home = null)
        {
            site = Ui.Temp();
            // a.html is the home page with the title 收银台, b.html a second page and note.txt a
            // plain text file.
            File.WriteAllText(Path.Combine(site, "a.html"), "<html><head><title>收银台</title></head><body><h1>今日订单</h1></body></html>");
            File.WriteAllText(Path.Combine(site, "b.html"), "<html><head><title>足云管家 会员</title></head><body>会员列表</body></html>");
            File.WriteAllText(Path.Combine(site, "note.txt"), "小票 001");
            // The home page is a.html unless home is given; the caller's lines follow the HomeUrl
            // line.
            AppConfigTests.Fresh("HomeUrl=" + (home ?? Url(Path.Combine(site, "a.html"))) + "\n" + ini);
            printer = Ui.Temp();
            // The stub reads this variable on every print, so a test can clear it later to act as
            // having no printer.
            Environment.SetEnvironmentVariable("WEBVIEW2_PRINTER_DIR", printer);
            AppConfig.Load();
            form = new MainForm();
            form.Show();
            // Start returns only once the status reports ready or a failed connection, so every
            // test begins after the home page's first navigation.
            Ui.Until(() => Status.StartsWith("已就绪") || Status.StartsWith("连接失败"));
        }

        void Go(string url)
        {
            Core.Navigate(url);
            // The stub writes the address at the top of the text only on a successful load, so
            // this waits for that load.
            Ui.Until(() => Web.Text.StartsWith(url));
        }

        [Fact]
        public void HomePageShowsWithItsTitleAndStatus()
        {
            Ui.Run(() =>
            {
                Start("ShowToolbar=true");
                // The window title is the page title followed by " - 足云管家".
                Assert.Equal("收银台 - 足云管家", form.Text);
                Assert.Contains("今日订单", Web.Text);
                Assert.Equal("已就绪 | 静默打印", Status);
                // A page still loading (a server that never answers) is cancelled by the next one,
                // which then shows; a cancel is not offline.
                TcpListener l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                Core.Navigate("http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/slow");
                Go(Url(Path.Combine(site, "b.html")));
                // The stub posts OperationCanceled for the first page and drops its late result,
                // since that result's id is no longer the latest; the pump gives any such result
                // time to arrive.
                Ui.Pump(300);
                l.Stop();
                Assert.Equal("足云管家 会员", form.Text);
                Assert.Equal("已就绪 | 静默打印", Status);
            });
        }

        [Fact]
        public void AFailedPageShowsTheOfflinePageOnce()
        {
            Ui.Run(() =>
            {
                // Opening a free port and closing it again leaves a port that refuses connections,
                // which the stub reports as CannotConnect.
                TcpListener l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                int port = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                Start("", "http://127.0.0.1:" + port + "/login.php");
                Ui.Until(() => Web.Text.Contains("错误代码"));
                int completed = 0;
                // Counting starts only after the offline page is shown, so earlier completions are
                // not counted.
                Core.NavigationCompleted += (s, e) => completed++;
                Assert.Contains("错误代码：CannotConnect", Web.Text);
                Assert.Contains("重新连接", Web.Text);
                Assert.Equal("无法连接服务器 - 足云管家", form.Text);
                Core.Navigate("http://127.0.0.1:" + port + "/again");
                Ui.Pump(1500);
                // One failed navigation is expected to give exactly two completions within 1.5 s,
                // the failure and one offline page; more would mean the offline page loaded again.
                Assert.Equal(2, completed);
            });
        }

        [Fact]
        public void ToolbarAndKeysNavigateAndToggleFullScreen()
        {
            Ui.Run(() =>
            {
                Start("ShowToolbar=true");
                string a = Url(Path.Combine(site, "a.html")), b = Url(Path.Combine(site, "b.html"));
                // At the home page there is no history to go back to.
                Assert.False(Button("btnBack").Enabled);
                Go(b);
                Assert.True(Button("btnBack").Enabled);
                Button("btnBack").PerformClick();
                // Forward only becomes enabled once going back has finished, so both are waited
                // for.
                Ui.Until(() => Web.Text.StartsWith(a) && Button("btnForward").Enabled);
                Button("btnForward").PerformClick();
                Ui.Until(() => Web.Text.StartsWith(b));
                Button("btnHome").PerformClick();
                Ui.Until(() => Web.Text.StartsWith(a));
                // Reload fetches the file again, since the stub's history keeps only the address,
                // so the rewritten text must appear.
                File.WriteAllText(Path.Combine(site, "a.html"), "<title>收银台</title>已更新");
                Key(Keys.F5);
                Ui.Until(() => Web.Text.Contains("已更新"));
                File.WriteAllText(Path.Combine(site, "a.html"), "<title>收银台</title>再次更新");
                Button("btnReload").PerformClick();
                Ui.Until(() => Web.Text.Contains("再次更新"));
                // F11 is expected to drop the border and hide the toolbar, and Escape to bring
                // both back.
                Key(Keys.F11);
                Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
                Assert.False(((ToolStrip)Ui.Field(form, "bar")).Visible);
                Key(Keys.Escape);
                Assert.NotEqual(FormBorderStyle.None, form.FormBorderStyle);
                Assert.True(((ToolStrip)Ui.Field(form, "bar")).Visible);
            });
        }

        [Fact]
        public void SilentPrintAndThePrintDialogPrintThePage()
        {
            Ui.Run(() =>
            {
                Start("ShowToolbar=true");
                Button("btnSilent").PerformClick();
                Ui.Until(() => Printed().Length == 1);
                // The stub prints the raw HTML, so the page's heading text is in the file.
                Assert.Contains("今日订单", File.ReadAllText(Printed()[0]));
                Ui.Until(() => Status == "已送默认打印机");
                // The page's "silent-print" message must print the same way as the button.
                Core.PostMessageFromPage("silent-print");
                Ui.Until(() => Printed().Length == 2);
                Button("btnPrint").PerformClick();
                // The dialog is shown without blocking, so PerformClick returns and nothing has
                // been printed yet.
                Form dialog = Application.OpenForms.Cast<Form>().Single(f => f.Text == "打印");
                Assert.Equal(2, Printed().Length);
                // The dialog's only button prints at once through the stub, so the count is three
                // straight away.
                dialog.Controls.OfType<System.Windows.Forms.Button>().Single().PerformClick();
                Assert.Equal(3, Printed().Length);
                Key(Keys.Control | Keys.P);
                // The first dialog closed after printing, so the one found here was opened by
                // Ctrl+P.
                Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.Text == "打印");
            });
        }

        [Fact]
        public void SilentPrintWithoutAPrinterSaysSo()
        {
            Ui.Run(() =>
            {
                Start("");
                // Clearing the variable after Start makes the next print report
                // PrinterUnavailable.
                Environment.SetEnvironmentVariable("WEBVIEW2_PRINTER_DIR", null);
                // box collects the text of message boxes, which are answered with OK.
                List<string> box = Ui.AnswerMessages(DialogResult.OK);
                Core.PostMessageFromPage("silent-print");
                Ui.Until(() => box.Count > 0);
                Assert.Contains("静默打印未完成，状态：PrinterUnavailable", box[0]);
                Assert.Equal("打印未完成（PrinterUnavailable）", Status);
            });
        }

        [Fact]
        public void APickedFileLoadsAndPrints()
        {
            Ui.Run(() =>
            {
                Start("ShowToolbar=true");
                ToolStripDropDownButton file = (ToolStripDropDownButton)Button("btnFile");
                // The next file dialog will give back note.txt; the first File item loads it and
                // prints it.
                Ui.AnswerFile(Path.Combine(site, "note.txt"));
                file.DropDownItems[0].PerformClick();
                Ui.Until(() => Printed().Length == 1);
                Assert.Equal("小票 001", File.ReadAllText(Printed()[0]));
                // note.txt is not HTML, so the stub titles it with its file name, giving "note.txt
                // - 足云管家".
                Assert.Equal("note.txt - 足云管家", form.Text);
            });
        }

        [Fact]
        public void FilePrintingFollowsThePrintModeAndPreviewDoesNotPrint()
        {
            Ui.Run(() =>
            {
                Start("SilentPrint=false\nShowToolbar=true");
                ToolStripDropDownButton file = (ToolStripDropDownButton)Button("btnFile");
                Ui.AnswerFile(Path.Combine(site, "b.html"));
                // With SilentPrint=false, a file printed on the page's request must open the print
                // dialog instead of printing.
                Core.PostMessageFromPage("print-file");
                Ui.Until(() => Application.OpenForms.Cast<Form>().Any(f => f.Text == "打印"));
                Assert.Empty(Printed());
                Application.OpenForms.Cast<Form>().Single(f => f.Text == "打印").Close();
                Ui.AnswerFile(Path.Combine(site, "note.txt"));
                // The second item only previews: the file loads and, even after the pump gives a
                // delayed print time, no dialog opens and nothing is printed.
                file.DropDownItems[1].PerformClick();
                Ui.Until(() => Web.Text.Contains("小票 001"));
                Ui.Pump(1200);
                Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.Text == "打印");
                Assert.Empty(Printed());
                // An unknown extension takes another path; the wait accepts either a message box,
                // answered No, or the status that the system took over printing, and the shown
                // page must stay note.txt.
                string doc = Path.Combine(site, "order.xyz");
                File.WriteAllText(doc, "x");
                Ui.AnswerFile(doc);
                List<string> box = Ui.AnswerMessages(DialogResult.No);
                file.DropDownItems[0].PerformClick();
                Ui.Until(() => box.Count > 0 || Status.StartsWith("已交给系统程序打印"));
                Assert.Contains("小票 001", Web.Text);
            });
        }

        [Fact]
        public void SettingsOpensConfigIniWrittenFirst()
        {
            Ui.Run(() =>
            {
                Start("ShowToolbar=true");
                // Putting stubs/bin first on PATH makes opening the file find the programs there
                // before any others.
                Environment.SetEnvironmentVariable("PATH", Ui.Repo("stubs/bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
                // Deleting config.ini checks that Settings writes it again before opening it.
                File.Delete(AppConfig.IniPath);
                Button("btnSettings").PerformClick();
                Assert.True(File.Exists(AppConfig.IniPath));
                Assert.Equal("已打开配置文件，修改保存后重启程序生效", Status);
                Core.PostMessageFromPage("open-config");
                Assert.Equal("已打开配置文件，修改保存后重启程序生效", Status);
            });
        }

        [Fact]
        public void NewWindowsAndPermissionsFollowTheHomeHost()
        {
            Ui.Run(() =>
            {
                Start("OpenExternalInBrowser=false");
                string home = AppConfig.HomeUrl;
                // The file: home page gets no permission decision.
                Assert.Equal(CoreWebView2PermissionState.Default, Core.RequestPermissionFromPage(home));
                // A mailto link is handled and only noted in the status.
                Assert.True(Core.RequestNewWindowFromPage("mailto:shop@example.com"));
                Assert.Equal("已忽略内部链接：mailto", Status);
                string b = Url(Path.Combine(site, "b.html"));
                // A page of the same site opens in this window rather than a new one.
                Assert.True(Core.RequestNewWindowFromPage(b));
                Ui.Until(() => Web.Text.StartsWith(b));
                AppConfig.HomeUrl = "http://127.0.0.1:1/login.php";
                Assert.Equal(CoreWebView2PermissionState.Allow, Core.RequestPermissionFromPage("http://127.0.0.1:1/print"));
                Assert.Equal(CoreWebView2PermissionState.Default, Core.RequestPermissionFromPage("http://localhost:1/print"));
                // With OpenExternalInBrowser=false, even a page of another host opens here;
                // nothing listens on port 1, so the offline page follows.
                Assert.True(Core.RequestNewWindowFromPage("http://localhost:1/pay"));
                Ui.Until(() => Web.Text.Contains("错误代码"));
            });
        }

        [Fact]
        public void AnAttachmentIsSavedInDownloads()
        {
            Ui.Run(() =>
            {
                TcpListener l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                // A new GUID keeps the name from clashing with a file already in the user's
                // Downloads folder.
                string name = "report-" + Guid.NewGuid().ToString("N") + ".csv";
                Thread server = new Thread(() =>
                {
                    using (TcpClient c = l.AcceptTcpClient())
                    using (NetworkStream s = c.GetStream())
                    {
                        // Only the request line is read before the answer; the attachment header
                        // makes the stub save the body instead of showing it.
                        new StreamReader(s).ReadLine();
                        byte[] r = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/csv\r\nContent-Disposition: attachment; filename=\"" + name + "\"\r\nContent-Length: 5\r\nConnection: close\r\n\r\na,b,c");
                        s.Write(r, 0, r.Length);
                    }
                    l.Stop();
                });
                server.Start();
                Start("");
                Core.Navigate("http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/export");
                string saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", name);
                // The stub saves into the user's Downloads folder under the header's file name;
                // the test waits for all five bytes.
                Ui.Until(() => File.Exists(saved) && new FileInfo(saved).Length == 5);
                Assert.Equal("下载中：" + name, Status);
                // The saved file is removed, since it lands outside the temporary folders.
                File.Delete(saved);
            });
        }

        [Fact]
        public void DevToolsOpenOnlyWhenEnabled()
        {
            Ui.Run(() =>
            {
                Start("");
                Key(Keys.Control | Keys.Shift | Keys.I);
                // Without EnableDevTools the keys open nothing, so the form is closed and started
                // again with it on.
                Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.Text.StartsWith("DevTools"));
                form.Close();
                Start("EnableDevTools=true");
                Key(Keys.Control | Keys.Shift | Keys.I);
                // The stub's DevTools window shows the raw HTML, so the tags are still there.
                Assert.Contains("<h1>今日订单</h1>", Application.OpenForms.Cast<Form>().Single(f => f.Text.StartsWith("DevTools")).Controls[0].Text);
            });
        }

        [Fact]
        public void ClosingSavesTheWindowSizeAndState()
        {
            Ui.Run(() =>
            {
                Start("LastWidth=1000\nLastHeight=700");
                // The saved last size is used when the window opens.
                Assert.Equal(new System.Drawing.Size(1000, 700), form.Size);
                form.Size = new System.Drawing.Size(1100, 720);
                form.Close();
                // Closing is expected to write the new size and the non-maximized state to
                // config.ini.
                string ini = File.ReadAllText(AppConfig.IniPath);
                Assert.Contains("LastWidth=1100", ini);
                Assert.Contains("LastHeight=720", ini);
                Assert.Contains("LastMaximized=false", ini);
            });
        }
    }
}
