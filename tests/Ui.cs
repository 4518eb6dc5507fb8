using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarraRoGuanJia.Tests
{
    // Runs every test body on one STA thread, pumps its messages while waiting, and answers the
    // modal boxes that the programs open.
    internal static class Ui
    {
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);

        static Ui()
        {
            // Windows Forms opens the X display once for the whole run: wait until it takes a
            // connection, so that a display still starting up does not fail every test.
            for (int i = 0; Environment.OSVersion.Platform == PlatformID.Unix && i < 100; i++)
            {
                IntPtr d = XOpenDisplay(IntPtr.Zero);
                if (d != IntPtr.Zero) { XCloseDisplay(d); break; }
                Thread.Sleep(100);
            }
            Thread t = new Thread(() => { foreach (Action a in work.GetConsumingEnumerable()) a(); });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
        }

        public static void Run(Action body)
        {
            Exception error = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            work.Add(() =>
            {
                try { body(); } catch (Exception e) { error = e; }
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
                done.Set();
            });
            Assert.True(done.Wait(60000), "the UI thread did not finish");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static void Until(Func<bool> done, int ms = 20000)
        {
            Stopwatch w = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(w.ElapsedMilliseconds < ms, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static void Pump(int ms)
        {
            Stopwatch w = Stopwatch.StartNew();
            while (w.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(20); }
        }

        public static object Field(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) return f.GetValue(o);
            }
            throw new MissingFieldException(name);
        }

        public static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, args);
        }

        // Answers the next message boxes in turn with the given buttons and collects their texts;
        // they are answered from a timer, which keeps running inside a box's modal loop.
        public static List<string> AnswerMessages(params DialogResult[] answers)
        {
            List<string> texts = new List<string>();
            OnModal("MessageBoxForm", answers.Length, f => { texts.Add((string)Field(f, "msgbox_text")); f.DialogResult = answers[texts.Count - 1]; });
            return texts;
        }

        // Picks the given file in the next open-file dialog. Mono's dialog refuses a typed path
        // while it shows its Desktop and that folder does not exist.
        public static void AnswerFile(string path)
        {
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            OnModal("DialogForm", 1, f =>
            {
                object dialog = Field(f, "owner");
                ((ComboBox)Field(dialog, "fileNameComboBox")).Text = path;
                ((Button)Field(dialog, "openSaveButton")).PerformClick();
            });
        }

        static void OnModal(string typeName, int count, Action<Form> answer)
        {
            HashSet<Form> seen = new HashSet<Form>();
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += (s, e) =>
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == typeName && x.Visible && !seen.Contains(x));
                if (f == null) return;
                seen.Add(f);
                if (seen.Count == count) t.Stop();
                answer(f);
            };
            t.Start();
        }

        public static string Temp()
        {
            string d = Path.Combine(Path.GetTempPath(), "zygj-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string Repo(string rel)
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/', '\\'));
            return Path.Combine(d, rel);
        }
    }
}
