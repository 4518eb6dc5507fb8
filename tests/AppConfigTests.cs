/*
 * Checks how AppConfig reads and writes config.ini: the first run writing defaults, Load parsing
 * keys and refusing values it cannot use, and a Save followed by Load giving back every value.
 * Each test begins with Fresh, which resets AppConfig's static state and points its folder and
 * file paths into a new temporary folder, so one test's values never reach another; ClientTests
 * starts the same way.
 */
using System.IO;
using System.Text;
using AlvoLio;
using Xunit;

namespace GarraRoGuanJia.Tests
{
    public class AppConfigTests
    {
        // Puts AppConfig back to its defaults, with config.ini in a new folder.
        internal static string Fresh(string ini = null)
        {
            // Invoking the type initializer again reruns the static field initializers, so values
            // set by an earlier test go back to their defaults.
            typeof(AppConfig).TypeInitializer.Invoke(null, null);
            string dir = Ui.Temp();
            // These paths are set only after the rerun, which would otherwise put them back.
            AppConfig.BaseDir = dir;
            AppConfig.IniPath = Path.Combine(dir, "config.ini");
            AppConfig.DataDir = Path.Combine(dir, "data");
            AppConfig.ProfileDir = Path.Combine(AppConfig.DataDir, "WebView2");
            // With ini null no file is written, so Load sees a first run.
            if (ini != null) File.WriteAllText(AppConfig.IniPath, ini, Encoding.UTF8);
            return dir;
        }

        [Fact]
        public void FirstRunWritesTheDefaults()
        {
            Fresh();
            // Load on a missing config.ini is expected to write one holding the defaults and to
            // create the data folder.
            AppConfig.Load();
            string ini = File.ReadAllText(AppConfig.IniPath);
            Assert.Contains("HomeUrl=" + AppConfig.DefaultUrl, ini);
            Assert.Contains("SilentPrint=true", ini);
            Assert.Contains("ShowToolbar=false", ini);
            Assert.Contains("WindowWidth=1280", ini);
            Assert.True(Directory.Exists(AppConfig.DataDir));
        }

        [Fact]
        public void LoadReadsKeysAndSkipsWhatItCannotUse()
        {
            // Comment lines starting with # and ;, an empty line, a line with no key and one with
            // no equals sign must all be skipped, and keys match whatever their case or
            // surrounding spaces.
            Fresh("# HomeUrl=http://comment/\n; Title=comment\n\n=nokey\nnoequals\n" +
                  "  homeURL = http://127.0.0.1:8080/a.php?x=1&y=2  \nSHOWTOOLBAR=Yes\nsilentprint=maybe\nEnableDevTools=开\n" +
                  "WindowWidth=640\nWindowHeight=abc\nLastWidth=900\nLastHeight=500\nTitle=\nOpenExternalInBrowser=off\n");
            // Set false first, yet true is expected after Load reads "silentprint=maybe", so an
            // unusable value must give the default and not keep what was set before.
            AppConfig.SilentPrint = false;
            AppConfig.Load();
            // The value still holds its = and &, so only the first = splits key from value, and
            // the spaces around it are trimmed.
            Assert.Equal("http://127.0.0.1:8080/a.php?x=1&y=2", AppConfig.HomeUrl);
            // Yes and 开 both count as true, off as false.
            Assert.True(AppConfig.ShowToolbar);
            Assert.True(AppConfig.SilentPrint);
            Assert.True(AppConfig.EnableDevTools);
            Assert.False(AppConfig.OpenExternalInBrowser);
            // WindowWidth=640 and LastHeight=500 are expected to be refused and "abc" ignored,
            // leaving the defaults 1280 and 840, while LastWidth=900 is kept.
            Assert.Equal(1280, AppConfig.WindowWidth);
            Assert.Equal(840, AppConfig.WindowHeight);
            Assert.Equal(900, AppConfig.LastWidth);
            Assert.Equal(840, AppConfig.LastHeight);
            // An empty Title keeps the default title.
            Assert.Equal("足云管家", AppConfig.AppTitle);
        }

        [Fact]
        public void SaveThenLoadGivesEveryValueBack()
        {
            Fresh();
            AppConfig.HomeUrl = "http://127.0.0.1:9/x?a=b";
            // A title with a space and Chinese text checks that such values survive the UTF-8
            // file.
            AppConfig.AppTitle = "足云管家 前台一号";
            AppConfig.SilentPrint = false;
            AppConfig.ShowToolbar = true;
            AppConfig.EnableDevTools = true;
            AppConfig.RememberBounds = false;
            AppConfig.OpenExternalInBrowser = false;
            AppConfig.LastMaximized = true;
            AppConfig.WindowWidth = 1000; AppConfig.WindowHeight = 700;
            AppConfig.LastWidth = 1100; AppConfig.LastHeight = 750;
            AppConfig.Save();
            // The path is kept because Fresh below moves IniPath into a new folder.
            string path = AppConfig.IniPath;
            // Fresh resets every value and writes the saved text as the new config.ini, so the
            // asserts can only pass if Load reads back what Save wrote.
            Fresh(File.ReadAllText(path, Encoding.UTF8));
            AppConfig.Load();
            Assert.Equal("http://127.0.0.1:9/x?a=b", AppConfig.HomeUrl);
            Assert.Equal("足云管家 前台一号", AppConfig.AppTitle);
            Assert.False(AppConfig.SilentPrint);
            Assert.True(AppConfig.ShowToolbar && AppConfig.EnableDevTools && AppConfig.LastMaximized);
            Assert.False(AppConfig.RememberBounds || AppConfig.OpenExternalInBrowser);
            Assert.Equal(new[] { 1000, 700, 1100, 750 }, new[] { AppConfig.WindowWidth, AppConfig.WindowHeight, AppConfig.LastWidth, AppConfig.LastHeight });
        }
    }
}
