using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Stavekontrol.Tests
{
    /// <summary>
    /// The shared UI collection runs this class on the one UI thread, and its fixture ends that
    /// thread after the last test.
    /// </summary>
    [Collection("UI")]
    public class StartTests
    {
        [Fact]
        public void TrayArgumentStartsWithoutWindow() => TestApp.Ui(() =>
        {
            TestApp.FreshFolder("Language=da-DK\nUiLanguage=da");
            // RunningApps counts every TrayApp made so far in this process, earlier tests
            // included, so only the difference is checked.
            int before = TestApp.RunningApps().Length;
            // Starts true so that a tick that never fires makes the test fail.
            bool shown = true;
            // once the program runs its own loop: look for the window, then Afslut, which ends Program.Main
            var t = new Timer { Interval = 1500 };
            t.Tick += (s, e) =>
            {
                // Disposed first, so the tick cannot run a second time while the menu click is
                // handled.
                t.Dispose();
                shown = TestApp.Open<MainForm>() != null;
                // The newest subscriber is last in the invocation list, which is the app that Main
                // has just made.
                TestApp.MenuItem(TestApp.RunningApps().Last(), "Afslut").PerformClick();
            };
            t.Start();
            // Blocks until Afslut ends the message loop that Main runs.
            Program.Main(new[] { "/tray" });
            // Main must have made exactly one TrayApp.
            Assert.Equal(before + 1, TestApp.RunningApps().Length);
            // With /tray, no MainForm may have been open while the loop ran.
            Assert.False(shown);
        });

        [Fact]
        public void MainWindowMenuLanguageThemeAndStartWithWindows() => TestApp.Ui(() =>
        {
            // Theme=light is fixed so the first colour check does not depend on the system theme.
            TrayApp app = TestApp.Start("Language=da-DK\nUiLanguage=da\nTheme=light");
            MainForm main = TestApp.Open<MainForm>();
            Assert.True(main.Visible);
            Assert.Contains(TestApp.All(main), c => c.Text == "Kopiér");
            Assert.Equal(Theme.Back, main.BackColor);

            TestApp.MenuItem(app, "English").PerformClick();
            // The language switch is handled through the message loop, so it is pumped before the
            // window is looked up again.
            TestApp.Pump(100);
            main = TestApp.Open<MainForm>();
            Assert.Contains(TestApp.All(main), c => c.Text == "Copy");
            Assert.Equal("Open Stavr", app.Menu.Items[0].Text);

            TestApp.MenuItem(app, "Dark").PerformClick();
            // A longer pump than for the language, before the colours are compared.
            TestApp.Pump(300);
            Assert.True(Theme.Dark);
            // The same window must follow the theme change, and so must the tray menu.
            Assert.Equal(Theme.Back, main.BackColor);
            Assert.Equal(Theme.Surface, app.Menu.BackColor);

            TestApp.MenuItem(app, "Start with Windows").PerformClick();
            Assert.True(Settings.StartWithWindows && TestApp.MenuItem(app, "Start with Windows").Checked);
            // The second click turns the option off again, so it is left as it was found.
            TestApp.MenuItem(app, "Start with Windows").PerformClick();
            Assert.False(Settings.StartWithWindows);

            // The ini must already hold the menu choices without an explicit save.
            string ini = File.ReadAllText(Settings.SettingsFile);
            Assert.Contains("UiLanguage=en", ini);
            Assert.Contains("Theme=dark", ini);
            TestApp.Exit(app);
        });

        [Fact]
        public void PauseShortcutTogglesSuggestionsAndShowsToast() => TestApp.Ui(() =>
        {
            TrayApp app = TestApp.Start("Language=da-DK\nUiLanguage=da");
            app.ToggleAutoSuggest(true); // what the pause shortcut calls
            Assert.True(app.Settings.AutoSuggest);
            Assert.True(TestApp.MenuItem(app, "Forslag mens du skriver (alle programmer)").Checked);
            ToastForm toast = TestApp.Open<ToastForm>();
            Assert.True(toast != null && toast.Visible);
            // The toast must close by itself within 6 seconds.
            TestApp.Until(() => TestApp.Open<ToastForm>() == null, 6000); // closes by itself
            // The same call turns suggestions off again, and the choice is written to the ini.
            app.ToggleAutoSuggest(true);
            Assert.False(app.Settings.AutoSuggest);
            Assert.Contains("AutoSuggest=0", File.ReadAllText(Settings.SettingsFile));
            TestApp.Exit(app);
        });

        [Fact]
        public void SettingsSurviveSaveAndLoadAndBadValuesFallBack()
        {
            // Not wrapped in Ui, since no form is made. A null ini means no settings file, which
            // is what IsFirstRun reports.
            TestApp.FreshFolder(null);
            Settings s = Settings.Load();
            Assert.True(s.IsFirstRun);
            s.Language = "en-GB";
            s.AutoCorrect = true;
            s.ExcludedApps.Remove("cmd");
            s.ExcludedApps["notepad"] = "Notesblok";
            s.PopupX = 10; s.PopupY = 20;
            s.WindowX = 1; s.WindowY = 2; s.WindowW = 600; s.WindowH = 400;
            s.DeepLKey = "abc:fx";
            s.Save();
            Assert.DoesNotContain("abc:fx", File.ReadAllText(Settings.SettingsFile));

            Settings r = Settings.Load();
            Assert.False(r.IsFirstRun);
            Assert.Equal("en-GB", r.Language);
            Assert.True(r.AutoCorrect);
            // App names are matched without regard to case after loading: "cmd" was removed, so
            // "CMD" is absent, and "notepad" is found as "NOTEPAD".
            Assert.False(r.ExcludedApps.ContainsKey("CMD"));
            Assert.Equal("Notesblok", r.ExcludedApps["NOTEPAD"]);
            Assert.Equal(new[] { 10, 20, 1, 2, 600, 400 }, new[] { r.PopupX, r.PopupY, r.WindowX, r.WindowY, r.WindowW, r.WindowH });
            Assert.Equal("abc:fx", r.DeepLKey);

            // One bad value per known key.
            File.WriteAllText(Settings.SettingsFile, "UiLanguage=xx\nTheme=pink\nPopupPlacement=?\nWindowX=abc\nHotkey=\nExcludeApps=\n");
            r = Settings.Load();
            // Each falls back to its default, and an empty Hotkey counts as bad.
            Assert.Equal(new[] { "auto", "system", "last", "Ctrl+Alt+K" }, new[] { r.UiLanguage, r.ThemeMode, r.PopupPlacement, r.Hotkey });
            Assert.Equal(0, r.WindowX);
            // An empty ExcludeApps line gives an empty list, not the default apps.
            Assert.Empty(r.ExcludedApps);
        }

        /// <summary>
        /// The modifier bits follow from these rows: Alt 1, Ctrl 2, Shift 4, Win 8, so Ctrl+Alt is
        /// 0x3. A letter or digit key is its upper-case character code ('K' is 0x4B). Spaces and
        /// case are ignored. A key without a modifier, a modifier without a key, and an unknown key
        /// name are refused, and for those rows only the result is checked.
        /// </summary>
        [Theory]
        [InlineData("Ctrl+Alt+K", true, 0x3u, 0x4Bu)]
        [InlineData(" ctrl + shift + 5 ", true, 0x6u, 0x35u)]
        [InlineData("Win+Alt+Space", true, 0x9u, 0x20u)]
        [InlineData("F8", false, 0u, 0x77u)]
        [InlineData("Ctrl+Alt", false, 0x3u, 0u)]
        [InlineData("Ctrl+Nope", false, 0x2u, 0u)]
        public void HotkeyTextIsParsed(string text, bool ok, uint mods, uint vk)
        {
            // ParseHotkey is private, so renaming it breaks this lookup.
            var parse = typeof(TrayApp).GetMethod("ParseHotkey", BindingFlags.NonPublic | BindingFlags.Static);
            // The two zeros are the out parameters; Invoke writes their values back into this
            // array.
            object[] args = { text, 0u, 0u };
            Assert.Equal(ok, (bool)parse.Invoke(null, args));
            if (ok) Assert.Equal(new[] { mods, vk }, new[] { (uint)args[1], (uint)args[2] });
        }
    }
}
