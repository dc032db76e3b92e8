using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Stavekontrol
{
    /// <summary>
    /// Forslagsboksen: den markerede tekst fra et andet program, tjekket og rettet her.
    /// Completed(tekst, true) saetter den ind igen; null = annulleret.
    /// </summary>
    public sealed class PopupForm : Form
    {
        private readonly TrayApp app;
        private readonly SpellTextBox box;
        private readonly Label status;
        private readonly Timer checkTimer;
        private readonly SuggestPopup list = new SuggestPopup();
        private readonly Point opened;
        private List<WordSpan> errors = new List<WordSpan>();
        private WordSpan listWord;
        // what Completed gets when the box closes; closing it any other way cancels
        private string result;
        private bool refocus = true;

        public event Action<string, bool> Completed;

        public PopupForm(TrayApp app, string text, Point mouse)
        {
            this.app = app;
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Stavr";
            Font = new Font("Segoe UI", 10F);
            Icon = app.AppIcon;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;
            TopMost = true;
            KeyPreview = true;
            StartPosition = FormStartPosition.Manual;
            MinimumSize = new Size(360, 200);

            var surface = new Panel { Name = "surface", Dock = DockStyle.Fill, Padding = new Padding(10, 8, 4, 8) };
            box = new SpellTextBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11F), Text = text };
            surface.Controls.Add(box);

            // bottom: mistakes on the left, buttons on the right
            var bar = new TableLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 2, Padding = new Padding(10, 6, 10, 8) };
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            status = new Label { Name = "sub", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            var tips = new ToolTip();
            var cancelBtn = new RoundButton { Text = L.T("Annullér", "Cancel"), Margin = new Padding(6, 0, 0, 0) };
            cancelBtn.Click += (s, e) => Close();
            var okBtn = new RoundButton { Text = L.T("Sæt ind", "Paste"), Margin = new Padding(6, 0, 0, 0) };
            tips.SetToolTip(okBtn, L.T("Erstat det markerede med den rettede tekst (Ctrl+Enter)", "Replace the selection with the corrected text (Ctrl+Enter)"));
            okBtn.Click += (s, e) => Finish();
            buttons.Controls.Add(cancelBtn);
            buttons.Controls.Add(okBtn);
            bar.Controls.Add(status, 0, 0);
            bar.Controls.Add(buttons, 1, 0);

            Controls.Add(surface);
            Controls.Add(bar);

            list.Picked += word =>
            {
                // the word must still be where the list found it
                if (listWord.End <= box.TextLength && box.Text.Substring(listWord.Start, listWord.Length) == listWord.Text)
                {
                    box.Select(listWord.Start, listWord.Length);
                    box.SelectedText = word;
                    box.Select(listWord.Start + word.Length, 0);
                }
                list.Hide();
                box.Focus();
            };
            list.AddWord += () =>
            {
                app.AddUserWord(listWord.Text);
                list.Hide();
                Recheck();
                box.Focus();
            };

            checkTimer = new Timer { Interval = 250 };
            checkTimer.Tick += (s, e) => { checkTimer.Stop(); Recheck(); };
            box.TextChanged += (s, e) => { list.Hide(); checkTimer.Stop(); checkTimer.Start(); };
            box.VScroll += (s, e) => list.Hide();
            // a click in a mistake offers its corrections
            box.MouseUp += (s, e) => { if (e.Button == MouseButtons.Left && box.SelectionLength == 0) ShowList(box.SelectionStart); };

            Size = new Size(520, 260);
            ResumeLayout(false);
            PerformLayout();
            Location = opened = app.BoxLocation(Size, mouse);
            Recheck();
            ApplyTheme();
        }

        public void ApplyTheme()
        {
            Theme.Apply(this);
            list.Invalidate();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.ApplyTitleBar(this);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Activate();
            NativeMethods.ForceForeground(Handle);
            box.Focus();
        }

        protected override void OnMove(EventArgs e) { base.OnMove(e); list.Hide(); }

        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            // only when no window of ours took the focus, i.e. another program did
            app.InvokeOnUi(() => { if (!IsDisposed && ActiveForm == null) { refocus = false; Close(); } });
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                if (list.Visible) list.Hide();
                else Close();
                return true;
            }
            if (keyData == (Keys.Control | Keys.Return))
            {
                Finish();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void Finish()
        {
            // back to the other program with Windows' line breaks, as Kopiér does
            result = box.Text.Replace("\n", "\r\n");
            Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            checkTimer.Dispose();
            list.Dispose();
            // moved by the user: the next box opens here
            if (app.Settings.PopupPlacement == "last" && Location != opened)
            {
                app.Settings.PopupX = Left;
                app.Settings.PopupY = Top;
                app.Settings.Save();
            }
            if (Completed != null) Completed(result, refocus);
        }

        private void Recheck()
        {
            var engine = app.CurrentEngine;
            if (engine == null) return;
            string text = box.Text;
            var errs = new List<WordSpan>();
            foreach (var w in Tokenizer.Words(text))
            {
                if (Tokenizer.ShouldCheck(w.Text, app.Settings.IgnoreUppercase) && !app.Ignored.Contains(w.Text)
                    && !Tokenizer.IsCorrect(engine, text, w)) errs.Add(w);
            }
            errors = errs;
            box.Errors = errs;
            status.Text = TrayApp.LanguageName(app.Settings.Language) + "  ·  " + (errs.Count == 0
                ? L.T("Ingen stavefejl ✓", "No spelling mistakes ✓")
                : errs.Count + (errs.Count == 1 ? L.T(" stavefejl", " spelling mistake") : L.T(" stavefejl", " spelling mistakes")));
        }

        // the correction list under the mistake at pos, as the main window shows it
        private void ShowList(int pos)
        {
            var engine = app.CurrentEngine;
            listWord = errors.Find(w => pos >= w.Start && pos <= w.End);
            if (engine == null || listWord.Text == null) { list.Hide(); return; }
            Point p = box.GetPositionFromCharIndex(listWord.Start);
            int lh = box.Font.Height;
            list.ShowItems(this, box.PointToScreen(new Point(p.X, p.Y + lh + 2)), lh, "",
                engine.Suggest(listWord.Text, 10).ConvertAll(x => x.Text), null, true);
            box.Focus(); // Mono gives a newly shown form the keys
        }
    }
}
