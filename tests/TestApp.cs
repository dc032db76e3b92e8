using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Stavekontrol.Tests
{
    /// <summary>Every test class is in this one collection, so the UI thread ends after the last test.</summary>
    [CollectionDefinition("UI")]
    public class UiCollection : ICollectionFixture<UiCollection.End>
    {
        public sealed class End : IDisposable
        {
            public void Dispose() { TestApp.EndUi(); }
        }
    }

    /// <summary>Starts the program as Program.Main does, in a fresh settings folder, and drives its UI.</summary>
    internal static class TestApp
    {
        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        private static Thread ui;

        /// <summary>Runs a test's body on the one UI thread, where the program's forms live, with a Windows Forms
        /// synchronization context there as under Application.Run, so an await comes back to that thread.</summary>
        public static void Ui(Action body)
        {
            if (ui == null)
            {
                ui = new Thread(() =>
                {
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    foreach (Action a in work.GetConsumingEnumerable()) a();
                });
                ui.SetApartmentState(ApartmentState.STA);
                ui.IsBackground = true;
                ui.Start();
            }
            ExceptionDispatchInfo failed = null;
            using (var done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    try { body(); }
                    catch (Exception e) { failed = ExceptionDispatchInfo.Capture(e); }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (failed != null) failed.Throw();
        }

        /// <summary>After the last test: what is left of the program is disposed on its own thread, and the thread ends.</summary>
        public static void EndUi()
        {
            if (ui == null) return;
            Ui(() =>
            {
                foreach (TrayApp app in RunningApps()) app.Dispose();
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.Dispose();
                Application.DoEvents();
            });
            work.CompleteAdding();
            ui.Join();
        }

        /// <summary>Every TrayApp made so far: each subscribes to Theme.Changed.</summary>
        public static TrayApp[] RunningApps()
        {
            var f = (MulticastDelegate)typeof(Theme).GetField("Changed", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return f == null ? new TrayApp[0] : f.GetInvocationList().Select(d => d.Target).OfType<TrayApp>().ToArray();
        }

        /// <summary>A new settings folder (XDG_CONFIG_HOME under Mono); settings.ini gets <paramref name="ini"/> unless it is null.</summary>
        public static void FreshFolder(string ini = "Language=da-DK")
        {
            string dir = Path.Combine(Path.GetTempPath(), "stavr-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            Directory.CreateDirectory(Settings.Folder);
            if (ini != null) File.WriteAllText(Settings.SettingsFile, ini + "\n");
        }

        public static TrayApp Start(string ini = "Language=da-DK", bool hidden = false)
        {
            FreshFolder(ini);
            TrayApp app = new TrayApp(hidden);
            Pump(200);
            return app;
        }

        /// <summary>Runs the message loop for a while, as Application.Run would.</summary>
        public static void Pump(int ms)
        {
            Stopwatch w = Stopwatch.StartNew();
            while (w.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        }

        public static void Until(Func<bool> done, int timeoutMs = 20000)
        {
            Stopwatch w = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(w.ElapsedMilliseconds < timeoutMs, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static T Open<T>() where T : Form
        {
            return Application.OpenForms.OfType<T>().LastOrDefault();
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        public static T Find<T>(Control root, Func<T, bool> match = null) where T : Control
        {
            return All(root).OfType<T>().First(c => match == null || match(c));
        }

        /// <summary>The tray menu's item with this text (Danish or English), sub-menus included.</summary>
        public static ToolStripMenuItem MenuItem(TrayApp app, string text)
        {
            return Items(app.Menu.Items).First(i => i.Text == text);
        }

        private static IEnumerable<ToolStripMenuItem> Items(ToolStripItemCollection items)
        {
            foreach (ToolStripMenuItem m in items.OfType<ToolStripMenuItem>())
            {
                yield return m;
                foreach (ToolStripMenuItem d in Items(m.DropDownItems)) yield return d;
            }
        }

        private const BindingFlags Inner = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>Calls a control's protected or private method, as Windows Forms itself would.</summary>
        public static object Call(object o, string method, params object[] args)
        {
            return o.GetType().GetMethods(Inner | BindingFlags.Public).Concat(typeof(Control).GetMethods(Inner))
                .First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(o, args);
        }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, Inner).GetValue(o);
        }

        /// <summary>A key as the message loop hands it on: the form's ProcessCmdKey first, then the control's own handling.</summary>
        public static void Key(Control c, Keys keyData)
        {
            Message m = Message.Create(c.Handle, 0x100, (IntPtr)(int)(keyData & Keys.KeyCode), IntPtr.Zero);
            if ((bool)Call(c.FindForm(), "ProcessCmdKey", m, keyData)) return;
            if ((keyData & Keys.Modifiers) != 0) Call(c, "OnKeyDown", new KeyEventArgs(keyData));
            else Call(c, "WndProc", m);
            Pump(30);
        }

        /// <summary>Types text into a control key by key (WM_KEYDOWN, then WM_CHAR).</summary>
        public static void Type(Control c, string text)
        {
            foreach (char ch in text)
            {
                Keys k = char.IsLetterOrDigit(ch) && ch < 128 ? (Keys)char.ToUpperInvariant(ch) : ch == ' ' ? Keys.Space : Keys.OemPeriod;
                Key(c, k);
                Call(c, "WndProc", Message.Create(c.Handle, 0x102, (IntPtr)ch, IntPtr.Zero));
                Pump(30);
            }
            Pump(300);
        }

        /// <summary>Afslut, as the user ends the program.</summary>
        public static void Exit(TrayApp app)
        {
            app.Menu.Items[app.Menu.Items.Count - 1].PerformClick();
            Pump(50);
        }
    }
}
