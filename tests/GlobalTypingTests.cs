using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace Stavekontrol.Tests
{
    /// <summary>Keys typed in "another program" reach the hook through the stand-in's keyboard (stubs/user32.c).</summary>
    [Collection("UI")]
    public class GlobalTypingTests
    {
        /// <summary>
        /// Tests append their own lines, each starting with "\n".
        /// </summary>
        const string Ini = "Language=da-DK\nUiLanguage=da";

        [DllImport("user32.dll")]
        static extern IntPtr StandInKey(uint vk, int up, IntPtr extra);

        /// <summary>Down and up; true when the hook took the key.</summary>
        static bool Press(Keys k, IntPtr extra = default(IntPtr))
        {
            // Only the answer to the key-down says whether the hook swallowed the key.
            bool taken = StandInKey((uint)k, 0, extra) != IntPtr.Zero;
            StandInKey((uint)k, 1, extra);
            return taken;
        }

        static void Type(string s, IntPtr extra = default(IntPtr))
        {
            // Keys values for letters are the uppercase character codes, for example Keys.A is 65.
            foreach (char c in s.ToUpperInvariant()) Press((Keys)c, extra);
            // Gives the hook's handlers time to update or show the list.
            TestApp.Pump(150);
        }

        static bool CtrlPress(Keys k)
        {
            StandInKey((uint)Keys.ControlKey, 0, IntPtr.Zero);
            bool taken = Press(k);
            StandInKey((uint)Keys.ControlKey, 1, IntPtr.Zero);
            TestApp.Pump(100);
            return taken;
        }

        /// <summary>Runs the body in a started program and ends it even when an assertion fails.</summary>
        static void With(string ini, Action<TrayApp> body)
        {
            TrayApp app = TestApp.Start(Ini + ini, true);
            try { body(app); }
            finally { TestApp.Exit(app); }
        }

        static SuggestPopup Shown()
        {
            // Hidden lists stay in OpenForms, so only a visible one counts.
            return Application.OpenForms.OfType<SuggestPopup>().FirstOrDefault(p => p.Visible);
        }

        static SuggestPopup Wait()
        {
            TestApp.Until(() => Shown() != null);
            return Shown();
        }

        static List<string> Left(SuggestPopup p)
        {
            // Reads the private field by name, so renaming "left" breaks this helper.
            return (List<string>)typeof(SuggestPopup).GetField("left", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(p);
        }

        /// <summary>A private member of the list, as its own mouse handling calls it.</summary>
        static object Call(object o, string method, params object[] args)
        {
            return o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }

        [Fact]
        public void MenuAndPauseShortcutStartAndStopTheHook() => TestApp.Ui(() =>
        {
            With("", app =>
            {
                // AutoSuggest is off in Ini, so typing shows nothing until the menu item turns it
                // on.
                Type("alm");
                Assert.Null(Shown());
                TestApp.MenuItem(app, "Forslag mens du skriver (alle programmer)").PerformClick();
                Type("alm");
                Wait();
                app.ToggleAutoSuggest(true); // the pause shortcut's path
                Assert.True(TestApp.Open<ToastForm>().Visible);
                Assert.Null(Shown());
                Type("alm");
                Assert.Null(Shown());
                app.ToggleAutoSuggest(true);
                Type("alm");
                Wait();
            });
        });

        [Fact]
        public void TypedWordGetsCompletionsAndCtrl1TypesThePick() => TestApp.Ui(() =>
        {
            With("\nAutoSuggest=1", app =>
            {
                Type("alm");
                SuggestPopup list = Wait();
                Assert.False(list.IsCorrection);
                Assert.Equal("almindelig", Left(list)[0]);
                // The list sits where BoxLocation puts a box of its size at the cursor.
                Assert.Equal(app.BoxLocation(list.Size, Cursor.Position), list.Location);
                string picked = null;
                list.Picked += w => picked = w;
                // With a list shown, the hook keeps Ctrl+1 from the program.
                Assert.True(CtrlPress(Keys.D1));
                Assert.Equal("almindelig", picked);
                Assert.Null(Shown());

                Type("sommerhuss"); // a new word: the pick ended the last one
                list = Wait();
                Assert.True(list.IsCorrection);
                Assert.Contains("sommerhus", Left(list));
                // Space is passed on to the program, but it still ends the word and closes the
                // list.
                Assert.False(Press(Keys.Space));
                TestApp.Pump(100);
                Assert.Null(Shown());
            });
        });

        [Fact]
        public void OwnInputBackspaceAndEscAreFollowed() => TestApp.Ui(() =>
        {
            With("\nAutoSuggest=1", app =>
            {
                // Keys marked with OwnInput are the program's own and are not followed.
                Type("alm", NativeMethods.OwnInput);
                Assert.Null(Shown());
                Assert.False(CtrlPress(Keys.D1)); // no list: the program gets its Ctrl+1
                Assert.False(Press(Keys.Escape));

                Type("sommerhuss");
                Assert.True(Wait().IsCorrection);
                // The hook follows Backspace, so the word becomes "sommerhus".
                Press(Keys.Back);
                TestApp.Pump(150);
                Assert.False(Wait().IsCorrection); // "sommerhus" has completions
                // Esc is taken only while a list is shown; without one it was passed on above.
                Assert.True(Press(Keys.Escape));
                Assert.Null(Shown());
                Type("x"); // Esc ended the word, so this isn't "sommerhusx"
                Assert.Null(Shown());
            });
        });

        [Fact]
        public void PlusDictionaryAddsTheTypedWord() => TestApp.Ui(() =>
        {
            With("\nAutoSuggest=1", app =>
            {
                Type("sommerhuss");
                SuggestPopup list = Wait();
                Rectangle add = (Rectangle)Call(list, "AddRect");
                var at = new MouseEventArgs(MouseButtons.Left, 1, add.X + 5, add.Y + 5, 0);
                // The move comes first so the list knows the pointer is over the add button when
                // the click arrives.
                Call(list, "OnMouseMove", at);
                Call(list, "OnMouseClick", at);
                Assert.Contains("sommerhuss", app.Settings.UserWords);
                Assert.Null(Shown());
            });
        });
    }
}
