using System;
using System.Drawing;
using System.Windows.Forms;

namespace Stavekontrol
{
    /// <summary>DeepL-nøglen og hvilken engelsk dansk oversættes til.</summary>
    public sealed class DeepLForm : Form
    {
        public DeepLForm(TrayApp app)
        {
            Text = L.T("Oversættelse (DeepL)", "Translation (DeepL)");
            Font = new Font("Segoe UI", 10F);
            Icon = app.AppIcon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var key = new TextBox { Text = app.Settings.DeepLKey, UseSystemPasswordChar = true, Width = 380, Margin = new Padding(0, 2, 0, 12) };
            var gb = new RadioButton { Text = L.T("Britisk engelsk (EN-GB)", "British English (EN-GB)"), AutoSize = true };
            var us = new RadioButton { Text = L.T("Amerikansk engelsk (EN-US)", "American English (EN-US)"), AutoSize = true, Margin = new Padding(3, 3, 3, 12) };
            (app.Settings.TranslateEnglish == "EN-US" ? us : gb).Checked = true;
            var ok = new RoundButton { Text = "OK", DialogResult = DialogResult.OK, Margin = new Padding(0) };
            var cancel = new RoundButton { Text = L.T("Annuller", "Cancel"), DialogResult = DialogResult.Cancel, Margin = new Padding(6, 0, 0, 0) };
            ok.Click += (s, e) =>
            {
                // en tom nøgle er tilladt og sletter den gemte
                app.Settings.DeepLKey = key.Text.Trim();
                app.Settings.TranslateEnglish = us.Checked ? "EN-US" : "EN-GB";
                app.Settings.Save();
            };
            AcceptButton = ok;
            CancelButton = cancel;

            var buttons = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right, Margin = new Padding(0, 12, 0, 0) };
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            var table = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Padding = new Padding(16) };
            table.Controls.Add(new Label { Text = L.T("DeepL API-nøgle:", "DeepL API key:"), AutoSize = true });
            table.Controls.Add(key);
            table.Controls.Add(new Label { Text = L.T("Dansk oversættes til:", "Danish is translated into:"), AutoSize = true });
            table.Controls.Add(gb);
            table.Controls.Add(us);
            table.Controls.Add(new Label
            {
                Name = "sub", AutoSize = true, MaximumSize = new Size(380, 0),
                Text = L.T("En gratis nøgle får du med en DeepL API Free-konto på deepl.com/pro-api.",
                    "Get a free key with a DeepL API Free account at deepl.com/pro-api.")
            });
            table.Controls.Add(buttons);
            Controls.Add(table);
            Theme.Apply(this);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.ApplyTitleBar(this);
        }
    }
}
