/*
 * Loads a gzip-compressed dictionary: a word graph stored as flat arrays, a text block of
 * settings, and an optional word list ordered by frequency. IsCorrect checks a word in several
 * steps and caches the result: user words, case variants, compound splitting, then
 * hyphen-separated parts. Suggest runs a weighted edit-distance walk over the graph and adds REP,
 * TRY and two-word split candidates. Each candidate passes through AddCandidate, which re-checks
 * the spelling and adjusts the score. The completion methods first scan the frequency list and
 * then the graph. Instances come only from Load, which fills the arrays before ParseMeta reads the
 * settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Stavekontrol
{
    /// <summary>
    /// Hunspell-inspireret staveengine med DAWG-opslag, sammensatte ord og
    /// REP/KEY/TRY-baseret forslagssøgning. Ordbogen indlæses fra en gzip-komprimeret fil.
    /// </summary>
    public sealed class SpellEngine
    {
        /// <summary>
        /// Bit flags that are OR-ed into one byte per node. OK accepts a word on its own, FORBID
        /// rejects it, and BEGIN/MIDDLE/END allow it as the first, inner or last part of a
        /// compound. NOSUG keeps a word out of suggestions and long completions. ROOT gives a small
        /// score bonus and is required by CompleteLong's graph walk.
        /// </summary>
        public const byte F_OK = 1;
        public const byte F_BEGIN = 2;
        public const byte F_MIDDLE = 4;
        public const byte F_END = 8;
        public const byte F_FORBID = 16;
        public const byte F_NOSUG = 32;
        public const byte F_ROOT = 64;

        /// <summary>
        /// Set from Load's argument; nothing in this class reads it.
        /// </summary>
        public string Code { get; private set; }

        // DAWG: sorterede kanter pr. node og en flagbyte pr. node.
        private int[] first;          // første trans.-indeks pr. node
        /// <summary>
        /// Stored as ushort, so one node can hold at most 65535 edges.
        /// </summary>
        private ushort[] count;       // antal trans.
        private byte[] output;        // nodens flagbyte (nul hvis intet ord slutter her)
        /// <summary>
        /// Within each node's range [first, first+count), characters must be in ascending order,
        /// because Child does a binary search over them.
        /// </summary>
        private char[] edgeChar;
        /// <summary>
        /// Parallel to edgeChar: the node reached by each edge.
        /// </summary>
        private int[] edgeTarget;

        // Indstillinger til sammensatte ord og forslag fra .aff:
        private bool cpdRep;          // CHECKCOMPOUNDREP
        private bool noSplit;         // NOSPLITSUGS
        private bool compound;        // COMPOUND 1
        /// <summary>
        /// cpdMin is checked both as the shortest part length and, doubled, as the shortest
        /// compound length; cpdMax caps the part number in CanSplit.
        /// </summary>
        private int cpdMin = 1, cpdMax = 10; // mindste ledlængde og største antal led

        // ordformernes frekvensrang (1 = hyppigst).
        private readonly Dictionary<string, int> freq =
            new Dictionary<string, int>(StringComparer.Ordinal);

        // frekvensordnet ordliste til auto-fuldførelse.
        private string[] freqWords = new string[0];

        // forslagsdata:
        private readonly List<KeyValuePair<string, string>> rep =
            new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Keys are Pair-packed ordered character pairs, and both directions are stored. SubCost
        /// prices a match at 0.6.
        /// </summary>
        private readonly HashSet<int> near = new HashSet<int>();      // KEY: nabotaster
        /// <summary>
        /// Pairs in this set cost 0.5 in SubCost, and SubCost checks it before the keyboard set.
        /// </summary>
        private readonly HashSet<int> similar = new HashSet<int>();   // enkelttegns-REP og accentvarianter
        /// <summary>
        /// Keyed by the word exactly as passed to IsCorrect, before the apostrophe is normalised.
        /// </summary>
        private readonly Dictionary<string, bool> cache =
            new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Filled in order of first appearance in TRY. Only lowercase letters are kept, without
        /// duplicates, up to 30.
        /// </summary>
        private readonly List<char> tryLetters = new List<char>();

        /// <summary>
        /// The private constructor forces creation through Load.
        /// </summary>
        private SpellEngine() { }

        /// <summary>
        /// Reads fields in a fixed order: magic, version, settings text, node count, edge count,
        /// the five arrays, then the word-list header and bytes. Buffer.BlockCopy copies raw bytes
        /// into the typed arrays, so the file's byte order must match the machine's.
        /// </summary>
        public static SpellEngine Load(Stream raw, string code)
        {
            SpellEngine e = new SpellEngine();
            e.Code = code;
            using (GZipStream z = new GZipStream(raw, CompressionMode.Decompress))
            using (BinaryReader br = new BinaryReader(z))
            {
                // ReadBytes returns fewer bytes when the stream ends early, which the length check
                // catches.
                byte[] magic = br.ReadBytes(4);
                if (magic.Length != 4 || magic[0] != 'S' || magic[1] != 'K' || magic[2] != 'D' || magic[3] != 'W')
                    throw new InvalidDataException("Ukendt ordbogsformat");
                br.ReadInt32(); // version
                int metaLen = br.ReadInt32();
                string meta = Encoding.UTF8.GetString(ReadExact(br, metaLen));
                int nodes = br.ReadInt32();
                int trans = br.ReadInt32();
                e.first = new int[nodes];
                Buffer.BlockCopy(ReadExact(br, nodes * 4), 0, e.first, 0, nodes * 4);
                e.count = new ushort[nodes];
                Buffer.BlockCopy(ReadExact(br, nodes * 2), 0, e.count, 0, nodes * 2);
                e.output = ReadExact(br, nodes);
                e.edgeChar = new char[trans];
                Buffer.BlockCopy(ReadExact(br, trans * 2), 0, e.edgeChar, 0, trans * 2);
                e.edgeTarget = new int[trans];
                Buffer.BlockCopy(ReadExact(br, trans * 4), 0, e.edgeTarget, 0, trans * 4);
                // rawLen only decides whether a word list follows; wordBytes gives the number of
                // UTF-8 bytes to read.
                int rawLen = br.ReadInt32();
                int wordBytes = br.ReadInt32();
                if (rawLen > 0)
                {
                    // A word's rank is its index plus one. A duplicate keeps its first, lower
                    // rank: a word at indexes 0 and 5 gets rank 1.
                    string[] words = Encoding.UTF8.GetString(ReadExact(br, wordBytes)).Split('\n');
                    for (int i = 0; i < words.Length; i++)
                        if (!e.freq.ContainsKey(words[i]))
                            e.freq.Add(words[i], i + 1);
                    // freqWords keeps every entry in file order, duplicates included, for the
                    // completion scans.
                    e.freqWords = words;
                }
                e.ParseMeta(meta);
            }
            // Starts as an empty ordinal set; callers may replace it through the public setter.
            e.UserWords = new HashSet<string>(StringComparer.Ordinal);
            return e;
        }

        /// <summary>
        /// Loops because one Read on a decompression stream may return fewer bytes than asked. A
        /// zero return before n bytes throws EndOfStreamException.
        /// </summary>
        private static byte[] ReadExact(BinaryReader br, int n)
        {
            byte[] b = new byte[n];
            int off = 0;
            while (off < n)
            {
                int r = br.Read(b, off, n - off);
                if (r <= 0) throw new EndOfStreamException();
                off += r;
            }
            return b;
        }

        /// <summary>
        /// Packs the first char into the high 16 bits and the second into the low 16 bits, so (a,b)
        /// and (b,a) are different keys. For example, 'a','b' gives 0x00610062.
        /// </summary>
        private static int Pair(char a, char b) { return (a << 16) | b; }

        /// <summary>
        /// Each line is split on single spaces. A line needs at least two tokens to be read, and
        /// that includes switch keywords such as CHECKCOMPOUNDREP. Unknown keywords are ignored,
        /// and int.Parse throws on a non-numeric value.
        /// </summary>
        private void ParseMeta(string meta)
        {
            foreach (string line in meta.Split('\n'))
            {
                string[] parts = line.Split(' ');
                if (parts.Length < 2) continue;
                switch (parts[0])
                {
                    case "COMPOUNDMIN": cpdMin = int.Parse(parts[1]); break;
                    case "COMPOUNDWORDMAX": cpdMax = int.Parse(parts[1]); break;
                    case "CHECKCOMPOUNDREP": cpdRep = true; break;
                    case "NOSPLITSUGS": noSplit = true; break;
                    // Compounding is on only when the argument is exactly "1".
                    case "COMPOUND": compound = parts[1] == "1"; break;
                    case "TRY":
                        string t = parts[1];
                        for (int i = 0; i < t.Length; i++)
                        {
                            char c = t[i];
                            if (char.IsLetter(c) && char.IsLower(c) && !tryLetters.Contains(c) && tryLetters.Count < 30)
                                tryLetters.Add(c);
                        }
                        break;
                    case "REP":
                        if (parts.Length < 3) break;
                        // The rule is stored with its ^ and $ anchors; RepApply interprets them
                        // later.
                        rep.Add(new KeyValuePair<string, string>(parts[1], parts[2]));
                        // enkelttegns-erstatninger giver lav byttepris
                        string fa = parts[1].Trim('^', '$');
                        string fb = parts[2].Trim('^', '$');
                        // A rule that is one character to one character after removing anchors
                        // also becomes a cheap substitution in both directions.
                        if (fa.Length == 1 && fb.Length == 1)
                        {
                            similar.Add(Pair(fa[0], fb[0]));
                            similar.Add(Pair(fb[0], fa[0]));
                        }
                        break;
                    // Keyboard rows are separated by '|'.
                    case "KEY": ParseKeyboard(parts[1].Split('|')); break;
                }
            }
            // bogstaver med og uden accent regnes for lignende
            string[] accentSets =
            {
                "aáàâäåæ",
                "eéèêë",
                "iíìîï",
                "oóòôöø",
                "uúùûü",
                "yý",
                "cç",
                "nñ",
            };
            // Adds every ordered pair of different letters within a group. "yý" gives (y,ý) and
            // (ý,y); letters in different groups are never paired.
            for (int s = 0; s < accentSets.Length; s++)
            {
                string grp = accentSets[s];
                for (int a = 0; a < grp.Length; a++)
                {
                    char ca = grp[a];
                    for (int b = 0; b < grp.Length; b++)
                    {
                        char cb = grp[b];
                        if (ca != cb) similar.Add(Pair(ca, cb));
                    }
                }
            }
        }

        /// <summary>
        /// A key's neighbours are its left and right keys, positions c-1 and c in the next row, and
        /// positions c and c+1 in the previous row. For rows "qwe|asd", 'w' gets q, e, a and s.
        /// Every pair is stored in both directions.
        /// </summary>
        private void ParseKeyboard(string[] rows)
        {
            for (int r = 0; r < rows.Length; r++)
            {
                string row = rows[r];
                for (int c = 0; c < row.Length; c++)
                {
                    List<char> adj = new List<char>();
                    if (c > 0) adj.Add(row[c - 1]);
                    if (c + 1 < row.Length) adj.Add(row[c + 1]);
                    if (r + 1 < rows.Length)
                    {
                        string nr = rows[r + 1];
                        for (int i = c - 1; i <= c; i++)
                            if (i >= 0 && i < nr.Length) adj.Add(nr[i]);
                    }
                    if (r > 0)
                    {
                        string pr = rows[r - 1];
                        for (int i = c; i <= c + 1; i++)
                            if (i >= 0 && i < pr.Length) adj.Add(pr[i]);
                    }
                    foreach (char a in adj)
                    {
                        near.Add(Pair(row[c], a));
                        near.Add(Pair(a, row[c]));
                    }
                }
            }
        }

        // ------------------------------------------------------------------
        // DAWG-opslag
        // ------------------------------------------------------------------

        /// <summary>Rydder opslagscachen (fx hvis brugerordbogen ændres).</summary>
        public void ClearCache() { cache.Clear(); }

        /// <summary>
        /// Binary search over the node's sorted edges. A node with no edges gives hi = lo-1, so the
        /// result is -1, the same as a missing character.
        /// </summary>
        private int Child(int node, char c)
        {
            int lo = first[node], hi = lo + count[node] - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                char ec = edgeChar[mid];
                if (ec == c) return edgeTarget[mid];
                if (ec < c) lo = mid + 1; else hi = mid - 1;
            }
            return -1;
        }

        /// <summary>Opslag af ordets flagbyte (F_OK, F_BEGIN, F_MIDDLE, F_END, F_FORBID,
        /// F_NOSUG, F_ROOT); 0 hvis ordet ikke findes.</summary>
        public byte Lookup(string w) { return Lookup(w, 0, w.Length); }

        /// <summary>
        /// Walks from root node 0 over w[start..end) without making a substring, which lets
        /// CanSplit test parts in place. Returns 0 as soon as the path breaks.
        /// </summary>
        private byte Lookup(string w, int start, int end)
        {
            int node = 0;
            for (int i = start; i < end; i++)
            {
                node = Child(node, w[i]);
                if (node < 0) return 0;
            }
            return output[node];
        }

        /// <summary>
        /// True only if there is at least one letter and every letter is uppercase; other
        /// characters are ignored. "EU-" gives true, "123" gives false.
        /// </summary>
        private static bool IsAllUpper(string w)
        {
            bool any = false;
            foreach (char ch in w)
                if (char.IsLetter(ch))
                {
                    if (!char.IsUpper(ch)) return false;
                    any = true;
                }
            return any;
        }

        /// <summary>Ordets opslagsvarianter: som skrevet, alt-STORT gjort småt
        /// og med kun første bogstav stort, eller første bogstav gjort småt.</summary>
        private static List<string> CaseVariants(string w)
        {
            // The word as written comes first, so flags on the exact-case form win over those on
            // the lowered forms.
            List<string> v = new List<string>(3);
            v.Add(w);
            // For example, "NATO" yields "NATO", "nato" and "Nato". A single letter gets no extra
            // variants.
            if (w.Length > 1 && IsAllUpper(w))
            {
                string low = w.ToLowerInvariant();
                v.Add(low);
                v.Add(w.Substring(0, 1) + low.Substring(1));
            }
            else if (w.Length > 0 && char.IsUpper(w[0]))
            {
                // stort første bogstav (kun når resten allerede er småt)
                string rest = w.Substring(1);
                // "Danmark" adds "danmark"; mixed case such as "McDonald" adds nothing.
                if (rest == rest.ToLowerInvariant()) v.Add(w.ToLowerInvariant());
            }
            return v;
        }

        /// <summary>Simpelt opslag uden sammensætning.</summary>
        public bool CheckSimple(string w)
        {
            // The first variant that carries FORBID or OK decides the result. A forbidden form
            // ends the check even if a later variant is OK. Compounds are not tried here.
            foreach (string f in CaseVariants(w))
            {
                byte r = Lookup(f);
                if ((r & F_FORBID) != 0) return false;
                if ((r & F_OK) != 0) return true;
            }
            return false;
        }

        /// <summary>Brugerens egne ord.</summary>
        public HashSet<string> UserWords { get; set; }

        public bool IsUserWord(string w)
        {
            // A null or empty set matches nothing; otherwise the exact form or its lowercase form
            // must be in the set.
            HashSet<string> set = UserWords;
            if (set == null || set.Count == 0) return false;
            return set.Contains(w) || set.Contains(w.ToLowerInvariant());
        }

        /// <summary>
        /// Curly apostrophes become straight ones before the check. The cache is emptied all at
        /// once when it grows past 50000 entries, not trimmed entry by entry.
        /// </summary>
        public bool IsCorrect(string word)
        {
            bool cached;
            if (cache.TryGetValue(word, out cached)) return cached;
            string clean = word.Replace('’', '\'');
            bool result = IsCorrectCore(clean);
            if (cache.Count > 50000) cache.Clear();
            cache[word] = result;
            return result;
        }

        private bool IsCorrectCore(string w)
        {
            // An empty word counts as correct.
            if (w.Length == 0) return true;
            if (IsUserWord(w)) return true;
            foreach (string f in CaseVariants(w))
            {
                byte r = Lookup(f);
                if ((r & F_FORBID) != 0) return false;
                if ((r & F_OK) != 0) return true;
                // The compound test runs for each variant right after that variant's own lookup,
                // before the next variant is tried.
                if (compound && CheckCompound(f)) return true;
            }
            // Leading and trailing hyphens are ignored when deciding whether hyphen splitting
            // applies, so "-ord" does not reach it. The parts are then split from the untrimmed
            // word with empty entries dropped.
            string core = w.Trim('-');
            if (core.IndexOf('-') >= 0)
            {
                // sammensætning med bindestreg: alle led skal være rigtige;
                // forkortelsesled med kun store bogstaver (EU-) slås ikke op.
                string[] parts = w.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) return false;
                foreach (string pt in parts)
                    if (!(pt.Length > 1 && IsAllUpper(pt)) && !IsCorrectCore(pt)) return false;
                return true;
            }
            return false;
        }

        /// <summary>Sammensat ord: første led skal kunne begynde, mellemled stå i midten og
        /// sidste led afslutte en sammensætning; intet led må være forbudt. Med
        /// CHECKCOMPOUNDREP afvises ordet, hvis en REP-erstatning giver et kendt ord.</summary>
        private bool CheckCompound(string w)
        {
            // At least two parts of cpdMin characters are needed; with cpdMin 3, words shorter
            // than 6 are rejected at once.
            int len = w.Length;
            if (len < cpdMin * 2) return false;
            Dictionary<int, bool> memo = new Dictionary<int, bool>();
            // The memo is new for each call, so cached split results never carry over between
            // words.
            if (!CanSplit(w, 0, 1, memo)) return false;
            // Variants are checked only by an exact-case Lookup for F_OK. If any REP variant of
            // the whole word is a dictionary word, the compound is rejected.
            if (cpdRep)
                foreach (KeyValuePair<string, string> pair in rep)
                    foreach (string v in RepApply(w, pair.Key, pair.Value))
                        if ((Lookup(v) & F_OK) != 0) return false;
            return true;
        }

        /// <summary>
        /// Tries part ends from the shortest upward and stops at the first success. The first part
        /// may not be the whole word, so there are always at least two parts. Example with cpdMin 2
        /// and "husdyr": "hu" fails, "hus" needs F_BEGIN, and the recursion at position 3 needs
        /// "dyr" to carry F_END.
        /// </summary>
        private bool CanSplit(string w, int i, int parts, Dictionary<int, bool> memo)
        {
            // Memo key packs position and part count as i*64+parts; part counts of 64 or more
            // would collide with the next position, so cpdMax is expected to stay below 63.
            int key = i * 64 + parts;
            bool cached;
            if (memo.TryGetValue(key, out cached)) return cached;
            bool ok = false;
            int n = w.Length;
            // parts is the number of the part that starts at i. Once it exceeds cpdMax, no split
            // is tried from this position.
            if (parts <= cpdMax)
            for (int end = i + cpdMin; end <= n && !ok; end++)
            {
                if (i == 0 && end == n) continue;
                byte r = Lookup(w, i, end);
                if (r == 0 || (r & F_FORBID) != 0) continue;
                if (end == n)
                {
                    ok = (r & F_END) != 0;
                }
                else
                {
                    byte flag = i == 0 ? F_BEGIN : F_MIDDLE;
                    if ((r & flag) != 0 && (n - end) >= cpdMin)
                        ok = CanSplit(w, end, parts + 1, memo);
                }
            }
            // Failures are stored too, so a position reached by several earlier splits is walked
            // only once.
            memo[key] = ok;
            return ok;
        }

        /// <summary>
        /// ^ anchors the rule to the start, $ to the end, and both to the whole word; '_' in the
        /// replacement becomes a space. Without anchors, each occurrence gives its own result,
        /// overlapping ones included: "aaa" with aa→b gives "ba" and "ab".
        /// </summary>
        private static List<string> RepApply(string w, string a, string b)
        {
            List<string> outp = new List<string>();
            bool hasS = a.StartsWith("^"), hasE = a.EndsWith("$");
            string core = a.Trim('^', '$');
            string repl = b.Trim('^', '$').Replace('_', ' ');
            if (core.Length == 0) return outp;
            if (hasS && hasE) { if (w == core) outp.Add(repl); }
            else if (hasS) { if (w.StartsWith(core, StringComparison.Ordinal)) outp.Add(repl + w.Substring(core.Length)); }
            else if (hasE) { if (w.EndsWith(core, StringComparison.Ordinal)) outp.Add(w.Substring(0, w.Length - core.Length) + repl); }
            else
            {
                int i = w.IndexOf(core, StringComparison.Ordinal);
                while (i >= 0)
                {
                    outp.Add(w.Substring(0, i) + repl + w.Substring(i + core.Length));
                    i = w.IndexOf(core, i + 1, StringComparison.Ordinal);
                }
            }
            return outp;
        }

        /// <summary>Pris for at bytte a -> b: lignende tegn 0.5, nabotaste 0.6,
        /// øvrige bytninger 1.0.</summary>
        private double SubCost(char a, char b)
        {
            // The similar set is checked before the keyboard set, so a pair found in both costs
            // 0.5.
            if (a == b) return 0;
            int p = Pair(a, b);
            if (similar.Contains(p)) return COST_SUB_SIMILAR;
            if (near.Contains(p)) return COST_SUB_NEAR;
            return COST_SUB;
        }

        private const double COST_EXTRA = 0.9;       // overflødigt bogstav
        private const double COST_MISSING = 0.8;     // manglende bogstav
        private const double COST_SUB = 1.0;
        private const double COST_SUB_NEAR = 0.6;    // nabotaste
        private const double COST_SUB_SIMILAR = 0.5;
        private const double COST_TRANS = 0.5;       // byttet bogstavpar

        /// <summary>
        /// Shared by all recursive Search calls. Rows[d] is the cost row after d suggestion
        /// characters. The prefix arrays are indexed by depth and overwritten as the recursion
        /// backtracks.
        /// </summary>
        private sealed class SearchState
        {
            public string Word;        // som skrevet (til store bogstaver)
            public string Low;         // med små bogstaver
            public double MaxCost;     // pris-loft efter ordets længde
            public double[][] Rows;    // DP-rækker pr. dybde
            public char[] Prefix;      // forslagets tegn
            public char[] PrefixLow;   // forslagets tegn med små bogstaver
            public Dictionary<string, double> Cands;
        }

        /// <summary>Forslag med score (lavere er bedre), sorteret.</summary>
        public sealed class Suggestion
        {
            public string Text;
            public double Score;
        }

        /// <summary>Forslag til et forkert ord: redigeringsafstand gennem DAWG'en,
        /// REP-erstatninger, TRY-bogstaver og opdeling i to ord. Prisloftet afhænger af
        /// ordets længde (op til 3 tegn: 1.0, op til 5: 1.5, ellers 2.0).</summary>
        public List<Suggestion> Suggest(string word, int max)
        {
            List<Suggestion> result = new List<Suggestion>();
            word = word.Replace('’', '\'');
            // An empty input or one longer than 60 characters gives no suggestions.
            if (word.Length == 0 || word.Length > 60) return result;
            SearchState st = new SearchState();
            st.Word = word;
            st.Low = word.ToLowerInvariant();
            int n = st.Low.Length;
            // "hsu" (3 chars) gets 1.0, "husse" (5) gets 1.5, and longer words get 2.0.
            st.MaxCost = (n <= 3) ? 1.0 : (n <= 5 ? 1.5 : 2.0);
            st.Cands = new Dictionary<string, double>(StringComparer.Ordinal);
            // Suggestions can be at most four characters longer than the input.
            int maxDepth = n + 4;
            int cols = n + 1;
            // Each depth has its own row, so sibling edges can reuse row depth+1 while the
            // parent's row stays intact.
            st.Rows = new double[maxDepth + 2][];
            for (int d = 0; d < st.Rows.Length; d++) st.Rows[d] = new double[cols];
            st.Prefix = new char[maxDepth + 2];
            st.PrefixLow = new char[maxDepth + 2];
            // Matching j input characters against an empty prefix costs j extra letters; for
            // example, j = 2 gives 1.8.
            for (int j = 0; j <= n; j++) st.Rows[0][j] = j * COST_EXTRA;
            Search(st, 0, 0, maxDepth);

            // REP-erstatninger med flere tegn; forankrede hele ord prioriteres højest
            foreach (KeyValuePair<string, string> pair in rep)
            {
                string a = pair.Key.Trim('^', '$');
                string b = pair.Value.Trim('^', '$');
                // Single-character rules are skipped here because SubCost already covers them
                // through the similar set.
                if (a.Length == 1 && b.Length == 1) continue;
                bool anchored = pair.Key.StartsWith("^") && pair.Key.EndsWith("$");
                foreach (string v in RepApply(st.Low, pair.Key, pair.Value))
                {
                    // An unanchored result without a space goes to AddCandidate, which drops it
                    // unless IsCorrect accepts it. Results with a space, and anchored ones, need
                    // every part to pass CheckSimple. Anchored whole-word results get a fixed 0.1
                    // with no further adjustment.
                    if (v.IndexOf(' ') < 0 && !anchored) { AddCandidate(st, v, 0.4); continue; }
                    bool ok = true;
                    foreach (string part in v.Split(' '))
                        if (!CheckSimple(part)) { ok = false; break; }
                    if (!ok) continue;
                    if (anchored)
                    {
                        double existing;
                        if (!st.Cands.TryGetValue(v, out existing) || existing > 0.1) st.Cands[v] = 0.1;
                    }
                    else AddCandidate(st, v, 0.4);
                }
            }
            // TRY: slet, byt nabotegn, erstat og indsæt prioritetsbogstaver
            if (compound && n >= 6 && st.Cands.Count < max)
            {
                string low = st.Low;
                for (int i = 0; i < n; i++)
                {
                    AddCandidate(st, low.Remove(i, 1), COST_EXTRA);
                    if (i + 1 < n)
                    {
                        char[] sw = low.ToCharArray();
                        char t = sw[i]; sw[i] = sw[i + 1]; sw[i + 1] = t;
                        AddCandidate(st, new string(sw), COST_TRANS);
                    }
                    foreach (char cTry in tryLetters)
                    {
                        if (cTry == low[i]) continue;
                        char[] sub = low.ToCharArray();
                        sub[i] = cTry;
                        AddCandidate(st, new string(sub), SubCost(low[i], cTry));
                    }
                }
                // Letters are inserted at every position from 0 to n, including after the last
                // character.
                for (int i = 0; i <= n; i++)
                    foreach (char cTry in tryLetters)
                        AddCandidate(st, low.Insert(i, cTry.ToString()), COST_MISSING);
            }
            // to ord skrevet uden mellemrum
            if (!noSplit)
                for (int i = 1; i < n; i++)
                {
                    string l = st.Low.Substring(0, i);
                    string r = st.Low.Substring(i);
                    if (l.Length > 1 || l == "a" || l == "i")   // enkeltbogstavsord
                        if (r.Length > 1 && CheckSimple(l) && CheckSimple(r))
                            AddCandidate(st, l + " " + r, COST_SUB_NEAR);
                }
            // Sorts by score, lowest first; equal scores are ordered by ordinal text, so the
            // output is deterministic.
            List<KeyValuePair<string, double>> list = new List<KeyValuePair<string, double>>(st.Cands);
            list.Sort(delegate(KeyValuePair<string, double> x, KeyValuePair<string, double> y) {
                int c = x.Value.CompareTo(y.Value);
                return c == 0 ? string.CompareOrdinal(x.Key, y.Key) : c;
            });
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, double> pair in list)
            {
                string text = ApplyCase(word, pair.Key);
                // Duplicates are removed after ApplyCase on lowercase text, so two candidates that
                // differ only in case keep only the better-scored one.
                if (seen.Add(text.ToLowerInvariant()))
                {
                    Suggestion s = new Suggestion();
                    s.Text = text;
                    s.Score = pair.Value;
                    result.Add(s);
                }
                if (result.Count >= max) break;
            }
            return result;
        }

        /// <summary>
        /// DAWG-gennemløb med en DP-række pr. bogstav (vægtet redigeringsafstand):
        /// overflødigt bogstav 0.9, manglende 0.8, byttet bogstavpar 0.5, erstatning efter
        /// <see cref="SubCost"/>. Grene, hvis billigste celle overstiger prisloftet, skæres fra.
        /// Forbudte ord og ord uden forslag springes over; rodord får en lille bonus.
        /// </summary>
        private void Search(SearchState st, int node, int depth, int maxDepth)
        {
            // Stops the walk once the prefix reaches the length cap set by Suggest.
            if (depth >= maxDepth) return;
            string low = st.Low;
            int n = low.Length;
            double[] prev = st.Rows[depth];
            double[] prev2 = depth > 0 ? st.Rows[depth - 1] : null;
            double[] curr = st.Rows[depth + 1];
            // The previous suggestion character, used for the swapped-pair test.
            char prefLow = depth > 0 ? st.PrefixLow[depth - 1] : '\0';
            // Visits every outgoing edge, because any character may lower the cost.
            int lo = first[node], hi = lo + count[node];
            for (int ei = lo; ei < hi; ei++)
            {
                char c = edgeChar[ei];
                char cl = char.ToLowerInvariant(c);
                // Column 0 means none of the input is matched yet, so each suggestion character
                // adds the missing-letter cost.
                curr[0] = prev[0] + COST_MISSING;
                double rowMin = curr[0];
                for (int j = 1; j <= n; j++)
                {
                    // curr[j-1] plus 0.9 treats input character j as extra, prev[j] plus 0.8
                    // treats the suggestion character as missing, and the diagonal uses SubCost.
                    // For input "ab" and suggestion "ba", the swap case gives prev2[0] + 0.5 =
                    // 0.5.
                    double del = curr[j - 1] + COST_EXTRA;  // overflødigt tegn
                    double ins = prev[j] + COST_MISSING;    // manglende tegn
                    if (ins < del) del = ins;
                    double sub = prev[j - 1] + SubCost(low[j - 1], cl);
                    if (sub < del) del = sub;
                    if (prev2 != null && j > 1 && low[j - 1] == prefLow && low[j - 2] == cl)
                    {
                        double tr = prev2[j - 2] + COST_TRANS;
                        if (tr < del) del = tr;
                    }
                    curr[j] = del;
                    if (del < rowMin) rowMin = del;
                }
                // Every step costs something, so once a whole row is over the cap, no longer
                // prefix can come back under it; the subtree is skipped.
                if (rowMin > st.MaxCost) continue;
                int target = edgeTarget[ei];
                st.Prefix[depth] = c;
                st.PrefixLow[depth] = cl;
                byte outb = output[target];
                // curr[n] is the cost of the whole input against this prefix. A word whose node
                // has F_ROOT scores 0.05 lower.
                if (curr[n] <= st.MaxCost && (outb & F_OK) != 0 && (outb & (F_FORBID | F_NOSUG)) == 0)
                {
                    // Built from the edge characters as stored, not the lowered copies.
                    string s = new string(st.Prefix, 0, depth + 1);
                    AddCandidate(st, s, curr[n] - ((outb & F_ROOT) != 0 ? 0.05 : 0));
                }
                // The walk continues below a node that has just been added, to reach longer words.
                Search(st, target, depth + 1, maxDepth);
            }
        }

        /// <summary>Tilføjer en kandidat, der selv er stavet rigtigt; prisen justeres efter
        /// frekvens, ændret første bogstav, store bogstaver og om ordet kun findes som
        /// sammensætning.</summary>
        private void AddCandidate(SearchState st, string s, double cost)
        {
            // The input itself, as typed or lowercased, is never suggested.
            if (s == st.Word || s == st.Low) return;
            // A single word must pass IsCorrect, which includes compounds and user words; text
            // with a space is taken as given.
            if (s.IndexOf(' ') < 0 && !IsCorrect(s)) return;
            double adj = cost;
            int f;
            if (freq.TryGetValue(s.ToLowerInvariant(), out f))
                adj -= COST_MISSING * (1.0 - Math.Log(f) / Math.Log(60000.0));
            // A changed first letter adds 0.25, and an uppercase first letter that the input did
            // not have adds 0.15.
            if (char.ToLowerInvariant(s[0]) != st.Low[0]) adj += 0.25;   // ændret første bogstav
            if (char.IsUpper(s[0]) && !char.IsUpper(st.Word[0])) adj += 0.15;
            // A word accepted only as a compound or through a user word, not by a simple lookup,
            // costs 0.8 more.
            if (s.IndexOf(' ') < 0 && !CheckSimple(s)) adj += COST_MISSING;
            double existing;
            // Keeps the lowest score seen for each candidate text.
            if (!st.Cands.TryGetValue(s, out existing) || existing > adj)
                st.Cands[s] = adj;
        }

        /// <summary>Tilpasser forslaget til det oprindelige ords store bogstaver.</summary>
        private static string ApplyCase(string orig, string s)
        {
            // An all-uppercase input longer than one letter makes the suggestion uppercase. A
            // capitalised input capitalises only its first letter. Otherwise the suggestion keeps
            // its own case.
            if (s.Length == 0) return s;
            if (orig.Length > 1 && IsAllUpper(orig)) return s.ToUpperInvariant();
            if (char.IsUpper(orig[0])) return char.ToUpperInvariant(s[0]) + s.Substring(1);
            return s;
        }

        /// <summary>Auto-fuldførelse fra den frekvensordnede ordliste: de hyppigste ord,
        /// der begynder med præfikset, indtil <paramref name="max"/> er nået. Forbudte ord udelades.</summary>
        public List<string> CompleteCommon(string prefix, int max)
        {
            List<string> result = new List<string>();
            if (prefix.Length == 0) return result;
            string pl = prefix.ToLowerInvariant();
            // The list is in rank order, so matches come out most frequent first. The prefix is
            // lowercased and compared ordinally.
            foreach (string s in freqWords)
            {
                if (s.Length < pl.Length || !s.StartsWith(pl, StringComparison.Ordinal)) continue;
                if ((Lookup(s) & F_FORBID) != 0) continue;  // forbudte ord
                result.Add(ApplyCase(prefix, s));
                if (result.Count >= max) return result;
            }
            return result;
        }

        /// <summary>Længere auto-fuldførelse: først ord fra den frekvensordnede ordliste, dernæst
        /// rodord under præfiksets node i DAWG'en. Forbudte ord, ord uden forslag og ord med
        /// apostrof udelades.</summary>
        public List<string> CompleteLong(string prefix, int minLength, int max, ICollection<string> exclude)
        {
            List<string> result = new List<string>();
            if (prefix.Length == 0) return result;
            string pl = prefix.ToLowerInvariant();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // Excluded words and words already returned go into one lowercase set, so neither
            // phase repeats them.
            foreach (string s in exclude) seen.Add(s.ToLowerInvariant());
            foreach (string s in freqWords)
            {
                if (s.Length < minLength || !s.StartsWith(pl, StringComparison.Ordinal)) continue;
                if ((Lookup(s) & (F_FORBID | F_NOSUG)) != 0 || s.IndexOf('\'') >= 0) continue;  // forbudte, uden forslag, apostrof
                if (seen.Add(s))
                {
                    result.Add(ApplyCase(prefix, s));
                    if (result.Count >= max) return result;
                }
            }
            // If the prefix is not a path in the graph, only the frequency-list matches are
            // returned.
            int node = 0;
            foreach (char c in pl)
            {
                node = Child(node, c);
                if (node < 0) return result;
            }
            // Depth-first walk with an explicit stack. Edges are pushed in reverse, so they pop in
            // ascending character order, and the guard caps the walk at 200000 pops.
            Stack<KeyValuePair<int, string>> st = new Stack<KeyValuePair<int, string>>();
            st.Push(new KeyValuePair<int, string>(node, pl));
            int guard = 0;
            while (st.Count > 0 && result.Count < max && guard++ < 200000)
            {
                KeyValuePair<int, string> frame = st.Pop();
                string wstr = frame.Value;
                byte outb = output[frame.Key];
                // Only nodes flagged both F_OK and F_ROOT qualify in this phase.
                if ((outb & F_OK) != 0 && (outb & F_ROOT) != 0 && (outb & (F_FORBID | F_NOSUG)) == 0
                    && wstr.Length >= minLength && wstr.IndexOf('\'') < 0 && seen.Add(wstr))
                    result.Add(ApplyCase(prefix, wstr));
                int lo = first[frame.Key], hi = lo + count[frame.Key];
                for (int ei = hi - 1; ei >= lo; ei--)
                    st.Push(new KeyValuePair<int, string>(edgeTarget[ei], wstr + edgeChar[ei]));
            }
            return result;
        }

        /// <summary>Rettelsesforslag der kan indføres automatisk: bedste forslag med klart forspring.</summary>
        public string AutoCorrection(string word)
        {
            // Words shorter than three characters are never auto-corrected.
            if (word.Length < 3) return null;
            List<Suggestion> list = Suggest(word, 3);
            if (list.Count == 0) return null;
            // The best score must be at most 0.9 and lead the second by at least 0.25. Scores of
            // 0.3 and 0.5 give null; 0.3 and 0.6 give the best suggestion.
            if (list[0].Score > COST_EXTRA) return null;
            if (list.Count > 1 && list[1].Score - list[0].Score < 0.25) return null;
            return list[0].Text;
        }
    }
}
