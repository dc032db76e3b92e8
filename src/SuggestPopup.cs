/*
 * Shows typing suggestions in a borderless popup that never takes focus: a left column of common
 * words numbered 1 to 0, and an optional right column of longer words, each paged ten rows at a
 * time. ShowItems and ShowItemsPlaced both pass through Prepare, which resets paging, hover and
 * keyboard selection, reads the screen scale and sizes the form before it is placed. Keyboard
 * methods called from outside and the mouse handlers share the same page and selection fields. A
 * chosen word is reported through Picked, and the dictionary link shown in correction mode raises
 * AddWord. Every layout rectangle is recomputed from the scale and the current pages, so painting
 * and hit testing always agree.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Stavekontrol
{
    /// <summary>
    /// Forslagspopup: to kolonner med ti ord pr. side ved siden af hinanden
    /// (almindelige og laengere ord). Taster 1-0 for venstre kolonne.
    /// Vises uden fokus, saa teksten ikke mister markeringen.
    /// </summary>
    public sealed class SuggestPopup : Form
    {
        /// <summary>
        /// This is the number of rows per page in each column, and it matches the ten digit keys
        /// used by PickLeft.
        /// </summary>
        const int PageSize = 10;

        List<string> left = new List<string>();
        List<string> right = new List<string>();
        string prefix = "";
        bool correction;

        int leftPage, rightPage;
        /// <summary>
        /// -1 means no row is under the mouse.
        /// </summary>
        int hoverCol = -1, hoverRow = -1;
        /// <summary>
        /// Holds one of "lp", "ln", "rp", "rn" or "add", or null, as set by OnMouseMove;
        /// OnMouseClick and the painting code both act on it.
        /// </summary>
        string hoverButton;

        // tastaturnavigation: markeret kolonne og indeks
        int selCol = -1, selIndex = -1;

        /// <summary>
        /// Receives the chosen word from a click, PickSelected or PickLeft.
        /// </summary>
        public event Action<string> Picked;
        public event MethodInvoker AddWord;

        readonly Font font, bold, small;
        /// <summary>
        /// Prepare sets this to horizontal DPI / 96; at 144 DPI it is 1.5, so every Px size grows
        /// by half.
        /// </summary>
        float f = 1f; // skaleringsfaktor for den aktuelle skaerm

        public SuggestPopup()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            font = new Font("Segoe UI", 10.5f);
            bold = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            small = new Font("Segoe UI", 8.5f);
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Together with ShowWithoutActivation and the WM_MOUSEACTIVATE handling, these
                // styles keep the popup from ever becoming the active window. The tool-window
                // style also keeps it out of Alt+Tab.
                cp.ExStyle |= NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TOOLWINDOW;
                cp.ClassStyle |= NativeMethods.CS_DROPSHADOW;
                return cp;
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == NativeMethods.WM_MOUSEACTIVATE)
            {
                // Answering MA_NOACTIVATE stops a click from activating the popup, yet the click
                // is still delivered, so OnMouseClick runs.
                m.Result = (IntPtr)NativeMethods.MA_NOACTIVATE;
                return;
            }
            base.WndProc(ref m);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.RoundCorners(this, true);
        }

        public bool IsCorrection { get { return correction; } }
        public bool HasItems { get { return left.Count > 0 || right.Count > 0; } }

        // geometri (skalerbar)
        int Px(float v) { return (int)Math.Round(v * f); }
        int Pad { get { return Px(6); } }
        int TitleH { get { return Px(24); } }
        int RowH { get { return Px(30); } }
        int FooterH { get { return Px(28); } }
        int NumW { get { return Px(28); } }
        int LeftW { get { return Px(220); } }
        int RightW { get { return Px(250); } }
        int Gap { get { return Px(8); } }
        bool HasRight { get { return right.Count > 0; } }

        /// <summary>
        /// This is a ceiling division with a floor of 1: 23 items give 3 pages, and 0 items give 1.
        /// </summary>
        int Pages(List<string> l) { return Math.Max(1, (l.Count + PageSize - 1) / PageSize); }
        /// <summary>
        /// With 23 items, page 2 holds 3 rows; a page past the end gives 0 instead of a negative
        /// count.
        /// </summary>
        int RowsOnPage(List<string> l, int page) { return Math.Max(0, Math.Min(PageSize, l.Count - page * PageSize)); }

        Rectangle ColRect(int col)
        {
            int x = col == 0 ? Pad : Pad + LeftW + Gap;
            int w = col == 0 ? LeftW : RightW;
            // Both columns share the taller row count of their current pages, with at least one
            // row. So when the left page has 10 rows and the right has 4, both are 10 rows high
            // and the footers line up.
            int rows = Math.Max(1, Math.Max(RowsOnPage(left, leftPage), RowsOnPage(right, rightPage)));
            return new Rectangle(x, Pad + TitleH, w, rows * RowH);
        }

        Rectangle RowRect(int col, int row)
        {
            Rectangle c = ColRect(col);
            return new Rectangle(c.X, c.Y + row * RowH, c.Width, RowH);
        }

        Rectangle FooterRect(int col)
        {
            Rectangle c = ColRect(col);
            return new Rectangle(c.X, c.Bottom, c.Width, FooterH);
        }

        Rectangle PrevRect(int col)
        {
            Rectangle fr = FooterRect(col);
            // The previous and next buttons sit 28 to 58 scaled pixels either side of the footer
            // centre, leaving room for the page counter drawn there.
            return new Rectangle(fr.X + fr.Width / 2 - Px(58), fr.Y, Px(30), fr.Height);
        }

        Rectangle NextRect(int col)
        {
            Rectangle fr = FooterRect(col);
            return new Rectangle(fr.X + fr.Width / 2 + Px(28), fr.Y, Px(30), fr.Height);
        }

        Rectangle AddRect()
        {
            Rectangle fr = FooterRect(0);
            // This area sits at the right end of the left footer. OnMouseMove only picks it when
            // no paging button is hit, so paging wins where the two areas cross.
            return new Rectangle(fr.Right - Px(84), fr.Y, Px(84), fr.Height);
        }

        /// <summary>
        /// Stores the caller's list objects themselves rather than copies. It returns false and
        /// hides the popup when both lists are empty, and otherwise resets all per-showing state so
        /// that a previous page or selection cannot point past the new lists.
        /// </summary>
        bool Prepare(string typedPrefix, List<string> common, List<string> longer, bool isCorrection)
        {
            prefix = typedPrefix ?? "";
            left = common ?? new List<string>();
            right = longer ?? new List<string>();
            correction = isCorrection;
            leftPage = 0;
            rightPage = 0;
            hoverCol = hoverRow = -1;
            hoverButton = null;
            selCol = -1;
            selIndex = -1;

            if (!HasItems) { Hide(); return false; }

            // A Graphics on the null window handle reads the screen's DPI, refreshed on every
            // showing.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                f = g.DpiX / 96f;

            // The sizing must come after the scale and page reset, since every dimension depends
            // on them.
            UpdateSize();
            return true;
        }

        void ShowNow(Form owner)
        {
            if (!Visible)
            {
                if (owner != null) Show(owner); else Show();
            }
            Invalidate();
        }

        /// <summary>
        /// Vis popupen med indholdet ved en placering kontrolleren finder
        /// selv ud fra popupens faktiske stoerrelse (undgaar to-faset layout).
        /// </summary>
        public void ShowItemsPlaced(Func<Size, Point> place, string typedPrefix,
            List<string> common, List<string> longer, bool isCorrection)
        {
            if (!Prepare(typedPrefix, common, longer, isCorrection)) return;

            // Because Prepare has already sized the form, the callback receives the final size.
            Location = place.Invoke(Size);
            ShowNow(null);
        }

        /// <summary>
        /// Vis popupen placeret med skaermkoordinater for oejet (anker).
        /// Flipper over teksten hvis der ikke er plads nedenunder.
        /// </summary>
        public void ShowItems(Form owner, Point anchor, int lineHeight,
            string typedPrefix, List<string> common, List<string> longer, bool isCorrection)
        {
            if (!Prepare(typedPrefix, common, longer, isCorrection)) return;

            Rectangle area = Screen.FromPoint(anchor).WorkingArea;
            // Shifting left by the padding and the number column puts the left column's words
            // close under the anchor.
            int x = anchor.X - Pad - NumW;
            int y = anchor.Y + Px(4);

            if (y + Height > area.Bottom)
                y = anchor.Y - lineHeight - Height - Px(4); // flip over

            if (x + Width > area.Right) x = area.Right - Width;
            // The left and top clamps run last, so they win when the popup is larger than the
            // working area.
            if (x < area.Left) x = area.Left;
            if (y < area.Top) y = area.Top;

            Location = new Point(x, y);
            ShowNow(owner);
        }

        void UpdateSize()
        {
            // The right column and its gap only add width when there are longer words.
            int w = Pad + LeftW + (HasRight ? Gap + RightW : 0) + Pad;
            int h = ColRect(0).Bottom + FooterH + Pad;
            Size = new Size(w, h);
        }

        // ----- tastaturstyring (kaldes fra kontrolleren) ---------------

        public bool HasSelection { get { return Visible && selCol >= 0 && selIndex >= 0; } }

        List<string> Col(int c) { return c == 0 ? left : right; }

        /// <summary>
        /// The first downward move selects item 0 of the left column, or of the right column when
        /// the left is empty. An upward move with no selection returns false so the caller can use
        /// the key elsewhere. Moving up past index 0 clears the selection, and downward moves stop
        /// at the last item.
        /// </summary>
        public bool MoveSelection(int delta)
        {
            if (!Visible) return false;
            if (selCol < 0)
            {
                if (delta < 0) return false;
                selCol = left.Count > 0 ? 0 : 1;
                selIndex = 0;
            }
            else
            {
                int next = selIndex + delta;
                if (next < 0)
                {
                    selCol = selIndex = -1;
                    Invalidate();
                    return true;
                }
                // For example, going from index 9 down to 10 in a list of 23 lands on page 1,
                // which FollowSelection then shows.
                selIndex = Math.Min(next, Col(selCol).Count - 1);
            }
            FollowSelection();
            return true;
        }

        /// <summary>
        /// Jumps to the same row of the target column's current page, clamped to its last item. For
        /// example, index 13 (row 3) jumping to a column on page 0 gives index 3. It still returns
        /// true when nothing moves, so the key counts as handled.
        /// </summary>
        public bool SwitchColumn(int dir)
        {
            if (!HasSelection) return false;
            int col = dir > 0 ? 1 : 0;
            if (col == selCol || Col(col).Count == 0) return true;
            int page = col == 0 ? leftPage : rightPage;
            int rowInPage = selIndex % PageSize;
            selCol = col;
            selIndex = Math.Min(page * PageSize + rowInPage, Col(col).Count - 1);
            FollowSelection();
            return true;
        }

        public bool PickSelected()
        {
            if (!HasSelection) return false;
            string word = Col(selCol)[selIndex];
            if (Picked != null) Picked.Invoke(word);
            return true;
        }

        void FollowSelection()
        {
            // When the selection crosses a page boundary, that column's page changes and the popup
            // is resized in place.
            int page = selIndex / PageSize;
            if (selCol == 0 && page != leftPage) { leftPage = page; Relayout(); }
            else if (selCol == 1 && page != rightPage) { rightPage = page; Relayout(); }
            Invalidate();
        }

        /// <summary>Indsaet det n'te ord (0-baseret) i venstre kolonne; false hvis ikke det findes.</summary>
        public bool PickLeft(int n)
        {
            // n counts from the current left page: on page 1, n = 2 picks index 12.
            int i = leftPage * PageSize + n;
            if (!Visible || i < 0 || i >= left.Count) return false;
            if (Picked != null) Picked.Invoke(left[i]);
            return true;
        }

        /// <summary>
        /// Hit-tests the rows and paging buttons of each column, skipping the right column when it
        /// is empty. It only updates state, the cursor and the display when the result differs from
        /// the last move, which avoids a repaint on every mouse movement.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int col = -1, row = -1;
            string button = null;
            for (int c = 0; c < 2; c++)
            {
                if (c == 1 && !HasRight) break;
                List<string> items = c == 0 ? left : right;
                int page = c == 0 ? leftPage : rightPage;
                int rows = RowsOnPage(items, page);
                for (int r = 0; r < rows; r++)
                {
                    if (RowRect(c, r).Contains(e.Location)) { col = c; row = r; }
                }
                if (Pages(items) > 1)
                {
                    if (PrevRect(c).Contains(e.Location)) button = c == 0 ? "lp" : "rp";
                    if (NextRect(c).Contains(e.Location)) button = c == 0 ? "ln" : "rn";
                }
            }
            // The dictionary link is only live in correction mode.
            if (correction && button == null && AddRect().Contains(e.Location)) button = "add";

            if (col != hoverCol || row != hoverRow || button != hoverButton)
            {
                hoverCol = col;
                hoverRow = row;
                hoverButton = button;
                Cursor = col >= 0 || button != null ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hoverCol = hoverRow = -1;
            hoverButton = null;
            Invalidate();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left) return;

            switch (hoverButton)
            {
                // Each paging click clamps to the valid range, then resizes, because the last page
                // can have fewer rows.
                case "lp": if (leftPage > 0) leftPage--; Relayout(); return;
                case "ln": if (leftPage < Pages(left) - 1) leftPage++; Relayout(); return;
                case "rp": if (rightPage > 0) rightPage--; Relayout(); return;
                case "rn": if (rightPage < Pages(right) - 1) rightPage++; Relayout(); return;
                case "add": if (AddWord != null) AddWord(); return;
            }

            if (hoverCol < 0 || hoverRow < 0) return;
            List<string> items = hoverCol == 0 ? left : right;
            int page = hoverCol == 0 ? leftPage : rightPage;
            int i = page * PageSize + hoverRow;
            // Guards against a hover row left over from a different page length.
            if (i >= items.Count) return;
            if (Picked != null) Picked.Invoke(items[i]);
        }

        /// <summary>Genplacer popupen efter siden/knapperne aendrer størrelse, ankret holdes.</summary>
        void Relayout()
        {
            // Relayout keeps the top-left corner and lets only the height change; it clears hover
            // because the rows have moved under the mouse.
            Point anchored = Location;
            UpdateSize();
            Location = anchored;
            hoverCol = hoverRow = -1;
            Invalidate();
        }

        // ----- tegning -------------------------------------------------

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Surface);
            using (Pen border = new Pen(Theme.Border))
                g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);

            // The left column's title depends on the mode, while the right column's title is
            // fixed.
            string title = correction ? L.T("Rettelser", "Corrections") : L.T("Forslag", "Suggestions");
            DrawTitle(g, 0, title);
            DrawColumn(g, 0, left, leftPage, true);
            DrawFooter(g, 0, left, leftPage);

            if (correction)
            {
                Rectangle ar = AddRect();
                TextRenderer.DrawText(g, L.T("+ Ordbog", "+ Dictionary"), small, ar,
                    hoverButton == "add" ? Theme.Accent : Theme.SubText,
                    TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }

            if (HasRight)
            {
                DrawTitle(g, 1, L.T("Længere ord", "Longer words"));
                DrawColumn(g, 1, right, rightPage, false);
                DrawFooter(g, 1, right, rightPage);
            }
        }

        void DrawTitle(Graphics g, int col, string text)
        {
            Rectangle c = ColRect(col);
            Rectangle rr = new Rectangle(c.X + Px(4), Pad, c.Width - Px(4), TitleH);
            TextRenderer.DrawText(g, text, small, rr, Theme.SubText,
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }

        void DrawColumn(Graphics g, int col, List<string> items, int page, bool numbered)
        {
            Rectangle c = ColRect(col);
            // kun den hoejre kolonne er tonet, den venstre har overfladefarven
            Color bg = col == 1 ? Theme.Tint : Theme.Surface;
            using (SolidBrush b = new SolidBrush(bg))
                g.FillRectangle(b, c);

            int rows = RowsOnPage(items, page);
            using (Pen sep = new Pen(Theme.Border))
            {
                for (int r = 0; r < rows; r++)
                {
                    Rectangle rr = RowRect(col, r);
                    bool hot = hoverCol == col && hoverRow == r;
                    // Keyboard selection takes precedence over the hover highlight.
                    bool kbd = selCol == col && selIndex == page * PageSize + r;
                    if (kbd)
                    {
                        using (SolidBrush b = new SolidBrush(Theme.Accent))
                            g.FillRectangle(b, rr);
                    }
                    else if (hot)
                    {
                        using (SolidBrush b = new SolidBrush(Theme.Selection))
                            g.FillRectangle(b, rr);
                    }

                    int x = rr.X + Px(8);
                    if (numbered)
                    {
                        // faelles nummerkolonne med kant imellem
                        Rectangle numArea = new Rectangle(rr.X, rr.Y, NumW, rr.Height);
                        using (SolidBrush b = new SolidBrush(Theme.Back))
                            g.FillRectangle(b, numArea);
                        g.DrawLine(sep, numArea.Right, numArea.Y, numArea.Right, numArea.Bottom);

                        string num = ((r + 1) % PageSize).ToString(); // 10. ord -> 0
                        TextRenderer.DrawText(g, num, small, numArea, Theme.SubText,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                        x = numArea.Right + Px(8);
                    }

                    // Rows only run up to RowsOnPage, so this index stays inside the list.
                    string w = items[page * PageSize + r];
                    DrawWord(g, w, x, rr, kbd);

                    // skillelinje under raekkerne (stopper der hvor kolonnen stopper)
                    if (r < rows - 1)
                        g.DrawLine(sep, rr.X, rr.Bottom, rr.Right, rr.Bottom);
                }
                // ramme om kolonnen
                g.DrawRectangle(sep, c.X, c.Y, c.Width - 1, Math.Max(c.Height, rows * RowH) - 1);
            }
        }

        void DrawWord(Graphics g, string w, int x, Rectangle rr, bool selected)
        {
            Color baseCol = selected ? Theme.AccentText : Theme.Text;
            TextFormatFlags fmt = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                                  TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            // Text stops 6 scaled pixels short of the row's right edge.
            int maxW = rr.Right - x - Px(6);

            // Ved forslag fremhaeves det skrevne praefiks med fed, ikke ved rettelser
            bool highlight = !correction && prefix.Length > 0 && prefix.Length < w.Length &&
                             w.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

            if (highlight)
            {
                string head = w.Substring(0, prefix.Length);
                string tail = w.Substring(prefix.Length);
                int hw = TextRenderer.MeasureText(g, head, bold, Size.Empty, fmt).Width;
                // The head width is measured in bold, so the tail starts right after it and is
                // shortened with an ellipsis when space runs out.
                TextRenderer.DrawText(g, head, bold, new Rectangle(x, rr.Y, Math.Min(hw + 1, maxW), rr.Height),
                    baseCol, fmt);
                TextRenderer.DrawText(g, tail, font, new Rectangle(x + hw, rr.Y, Math.Max(0, maxW - hw), rr.Height),
                    baseCol, fmt | TextFormatFlags.EndEllipsis);
            }
            else
            {
                // In correction mode the whole word is drawn in bold.
                TextRenderer.DrawText(g, w, correction ? bold : font,
                    new Rectangle(x, rr.Y, maxW, rr.Height), baseCol, fmt | TextFormatFlags.EndEllipsis);
            }
        }

        void DrawFooter(Graphics g, int col, List<string> items, int page)
        {
            int pages = Pages(items);
            // Neither the counter nor the arrows are drawn for a column that fits on one page.
            if (pages <= 1) return;

            Rectangle fr = FooterRect(col);
            TextRenderer.DrawText(g, (page + 1) + " / " + pages, small, fr, Theme.SubText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);

            string pb = col == 0 ? "lp" : "rp";
            string nb = col == 0 ? "ln" : "rn";
            // An arrow is drawn in the border colour when there is no page in its direction;
            // clicking it still passes through the clamping in OnMouseClick.
            TextRenderer.DrawText(g, "‹", font, PrevRect(col),
                page > 0 ? (hoverButton == pb ? Theme.Accent : Theme.Text) : Theme.Border,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, "›", font, NextRect(col),
                page < pages - 1 ? (hoverButton == nb ? Theme.Accent : Theme.Text) : Theme.Border,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }
}
