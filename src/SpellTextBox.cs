/*
 * Draws a zigzag underline beneath the character ranges in Errors, on top of the normal rich-text
 * rendering. After the base control has painted, WndProc opens a Graphics on the window and calls
 * DrawErrors. DrawErrors turns each span into client coordinates with character-index lookups and
 * hands the resulting stretch to DrawWave. Scrolling, resizing and assigning a new list all
 * invalidate the control, so the lines are redrawn at the text's new positions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Stavekontrol
{
    /// <summary>
    /// Multiline textbox med en tynd boelgelinje under fejlramte ord.
    /// </summary>
    public sealed class SpellTextBox : RichTextBox
    {
        /// <summary>
        /// Start is the first character and End is one past the last, as DrawErrors reads them; End
        /// - 1 is taken as the final character.
        /// </summary>
        List<WordSpan> errors = new List<WordSpan>();

        public SpellTextBox()
        {
            BorderStyle = BorderStyle.None;
            DetectUrls = false;
            AcceptsTab = false;
            ScrollBars = RichTextBoxScrollBars.Vertical;
            HideSelection = false;
            ShortcutsEnabled = true;
            LanguageOption = RichTextBoxLanguageOptions.UIFonts;
        }

        public List<WordSpan> Errors
        {
            get { return errors; }
            // A null assignment becomes an empty list, so WndProc's Count check never meets null.
            set { errors = value ?? new List<WordSpan>(); Invalidate(); }
        }

        protected override void OnVScroll(EventArgs e)
        {
            base.OnVScroll(e);
            Invalidate();
        }

        protected override void OnHScroll(EventArgs e)
        {
            base.OnHScroll(e);
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Invalidate();
        }

        protected override void WndProc(ref Message m)
        {
            // The base paint runs first, so the wave lands over the finished text instead of being
            // painted over; nothing extra is drawn when there are no errors.
            base.WndProc(ref m);
            if (m.Msg == NativeMethods.WM_PAINT && errors.Count > 0)
            {
                using (Graphics g = Graphics.FromHwnd(Handle))
                    DrawErrors(g);
            }
        }

        // ----- tegning -------------------------------------------------

        void DrawErrors(Graphics g)
        {
            string text = Text;
            int len = text.Length;
            if (len == 0) return;

            // The characters nearest the top-left and bottom-right corners bound the visible text,
            // so spans outside it can be skipped.
            int first = GetCharIndexFromPosition(new Point(0, 0));
            int last = GetCharIndexFromPosition(new Point(ClientSize.Width, ClientSize.Height));

            int lineH = Font.Height;
            // For example, a Font.Height of 24 gives an amplitude of 2; below a height of 18 the
            // 1.5 floor applies.
            float amp = Math.Max(1.5f, lineH / 12f);

            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(Theme.Error, Math.Max(1.2f, lineH / 16f)))
            {
                foreach (WordSpan w in errors)
                {
                    // Spans reaching past the current text length are skipped too, so the
                    // Substring call below never runs out of range after the text shrinks.
                    if (w.End < first || w.Start > last + 1 || w.End > len) continue;

                    Point p1 = GetPositionFromCharIndex(w.Start);
                    // This is the left edge of the last character, which is why its measured width
                    // is added on a single-line span.
                    Point p2 = GetPositionFromCharIndex(w.End - 1);

                    int x2;
                    if (p2.Y == p1.Y)
                    {
                        string ch = text.Substring(w.End - 1, 1);
                        x2 = p2.X + TextRenderer.MeasureText(g, ch, Font, Size.Empty,
                            TextFormatFlags.NoPadding).Width;
                    }
                    else
                    {
                        // A wrapped span is only underlined on its first line, up to the right
                        // edge.
                        x2 = ClientSize.Width - 2; // ordet fortsaetter paa naeste linje
                    }

                    // The wave swings between y and y + amp, so it ends one pixel above the bottom
                    // of the line.
                    float y = p1.Y + lineH - amp - 1f;
                    DrawWave(g, pen, p1.X, x2, y, amp);
                }
            }
        }

        /// <summary>
        /// Builds a zigzag whose points alternate between y and y + amp every 1.6 × amp pixels. For
        /// example, amp 2 from x 10 to 20 gives points at 10, 13.2, 16.4 and 19.6, so the last
        /// point may stop short of x2.
        /// </summary>
        static void DrawWave(Graphics g, Pen pen, float x1, float x2, float y, float amp)
        {
            // Stretches narrower than 2 pixels are not drawn.
            if (x2 - x1 < 2f) return;
            List<PointF> pts = new List<PointF>();
            float halfPeriod = amp * 1.6f; // stejl boelgeformet takkel
            float x = x1;
            bool up = true;
            while (x <= x2)
            {
                pts.Add(new PointF(x, up ? y : y + amp));
                up = !up;
                x += halfPeriod;
            }
            // DrawLines needs at least two points.
            if (pts.Count < 2) return;
            g.DrawLines(pen, pts.ToArray());
        }
    }
}
