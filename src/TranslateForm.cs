using System;
using System.Collections.Specialized;
using System.Drawing;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Stavekontrol
{
    /// <summary>
    /// Oversætter teksten med DeepL: dansk til den valgte engelsk, når stavesproget er dansk,
    /// ellers engelsk til dansk. Vinduet ligger ved siden af hovedvinduet.
    /// </summary>
    public sealed class TranslateForm : Form
    {
        public event Action<string> Replace;
        private readonly TrayApp app;
        private readonly string source;
        private readonly TextBox output;
        private readonly Label status;
        private readonly RoundButton replaceBtn, copyBtn, keyBtn;

        public TranslateForm(TrayApp app, string source)
        {
            this.app = app;
            this.source = source;
            Font = new Font("Segoe UI", 10F);
            Icon = app.AppIcon;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(560, 460);
            MinimumSize = new Size(380, 300);

            var texts = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(10, 10, 10, 0) };
            texts.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            texts.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            texts.Controls.Add(MakeBox(Lines(source)));
            output = MakeBox("");
            texts.Controls.Add(output);
            status = new Label { Name = "sub", Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(10, 0, 10, 0), TextAlign = ContentAlignment.MiddleLeft };

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10, 0, 4, 10) };
            var closeBtn = MakeButton(buttons, L.T("Luk", "Close"));
            copyBtn = MakeButton(buttons, L.T("Kopiér", "Copy"));
            replaceBtn = MakeButton(buttons, L.T("Erstat", "Replace"));
            keyBtn = MakeButton(buttons, L.T("DeepL-nøgle…", "DeepL key…"));
            closeBtn.Click += (s, e) => Close();
            copyBtn.Click += (s, e) =>
            {
                try
                {
                    Clipboard.SetDataObject(output.Text, true, 5, 50);
                    Say(L.T("Oversættelsen er kopieret", "The translation has been copied"), false);
                }
                catch { }
            };
            replaceBtn.Click += (s, e) =>
            {
                if (Replace != null) Replace.Invoke(output.Text);
                Close();
            };
            // en afvist nøgle: ret den og prøv igen
            keyBtn.Click += (s, e) => { app.ShowDeepLSettings(this); Run(); };
            CancelButton = closeBtn;

            Controls.Add(texts);
            Controls.Add(status);
            Controls.Add(buttons);
            Theme.Apply(this);
        }

        private static TextBox MakeBox(string text)
        {
            return new TextBox
            {
                Text = text, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11F)
            };
        }

        private static RoundButton MakeButton(Control parent, string text)
        {
            var b = new RoundButton { Text = text, Margin = new Padding(6, 0, 0, 0) };
            parent.Controls.Add(b);
            return b;
        }

        // tekstfelter vil have CRLF
        private static string Lines(string s)
        {
            return s.Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.ApplyTitleBar(this);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // ved siden af hovedvinduet: til højre, hvis der er plads, ellers til venstre
            if (Owner != null)
            {
                var wa = Screen.FromControl(Owner).WorkingArea;
                int x = Owner.Right + 8 + Width <= wa.Right ? Owner.Right + 8 : Math.Max(wa.Left, Owner.Left - Width - 8);
                Location = new Point(x, Math.Max(wa.Top, Math.Min(Owner.Top, wa.Bottom - Height)));
            }
            Run();
        }

        private void Say(string text, bool error)
        {
            status.Text = text;
            status.ForeColor = error ? Theme.Error : Theme.SubText;
        }

        private async void Run()
        {
            bool da = app.Settings.Language.StartsWith("da", StringComparison.Ordinal);
            string target = da ? app.Settings.TranslateEnglish : "DA";
            Text = L.T("Oversæt", "Translate") + " · " + TrayApp.LanguageName(app.Settings.Language) + " → "
                + TrayApp.LanguageName(da ? "en-" + target.Substring(3) : "da-DK");
            string key = app.Settings.DeepLKey;
            // nøgler på ":fx" hører til den gratis API; settings.ini kan pege et andet sted hen
            string url = (app.Settings.DeepLUrl.Length > 0 ? app.Settings.DeepLUrl
                : key.EndsWith(":fx", StringComparison.Ordinal) ? "https://api-free.deepl.com" : "https://api.deepl.com").TrimEnd('/');
            output.Text = "";
            replaceBtn.Enabled = copyBtn.Enabled = keyBtn.Visible = false;
            Say(L.T("Oversætter…", "Translating…"), false);
            try
            {
                string text = await Task.Run(() => Call(url, key, source, target));
                if (IsDisposed) return;
                output.Text = Lines(text);
                replaceBtn.Enabled = copyBtn.Enabled = true;
                Say("", false);
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                var web = ex as WebException;
                var http = web == null ? null : web.Response as HttpWebResponse;
                int code = http == null ? 0 : (int)http.StatusCode;
                keyBtn.Visible = code == 403;
                Say(code == 403 ? L.T("DeepL afviste nøglen. Ret den under \"DeepL-nøgle…\".", "DeepL refused the key. Correct it under \"DeepL key…\".")
                    : code == 456 ? L.T("Kvoten hos DeepL er brugt op for denne måned.", "The DeepL quota is used up for this month.")
                    : web != null && http == null ? L.T("Ingen forbindelse til DeepL. Tjek internetforbindelsen.", "No connection to DeepL. Check the internet connection.")
                    : L.T("Oversættelsen mislykkedes: ", "The translation failed: ") + ex.Message, true);
            }
        }

        private static string Call(string url, string key, string text, string target)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (var wc = new WebClient())
            {
                wc.Headers["Authorization"] = "DeepL-Auth-Key " + key;
                byte[] answer = wc.UploadValues(url + "/v2/translate",
                    new NameValueCollection { { "text", text }, { "target_lang", target } });
                // {"translations":[{"detected_source_language":"DA","text":"…"}]}
                Match m = Regex.Match(Encoding.UTF8.GetString(answer), @"""text""\s*:\s*""((?:[^""\\]|\\.)*)""");
                if (!m.Success) throw new FormatException(L.T("DeepL svarede uventet.", "DeepL gave an unexpected answer."));
                return Regex.Unescape(m.Groups[1].Value);
            }
        }
    }
}
