using System;
using System.Collections.Generic;

namespace Stavekontrol
{
    public struct WordSpan
    {
        public int Start;
        public int Length;
        public string Text;
        public int End { get { return Start + Length; } }
    }

    /// <summary>
    /// Opdeling af tekst i ord: mellemrum adskiller tokens; e-mails, adresser, stier
    /// og hashtags springes over. Bindestreg, apostrof og punktum kan indgå i et ord,
    /// men fjernes i ordets slutning. Ord med tal eller understregning springes over.
    /// </summary>
    public static class Tokenizer
    {
        private static bool IsWordChar(char c)
        {
            return Char.IsLetter(c) || c == '\'' || c == '’'
                || c == '-' || c == '.' || Char.IsDigit(c) || c == '_';
        }

        /// <summary>Ord i teksten; tokens med tal (fx 2014-15) springes over.</summary>
        public static List<WordSpan> Words(string text)
        {
            List<WordSpan> list = new List<WordSpan>();
            int n = text.Length;
            int i = 0;
            while (i < n)
            {
                if (Char.IsWhiteSpace(text[i])) { i++; continue; }
                int e = i;
                while (e < n && !Char.IsWhiteSpace(text[e])) e++;
                string tok = text.Substring(i, e - i);
                if (tok.IndexOf('@') >= 0 || tok.IndexOf("://", StringComparison.Ordinal) >= 0
                    || tok.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
                    || tok.IndexOf('\\') >= 0 || tok.IndexOf('/') >= 0
                    || tok.IndexOf('#') >= 0) { i = e; continue; } // mail/adresse/sti/hashtag
                int j = i;
                while (j < e)
                {
                    if (!Char.IsLetter(text[j]) && !Char.IsDigit(text[j]) && text[j] != '_') { j++; continue; }
                    int wStart = j;
                    int wEnd = j;
                    bool hasDigit = false;
                    while (wEnd < e && IsWordChar(text[wEnd]))
                    {
                        // Underscores count like digits, so the whole run is skipped, for example
                        // "var_1".
                        if (Char.IsDigit(text[wEnd]) || text[wEnd] == '_') hasDigit = true;
                        wEnd++;
                    }
                    // Trailing hyphens, apostrophes and periods are dropped; a token made only of
                    // these becomes empty and is skipped.
                    while (wEnd > wStart && !Char.IsLetter(text[wEnd - 1]) && !Char.IsDigit(text[wEnd - 1]))
                        wEnd--; // afsluttende bindestreg/apostrof/punktum
                    if (wEnd > wStart && !hasDigit)
                    {
                        WordSpan w;
                        w.Start = wStart;
                        w.Length = wEnd - wStart;
                        w.Text = text.Substring(wStart, wEnd - wStart);
                        list.Add(w);
                    }
                    // Always moves forward at least one character, then skips the rest of the run
                    // so that no word is read starting inside it.
                    j = Math.Max(wEnd, wStart + 1);
                    while (j < e && IsWordChar(text[j])) j++; // resten af enheden
                }
                i = e;
            }
            return list;
        }

        /// <summary>Om ordet skal kontrolleres: ord under to tegn springes over, og med
        /// <paramref name="ignoreUpper"/> også ord skrevet udelukkende med store bogstaver.</summary>
        public static bool ShouldCheck(string w, bool ignoreUpper)
        {
            if (w.Length < 2) return false;
            if (ignoreUpper)
            {
                int upper = 0, letters = 0;
                foreach (char c in w)
                    if (char.IsLetter(c)) { letters++; if (char.IsUpper(c)) upper++; }
                // Needs more than one letter, so a single capital among digits or symbols is still
                // checked.
                if (letters > 1 && upper == letters) return false; // kun store bogstaver
            }
            return true;
        }

        /// <summary>Ordet er rigtigt som skrevet eller som forkortelse med det efterfølgende punktum.</summary>
        public static bool IsCorrect(SpellEngine engine, string text, WordSpan w)
        {
            if (engine.IsCorrect(w.Text)) return true;
            // The trailing period is not part of the span, so abbreviations such as "bl.a." are
            // retried with the following period added.
            if (w.End < text.Length && text[w.End] == '.' && engine.IsCorrect(w.Text + ".")) return true;
            return false;
        }
    }
}
