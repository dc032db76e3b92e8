using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Stavekontrol.Tests
{
    [Collection("UI")]
    public class DialogTests
    {
        /// <summary>
        /// The same label finds both the checkbox in the introduction and the tray menu item, so
        /// both must keep this exact text.
        /// </summary>
        static string Typing => L.T("Forslag mens du skriver (alle programmer)", "Suggestions while typing (all apps)");

        /// <summary>ShowDialog blocks the caller, so the dialog is driven from a timer tick inside its own loop
        /// (under Mono an exception in the tick leaves that loop without restoring its state).</summary>
        static void OnDialog<T>(Action<T> act) where T : Form
        {
            // Ticks that come before the dialog exists or is visible return and try again 50 ms
            // later.
            var t = new Timer { Interval = 50 };
            t.Tick += (s, e) =>
            {
                T f = TestApp.Open<T>();
                if (f == null || !f.Visible) return;
                // The timer is disposed before the action runs, so the action runs once even if it
                // pumps messages and another tick arrives.
                t.Dispose();
                act(f);
            };
            t.Start();
        }

        static void Click(Form f, string text) => TestApp.Find<Button>(f, b => b.Text == text).PerformClick();

        static void Exclude(TrayApp app, Action<ExcludeForm> act)
        {
            // Armed before the click, because the click opens a modal dialog and does not return
            // until the dialog closes.
            OnDialog(act);
            TestApp.MenuItem(app, L.T("Programmer uden forslag…", "Apps without suggestions…")).PerformClick();
        }

        static void Add(Form f, string name)
        {
            // Setting the text rather than a selected item lets names outside the list be added.
            TestApp.Find<ComboBox>(f).Text = name;
            Click(f, L.T("Tilføj", "Add"));
        }

        [Fact]
        public void FirstStartIntroductionSetsLanguageAndTypingAndShowsAgainFromMenu() => TestApp.Ui(() =>
        {
            // Armed before Start, because the introduction shows while the program starts.
            OnDialog<FirstRunForm>(f =>
            {
                TestApp.Find<ComboBox>(f).SelectedItem = "English (UK)";
                TestApp.Find<CheckBox>(f, c => c.Text == Typing).Checked = true;
                Click(f, L.T("Kom i gang", "Get started"));
            });
            TrayApp app = TestApp.Start(null);
            MainForm main = TestApp.Open<MainForm>();
            Assert.True(main.Visible);
            Label status = TestApp.Find<Label>(main, l => l.Name == "sub");
            // The language loads in the background, so the status is polled.
            TestApp.Until(() => status.Text.StartsWith("English (UK)"));
            Assert.True(TestApp.MenuItem(app, "English (UK)").Checked);
            Assert.True(TestApp.MenuItem(app, Typing).Checked);
            string ini = File.ReadAllText(Settings.SettingsFile);
            Assert.Contains("Language=en-GB", ini);
            Assert.Contains("AutoSuggest=1", ini);

            // shown again with the choices as they are; closing it unchanged must not toggle them
            bool ticked = false;
            OnDialog<FirstRunForm>(f =>
            {
                ticked = TestApp.Find<CheckBox>(f, c => c.Text == Typing).Checked;
                Click(f, L.T("Kom i gang", "Get started"));
            });
            TestApp.MenuItem(app, L.T("Vis introduktion…", "Show introduction…")).PerformClick();
            Assert.True(ticked);
            Assert.True(app.Settings.AutoSuggest);
            Assert.Equal("en-GB", app.Settings.Language);
            TestApp.Exit(app);
        });

        [Fact]
        public void ExcludedAppsAddRemoveOkSaves() => TestApp.Ui(() =>
        {
            TrayApp app = TestApp.Start();
            Exclude(app, f =>
            {
                Add(f, "notepad");
                // The second column holds the process name.
                TestApp.Find<ListView>(f).Items.Cast<ListViewItem>().First(i => i.SubItems[1].Text == "cmd").Selected = true;
                Click(f, L.T("Fjern", "Remove"));
                Click(f, "OK");
            });
            var saved = Settings.Load().ExcludedApps;
            Assert.Equal("notepad", saved["notepad"]);
            Assert.False(saved.ContainsKey("cmd"));
            // One added and one removed, so the count stays the default count.
            Assert.Equal(Settings.DefaultExcludedApps().Count, saved.Count);
            TestApp.Exit(app);
        });

        [Fact]
        public void ExcludedAppsCancelKeepsAndStandardRestores() => TestApp.Ui(() =>
        {
            // The listed apps replace the defaults, leaving only notepad.
            TrayApp app = TestApp.Start("Language=da-DK\nExcludeApps=notepad");
            string before = File.ReadAllText(Settings.SettingsFile);
            Exclude(app, f =>
            {
                Click(f, L.T("Standard", "Default"));
                Click(f, L.T("Annuller", "Cancel"));
            });
            // Cancel after Default must leave the settings file unchanged byte for byte.
            Assert.Equal(before, File.ReadAllText(Settings.SettingsFile));
            Assert.Equal(new[] { "notepad" }, app.Settings.ExcludedApps.Keys);

            Exclude(app, f =>
            {
                Click(f, L.T("Standard", "Default"));
                Click(f, "OK");
            });
            // Sorted on both sides because dictionary enumeration order is not guaranteed.
            Assert.Equal(Settings.DefaultExcludedApps().OrderBy(kv => kv.Key), Settings.Load().ExcludedApps.OrderBy(kv => kv.Key));
            TestApp.Exit(app);
        });

        [Fact]
        public void AddingIgnoresBlankAndKeepsOneEntryPerProcessName() => TestApp.Ui(() =>
        {
            TrayApp app = TestApp.Start();
            Exclude(app, f =>
            {
                // " CMD " is trimmed and matched case-insensitively against the default "cmd", so
                // it adds nothing; the blank name is dropped.
                Add(f, " CMD ");
                Add(f, "   ");
                Click(f, "OK");
            });
            Assert.Equal(Settings.DefaultExcludedApps(), app.Settings.ExcludedApps);
            TestApp.Exit(app);
        });
    }
}
