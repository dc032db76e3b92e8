/*
 * A spell-checking text editor window that keeps running in the tray. Each edit restarts a 250 ms
 * debounce timer that calls Recheck, which stores the misspelled spans both in errors and on the
 * text box for drawing. The typing flag decides which popup path runs. While a word is being typed
 * or edited, popupTimer refreshes a completion list for the word at the caret. Otherwise a caret
 * move into a mistake offers corrections for it. popupStart, popupLength and popupWord tie the
 * visible list to one range of text, and a pick is applied only if that range still holds the same
 * word. An autocorrection made in BoxKeyPress is recorded in the auto* fields so that an immediate
 * Backspace in BoxKeyDown can revert it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Stavekontrol
{
    /// <summary>
    /// The main editor window. A user close hides it to the tray, and only CloseForReal ends it.
    /// </summary>
    public sealed class MainForm : Form
    {
        private readonly TrayApp app;
        private readonly SpellTextBox box;
        private readonly ComboBox langBox;
        private readonly CheckBox autoBox;
        private readonly Label status;
        private readonly Timer checkTimer;
        private readonly Timer popupTimer;
        private readonly SuggestPopup popup;
        private readonly TableLayoutPanel topBar;
        private readonly FlowLayoutPanel topLeft;
        private readonly FlowLayoutPanel topRight;
        /// <summary>
        /// Set while SyncFromSettings writes to the language and autocorrect controls, so their
        /// change handlers do not write the same values back to the app.
        /// </summary>
        private bool updatingLang;
        /// <summary>
        /// Set only by CloseForReal; while false, a close started by the user becomes a Hide.
        /// </summary>
        private bool allowClose;
        /// <summary>
        /// True while the user is adding or deleting letters. It makes TextChanged schedule a
        /// completion refresh and keeps SelectionChanged from offering a correction list.
        /// </summary>
        private bool typing;

        // inline popup: the replaceable word the current list belongs to
        private int popupStart = -1, popupLength;
        private string popupWord;
        // the last automatic fix — Backspace right after it undoes the change
        private int autoStart = -1;
        private string autoOriginal, autoFixed;
        /// <summary>
        /// Ordinal keys, so "Hus" and "hus" are cached apart. The whole cache is dropped when it
        /// grows past 500 entries or when InvalidateResults runs.
        /// </summary>
        private readonly Dictionary<string, List<SpellEngine.Suggestion>> sugCache =
            new Dictionary<string, List<SpellEngine.Suggestion>>(StringComparer.Ordinal);
        private readonly ContextMenuStrip boxMenu = new ContextMenuStrip();
        /// <summary>
        /// Replaced as a whole on each Recheck. Between an edit and the next recheck its spans can
        /// point at moved text, which is why ErrorAt and ReplaceWord re-check them.
        /// </summary>
        private List<WordSpan> errors = new List<WordSpan>();

        public MainForm(TrayApp app)
        {
            this.app = app;
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Stavr";
            Font = new Font("Segoe UI", 10F);
            Icon = app.AppIcon;
            MinimumSize = new Size(460, 280);
            KeyPreview = true;
            StartPosition = FormStartPosition.Manual;

            // ---- top bar: settings on the left, buttons on the right ----
            var bar = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, RowCount = 1,
                Padding = new Padding(10, 10, 10, 6)
            };
            // Column 0 sizes to the settings controls; column 1 takes the rest, so the
            // right-to-left button panel sits against the right edge.
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            var left = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            langBox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList, Width = 140,
                Margin = new Padding(0, 4, 12, 0)
            };
            // Items are added in TrayApp.Languages order, so a combo index maps directly to a
            // Languages entry.
            foreach (var l in TrayApp.Languages) langBox.Items.Add(l.Value);
            langBox.SelectedIndexChanged += (s, ev) =>
            {
                if (updatingLang || langBox.SelectedIndex < 0) return;
                app.SetLanguage(TrayApp.Languages[langBox.SelectedIndex].Key);
            };
            autoBox = new CheckBox
            {
                Text = L.T("Autokorrektur", "Autocorrect"), AutoSize = true, Margin = new Padding(0, 7, 12, 0)
            };
            autoBox.CheckedChanged += (s, ev) => { if (!updatingLang) app.SetAutoCorrect(autoBox.Checked); };
            left.Controls.Add(langBox);
            left.Controls.Add(autoBox);

            var right = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new Padding(0)
            };
            var tips = new ToolTip();
            var moreBtn = MakeButton("⋯", L.T("Flere indstillinger", "More settings"), tips);
            // Opens the app's shared menu just below the button.
            moreBtn.Click += (s, ev) => app.Menu.Show(moreBtn, new Point(0, moreBtn.Height));
            var clearBtn = MakeButton(L.T("Ryd", "Clear"), L.T("Ryd teksten", "Clear the text"), tips);
            clearBtn.Click += (s, ev) => { box.Clear(); box.Focus(); };
            var copyBtn = MakeButton(L.T("Kopiér", "Copy"), L.T("Kopiér hele teksten (Ctrl+Shift+C)", "Copy all text (Ctrl+Shift+C)"), tips);
            copyBtn.Click += (s, ev) => CopyAll();
            var deeplBtn = MakeButton(L.T("Oversæt", "Translate"), L.T("Oversæt teksten (eller det markerede) med DeepL", "Translate the text (or the selection) with DeepL"), tips);
            deeplBtn.Click += (s, ev) => Translate();
            var dictateBtn = MakeButton(L.T("🎤 Indtal", "🎤 Dictate"), L.T("Indtal tekst med Windows' stemmeskrivning (Win+H)", "Dictate with Windows voice typing (Win+H)"), tips);
            dictateBtn.Click += (s, ev) => StartDictation();
            // right-to-left order: dictate, translate, copy, clear, more
            right.Controls.Add(moreBtn);
            right.Controls.Add(clearBtn);
            right.Controls.Add(copyBtn);
            right.Controls.Add(deeplBtn);
            right.Controls.Add(dictateBtn);

            bar.Controls.Add(left, 0, 0);
            bar.Controls.Add(right, 1, 0);
            // Kept so OnLoad can measure the bar's preferred width.
            topBar = bar;
            topLeft = left;
            topRight = right;

            // ---- editor area: one centred surface ----
            var surface = new Panel { Name = "surface", Dock = DockStyle.Fill, Padding = new Padding(10, 8, 4, 8) };
            var center = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 0, 10, 0) };
            box = new SpellTextBox
            {
                Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11F)
            };
            surface.Controls.Add(box);
            center.Controls.Add(surface);

            status = new Label
            {
                Name = "sub", Dock = DockStyle.Bottom, AutoSize = false, Height = 30,
                Padding = new Padding(10, 0, 10, 0), TextAlign = ContentAlignment.MiddleLeft
            };

            // The Fill panel is added first. WinForms docks the last-added control first, so the
            // top bar and the status label claim their space and the editor gets what is left.
            Controls.Add(center);
            Controls.Add(status);
            Controls.Add(bar);

            popup = new SuggestPopup();
            popup.Picked += OnPopupPicked;
            // Adds the word the list belongs to, not the current caret word, then closes the list
            // and returns focus to the editor.
            popup.AddWord += () =>
            {
                if (popupWord != null) app.AddUserWord(popupWord);
                HidePopup();
                box.Focus();
            };

            checkTimer = new Timer { Interval = 250 }; // debounce while typing
            checkTimer.Tick += (s, ev) => { checkTimer.Stop(); Recheck(); };
            popupTimer = new Timer { Interval = 60 };
            popupTimer.Tick += (s, ev) => { popupTimer.Stop(); UpdatePopupTyping(); };
            // Stop then Start restarts the 250 ms countdown, so a check runs only after a pause in
            // typing; continuous typing postpones it.
            box.TextChanged += (s, ev) =>
            {
                checkTimer.Stop();
                checkTimer.Start();
                // keep chasing the caret (cursor jumps, fast typing) only while
                // the word being typed already has a list
                if (typing)
                {
                    popupTimer.Stop();
                    popupTimer.Start();
                }
            };
            // a cursor click lands inside a mistake — offer its corrections
            box.SelectionChanged += (s, ev) => { if (!typing) UpdatePopupForCaret(); };
            box.KeyDown += BoxKeyDown;
            box.KeyPress += BoxKeyPress; // after KeyDown, so Ctrl+V re-inserts as text
            box.MouseUp += BoxMouseUp;
            // Scrolling moves the word away from the popup's screen position, so the list is
            // dropped.
            box.VScroll += (s, ev) => HidePopup();

            Size = new Size(860, 480);
            ResumeLayout(false);
            PerformLayout();

            // restore the last size/position, clamped onto a visible screen
            if (app.Settings.WindowW > 0)
            {
                var r = new Rectangle(app.Settings.WindowX, app.Settings.WindowY,
                    app.Settings.WindowW, app.Settings.WindowH);
                if (Screen.FromRectangle(r).WorkingArea.IntersectsWith(r)) Bounds = r;
                else CenterOnScreen();
            }
            else CenterOnScreen();

            // Runs after all controls exist; it sets them to the stored language and autocorrect
            // state with their handlers muted.
            SyncFromSettings();
            ApplyTheme();
        }

        private void CenterOnScreen()
        {
            // Centres on the screen under the mouse pointer. For example, on a 1920 px wide
            // working area at x=0, an 860 px window gets Left = (1920 - 860) / 2 = 530.
            var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + (wa.Height - Height) / 2);
        }

        /// <summary>
        /// Creates a top-bar button with a 6 px left gap and registers its tooltip on the shared
        /// ToolTip.
        /// </summary>
        private static RoundButton MakeButton(string text, string tooltip, ToolTip tip)
        {
            var b = new RoundButton { Text = text, Margin = new Padding(6, 0, 0, 0) };
            tip.SetToolTip(b, tooltip);
            return b;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The title bar styling needs a native window handle, which first exists here.
            Theme.ApplyTitleBar(this);
        }

        /// <summary>
        /// Raises the minimum width so the settings and buttons never overlap. The width is the bar
        /// padding plus both panels' preferred widths, plus a 24 px gap scaled by DPI (36 px at 144
        /// DPI), plus the border width found as Width minus ClientSize.Width.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // never allow a window so narrow that the buttons overlap each other
            int chrome = Width - ClientSize.Width;
            int need = topBar.Padding.Horizontal + topLeft.PreferredSize.Width + topRight.PreferredSize.Width
                + (int)Math.Round(24 * CurrentAutoScaleDimensions.Width / 96F) + chrome;
            MinimumSize = new Size(need, MinimumSize.Height);
            if (Width < need) Width = need;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            ApplyTheme(); // retry once the native title bar exists
        }

        /// <summary>
        /// The popup sits at fixed screen coordinates, so it is hidden whenever the form loses
        /// activation, moves or resizes.
        /// </summary>
        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            HidePopup();
        }

        protected override void OnMove(EventArgs e) { base.OnMove(e); HidePopup(); }
        protected override void OnResize(EventArgs e) { base.OnResize(e); HidePopup(); }

        /// <summary>
        /// Re-colours the form, the editor, the context menu and the popup, and repaints the last
        /// two so new colours show at once.
        /// </summary>
        public void ApplyTheme()
        {
            Theme.Apply(this);
            box.BackColor = Theme.Surface;
            box.ForeColor = Theme.Text;
            Theme.ApplyMenu(boxMenu);
            box.Invalidate();
            popup.Invalidate();
        }

        public void SyncFromSettings()
        {
            updatingLang = true;
            // If the stored language is not in the list, SelectedIndex is left as it was.
            for (int i = 0; i < TrayApp.Languages.Count; i++)
            {
                if (TrayApp.Languages[i].Key == app.Settings.Language) langBox.SelectedIndex = i;
            }
            autoBox.Checked = app.Settings.AutoCorrect;
            updatingLang = false;
        }

        /// <summary>
        /// Brings the window up from hidden or minimized, then puts the caret in the editor.
        /// </summary>
        public void ShowAndFocus()
        {
            // still shown: a global hotkey means "switch me to the other window"
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            NativeMethods.ForceForeground(Handle);
            box.Focus();
        }

        public string EditorText
        {
            get { return box.Text; }
            // Null is stored as an empty string.
            set { box.Text = value ?? ""; }
        }

        /// <summary>
        /// The bounds are saved only in the Normal state, so a minimized or maximized size never
        /// replaces the restore size. They are saved on every close, including one that only hides.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            HidePopup();
            // remember the window size/position
            if (WindowState == FormWindowState.Normal)
            {
                app.Settings.WindowX = Left;
                app.Settings.WindowY = Top;
                app.Settings.WindowW = Width;
                app.Settings.WindowH = Height;
                app.Settings.Save();
            }
            // Only a close started by the user is turned into a hide; other close reasons, and any
            // close after CloseForReal, go through.
            if (!allowClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true; // keep running in the tray
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// The popup is not in the form's Controls, so closing the form does not dispose it; it is
        /// disposed here after the close.
        /// </summary>
        public void CloseForReal()
        {
            allowClose = true;
            Close();
            popup.Dispose();
        }

        /// <summary>
        /// Escape first closes an open list, and only with no list hides the window. Up, Left,
        /// Right and Return go to the popup only when it has a selected row; otherwise they keep
        /// moving the caret in the editor.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                if (popup.Visible) HidePopup();
                else Hide();
                return true;
            }
            if (popup.Visible)
            {
                // Down from the prefix row drops into the suggestions
                if (keyData == Keys.Down && popup.MoveSelection(1)) return true;
                if (popup.HasSelection)
                {
                    if (keyData == Keys.Up) { popup.MoveSelection(-1); return true; }
                    if (keyData == Keys.Left) { popup.SwitchColumn(-1); return true; }
                    if (keyData == Keys.Right) { popup.SwitchColumn(1); return true; }
                    if (keyData == Keys.Return) { popup.PickSelected(); return true; }
                }
            }
            if (keyData == (Keys.C | Keys.Shift | Keys.Control))
            {
                CopyAll();
                return true;
            }
            // Ctrl+1..9 (and Ctrl+0) pick a suggestion straight from the keyboard
            Keys k = keyData & Keys.KeyCode;
            if ((keyData & Keys.Modifiers) == Keys.Control && ((k >= Keys.D0 && k <= Keys.D9) || (k >= Keys.NumPad0 && k <= Keys.NumPad9)))
            {
                // Numpad codes lie above the digit-row codes, so k >= NumPad0 tells the two ranges
                // apart. For example, NumPad3 gives n = 3 and then index 2.
                int n = k >= Keys.NumPad0 ? (int)k - (int)Keys.NumPad0 : (int)k - (int)Keys.D0;
                popup.PickLeft(n == 0 ? 9 : n - 1);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Focuses the editor, then after 120 ms sends Win+H if focus is still inside this form. A
        /// one-shot timer that disposes itself gives focus time to settle first.
        /// </summary>
        private void StartDictation()
        {
            Activate();
            box.Focus();
            var t = new Timer { Interval = 120 };
            t.Tick += (s, ev) =>
            {
                t.Stop();
                t.Dispose();
                if (ContainsFocus) NativeMethods.SendWinH();
            };
            t.Start();
        }

        /// <summary>
        /// Translates the selection if there is one, else the whole text, in a modeless dialog. The
        /// selection bounds are captured now, because the user can keep editing while the dialog is
        /// open.
        /// </summary>
        private void Translate()
        {
            HidePopup();
            if (!app.EnsureDeepLKey(this)) return;
            bool hasSel = box.SelectionLength > 0;
            int selStart = box.SelectionStart, selLen = box.SelectionLength;
            string source = hasSel ? box.SelectedText : box.Text;
            if (source.Trim().Length == 0)
            {
                status.Text = L.T("Der er ingen tekst at oversætte", "There is no text to translate");
                return;
            }
            var form = new TranslateForm(app, source);
            form.Replace += translated =>
            {
                // The old selection is restored only if it still fits in the text; if the text has
                // shrunk past it, the whole text is replaced instead.
                if (hasSel && selStart + selLen <= box.TextLength) box.Select(selStart, selLen);
                else box.SelectAll();
                // CRLF is cut to bare LF, the same as on paste.
                box.SelectedText = translated.Replace("\r\n", "\n");
                box.Focus();
            };
            // keep the editor window visible, just move focus to the dialog
            form.Show(this);
        }

        /// <summary>
        /// Copies the whole text with LF widened to CRLF for other programs. The clipboard call
        /// retries 5 times at 50 ms intervals. Any failure is swallowed and leaves the status line
        /// unchanged.
        /// </summary>
        private void CopyAll()
        {
            if (box.TextLength == 0) return;
            try
            {
                Clipboard.SetDataObject(box.Text.Replace("\n", "\r\n"),
                    true /* survive exit — Ctrl+V in other apps keeps working */, 5, 50);
                status.Text = L.T("Teksten er kopieret", "The text has been copied");
            }
            catch { }
        }

        /// <summary>
        /// Drops cached suggestions, which depend on the dictionary in use, and marks the text
        /// again.
        /// </summary>
        public void InvalidateResults()
        {
            sugCache.Clear();
            Recheck();
        }

        /// <summary>
        /// With no engine loaded, only the status changes and the previous errors stay marked.
        /// Otherwise every word is tested unless Tokenizer.ShouldCheck rejects it or it is in the
        /// ignore list. The result goes to errors, used for lookups, and to box.Errors, used for
        /// drawing.
        /// </summary>
        public void Recheck()
        {
            var engine = app.CurrentEngine;
            if (engine == null)
            {
                status.Text = L.T("Indlæser ordbog…", "Loading dictionary…");
                return;
            }
            string text = box.Text;
            var words = Tokenizer.Words(text);
            var errs = new List<WordSpan>();
            foreach (var w in words)
            {
                if (!Tokenizer.ShouldCheck(w.Text, app.Settings.IgnoreUppercase)) continue;
                if (app.Ignored.Contains(w.Text)) continue;
                // The whole text is passed along with the span, so the check can look at the
                // word's surroundings.
                if (!Tokenizer.IsCorrect(engine, text, w)) errs.Add(w);
            }
            errors = errs;
            box.Errors = errs;

            string lang = TrayApp.LanguageName(app.Settings.Language);
            const string sep = "  ·  ";
            if (text.Trim().Length == 0)
            {
                status.Text = lang + sep + L.T("Skriv eller indsæt tekst", "Type or paste text")
                    + sep + L.T("Genvej i andre programmer: ", "Shortcut in other apps: ") + app.Settings.Hotkey;
            }
            else if (errs.Count == 0)
            {
                status.Text = lang + sep + L.T("Ingen stavefejl ✓", "No spelling mistakes ✓")
                    + sep + words.Count + L.T(" ord", " words");
            }
            else
            {
                // Danish uses the same word for one and many mistakes, while English adds an s.
                status.Text = lang + sep + errs.Count + (errs.Count == 1
                    ? L.T(" stavefejl", " spelling mistake") : L.T(" stavefejl", " spelling mistakes"))
                    + sep + words.Count + L.T(" ord", " words");
            }
        }

        /// <summary>
        /// Returns the first marked mistake that covers pos and still matches the text, or null.
        /// </summary>
        private WordSpan? ErrorAt(int pos)
        {
            foreach (var w in errors)
            {
                // Both ends are inclusive, so a caret sitting just after the last letter still
                // counts as inside the mistake. A span that an edit has left stale (the word there
                // was just replaced, the recheck not run yet) no longer counts.
                if (pos >= w.Start && pos <= w.End && w.End <= box.TextLength && box.Text.Substring(w.Start, w.Length) == w.Text) return w;
            }
            return null;
        }

        /// <summary>
        /// Memoises up to 10 suggestions per exact word string. Without an engine the result is an
        /// empty list, and that empty list is cached too.
        /// </summary>
        private List<SpellEngine.Suggestion> SuggestionsFor(string word)
        {
            List<SpellEngine.Suggestion> cached;
            if (sugCache.TryGetValue(word, out cached)) return cached;
            var engine = app.CurrentEngine;
            var sugs = engine == null ? new List<SpellEngine.Suggestion>() : engine.Suggest(word, 10);
            // The cache is cleared all at once rather than evicting single entries, so it holds at
            // most about 500 words.
            if (sugCache.Count > 500) sugCache.Clear(); // keep memory flat while typing
            sugCache[word] = sugs;
            return sugs;
        }

        private static List<string> Texts(List<SpellEngine.Suggestion> s)
        {
            var r = new List<string>(s.Count);
            foreach (var x in s) r.Add(x.Text);
            return r;
        }

        /// <summary>
        /// Replaces a span chosen from the context menu and puts the caret right after the new
        /// text. It does nothing if the span now runs past the end of the text.
        /// </summary>
        private void ReplaceWord(WordSpan w, string replacement)
        {
            if (w.End > box.TextLength) return;
            box.Select(w.Start, w.Length);
            box.SelectedText = replacement;
            box.Select(w.Start + replacement.Length, 0);
            box.Focus();
        }

        /// <summary>
        /// Letters, straight and curly apostrophes and hyphens count as part of a word; digits do
        /// not.
        /// </summary>
        private static bool IsWordChar(char c)
        {
            return char.IsLetter(c) || c == '\'' || c == '’' || c == '-';
        }

        private void HidePopup()
        {
            // Move and resize events raised while the constructor is still setting sizes arrive
            // before popup is assigned, hence the null check.
            if (popup != null && popup.Visible) popup.Hide();
            popupStart = -1;
        }

        // "the list belongs to the word being typed"
        private void UpdatePopupTyping()
        {
            typing = false;
            var engine = app.CurrentEngine;
            // No list is shown with a selection, without focus, or before the dictionary has
            // loaded.
            if (engine == null || !ContainsFocus || box.SelectionLength > 0)
            {
                HidePopup();
                return;
            }
            string text = box.Text;
            int caret = box.SelectionStart;
            if (caret > text.Length) { HidePopup(); return; }

            // Trace for "det 'alm" with the caret at 8: start walks back to 4, the apostrophe,
            // then steps past it to 5; end stays at 8; the prefix is "alm".
            int start = caret;
            while (start > 0 && IsWordChar(text[start - 1])) start--;
            while (start < caret && !char.IsLetter(text[start])) start++; // drop the apostrophe
            int end = caret;
            while (end < text.Length && IsWordChar(text[end])) end++;
            string prefix = text.Substring(start, caret - start); // as typed
            // At least two letters are needed. A digit right before the word, as in "3dk", means
            // it is not a plain word.
            if (prefix.Length < 2 || (start > 0 && char.IsDigit(text[start - 1])))
            {
                HidePopup();
                return;
            }

            // completions: "alm" → almindelig, almindeligt, almindeligvis …
            var common = engine.CompleteCommon(prefix, 50);
            // Long completions must have at least max(8, prefix + 4) letters: 8 for "alm", 12 for
            // an 8-letter prefix.
            var longer = engine.CompleteLong(prefix, Math.Max(8, prefix.Length + 4), 50, common);

            bool correction = false;
            if (common.Count == 0 && longer.Count == 0)
            {
                // nothing starts with it — is it spelled wrong?
                if (prefix.Length < 3 || engine.IsCorrect(prefix)) { HidePopup(); return; }
                common = Texts(SuggestionsFor(prefix));
                correction = true;
            }
            if (!correction && longer.Count == 0 && common.Count == 1
                && string.Equals(common[0], prefix, StringComparison.OrdinalIgnoreCase))
            {
                HidePopup();
                return; // the prefix is already a whole dictionary word
            }

            // The range to replace runs from the word start to the word end, including letters
            // after the caret, while the prefix row shows only what was typed before it.
            ShowPopup(start, end - start, text.Substring(start, end - start), prefix, common, longer, correction);
        }

        // cursor click on a mistake: prefix row + "did you mean"
        private void UpdatePopupForCaret()
        {
            if (box.SelectionLength > 0 || !ContainsFocus) { HidePopup(); return; }
            WordSpan? w = ErrorAt(box.SelectionStart);
            if (w == null)
            {
                HidePopup();
                return;
            }
            var ws = w.Value;
            // Caret moves inside the same mistake keep the current list instead of rebuilding it.
            if (popup.Visible && popupStart == ws.Start && popup.IsCorrection) return; // unchanged
            var sugs = Texts(SuggestionsFor(ws.Text));
            if (sugs.Count == 0) { HidePopup(); return; }
            // An empty prefix and no long column make this a plain suggestion list.
            ShowPopup(ws.Start, ws.Length, ws.Text, "", sugs, null, true);
        }

        // under the word, right below the caret
        private void ShowPopup(int start, int length, string word, string prefix,
            List<string> common, List<string> longer, bool correction)
        {
            popupStart = start;
            popupLength = length;
            popupWord = word;
            Point p = box.GetPositionFromCharIndex(start);
            int lh = box.Font.Height;
            Point screen = box.PointToScreen(new Point(p.X, p.Y + lh + 2));
            popup.ShowItems(this, screen, lh, prefix, common, longer, correction); box.Focus();
        }

        // arrow-key or mouse pick → replace the word in the text
        private void OnPopupPicked(string word)
        {
            if (popupStart < 0) return;
            string text = box.Text;
            int start = popupStart, len = popupLength;
            // the stored position must still point at the same word
            if (start + len > text.Length || text.Substring(start, len) != popupWord)
            {
                HidePopup();
                return;
            }
            bool isPrefix = !popup.IsCorrection;
            string replacement = word;
            // A completion gets a trailing space unless whitespace or punctuation already follows
            // it. For example, "alm" at the end of the text becomes "almindelig " with the caret
            // after the space.
            if (isPrefix)
            {
                int after = start + len;
                bool needsSpace = after >= text.Length
                    || (!char.IsWhiteSpace(text[after]) && !char.IsPunctuation(text[after]));
                if (needsSpace) replacement += " ";
            }
            HidePopup();
            typing = false; // caret now sits after a word — no new list
            box.Select(start, len);
            box.SelectedText = replacement;
            // a completion next to existing whitespace → land after that space
            int caret = start + replacement.Length;
            // Trace for "alm vej" picking "almindelig": the next character is a space, so none is
            // added, the caret lands at 10, and it then steps over the existing space to 11.
            if (isPrefix && replacement == word && caret < box.TextLength && char.IsWhiteSpace(box.Text[caret])) caret++;
            box.Select(caret, 0);
            box.Focus();
        }

        /// <summary>
        /// Characters that end a word for autocorrect and close the popup; Enter arrives as '\r'.
        /// Tab and '\n' are not in the set.
        /// </summary>
        private static bool IsSeparator(char c)
        {
            return c == ' ' || c == '.' || c == ',' || c == '!' || c == '?' ||
                   c == ';' || c == ':' || c == '\r' || c == ')';
        }

        /// <summary>
        /// Runs before KeyPress and before the character reaches the text. It handles plain-text
        /// paste and the autocorrect undo, and it updates the typing flag.
        /// </summary>
        private void BoxKeyDown(object sender, KeyEventArgs e)
        {
            // paste as plain text so nothing turns rich in the editor
            if ((e.Control && e.KeyCode == Keys.V) || (e.Shift && e.KeyCode == Keys.Insert))
            {
                // Suppressing the key press stops the control's own paste, so only the converted
                // text is inserted.
                e.SuppressKeyPress = true;
                e.Handled = true;
                HidePopup(); // bypasses ProcessCmdKey, so retire an open list
                try
                {
                    if (Clipboard.ContainsText())
                        box.SelectedText = Clipboard.GetText().Replace("\r\n", "\n");
                }
                catch { }
                return;
            }
            // The caret must sit right after the fixed word and the separator typed after it. For
            // example, "teh " became "the ", so autoStart = 0, autoFixed.Length = 3 and the caret
            // is at 4.
            if (e.KeyCode == Keys.Back && autoStart >= 0 && box.SelectionLength == 0
                && box.SelectionStart == autoStart + autoFixed.Length + 1)
            {
                e.SuppressKeyPress = true; // before TextChanged, so the popup stays down
                e.Handled = true;
                // Selects the fixed word together with its separator, so the undo also removes
                // that separator: "the " becomes "teh".
                box.Select(autoStart, autoFixed.Length + 1);
                box.SelectedText = autoOriginal;
                // Adding the original to the ignore list means the next separator will not fix it
                // again.
                app.Ignored.Add(autoOriginal); // leave this one alone from now on
                autoStart = -1;
                return;
            }
            // Backspace/Delete mean the user is editing a word they are fixing;
            // any movement or pick key means they are done.
            if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete)
                typing = true;
            else if (e.KeyCode != Keys.ShiftKey && e.KeyCode != Keys.ControlKey && e.KeyCode != Keys.Menu)
                typing = false;
            // Shift and Ctrl alone keep the undo chance; any other key, Alt included, ends it.
            if (e.KeyCode != Keys.ShiftKey && e.KeyCode != Keys.ControlKey) autoStart = -1;
        }

        /// <summary>
        /// Runs before the typed character is inserted, so an autocorrection made here lands in
        /// front of the separator the control adds afterwards.
        /// </summary>
        private void BoxKeyPress(object sender, KeyPressEventArgs e)
        {
            // Word characters start typing mode, so the TextChanged that follows schedules a
            // completion refresh.
            if (char.IsLetter(e.KeyChar) || e.KeyChar == '\'' || e.KeyChar == '-')
            {
                typing = true; // the word regroups around the caret
                return;
            }
            // anything that ends a token retires the popup — a correction offer
            // must not live on while we select new text or type more
            if (IsSeparator(e.KeyChar)) HidePopup();
            // Autocorrect runs only when it is enabled, on a separator key, with no selection.
            if (!app.Settings.AutoCorrect || !IsSeparator(e.KeyChar)) return;
            if (box.SelectionLength != 0) return;

            var engine = app.CurrentEngine;
            if (engine == null) return;

            // the word left of the caret, on the current line
            int caret = box.SelectionStart;
            int line = box.GetLineFromCharIndex(caret);
            int lineStart = box.GetFirstCharIndexFromLine(line);
            // Only the current line up to the caret is read, and lines longer than 2000 characters
            // before the caret are skipped.
            if (lineStart < 0 || caret - lineStart > 2000) return;
            string lineText = box.Text.Substring(lineStart, caret - lineStart);
            int end = lineText.Length;
            while (end > 0 && (char.IsLetter(lineText[end - 1]) || lineText[end - 1] == '\'' || lineText[end - 1] == '-')) end--;
            int start = end;
            while (start < lineText.Length && !char.IsLetter(lineText[start])) start++; // drop any apostrophe
            // No letter before the caret, for example after "--", means there is no word to fix.
            if (start >= lineText.Length) return;
            if (start > 0 && (char.IsDigit(lineText[start - 1]) || lineText[start - 1] == '@'
                || lineText[start - 1] == '/' || lineText[start - 1] == '.')) return; // e.g. 3d6 or an e-mail address

            // The word runs from its first letter up to the caret.
            string word = lineText.Substring(start);
            if (!Tokenizer.ShouldCheck(word, app.Settings.IgnoreUppercase) || app.Ignored.Contains(word)) return;
            if (engine.IsCorrect(word)) return;

            // Null means the engine has no automatic fix for this word.
            string fix = engine.AutoCorrection(word);
            if (fix == null) return;
            int pos = lineStart + start;
            box.Select(pos, word.Length);
            box.SelectedText = fix;
            // Remembers where the fix went and what it replaced, for the Backspace undo in
            // BoxKeyDown.
            autoStart = pos;
            autoOriginal = word;
            autoFixed = fix;
            status.Text = L.T("Rettet: ", "Corrected: ") + word + " → " + fix + L.T("  (Backspace fortryder)", "  (Backspace undoes)");
        }

        /// <summary>
        /// Builds the right-click menu anew on each click. Over a mistake it lists up to 6
        /// suggestions plus add and ignore entries, and then the usual edit commands.
        /// </summary>
        private void BoxMouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right) return;
            HidePopup();
            int pos = box.GetCharIndexFromPosition(e.Location);
            // ws is a copy of the span taken at click time, so the menu items act on that span
            // even if errors is replaced before a click; ReplaceWord only checks that the span
            // still fits.
            WordSpan? w = ErrorAt(pos);

            boxMenu.Items.Clear();
            if (w != null)
            {
                var ws = w.Value;
                var sugs = SuggestionsFor(ws.Text);
                int n = 0;
                foreach (var sug in sugs)
                {
                    // n runs from 0 to 5 before the break, so at most 6 suggestions are shown.
                    if (n++ >= 6) break;
                    string txt = sug.Text;
                    var item = new ToolStripMenuItem(txt);
                    item.Font = new Font(boxMenu.Font, FontStyle.Bold);
                    item.Click += (s, ev) => ReplaceWord(ws, txt);
                    boxMenu.Items.Add(item);
                }
                if (sugs.Count == 0)
                {
                    var none = new ToolStripMenuItem(L.T("(ingen forslag)", "(no suggestions)"));
                    none.Enabled = false;
                    boxMenu.Items.Add(none);
                }
                boxMenu.Items.Add(new ToolStripSeparator());
                var add = new ToolStripMenuItem(L.T("Tilføj «" + ws.Text + "» til ordbogen", "Add “" + ws.Text + "” to dictionary"));
                add.Click += (s, ev) => app.AddUserWord(ws.Text);
                boxMenu.Items.Add(add);
                var ignore = new ToolStripMenuItem(L.T("Ignorer «" + ws.Text + "»", "Ignore “" + ws.Text + "”"));
                // Rechecking at once removes the mark from every occurrence of the ignored word.
                ignore.Click += (s, ev) => { app.Ignored.Add(ws.Text); Recheck(); };
                boxMenu.Items.Add(ignore);
                boxMenu.Items.Add(new ToolStripSeparator());
            }

            var cut = new ToolStripMenuItem(L.T("Klip", "Cut"), null, (s, ev) => box.Cut());
            // Cut and Copy are enabled only when text is selected.
            cut.Enabled = box.SelectionLength > 0;
            var copy = new ToolStripMenuItem(L.T("Kopiér", "Copy"), null, (s, ev) => box.Copy());
            copy.Enabled = box.SelectionLength > 0;
            // Paste uses the same CRLF-to-LF conversion as Ctrl+V and swallows clipboard failures.
            var paste = new ToolStripMenuItem(L.T("Sæt ind", "Paste"), null, (s, ev) =>
            {
                try
                {
                    if (Clipboard.ContainsText())
                        box.SelectedText = Clipboard.GetText().Replace("\r\n", "\n");
                }
                catch { }
            });
            var all = new ToolStripMenuItem(L.T("Markér alt", "Select all"), null, (s, ev) => box.SelectAll());
            boxMenu.Items.Add(cut);
            boxMenu.Items.Add(copy);
            boxMenu.Items.Add(paste);
            boxMenu.Items.Add(all);

            // The theme is applied again because all the menu items were just created.
            Theme.ApplyMenu(boxMenu);
            boxMenu.Show(box, e.Location);
        }
    }
}
