using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace Stavekontrol.Tests
{
    [Collection("UI")]
    public class TranslateTests
    {
        const string Key = "stub-key:fx";

        /// <summary>
        /// Port 0 lets the system pick a free port. The listener is stopped so another listener can
        /// bind that port.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // the stand-in on a free port, and the program pointed at it
        static TrayApp Start(string ini, out HttpListener stub)
        {
            int port = FreePort();
            stub = DeepLStub.Program.Start(port, Key);
            // The test's own ini lines come after DeepLUrl.
            return TestApp.Start("Language=da-DK\nUiLanguage=da\nDeepLUrl=http://127.0.0.1:" + port + "\n" + ini);
        }

        // DeepLForm is modal: fill it in from inside its own message loop
        static void WhenDialog(string key, bool us = false)
        {
            // A modal dialog runs its own message loop. This timer ticks inside that loop, so it
            // must be armed before the click that opens the dialog.
            var t = new Timer { Interval = 50 };
            t.Tick += (s, e) =>
            {
                DeepLForm f = TestApp.Open<DeepLForm>();
                // Keeps polling every 50 ms until the dialog is shown.
                if (f == null || !f.Visible) return;
                // Disposed once used, so every dialog needs its own WhenDialog.
                t.Dispose();
                TestApp.Find<TextBox>(f).Text = key;
                if (us) TestApp.Find<RadioButton>(f, r => r.Text.Contains("EN-US")).Checked = true;
                Button(f, "OK").PerformClick();
            };
            t.Start();
        }

        /// <summary>
        /// Buttons are RoundButtons. Find throws when none has this text.
        /// </summary>
        static Button Button(Control c, string text) => TestApp.Find<RoundButton>(c, b => b.Text == text);
        static string Status(Form f) => TestApp.Find<Label>(f, l => l.Name == "sub").Text;

        // "Oversæt" in the main window; waits for DeepL's answer
        static TranslateForm Translate(string text, int start = 0, int length = 0)
        {
            MainForm main = TestApp.Open<MainForm>();
            main.EditorText = text;
            TestApp.Find<SpellTextBox>(main).Select(start, length);
            Button(main, "Oversæt").PerformClick();
            TranslateForm t = TestApp.Open<TranslateForm>();
            // Waits until the status leaves "Oversætter…", for at most the 20 second default.
            TestApp.Until(() => Status(t) != "Oversætter…");
            return t;
        }

        static string Replaced(string text, int start = 0, int length = 0)
        {
            // Erstat puts the translation back into the editor.
            Button(Translate(text, start, length), "Erstat").PerformClick();
            return TestApp.Open<MainForm>().EditorText;
        }

        [Fact]
        public void TranslatesTextOrSelectionAfterAskingForKey() => TestApp.Ui(() =>
        {
            HttpListener stub;
            TrayApp app = Start("", out stub);
            // There is no key in the ini, so the first translation asks for one.
            WhenDialog(Key);
            Assert.Equal("I have a house", Replaced("Jeg har et hus"));
            // Start 8 and length 6 select "et hus", so only that part is replaced and the "."
            // stays.
            Assert.Equal("Jeg har a house.", Replaced("Jeg har et hus.", 8, 6));
            MainForm main = TestApp.Open<MainForm>();
            main.EditorText = "";
            Button(main, "Oversæt").PerformClick();
            // With empty text, the status is shown in the main window and no translation is
            // started.
            Assert.Equal("Der er ingen tekst at oversætte", Status(main));
            TestApp.Exit(app);
            stub.Close();
        });

        [Fact]
        public void KeyAndEnglishFromDialogSurviveRestartAndSetTheDirection() => TestApp.Ui(() =>
        {
            HttpListener stub;
            TrayApp app = Start("", out stub);
            WhenDialog("typed-key", true);
            TestApp.MenuItem(app, "Oversættelse (DeepL)…").PerformClick();
            string ini = File.ReadAllText(Settings.SettingsFile);
            // The key is stored under a "dpapi:" prefix instead of as typed.
            Assert.Contains("DeepLKey=dpapi:", ini);
            Assert.DoesNotContain("typed-key", ini);
            Assert.Contains("DeepLUrl=http://127.0.0.1:", ini);
            TestApp.Exit(app);

            // No FreshFolder call here: the new TrayApp reads the same folder, as after a restart.
            app = new TrayApp(false);
            TestApp.Pump(200);
            Assert.Equal("typed-key", app.Settings.DeepLKey);
            // Replaces "typed-key" with the key the server accepts.
            WhenDialog(Key);
            TestApp.MenuItem(app, "Oversættelse (DeepL)…").PerformClick();
            // quotes and line breaks come back through DeepL's JSON
            Assert.Equal("\"My color\"\nand my neighbor", Replaced("\"Min farve\"\nog min nabo"));
            // With English as the language, translation runs the other way, into Danish.
            app.SetLanguage("en-GB");
            Assert.Equal("Jeg har et hus", Replaced("I have a house"));

            WhenDialog("");
            TestApp.MenuItem(app, "Oversættelse (DeepL)…").PerformClick();
            // An empty key removes the line from the ini.
            Assert.DoesNotContain("DeepLKey", File.ReadAllText(Settings.SettingsFile));
            TestApp.Exit(app);
            stub.Close();
        });

        [Fact]
        public void RefusedKeyQuotaAndNoConnectionAreSaidInPlainWords() => TestApp.Ui(() =>
        {
            HttpListener stub;
            // The server refuses the key "wrong".
            TrayApp app = Start("DeepLKey=wrong", out stub);
            TranslateForm t = Translate("Jeg har et hus");
            Assert.StartsWith("DeepL afviste nøglen", Status(t));
            // Erstat stays disabled while there is no translation.
            Assert.False(Button(t, "Erstat").Enabled);
            WhenDialog(Key);
            // The button on the translation window opens the key dialog and then translates again.
            Button(t, "DeepL-nøgle…").PerformClick();
            TestApp.Until(() => Status(t) != "Oversætter…");
            // The last TextBox in the window holds the translation.
            Assert.Equal("I have a house", TestApp.All(t).OfType<TextBox>().Last().Text);
            t.Close();
            stub.Close();
            // With the server closed, the status must report that there is no connection.
            Assert.StartsWith("Ingen forbindelse til DeepL", Status(Translate("hus")));

            // DeepL's own code for a used-up quota
            int port = FreePort();
            var quota = new HttpListener();
            quota.Prefixes.Add("http://127.0.0.1:" + port + "/");
            quota.Start();
            // Only one BeginGetContext call is made, so this listener answers just one request.
            quota.BeginGetContext(r => { var c = quota.EndGetContext(r); c.Response.StatusCode = 456; c.Response.Close(); }, null);
            // Changed in memory only; no dialog and no save.
            app.Settings.DeepLUrl = "http://127.0.0.1:" + port;
            Assert.StartsWith("Kvoten hos DeepL er brugt op", Status(Translate("hus")));
            quota.Close();
            TestApp.Exit(app);
        });
    }
}
