using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Stavekontrol.Tests
{
    [Collection("UI")]
    public class MainWindowTests
    {
        private TrayApp app;
        private MainForm main;
        private SpellTextBox box;
        private Label status;

        private void Start(string ini = "Language=da-DK\nUiLanguage=da")
        {
            app = TestApp.Start(ini);
            main = TestApp.Open<MainForm>();
            box = TestApp.Find<SpellTextBox>(main);
            status = TestApp.Find<Label>(main, l => l.Name == "sub");
            // Both the engine and the end of the "Indlæser" status must be waited for before
            // checking text.
            TestApp.Until(() => app.CurrentEngine != null && !status.Text.StartsWith("Indlæser"));
        }

        private string[] Errors(string text)
        {
            box.Text = text;
            // Checking runs after a delay, so the box is pumped before its errors are read.
            TestApp.Pump(400);
            return box.Errors.Select(w => w.Text).ToArray();
        }

        private SuggestPopup List { get { return TestApp.Field<SuggestPopup>(main, "popup"); } }

        [Fact]
        public void CheckingUnderlinesMistakesAndSkipsWhatIsNoWord() => TestApp.Ui(() =>
        {
            Start();
            Assert.Contains("Genvej i andre programmer: Ctrl+Alt+K", status.Text);
            Assert.Equal(new[] { "huss" }, Errors("Jeg har et huss, bl.a. et sommerhus. NASAX a@b.dk C:\\sti #hashtagg abc123 var_x 2nd"));
            Assert.Equal("Dansk  ·  1 stavefejl  ·  8 ord", status.Text);
            // All-caps words are ignored at first; this click turns that off, so NASAX is flagged
            // next.
            TestApp.MenuItem(app, "Ignorer ord med STORE BOGSTAVER").PerformClick();
            Assert.Equal(new[] { "huss", "NASAX" }, Errors(box.Text));
            Assert.Empty(Errors("Jeg har et hus."));
            Assert.Equal("Dansk  ·  Ingen stavefejl ✓  ·  4 ord", status.Text);
            TestApp.Exit(app);
        });

        [Fact]
        public void RightClickReplacesAddsAndIgnores() => TestApp.Ui(() =>
        {
            Start();
            Errors("et huss og en bill og en katt");
            // Index 3 lies inside "huss".
            ToolStripItemCollection menu = RightClick(3);
            Assert.Equal("hus", menu[0].Text);
            // Suggestions fill the menu up to the first separator, from 1 to 6 of them.
            Assert.InRange(menu.Cast<ToolStripItem>().TakeWhile(i => !(i is ToolStripSeparator)).Count(), 1, 6);
            Assert.False(menu.Cast<ToolStripItem>().First(i => i.Text == "Klip").Enabled);
            menu[0].PerformClick();
            TestApp.Pump(400);
            Assert.StartsWith("et hus og", box.Text);

            RightClick(box.Text.IndexOf("bill")).Cast<ToolStripItem>().First(i => i.Text == "Tilføj «bill» til ordbogen").PerformClick();
            RightClick(box.Text.IndexOf("katt")).Cast<ToolStripItem>().First(i => i.Text == "Ignorer «katt»").PerformClick();
            TestApp.Pump(400);
            Assert.Empty(box.Errors);
            Assert.Contains("bill", File.ReadAllLines(Settings.WordsFile));
            TestApp.Exit(app);
        });

        private ToolStripItemCollection RightClick(int index)
        {
            // One character in and 4 pixels down keeps the point inside the word's line.
            var p = box.GetPositionFromCharIndex(index + 1);
            TestApp.Call(box, "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, p.X, p.Y + 4, 0));
            var menu = TestApp.Field<ContextMenuStrip>(main, "boxMenu");
            // The menu is closed at once, and its items can still be read.
            menu.Close();
            return menu.Items;
        }

        [Fact]
        public void InlineListCompletesCorrectsAndClosesWithEsc() => TestApp.Ui(() =>
        {
            Start();
            TestApp.Type(box, "Det er alm");
            Assert.True(List.Visible && !List.IsCorrection);
            // Ctrl+1 takes the first completion and adds a space after it.
            TestApp.Key(box, Keys.Control | Keys.D1);
            Assert.Equal("Det er almindelig ", box.Text);

            TestApp.Type(box, "og sommerhuss");
            // Moving the caret back into the word opens the correction list.
            TestApp.Key(box, Keys.Left);
            Assert.True(List.Visible && List.IsCorrection);
            TestApp.Key(box, Keys.Down);
            TestApp.Key(box, Keys.Return);
            Assert.Equal("Det er almindelig og sommerhus", box.Text);
            Assert.False(List.Visible);

            TestApp.Type(box, " hus");
            Assert.True(List.Visible);
            // The first Esc closes only the list; the second hides the window.
            TestApp.Key(box, Keys.Escape);
            Assert.False(List.Visible);
            Assert.True(main.Visible);
            TestApp.Key(box, Keys.Escape);
            Assert.False(main.Visible);
            TestApp.Exit(app);
        });

        [Fact]
        public void AddWordFromTheInlineList() => TestApp.Ui(() =>
        {
            Start();
            TestApp.Type(box, "en sommerhuss");
            TestApp.Key(box, Keys.Left);
            Assert.True(List.IsCorrection);
            var add = (System.Drawing.Rectangle)TestApp.Call(List, "AddRect");
            var at = new MouseEventArgs(MouseButtons.Left, 1, add.X + 4, add.Y + 4, 0);
            TestApp.Call(List, "OnMouseMove", at);
            TestApp.Call(List, "OnMouseClick", at);
            TestApp.Pump(400);
            Assert.Contains("sommerhuss", File.ReadAllLines(Settings.WordsFile));
            Assert.Empty(box.Errors);
            // with more than ten corrections, the left column's next arrow pages and adds nothing
            List.ShowItems(main, main.Location, 20, "", Enumerable.Range(0, 11).Select(i => "ord" + i).ToList(), null, true);
            // Eleven corrections fill more than one page of ten, so column 0 gets a next arrow.
            var next = (System.Drawing.Rectangle)TestApp.Call(List, "NextRect", 0);
            at = new MouseEventArgs(MouseButtons.Left, 1, next.X + next.Width / 2, next.Y + next.Height / 2, 0);
            TestApp.Call(List, "OnMouseMove", at);
            TestApp.Call(List, "OnMouseClick", at);
            // Page 1 is the second page.
            Assert.Equal(1, TestApp.Field<int>(List, "leftPage"));
            TestApp.Exit(app);
        });

        [Fact]
        public void AutocorrectFixesOnSpaceAndBackspaceUndoes() => TestApp.Ui(() =>
        {
            Start();
            TestApp.Find<CheckBox>(main).Checked = true;
            Assert.True(app.Settings.AutoCorrect && TestApp.MenuItem(app, "Autokorrektur").Checked);
            TestApp.Type(box, "tlefon ");
            Assert.Equal("telefon ", box.Text);
            // Backspace right after a correction undoes it and drops the space as well.
            TestApp.Key(box, Keys.Back);
            Assert.Equal("tlefon", box.Text);
            TestApp.Type(box, " tlefon ");
            Assert.Equal("tlefon tlefon ", box.Text); // left alone from now on
            TestApp.Exit(app);
        });

        [Fact]
        public void LanguageFromComboAndMenuRechecksAndIsRemembered() => TestApp.Ui(() =>
        {
            Start();
            Assert.Equal(new[] { "colour" }, Errors("colour hus"));
            // Index 1 is English (UK) and index 2 is English (US).
            TestApp.Find<ComboBox>(main).SelectedIndex = 1;
            TestApp.Until(() => app.Settings.Language == "en-GB" && box.Errors.Count == 1 && box.Errors[0].Text == "hus");
            Assert.True(TestApp.MenuItem(app, "English (UK)").Checked);
            TestApp.MenuItem(app, "English (US)").PerformClick();
            Assert.Equal(2, TestApp.Find<ComboBox>(main).SelectedIndex);
            // In US English both "colour" and "hus" are errors.
            TestApp.Until(() => box.Errors.Count == 2);
            Assert.Contains("Language=en-US", File.ReadAllText(Settings.SettingsFile));
            TestApp.Exit(app);
        });

        [Fact]
        public void CopyAllClearAndPasteAsPlainText() => TestApp.Ui(() =>
        {
            Start();
            box.Text = "et\nto";
            TestApp.Find<RoundButton>(main, b => b.Text == "Kopiér").PerformClick();
            // Copy gives CRLF line ends, while pasting turns them back into "\n".
            Assert.Equal("et\r\nto", Clipboard.GetText());
            Assert.Equal("Teksten er kopieret", status.Text);
            Clipboard.SetText("x");
            // The clipboard is set to "x" first, so an earlier copy cannot make this pass.
            TestApp.Key(box, Keys.Control | Keys.Shift | Keys.C);
            Assert.Equal("et\r\nto", Clipboard.GetText());
            TestApp.Find<RoundButton>(main, b => b.Text == "Ryd").PerformClick();
            Assert.Equal("", box.Text);
            Clipboard.SetText("tre\r\nfire");
            TestApp.Key(box, Keys.Control | Keys.V);
            Assert.Equal("tre\nfire", box.Text);
            TestApp.Exit(app);
        });

        [Fact]
        public void WordsAddedToTheFileByAnotherProgramCountAtOnce() => TestApp.Ui(() =>
        {
            Start();
            Assert.NotEmpty(Errors("et sommerhuss"));
            File.AppendAllText(Settings.WordsFile, "sommerhuss\n");
            // The words file is watched; up to 5 s is allowed for the change to be noticed.
            TestApp.Until(() => box.Errors.Count == 0, 5000);
            TestApp.Exit(app);
        });

        private static readonly System.Collections.Generic.List<string> sent = new System.Collections.Generic.List<string>();
        /// <summary>
        /// The delegate is kept in a static field so the garbage collector cannot collect it while
        /// the native hook still calls it.
        /// </summary>
        private static readonly NativeMethods.HookProc seeKeys = SeeKeys;

        private static System.IntPtr SeeKeys(int code, System.IntPtr w, System.IntPtr l)
        {
            var k = (NativeMethods.KBDLLHOOKSTRUCT)System.Runtime.InteropServices.Marshal.PtrToStructure(l, typeof(NativeMethods.KBDLLHOOKSTRUCT));
            sent.Add(k.vkCode.ToString("X") + (w.ToInt32() == NativeMethods.WM_KEYDOWN ? " down" : " up"));
            return System.IntPtr.Zero;
        }

        [Fact]
        public void DictateSendsWinHToWindows() => TestApp.Ui(() =>
        {
            Start();
            // a hook of the test's own sees what Windows gets (the stand-in hands SendInput's keys to it)
            sent.Clear();
            System.IntPtr h = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, seeKeys, System.IntPtr.Zero, 0);
            try
            {
                TestApp.Find<RoundButton>(main, b => b.Text == "🎤 Indtal").PerformClick();
                TestApp.Until(() => sent.Count == 4, 3000);
                // 0x5B is the left Windows key and 0x48 is H, so this is Win+H pressed and
                // released in order.
                Assert.Equal(new[] { "5B down", "48 down", "48 up", "5B up" }, sent);
            }
            finally
            {
                // Unhooked in finally so a failed assertion does not leave the hook installed for
                // later tests.
                NativeMethods.UnhookWindowsHookEx(h);
                TestApp.Exit(app);
            }
        });

        [Fact]
        public void ClosingHidesToTrayAndRemembersTheWindow() => TestApp.Ui(() =>
        {
            Start();
            main.Bounds = new System.Drawing.Rectangle(40, 50, 700, 400);
            main.Close();
            TestApp.Pump(100);
            Assert.False(main.Visible);
            // Closing hides the window to the tray; the form stays alive.
            Assert.False(main.IsDisposed);
            Assert.Contains("WindowW=700", File.ReadAllText(Settings.SettingsFile));
            // The first tray menu item shows the window again.
            app.Menu.Items[0].PerformClick();
            Assert.True(main.Visible);
            TestApp.Exit(app);

            app = new TrayApp(false); // started again, same settings folder
            Assert.Equal(new System.Drawing.Rectangle(40, 50, 700, 400), TestApp.Open<MainForm>().Bounds);
            TestApp.Exit(app);
        });
    }
}
