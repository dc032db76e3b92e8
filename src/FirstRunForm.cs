using System;
using System.Drawing;
using System.Windows.Forms;

namespace Stavekontrol
{
    /// <summary>Introduktionen ved første start: hvad programmet gør, og de vigtigste valg.</summary>
    public sealed class FirstRunForm : Form
    {
        private readonly TrayApp app;
        private readonly ComboBox langBox;
        private readonly CheckBox autoBox, startBox;

        public FirstRunForm(TrayApp app)
        {
            this.app = app;
            var s = app.Settings;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = L.T("Velkommen til Stavr", "Welcome to Stavr");
            Font = new Font("Segoe UI", 10F);
            Icon = app.AppIcon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var body = new FlowLayoutPanel
            {
                AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                Padding = new Padding(16, 14, 16, 14)
            };
            var title = Line(Text, null);
            title.Font = new Font(Font.FontFamily, 14F, FontStyle.Bold);
            body.Controls.Add(title);
            body.Controls.Add(Line(L.T(
                "• Skriv eller indsæt tekst i Stavr-vinduet. Stavefejl får en bølget linje, og et højreklik giver forslag.",
                "• Type or paste text in the Stavr window. Mistakes get a wavy underline, and a right-click gives suggestions."), null));
            body.Controls.Add(Line(L.T(
                "• Markér tekst i et andet program og tryk " + s.Hotkey + " for at stavekontrollere den.",
                "• Select text in another app and press " + s.Hotkey + " to check its spelling."), null));
            body.Controls.Add(Line(L.T(
                "• Forslag mens du skriver virker i alle programmer. " + s.PauseHotkey + " slår dem til og fra.",
                "• Suggestions while typing work in all apps. " + s.PauseHotkey + " turns them on and off."), null));
            body.Controls.Add(Line(L.T(
                "Indstillingerne ligger i settings.ini og dine egne ord i egne-ord.txt i mappen " + Settings.Folder + ".",
                "Settings are kept in settings.ini and your own words in egne-ord.txt in the folder " + Settings.Folder + "."), "sub"));

            var langRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 10, 0, 0) };
            langRow.Controls.Add(new Label { Text = L.T("Stavekontrol-sprog", "Spelling language"), AutoSize = true, Margin = new Padding(0, 7, 8, 0) });
            langBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160, Margin = new Padding(0, 3, 0, 0) };
            foreach (var l in TrayApp.Languages)
            {
                langBox.Items.Add(l.Value);
                if (l.Key == s.Language) langBox.SelectedIndex = langBox.Items.Count - 1;
            }
            langRow.Controls.Add(langBox);
            body.Controls.Add(langRow);
            autoBox = new CheckBox
            {
                Text = L.T("Forslag mens du skriver (alle programmer)", "Suggestions while typing (all apps)"),
                AutoSize = true, Checked = s.AutoSuggest, Margin = new Padding(0, 8, 0, 0)
            };
            startBox = new CheckBox
            {
                Text = L.T("Start med Windows", "Start with Windows"), AutoSize = true,
                Checked = Settings.StartWithWindows, Margin = new Padding(0, 4, 0, 0)
            };
            body.Controls.Add(autoBox);
            body.Controls.Add(startBox);

            var ok = new RoundButton { Text = L.T("Kom i gang", "Get started"), DialogResult = DialogResult.OK, Margin = new Padding(0, 14, 0, 0), Anchor = AnchorStyles.Right };
            body.Controls.Add(ok);
            Controls.Add(body);
            AcceptButton = ok;
        }

        private static Label Line(string text, string name)
        {
            return new Label { Text = text, Name = name, AutoSize = true, MaximumSize = new Size(480, 0), Margin = new Padding(0, 0, 0, 8) };
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Theme.Apply(this);
        }

        // Valgene gælder, uanset hvordan vinduet lukkes; TrayApp gemmer bagefter.
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            if (langBox.SelectedIndex >= 0) app.SetLanguage(TrayApp.Languages[langBox.SelectedIndex].Key);
            if (autoBox.Checked != app.Settings.AutoSuggest) app.ToggleAutoSuggest(false);
            if (startBox.Checked != Settings.StartWithWindows) Settings.StartWithWindows = startBox.Checked;
        }
    }
}
