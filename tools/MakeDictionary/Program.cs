using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace MakeDictionary
{
    /// <summary>
    /// Makes a Stavekontrol dictionary (.skd) from a Hunspell .aff/.dic pair and a frequency list:
    /// every word form is expanded, given the flag byte of SpellEngine and stored in a minimal DAWG.
    /// Usage: MakeDictionary file.aff file.dic frequency.txt out.skd
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The bits of one form's flag byte. A stored byte is never 0, so 0 can mark a node where
        /// no word ends.
        /// </summary>
        private const byte F_OK = 1, F_BEGIN = 2, F_MIDDLE = 4, F_END = 8, F_FORBID = 16, F_NOSUG = 32, F_ROOT = 64;

        private sealed class Affix
        {
            public bool Pfx, Cross;
            public string Strip, Append;
            public int[] Cont;
            /// <summary>
            /// One entry per character position. Index 0 is the start of the word for a prefix and
            /// the start of its tail for a suffix.
            /// </summary>
            public string[] Cond;     // per position: "" any, "^xy" none of, "xy" one of
        }

        private static string flagMode = "";
        private static readonly Dictionary<int, List<Affix>> affixes = new Dictionary<int, List<Affix>>();
        private static int forbid = -1, needAffix = -1, onlyInCpd = -1, noSug = -1;
        private static int cpdBegin = -1, cpdMiddle = -1, cpdEnd = -1, cpdFlag = -1, permit = -1;
        private static readonly HashSet<string> flagKeys = new HashSet<string> { "PFX", "SFX", "FORBIDDENWORD", "NEEDAFFIX",
            "ONLYINCOMPOUND", "NOSUGGEST", "COMPOUNDPERMITFLAG", "COMPOUNDBEGIN", "COMPOUNDMIDDLE", "COMPOUNDEND", "COMPOUNDFLAG" };
        private static readonly Dictionary<string, byte> forms = new Dictionary<string, byte>(StringComparer.Ordinal);

        private static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("Usage: MakeDictionary file.aff file.dic frequency.txt out.skd");
                return 2;
            }
            // Needed for the ISO-8859 code pages under .NET Core.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // SET and FLAG first, since the other lines depend on them
            string set = "ISO8859-1";
            // Latin-1 maps each byte to one character, so the ASCII keywords read correctly
            // whatever the real encoding is.
            foreach (string l in File.ReadLines(args[0], Encoding.Latin1))
            {
                string[] t = Tokens(l);
                if (t.Length > 1 && t[0] == "SET") set = t[1];
                if (t.Length > 1 && t[0] == "FLAG") flagMode = t[1];
            }
            // .NET knows the name "ISO-8859-1" but not the Hunspell spelling "ISO8859-1".
            Encoding enc = Encoding.GetEncoding(set.Replace("ISO8859", "ISO-8859"));
            string meta = ReadAff(File.ReadAllLines(args[0], enc));

            string[] dic = File.ReadAllLines(args[1], enc);
            // Starts at 1, since the first line of a .dic file holds the word count.
            for (int i = 1; i < dic.Length; i++)
            {
                string[] t = Tokens(dic[i].Split('\t')[0]);
                // a second word that is no morphological field (xx:) makes a phrase, which is skipped
                if (t.Length == 0 || t.Length > 1 && !(t[1].Length >= 3 && t[1][2] == ':')) continue;
                string e = t[0];
                int sl = -1;
                // A backslash escapes the next character, so only an unescaped '/' splits the word
                // from its flags.
                for (int k = 0; k < e.Length && sl < 0; k++)
                    if (e[k] == '\\') k++;
                    else if (e[k] == '/') sl = k;
                string w = (sl < 0 ? e : e.Substring(0, sl)).Replace("\\/", "/");
                int[] f = sl < 0 ? new int[0] : Flags(e.Substring(sl + 1));
                // Entries with bad flag lists (f is null) or empty words are dropped.
                if (w.Length > 0 && f != null) Entry(w, f);
            }

            // frequency list: lower-case words that stand alone, first occurrence only
            List<string> freq = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string l in File.ReadLines(args[2], Encoding.UTF8))
            {
                string w = l.Trim().ToLowerInvariant();
                byte b;
                // Only forms that stand alone and are not forbidden. Adding to seen keeps the
                // first, highest-ranked place of each word.
                if (forms.TryGetValue(w, out b) && (b & (F_OK | F_FORBID)) == F_OK && seen.Add(w)) freq.Add(w);
            }
            Write(args[3], meta, freq);
            return 0;
        }

        private static string[] Tokens(string l)
        {
            return l.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Flags as written in the .dic or .aff: numbers, pairs of characters or single characters.</summary>
        private static int[] Flags(string s)
        {
            if (flagMode == "num")
            {
                // null for a bad flag list (such as "A/S" in da_DK.dic)
                string[] p = s.Split(',', StringSplitOptions.RemoveEmptyEntries);
                int[] r = new int[p.Length];
                for (int i = 0; i < r.Length; i++)
                    if (!int.TryParse(p[i], out r[i])) return null;
                return r;
            }
            if (flagMode == "long")
            {
                int[] r = new int[s.Length / 2];
                // Two characters make one flag: "Aa" becomes ('A' << 16) | 'a'.
                for (int i = 0; i < r.Length; i++) r[i] = (s[2 * i] << 16) | s[2 * i + 1];
                return r;
            }
            // Any other mode: one flag per character.
            return s.Select(c => (int)c).ToArray();
        }

        /// <summary>
        /// A flag below 0 was not declared in the .aff and never matches.
        /// </summary>
        private static bool Has(int[] flags, int f) { return f >= 0 && Array.IndexOf(flags, f) >= 0; }

        /// <summary>Reads the affix rules and special flags; returns the meta lines for SpellEngine.</summary>
        private static string ReadAff(string[] lines)
        {
            List<string> meta = new List<string>();
            bool compound = false;
            foreach (string l in lines)
            {
                string[] t = Tokens(l);
                if (t.Length == 0) continue;
                // Only lines that name a flag get one; when there is none, -1 is kept.
                int f = t.Length > 1 && flagKeys.Contains(t[0]) ? Flags(t[1]).FirstOrDefault(-1) : -1;
                switch (t[0])
                {
                    case "COMPOUNDMIN":
                    case "COMPOUNDWORDMAX":
                    case "TRY":
                    case "KEY":
                        if (t.Length > 1) meta.Add(t[0] + " " + t[1]);
                        break;
                    case "REP":
                        if (t.Length > 2) meta.Add("REP " + t[1] + " " + t[2]);
                        break;
                    case "CHECKCOMPOUNDREP":
                    case "NOSPLITSUGS":
                        meta.Add(t[0] + " 1");
                        break;
                    case "FORBIDDENWORD": forbid = f; break;
                    case "NEEDAFFIX": needAffix = f; break;
                    case "ONLYINCOMPOUND": onlyInCpd = f; break;
                    case "NOSUGGEST": noSug = f; break;
                    case "COMPOUNDPERMITFLAG": permit = f; break;
                    case "COMPOUNDBEGIN": cpdBegin = f; compound = true; break;
                    case "COMPOUNDMIDDLE": cpdMiddle = f; compound = true; break;
                    case "COMPOUNDEND": cpdEnd = f; compound = true; break;
                    case "COMPOUNDFLAG": cpdFlag = f; compound = true; break;
                    case "PFX":
                    case "SFX":
                        if (t.Length < 4) break;
                        // The first line seen for a flag is taken as its header, such as "SFX A Y
                        // 3".
                        if (!affixes.ContainsKey(f))
                        {
                            // header (flag, cross product Y/N, number of rules), kept as the class's first entry
                            affixes[f] = new List<Affix> { new Affix { Pfx = t[0] == "PFX", Cross = t[2] == "Y" } };
                            break;
                        }
                        string[] app = t[3].Split('/');
                        affixes[f].Add(new Affix
                        {
                            Pfx = t[0] == "PFX",
                            Cross = affixes[f][0].Cross,
                            Strip = t[2] == "0" ? "" : t[2],
                            Append = app[0] == "0" ? "" : app[0],
                            Cont = app.Length > 1 ? Flags(app[1]) : new int[0],
                            Cond = Cond(t.Length > 4 ? t[4] : "."),
                        });
                        break;
                }
            }
            if (compound) meta.Add("COMPOUND 1");
            return string.Join("\n", meta);
        }

        private static string[] Cond(string c)
        {
            List<string> r = new List<string>();
            for (int i = 0; i < c.Length; i++)
            {
                if (c[i] == '[')
                {
                    // "[^aeiou]y" becomes "^aeiou" and "y".
                    int j = c.IndexOf(']', i);
                    r.Add(c.Substring(i + 1, j - i - 1));
                    i = j;
                }
                else r.Add(c[i] == '.' ? "" : c[i].ToString());
            }
            return r.ToArray();
        }

        /// <summary>Rules of the given classes, prefixes or suffixes (the header entry is skipped).</summary>
        private static IEnumerable<Affix> Rules(int[] classes, bool pfx)
        {
            foreach (int c in classes)
            {
                List<Affix> list;
                if (affixes.TryGetValue(c, out list) && list[0].Pfx == pfx)
                    for (int i = 1; i < list.Count; i++) yield return list[i];
            }
        }

        /// <summary>The affixed form, or null where strip or condition do not match.</summary>
        private static string Apply(Affix a, string w)
        {
            // The strip must leave at least one character, and the word must cover the whole
            // condition.
            if (w.Length <= a.Strip.Length || w.Length < a.Cond.Length) return null;
            // The condition is checked before stripping. For example, strip "y", append "ies" and
            // condition "[^aeiou]y" turn "city" ("ty" fits) into "cities".
            int off = a.Pfx ? 0 : w.Length - a.Cond.Length;
            for (int i = 0; i < a.Cond.Length; i++)
            {
                string s = a.Cond[i];
                char ch = w[off + i];
                if (s.Length > 0 && (s[0] == '^' ? s.IndexOf(ch, 1) >= 0 : s.IndexOf(ch) < 0)) return null;
            }
            if (a.Pfx)
                return w.StartsWith(a.Strip, StringComparison.Ordinal) ? a.Append + w.Substring(a.Strip.Length) : null;
            return w.EndsWith(a.Strip, StringComparison.Ordinal) ? w.Substring(0, w.Length - a.Strip.Length) + a.Append : null;
        }

        private static int[] Union(int[] a, int[] b) { return a.Concat(b).ToArray(); }

        /// <summary>All forms of one .dic entry: suffix (and a second suffix from its continuation
        /// classes), prefix, and prefix with suffix where both allow cross products.</summary>
        private static void Entry(string w, int[] f)
        {
            // The bare entry counts as root, and its own flags may say NEEDAFFIX.
            Add(w, f, f, true, true, true);
            foreach (Affix s in Rules(f, false))
            {
                string w1 = Apply(s, w);
                if (w1 == null) continue;
                int[] f1 = Union(f, s.Cont);
                bool sp = Has(s.Cont, permit);
                // A suffixed form can begin or stand in the middle of a compound only when the
                // suffix carries the permit flag; ending one needs no permit.
                Add(w1, f1, s.Cont, false, sp, true);
                foreach (Affix s2 in Rules(s.Cont, false))
                {
                    string w2 = Apply(s2, w1);
                    // need is null: a second suffix ends the chain, so NEEDAFFIX is not checked
                    // again.
                    if (w2 != null) Add(w2, Union(f1, s2.Cont), null, false, sp && Has(s2.Cont, permit), true);
                }
                // Prefixing a suffixed form needs both the suffix and the prefix to allow cross
                // products.
                if (!s.Cross) continue;
                // Uses f1, so prefix classes brought by the suffix's continuation flags count too.
                foreach (Affix p in Rules(f1, true))
                {
                    string w2 = p.Cross ? Apply(p, w1) : null;
                    if (w2 != null) Add(w2, Union(f1, p.Cont), null, false, sp, Has(p.Cont, permit));
                }
            }
            foreach (Affix p in Rules(f, true))
            {
                string w1 = Apply(p, w);
                if (w1 == null) continue;
                int[] f1 = Union(f, p.Cont);
                bool pp = Has(p.Cont, permit);
                // A prefixed form can begin a compound, but ends one only when the prefix has the
                // permit flag.
                Add(w1, f1, p.Cont, false, true, pp);
                // suffix classes that the prefix brings along
                foreach (Affix s in Rules(p.Cont, false))
                {
                    string w2 = Apply(s, w1);
                    if (w2 != null) Add(w2, Union(f1, s.Cont), null, false, Has(s.Cont, permit), pp);
                }
            }
        }

        /// <summary>Stores a form with its flag byte. need: flags of the last affix (or of the bare
        /// entry) that may say NEEDAFFIX; sp/pp: its suffixes/prefixes may stand inside a compound.</summary>
        private static void Add(string w, int[] f, int[] need, bool root, bool sp, bool pp)
        {
            if (need != null && Has(need, needAffix)) return;
            bool all = Has(f, cpdFlag);
            // FORBIDDENWORD wins over everything else. ONLYINCOMPOUND gives no F_OK, so the form
            // is kept only if a compound bit follows.
            byte b = Has(f, forbid) ? F_FORBID : Has(f, onlyInCpd) ? (byte)0 : F_OK;
            if ((all || Has(f, cpdBegin)) && sp) b |= F_BEGIN;
            if ((all || Has(f, cpdMiddle)) && sp && pp) b |= F_MIDDLE;
            if ((all || Has(f, cpdEnd)) && pp) b |= F_END;
            if (Has(f, noSug)) b |= F_NOSUG;
            // A form with no usable bit is not stored, so stored bytes are never 0.
            if (b == 0) return;
            if (root) b |= F_ROOT;
            byte old;
            forms.TryGetValue(w, out old);
            // The same form can come from several entries or affixes, and their bits are ORed
            // together.
            forms[w] = (byte)(old | b);
        }

        /// <summary>Builds the minimal DAWG from the sorted forms (Daciuk et al.) and writes the file.</summary>
        private static void Write(string path, string meta, List<string> freq)
        {
            string[] keys = forms.Keys.ToArray();
            // Ordinal order is required. Once a word leaves a prefix no later word returns to it,
            // so frozen nodes never change, and each node's edges come in ascending character
            // order.
            Array.Sort(keys, StringComparer.Ordinal);
            List<int> first = new List<int>(), target = new List<int>();
            List<ushort> count = new List<ushort>();
            List<byte> output = new List<byte>();
            List<char> chars = new List<char>();
            Dictionary<string, int> register = new Dictionary<string, int>(StringComparer.Ordinal);
            // the path of the last word: each node's output and its finished edges
            List<byte> pOut = new List<byte> { 0 };
            List<List<KeyValuePair<char, int>>> pEdges = new List<List<KeyValuePair<char, int>>> { new List<KeyValuePair<char, int>>() };
            StringBuilder sb = new StringBuilder();

            int Register(int d, bool isRoot)
            {
                sb.Clear().Append((char)pOut[d]);
                // The key holds the output byte and every edge, with its 32-bit target split into
                // two characters. Nodes with equal keys accept the same suffixes and can share one
                // id.
                foreach (KeyValuePair<char, int> e in pEdges[d]) sb.Append(e.Key).Append((char)(e.Value >> 16)).Append((char)e.Value);
                string key = sb.ToString();
                int id;
                // The root is never merged with another node, so it always gets its own id.
                if (!isRoot && register.TryGetValue(key, out id)) return id;
                id = output.Count;
                register[key] = id;
                first.Add(chars.Count);
                // Checked, so a node with more than 65535 edges throws instead of wrapping.
                count.Add(checked((ushort)pEdges[d].Count));
                output.Add(pOut[d]);
                foreach (KeyValuePair<char, int> e in pEdges[d]) { chars.Add(e.Key); target.Add(e.Value); }
                return id;
            }

            string prev = "";
            void Freeze(int depth)
            {
                // Deepest first, so children have ids before the parent's key is built. For
                // example, with prev "huse" and next "hut", node 4 is attached to node 3 by 'e',
                // then node 3 to node 2 by 's'.
                for (int k = prev.Length; k > depth; k--)
                    pEdges[k - 1].Add(new KeyValuePair<char, int>(prev[k - 1], Register(k, false)));
            }

            foreach (string w in keys)
            {
                int cp = 0;
                while (cp < prev.Length && cp < w.Length && prev[cp] == w[cp]) cp++;
                Freeze(cp);
                // Nodes past the shared prefix are reset for the new suffix; the list entries are
                // reused and grown only when needed.
                for (int k = cp + 1; k <= w.Length; k++)
                {
                    if (k == pOut.Count) { pOut.Add(0); pEdges.Add(new List<KeyValuePair<char, int>>()); }
                    pOut[k] = 0;
                    pEdges[k].Clear();
                }
                pOut[w.Length] = forms[w];
                prev = w;
            }
            // Freezes the last word back to the root, then registers the root.
            Freeze(0);
            Register(0, true);
            // the root was made last; reversing the numbers makes it node 0
            int n = output.Count;
            byte[] text = Encoding.UTF8.GetBytes(meta), list = Encoding.UTF8.GetBytes(string.Join("\n", freq));
            using (FileStream fs = File.Create(path))
            using (GZipStream z = new GZipStream(fs, CompressionLevel.SmallestSize))
            using (BinaryWriter bw = new BinaryWriter(z))
            {
                // Layout: magic, version 1, meta length and bytes, node and edge counts, then per
                // node the first edge index, edge count and output. Then the edge characters and
                // targets, and the frequency count with the list's byte length and bytes.
                // BinaryWriter writes little-endian.
                bw.Write(Encoding.ASCII.GetBytes("SKDW"));
                bw.Write(1);
                bw.Write(text.Length);
                bw.Write(text);
                bw.Write(n);
                bw.Write(chars.Count);
                // first[] indexes chars, which is written in its own order, so only the node order
                // is reversed.
                for (int i = n - 1; i >= 0; i--) bw.Write(first[i]);
                for (int i = n - 1; i >= 0; i--) bw.Write(count[i]);
                for (int i = n - 1; i >= 0; i--) bw.Write(output[i]);
                foreach (char c in chars) bw.Write((ushort)c);
                // Targets are renumbered the same way: id t becomes n - 1 - t.
                foreach (int t in target) bw.Write(n - 1 - t);
                bw.Write(freq.Count);
                bw.Write(list.Length);
                bw.Write(list);
            }
            Console.WriteLine("{0}: {1} forms, {2} nodes, {3} edges, {4} frequency words",
                Path.GetFileName(path), keys.Length, n, chars.Count, freq.Count);
        }
    }
}
