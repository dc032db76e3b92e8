using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Stavekontrol.Tests
{
    [Collection("UI")]
    public class PopupFormTests
    {
        const string Danish = "Language=da-DK\nUiLanguage=da";
        const string Text = "Jeg har et sommerhuss ved havet og en bil.";
        /// <summary>
        /// A fixed mouse point makes the expected box positions predictable.
        /// </summary>
        static readonly Point Mouse = new Point(300, 200);

        /// <summary>Opens the box as TrayApp.OnHotkey does; what Completed receives goes into <paramref name="got"/>.</summary>
        static PopupForm Open(TrayApp app, List<Tuple<string, bool>> got)
        {
            var popup = new PopupForm(app, Text, Mouse);
            popup.Completed += (result, refocus) => got.Add(Tuple.Create(result, refocus));
            popup.Show();
            TestApp.Pump(100);
            return popup;
        }

        /// <summary>Runs a protected member as Windows Forms does (a key, a click, focus loss).</summary>
        static object Call(object target, Type type, string method, params object[] args)
        {
            return type.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
        }

        static void Key(Form f, Keys k)
        {
            // The key travels in the key data; the empty Message is not read by this path.
            Call(f, typeof(PopupForm), "ProcessCmdKey", new Message(), k);
            TestApp.Pump(50);
        }

        static string Status(Form f) { return TestApp.Find<Label>(f, l => l.Name == "sub").Text; }

        /// <summary>A left click in the word at <paramref name="word"/>: the caret lands there, then the mouse goes up.</summary>
        static SuggestPopup ClickIn(PopupForm f, string word)
        {
            var box = TestApp.Find<SpellTextBox>(f);
            // Two characters in puts the caret inside the word rather than on its edge.
            box.Select(box.Text.IndexOf(word) + 2, 0);
            Call(box, typeof(Control), "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            // Exactly one visible list must be open after the click.
            return Application.OpenForms.OfType<SuggestPopup>().Single(p => p.Visible);
        }

        [Fact]
        public void HotkeyBoxPastesBackTheCorrectedText() => TestApp.Ui(() =>
        {
            TrayApp app = TestApp.Start(Danish, true);
            var got = new List<Tuple<string, bool>>();
            var f = Open(app, got);
            Assert.Equal(app.BoxLocation(f.Size, Mouse), f.Location);
            Assert.Equal("sommerhuss", Assert.Single(TestApp.Find<SpellTextBox>(f).Errors).Text);
            Assert.Contains("1 stavefejl", Status(f));

            var list = ClickIn(f, "sommerhuss");
            list.MoveSelection(1);
            list.PickSelected();
            TestApp.Until(() => Status(f).Contains("Ingen stavefejl ✓"));
            // Ctrl+Enter hands back the corrected text with refocus true and disposes the box.
            Key(f, Keys.Control | Keys.Return);
            Assert.Equal(Tuple.Create("Jeg har et sommerhus ved havet og en bil.", true), Assert.Single(got));
            Assert.True(f.IsDisposed);
            TestApp.Exit(app);
        });

        [Fact]
        public void AddToMyWordsClearsTheMistake() => TestApp.Ui(() =>
        {
            TrayApp app = TestApp.Start(Danish, true);
            var f = Open(app, new List<Tuple<string, bool>>());
            var list = ClickIn(f, "sommerhuss");
            var add = (Rectangle)Call(list, typeof(SuggestPopup), "AddRect");
            var at = new MouseEventArgs(MouseButtons.Left, 1, add.X + add.Width / 2, add.Y + add.Height / 2, 0);
            Call(list, typeof(Control), "OnMouseMove", at);
            Call(list, typeof(Control), "OnMouseClick", at);
            Assert.Contains("Ingen stavefejl ✓", Status(f));
            Assert.Empty(TestApp.Find<SpellTextBox>(f).Errors);
            Assert.Contains("sommerhuss", app.Settings.UserWords);
            TestApp.Exit(app);
        });

        [Fact]
        public void CancellingHandsNullOnceAndRefocusesOnlyWhenOursClosedIt() => TestApp.Ui(() =>
        {
            TrayApp app = TestApp.Start(Danish, true);
            var got = new List<Tuple<string, bool>>();
            var f = Open(app, got);
            ClickIn(f, "sommerhuss");
            Key(f, Keys.Escape); // the first Esc only closes the list
            Assert.Empty(got);
            Key(f, Keys.Escape);
            // The second Esc cancels: one null result, refocus true.
            Assert.Equal(Tuple.Create((string)null, true), Assert.Single(got));

            got.Clear();
            f = Open(app, got);
            // Closing directly reports the same single null result with refocus true.
            f.Close();
            TestApp.Pump(100);
            Assert.Equal(Tuple.Create((string)null, true), Assert.Single(got));

            got.Clear();
            f = Open(app, got);
            Call(f, typeof(Form), "OnDeactivate", EventArgs.Empty); // another program took the focus
            TestApp.Pump(100);
            // Lost focus means another program is active, so refocus is false.
            Assert.Equal(Tuple.Create((string)null, false), Assert.Single(got));
            TestApp.Exit(app);
        });

        [Fact]
        public void MovedBoxIsRememberedUnlessPlacedAtTheMouse() => TestApp.Ui(() =>
        {
            TrayApp app = TestApp.Start(Danish, true);
            var got = new List<Tuple<string, bool>>();
            var f = Open(app, got);
            Assert.Equal(new Point(Mouse.X + 8, Mouse.Y + 20), f.Location); // nothing saved yet
            f.Location = new Point(150, 120);
            // Closing with Esc saves the moved position.
            Key(f, Keys.Escape);
            var saved = Settings.Load();
            Assert.Equal(new Point(150, 120), new Point(saved.PopupX, saved.PopupY));
            f = Open(app, got);
            Assert.Equal(new Point(150, 120), f.Location);
            f.Close();

            // At the mouse, the box opens at the offset from the pointer and moves are not saved.
            TestApp.MenuItem(app, "Ved musen").PerformClick();
            f = Open(app, got);
            Assert.Equal(new Point(Mouse.X + 8, Mouse.Y + 20), f.Location);
            f.Location = new Point(400, 300);
            f.Close();
            // The earlier saved position stays, which shows the move to 400,300 was not saved.
            Assert.Equal(150, Settings.Load().PopupX);
            TestApp.Exit(app);
        });
    }
}
