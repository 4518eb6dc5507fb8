/*
 * Drives the installer end to end in two ways: some tests launch the built assembly under mono
 * with a private HOME, XDG_DATA_HOME and MONO_REGISTRY_PATH, then inspect the files left in Dir
 * and the values.xml files of the user registry under that home; others build SetupForm or call
 * the entry point inside this process on Ui's single STA thread. The static constructor runs
 * first, seeding a shared machine store and PATH that child processes inherit. Each test gets a
 * fresh home folder, which Start seeds with a copy of the machine store on first use.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using BrinoNix;
using Microsoft.Win32;
using Xunit;

namespace GarraRoGuanJia.Tests
{
    // The installer as Program.Main and SetupForm join it, on the Windows 10 registry stand-in.
    // Runs of BrinoNix.exe get a home folder and registry store of their own; the in-process
    // window uses a temporary machine store and install folder, and this user's Mono registry.
    public class InstallerTests
    {
        /// <summary>
        /// Registry path whose pv value the tests seed and read; ValuesFile maps it to a folder in
        /// the user registry.
        /// </summary>
        const string EdgeKey = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        /// <summary>
        /// Under LocalMachine; AnOlderWindowsIsRefused sets CurrentMajorVersionNumber here to 6 and
        /// back to 10.
        /// </summary>
        const string WindowsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        /// <summary>
        /// One copy per run, shared by all instances; Start copies it into each home, so writes by
        /// child processes land in that copy, while in-process code reaches this one through
        /// Registry.LocalMachine.
        /// </summary>
        static readonly string machineStore = Ui.Temp();
        /// <summary>
        /// Fresh folder per test, since xUnit creates a new instance of the class for each test
        /// method.
        /// </summary>
        string home = Ui.Temp();

        /// <summary>
        /// Runs before any test touches the class, so the variables are set before Ui.Run shows a
        /// window or Start launches mono; ProcessStartInfo copies this environment, so children
        /// inherit PATH.
        /// </summary>
        static InstallerTests()
        {
            Copy(Ui.Repo("stubs/registry"), machineStore);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", machineStore);
            // Names looked up on PATH by this process and its children resolve in stubs/bin first.
            Environment.SetEnvironmentVariable("PATH", Ui.Repo("stubs/bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// Mirrors every file below from into to with the same relative path, creating folders and
        /// overwriting files; empty folders are skipped. Example: from /r/stubs/registry and file
        /// /r/stubs/registry/LocalMachine/x/values.xml give to/LocalMachine/x/values.xml.
        /// </summary>
        static void Copy(string from, string to)
        {
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // The substring keeps the leading separator, which relies on from having no
                // trailing slash.
                string dest = to + f.Substring(from.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(f, dest, true);
            }
        }

        /// <summary>
        /// The tests expect installed files here once XDG_DATA_HOME is home/.local/share, as both
        /// Start and InProcess set it.
        /// </summary>
        string Dir { get { return Path.Combine(home, ".local/share/Programs/GarraRoGuanJia"); } }

        // Starts an installed or built exe the way the README does, in this test's own home folder.
        Process Start(string exe, params string[] args)
        {
            // Seeds the home registry only once, so an edit made before the first Start
            // (AnOlderWindowsIsRefused) survives, and later runs in the same test see earlier
            // writes.
            if (!Directory.Exists(Path.Combine(home, "registry"))) Copy(machineStore, Path.Combine(home, "registry"));
            // Only the exe path is quoted; args are joined with plain spaces. UseShellExecute must
            // be false for the EnvironmentVariables below to apply.
            ProcessStartInfo p = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args)) { UseShellExecute = false };
            p.EnvironmentVariables["HOME"] = home;
            p.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local/share");
            p.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(home, "registry");
            return Process.Start(p);
        }

        void Run(string exe, params string[] args)
        {
            // Waits up to two minutes, then returns even if the process still runs; the exit code
            // is not checked, so the asserts that follow are what fail.
            using (Process proc = Start(exe, args)) proc.WaitForExit(120000);
        }

        void RunInstaller(params string[] args) { Run(typeof(Cfg).Assembly.Location, args); }

        // The file that holds a key's values in this test's Mono user registry.
        string ValuesFile(string key)
        {
            // The key path is lower-cased with backslashes turned into slashes, e.g. WindowsKey
            // becomes home/.mono/registry/CurrentUser/software/microsoft/windows
            // nt/currentversion/values.xml.
            return Path.Combine(home, ".mono/registry/CurrentUser", key.Replace('\\', '/').ToLowerInvariant(), "values.xml");
        }

        string Value(string key, string name)
        {
            string f = ValuesFile(key);
            if (!File.Exists(f)) return null;
            // First value element whose name matches exactly; null when either the file or the
            // value is missing.
            XElement v = XDocument.Load(f).Root.Elements("value").FirstOrDefault(e => (string)e.Attribute("name") == name);
            return v == null ? null : v.Value;
        }

        void SetPv(string pv)
        {
            string f = ValuesFile(EdgeKey);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            // Replaces the whole file, so other values already under that key are dropped.
            File.WriteAllText(f, "<values><value name=\"pv\" type=\"string\">" + pv + "</value></values>");
        }

        [Fact]
        public void SilentInstallThenSilentUninstall()
        {
            RunInstaller("/silent");
            Assert.True(File.Exists(Path.Combine(Dir, "足云管家.exe")));
            Assert.True(File.Exists(Path.Combine(Dir, "Microsoft.Web.WebView2.Stub.dll")));
            // Only the size is compared, to show uninstall.exe is a copy of the installer
            // assembly.
            Assert.Equal(new FileInfo(typeof(Cfg).Assembly.Location).Length, new FileInfo(Path.Combine(Dir, "uninstall.exe")).Length);
            Assert.Equal("1.4.0", Value(Cfg.UninstallKey, "DisplayVersion"));
            Assert.EndsWith("uninstall.exe\" /uninstall", Value(Cfg.UninstallKey, "UninstallString"));
            long bytes = Directory.GetFiles(Dir).Sum(f => new FileInfo(f).Length);
            // Sum of the files directly in Dir, not subfolders, divided by 1024 with truncation:
            // 3,000,000 bytes give 2929.
            Assert.Equal((bytes / 1024).ToString(), Value(Cfg.UninstallKey, "EstimatedSize"));
            Assert.Equal("1.0.0.0", Value(EdgeKey, "pv"));

            // Runs in the same home; config.ini appearing is taken as proof the client started,
            // and it is then killed.
            using (Process client = Start(Path.Combine(Dir, "足云管家.exe")))
            {
                // Waited for inside Ui.Run so Until can pump messages, with its default 20 s
                // limit.
                Ui.Run(() => Ui.Until(() => File.Exists(Path.Combine(Dir, "config.ini"))));
                client.Kill();
            }

            // The folder may disappear only after this process exits, so its removal is polled for
            // up to 15 s below.
            Run(Path.Combine(Dir, "uninstall.exe"), "/uninstall", "/silent");
            Assert.Null(Value(Cfg.UninstallKey, "DisplayName"));
            Ui.Run(() => Ui.Until(() => !Directory.Exists(Dir), 15000));
        }

        [Fact]
        public void UpgradeKeepsConfigIniAndReplacesTheProgram()
        {
            // This test installs with /s and upgrades with -silent, other spellings of the silent
            // switch.
            RunInstaller("/s");
            string exe = Path.Combine(Dir, "足云管家.exe");
            long size = new FileInfo(exe).Length;
            File.WriteAllText(Path.Combine(Dir, "config.ini"), "HomeUrl=http://127.0.0.1:8000/\n");
            // A three-byte read-only file, so the size check passes only if the upgrade overwrote
            // it.
            File.WriteAllText(exe, "old");
            File.SetAttributes(exe, FileAttributes.ReadOnly);
            RunInstaller("-silent");
            Assert.Equal("HomeUrl=http://127.0.0.1:8000/\n", File.ReadAllText(Path.Combine(Dir, "config.ini")));
            // Compared with the first install's size, not with the three bytes.
            Assert.Equal(size, new FileInfo(exe).Length);
        }

        [Fact]
        public void ForceWebView2RunsTheSetupOverAFoundRuntime()
        {
            SetPv("99.0.0.0");
            RunInstaller("/silent");
            Assert.Equal("99.0.0.0", Value(EdgeKey, "pv"));
            // The flag makes the setup run anyway, which rewrites pv to 1.0.0.0.
            RunInstaller("--force-webview2", "/silent");
            Assert.Equal("1.0.0.0", Value(EdgeKey, "pv"));
        }

        [Fact]
        public void AnOlderWindowsIsRefused()
        {
            // Prepared before Start so its copy step is skipped and the edit below is kept.
            Copy(machineStore, Path.Combine(home, "registry"));
            // Single demands exactly one values.xml in the store; it is replaced with major
            // version 6.
            File.WriteAllText(Directory.GetFiles(Path.Combine(home, "registry"), "values.xml", SearchOption.AllDirectories).Single(),
                "<values><value name=\"CurrentMajorVersionNumber\" type=\"int\">6</value></values>");
            RunInstaller("/silent");
            // A refused install creates no install folder at all.
            Assert.False(Directory.Exists(Dir));

            Ui.Run(() =>
            {
                // The in-process form reads the shared machine store, so it is set to 6 here and
                // reset to 10 in finally, keeping every other test on Windows 10.
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(WindowsKey)) k.SetValue("CurrentMajorVersionNumber", 6);
                try
                {
                    SetupForm f = new SetupForm();
                    f.Show();
                    Button b = (Button)Ui.Field(f, "btnInstall");
                    Assert.False(b.Enabled);
                    Assert.Equal("不支持本系统", b.Text);
                    // Install refuses by itself too, apart from the window's disabled button.
                    Exception e = Assert.Throws<InvalidOperationException>(() => Installer.Install(false, false, null, false));
                    Assert.Contains("本机是 Windows 7 / 8 / 8.1", e.Message);
                }
                finally
                {
                    using (RegistryKey k = Registry.LocalMachine.CreateSubKey(WindowsKey)) k.SetValue("CurrentMajorVersionNumber", 10);
                }
            });
        }

        // The window in this process: a temporary install folder, and this user's registry
        // entries removed before and after.
        static void InProcess(string home, Action body)
        {
            // Makes this process's install folder match Dir for the test's home.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local/share"));
            // Saved because a body can change the current directory
            // (AFailedWebView2SetupIsReportedWhileTheFilesInstall), and later tests expect it
            // back.
            string cwd = Environment.CurrentDirectory;
            try
            {
                // Cleared first so a pv left by an earlier in-process test cannot make the runtime
                // look present.
                Registry.CurrentUser.DeleteSubKeyTree(EdgeKey, false);
                Ui.Run(body);
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
                Registry.CurrentUser.DeleteSubKeyTree(EdgeKey, false);
                Registry.CurrentUser.DeleteSubKeyTree(Cfg.UninstallKey, false);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            }
        }

        /// <summary>
        /// Shows a new SetupForm and returns its private install button and status label, read by
        /// reflection through Ui.Field.
        /// </summary>
        static SetupForm Window(out Button install, out Label status)
        {
            SetupForm f = new SetupForm();
            f.Show();
            install = (Button)Ui.Field(f, "btnInstall");
            status = (Label)Ui.Field(f, "lblStatus");
            return f;
        }

        [Fact]
        public void TheSetupWindowInstallsRetriesAfterAFailureAndFinishes()
        {
            InProcess(home, () =>
            {
                Button install; Label status;
                SetupForm f = Window(out install, out status);
                Assert.Equal("足云管家 安装程序", ((Label)Ui.Field(f, "lblTitle")).Text);
                Assert.Contains(f.Controls.OfType<Label>(), l => l.Text.EndsWith("系统 Windows 10 · " + Cfg.ArchText + " · 将自动安装 WebView2"));
                Assert.Equal(Cfg.InstallDir, ((Label)Ui.Field(f, "lblPath")).Text);
                // The first attempt is expected to fail with one box; the second differs only in
                // clearing both shortcut boxes.
                List<string> box = Ui.AnswerMessages(DialogResult.OK);
                install.PerformClick();
                // Ready only once the box was answered and the button is enabled again.
                Ui.Until(() => box.Count > 0 && install.Enabled);
                Assert.Contains("安装未完成", box[0]);
                Assert.Equal("安装失败，可重试。", status.Text);
                Assert.Equal("立即安装", install.Text);

                ((CheckBox)Ui.Field(f, "chkDesktop")).Checked = false;
                ((CheckBox)Ui.Field(f, "chkStartMenu")).Checked = false;
                install.PerformClick();
                // Up to 60 s; the text 完成 marks success, and clicking once more closes the form.
                Ui.Until(() => install.Text == "完成", 60000);
                Assert.Equal("安装完成！桌面已生成「足云管家」图标，双击即可使用。", status.Text);
                Assert.True(File.Exists(Path.Combine(Dir, "足云管家.exe")));
                Assert.NotNull(Registry.CurrentUser.OpenSubKey(Cfg.UninstallKey));
                install.PerformClick();
                Assert.True(f.IsDisposed || !f.Visible);

                f = Window(out install, out status);
                Assert.Equal("足云管家 安装程序（升级）", ((Label)Ui.Field(f, "lblTitle")).Text);
                Assert.Contains(f.Controls.OfType<Label>(), l => l.Text.EndsWith("WebView2 已就绪（1.0.0.0）"));
            });
        }

        [Fact]
        public void AFailedWebView2SetupIsReportedWhileTheFilesInstall()
        {
            InProcess(home, () =>
            {
                string beside = Ui.Temp();
                // A file with the setup's name but invalid contents in the current directory; the
                // test expects its failure to be reported while the program files still install.
                File.WriteAllText(Path.Combine(beside, "MicrosoftEdgeWebView2Setup.exe"), "not a program");
                Environment.CurrentDirectory = beside;
                Button install; Label status;
                SetupForm f = Window(out install, out status);
                ((CheckBox)Ui.Field(f, "chkDesktop")).Checked = false;
                ((CheckBox)Ui.Field(f, "chkStartMenu")).Checked = false;
                List<string> box = Ui.AnswerMessages(DialogResult.OK);
                install.PerformClick();
                Ui.Until(() => box.Count > 0, 60000);
                Assert.Contains("WebView2 运行环境未装好", box[0]);
                Assert.Equal("程序已装好，但运行环境未就绪。", status.Text);
                Assert.True(File.Exists(Path.Combine(Dir, "足云管家.exe")));
            });
        }

        [Fact]
        public void UninstallAsksFirst()
        {
            InProcess(home, () =>
            {
                // Registers an existing folder, giving Main a key and a folder to remove.
                Directory.CreateDirectory(Dir);
                Installer.RegisterUninstall(Dir);
                // Answering No to the confirmation must leave both the key and the folder.
                Assert.Contains("确定要卸载「足云管家」吗？", Main(new[] { "/uninstall" }, DialogResult.No)[0]);
                Assert.NotNull(Registry.CurrentUser.OpenSubKey(Cfg.UninstallKey));
                Assert.True(Directory.Exists(Dir));
                // The mixed-case switch is accepted too; Yes confirms, OK closes the done message,
                // whose text is the second collected.
                Assert.Contains("已卸载「足云管家」", Main(new[] { "/Uninstall" }, DialogResult.Yes, DialogResult.OK)[1]);
                Assert.Null(Registry.CurrentUser.OpenSubKey(Cfg.UninstallKey));
                Ui.Until(() => !Directory.Exists(Dir), 15000);
            });
        }

        /// <summary>
        /// Calls the installer's entry point by reflection on the calling (UI) thread, answering
        /// its boxes in order; an exception from it arrives wrapped in TargetInvocationException.
        /// </summary>
        static List<string> Main(string[] args, params DialogResult[] answers)
        {
            List<string> boxes = Ui.AnswerMessages(answers);
            typeof(Cfg).Assembly.EntryPoint.Invoke(null, new object[] { args });
            return boxes;
        }
    }
}
