/*
 * Keeps the program's settings between runs as key=value lines in settings.ini, and the user's own
 * words one per line in egne-ord.txt, both in a folder under the roaming application data
 * directory and written as UTF-8 without a byte order mark. Load first copies files from the
 * folder named by OldFolderName and swaps the old Run registry value. It then reads the ini into a
 * fresh instance over its field defaults, and finally loads the word list. Save rewrites the whole
 * ini from the fields, encrypting the DeepL key with DPAPI for the current Windows user. AddWord
 * updates the in-memory set and the word file together, and StartWithWindows reads and writes the
 * per-user Run key directly instead of going through the ini.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Stavekontrol
{
    /// <summary>
    /// Indstillinger, som Stavr gemmer mellem programstart.
    /// I %APPDATA%\Stavr\settings.ini, med egne ord i egne-ord.txt i samme mappe.
    /// </summary>
    public sealed class Settings
    {
        /// <summary>
        /// A value under this per-user key makes Windows start the program at sign-in; RunName also
        /// names the settings folder in Folder.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunName = "Stavr";
        /// <summary>
        /// Run value name that MigrateFromOldName replaces with RunName when it finds it.
        /// </summary>
        private const string OldRunName = "Stavekontrol";
        /// <summary>
        /// Load sets this after migration has run, so settings copied from the old folder count as
        /// an earlier run.
        /// </summary>
        public bool IsFirstRun;   // true første gang programmet startes (ingen fil fandtes endnu)
        private const string OldFolderName = "Stavekontrol";
        // UTF-8 uden BOM
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        public string Language = "da-DK";
        public string UiLanguage = "auto";       // auto = Windows-sprog, eller da / en
        public string ThemeMode = "system";      // system, light eller dark
        public bool IgnoreUppercase = true;
        public bool AutoCorrect;                         // ret ordet straks ved mellemrum
        public string Hotkey = "Ctrl+Alt+K";
        public bool AutoSuggest;                          // forslag mens man skriver i alle programmer
        public string PauseHotkey = "Ctrl+Alt+P";
        /// <summary>Programmer hvor "forslag mens du skriver" slet ikke kører (proceslista).</summary>
        public readonly Dictionary<string, string> ExcludedApps = DefaultExcludedApps();

        /// <summary>Standardlisten over apps uden forslag: typisk adgangskode- og terminalprogrammer.</summary>
        public static Dictionary<string, string> DefaultExcludedApps()
        {
            // Keys are case-insensitive, so "CMD" and "cmd" are one entry; the readonly field
            // keeps this comparer because Load only clears and refills the dictionary.
            var apps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            apps["cmd"] = "Kommandoprompt";
            apps["powershell"] = "Windows PowerShell";
            apps["pwsh"] = "PowerShell 7";
            apps["windowsterminal"] = "Windows Terminal";
            apps["code"] = "Visual Studio Code";
            apps["devenv"] = "Visual Studio";
            apps["mstsc"] = "Fjernskrivebord";
            apps["putty"] = "PuTTY";
            apps["keepass"] = "KeePass";
            apps["1password"] = "1Password";
            apps["bitwarden"] = "Bitwarden";
            return apps;
        }
        /// <summary>
        /// int.MinValue means no stored position; Save writes the four Window values only when
        /// WindowW is above zero, so a stored width is what marks them as valid.
        /// </summary>
        public int WindowX = int.MinValue;   // placering af forslagsboksen fra sidst
        public int WindowY = int.MinValue;
        public string PopupPlacement = "last";   // last = husk sidste placering, mouse = ved musen
        /// <summary>
        /// Same int.MinValue sentinel; Save writes PopupX and PopupY together, and only when PopupX
        /// is set.
        /// </summary>
        public int PopupX = int.MinValue;
        public int PopupY = int.MinValue;
        public string DeepLKey = "";         // krypteres ved gemning
        public string DeepLUrl = "";         // tom = DeepLs egen server (free eller pro efter nøglen)
        public string TranslateEnglish = "EN-GB";  // dansk → engelsk i oversætteren: EN-GB eller EN-US
        public int WindowW, WindowH;         // 0 = ikke gemt endnu, brug standard

        /// <summary>
        /// Ordinal and case-sensitive: "Stavr" and "stavr" are separate words; filled by LoadWords
        /// and AddWord.
        /// </summary>
        public readonly HashSet<string> UserWords = new HashSet<string>(StringComparer.Ordinal);

        public static string Folder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), RunName);

        public static string SettingsFile => Path.Combine(Folder, "settings.ini");
        public static string WordsFile => Path.Combine(Folder, "egne-ord.txt");

        public static Settings Load()
        {
            // Runs before the existence check below, so a settings.ini copied from the old folder
            // is found and IsFirstRun stays false.
            MigrateFromOldName();
            var s = new Settings();
            s.IsFirstRun = !File.Exists(SettingsFile);
            if (s.IsFirstRun)
                s.Language = L.DefaultSpellLanguage(); // første gang: stavekontrollen følger Windows-sproget
            try
            {
                if (File.Exists(SettingsFile))
                    foreach (string line in File.ReadAllLines(SettingsFile, Utf8NoBom))
                    {
                        string t = line.Trim();
                        // Skips blank lines, # and ; comments, and section headers such as the
                        // [Stavr] line Save writes.
                        if (t.Length == 0 || t.StartsWith("#") || t.StartsWith(";") || t.StartsWith("[")) continue;
                        // Splits at the first '=', so a value may itself contain '='; eq <= 0
                        // drops lines with no key or no '='. Unknown keys fall through the switch,
                        // and a repeated key keeps its last value.
                        int eq = t.IndexOf('=');
                        if (eq <= 0) continue;
                        string key = t.Substring(0, eq).Trim();
                        string val = t.Substring(eq + 1).Trim();
                        switch (key)
                        {
                            case "Language": s.Language = val; break;
                            // Anything but da or en, including an empty value, becomes auto;
                            // Theme, PopupPlacement and TranslateEnglish fold unknown values to
                            // their default in the same way.
                            case "UiLanguage": s.UiLanguage = (val == "da" || val == "en") ? val : "auto"; break;
                            case "Theme": s.ThemeMode = (val == "light" || val == "dark") ? val : "system"; break;
                            // Only "1" is true, so "true" or "yes" read as false.
                            case "AutoCorrect": s.AutoCorrect = val == "1"; break;
                            case "IgnoreUppercase": s.IgnoreUppercase = val == "1"; break;
                            // An empty value keeps the default hotkey rather than storing an empty
                            // one.
                            case "Hotkey": if (val.Length > 0) s.Hotkey = val; break;
                            case "AutoSuggest": s.AutoSuggest = val == "1"; break;
                            case "PauseHotkey": if (val.Length > 0) s.PauseHotkey = val; break;
                            case "ExcludeApps":
                                // The stored list replaces the defaults entirely. For example,
                                // "cmd|Kommandoprompt;putty" gives cmd→Kommandoprompt and
                                // putty→putty, while an empty value leaves the list empty.
                                s.ExcludedApps.Clear();
                                foreach (string entry in val.Split(';'))
                                {
                                    string[] map = entry.Split('|');   // proces «|» visningsnavn
                                    string exe = map[0].Trim();
                                    if (exe.Length > 0)
                                        s.ExcludedApps[exe] = map.Length > 1 && map[1].Trim().Length > 0
                                            ? map[1].Trim() : exe;
                                }
                                break;
                            // int.TryParse writes 0 into the field when the text is not a number,
                            // so an unreadable value replaces the int.MinValue default with 0.
                            case "WindowX": int.TryParse(val, out s.WindowX); break;
                            case "WindowY": int.TryParse(val, out s.WindowY); break;
                            case "WindowW": int.TryParse(val, out s.WindowW); break;
                            case "WindowH": int.TryParse(val, out s.WindowH); break;
                            case "PopupPlacement": s.PopupPlacement = val == "mouse" ? "mouse" : "last"; break;
                            case "PopupX": int.TryParse(val, out s.PopupX); break;
                            case "PopupY": int.TryParse(val, out s.PopupY); break;
                            // The dpapi: form is decrypted back into the key; a value without that
                            // prefix passes through as plain text.
                            case "DeepLKey": s.DeepLKey = Unprotect(val); break;
                            case "DeepLUrl": s.DeepLUrl = val; break;
                            case "TranslateEnglish": s.TranslateEnglish = val == "EN-US" ? "EN-US" : "EN-GB"; break;
                        }
                    }
            }
            catch { }
            // Words load even when the ini could not be read, because the catch above swallows
            // read errors.
            s.LoadWords();
            return s;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                var sb = new StringBuilder();
                // Load skips this header line.
                sb.AppendLine("[Stavr]");
                sb.AppendLine("Language=" + Language);
                sb.AppendLine("; Programmets sprog: auto, da eller en");
                sb.AppendLine("UiLanguage=" + UiLanguage);
                sb.AppendLine("; Tema: system, light eller dark");
                sb.AppendLine("Theme=" + ThemeMode);
                sb.AppendLine("AutoCorrect=" + (AutoCorrect ? "1" : "0"));
                sb.AppendLine("IgnoreUppercase=" + (IgnoreUppercase ? "1" : "0"));
                sb.AppendLine("; Genvejstast, fx Ctrl+Alt+K, Ctrl+Shift+Space, Win+Alt+S");
                sb.AppendLine("Hotkey=" + Hotkey);
                sb.AppendLine("; Forslag mens man skriver i alle programmer (1 = til), og genvejen der slår det til/fra");
                sb.AppendLine("AutoSuggest=" + (AutoSuggest ? "1" : "0"));
                sb.AppendLine("PauseHotkey=" + PauseHotkey);
                var appParts = new List<string>();
                foreach (var kv in ExcludedApps)
                    appParts.Add(kv.Key + "|" + kv.Value.Replace(";", ",").Replace("|", "/"));
                sb.AppendLine("; Programmer uden forslag: procesnavn|visningsnavn adskilt af ;");
                sb.AppendLine("ExcludeApps=" + string.Join(";", appParts.ToArray()));
                sb.AppendLine("; Forslagsboksens placering: last = husk sidste placering, mouse = ved musen");
                sb.AppendLine("PopupPlacement=" + PopupPlacement);
                if (PopupX != int.MinValue)
                {
                    sb.AppendLine("PopupX=" + PopupX);
                    sb.AppendLine("PopupY=" + PopupY);
                }
                sb.AppendLine("TranslateEnglish=" + TranslateEnglish);
                // An empty key writes no line, so after the key is cleared the next Load keeps the
                // "" default.
                if (DeepLKey.Length > 0)
                {
                    sb.AppendLine("; DeepL-nøglen er krypteret og kan kun læses af din Windows-bruger");
                    sb.AppendLine("DeepLKey=" + Protect(DeepLKey));
                }
                if (DeepLUrl.Length > 0) sb.AppendLine("DeepLUrl=" + DeepLUrl);
                if (WindowW > 0)
                {
                    sb.AppendLine("WindowX=" + WindowX);
                    sb.AppendLine("WindowY=" + WindowY);
                    sb.AppendLine("WindowW=" + WindowW);
                    sb.AppendLine("WindowH=" + WindowH);
                }
                // The whole file is rewritten each time, so comments or keys added by hand are not
                // kept.
                File.WriteAllText(SettingsFile, sb.ToString(), Utf8NoBom);
            }
            catch { }
        }

        // Windows-kryptering (DPAPI): nøglen kan kun læses af samme Windows-bruger
        private static string Protect(string value)
        {
            try
            {
                // Null entropy and CurrentUser scope must match the Unprotect call; another
                // Windows user cannot decrypt the result.
                byte[] b = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
                // The "dpapi:" prefix is what lets Unprotect tell encrypted values from plain
                // ones.
                return "dpapi:" + Convert.ToBase64String(b);
            }
            catch { return ""; }
        }

        private static string Unprotect(string value)
        {
            // A value without the prefix, such as a key typed into the file by hand, is used as
            // plain text after trimming.
            if (!value.StartsWith("dpapi:", StringComparison.Ordinal)) return value.Trim();
            try
            {
                // Substring(6) skips the six characters of "dpapi:". Invalid Base64, or data
                // encrypted by another user, ends in the catch and yields an empty key.
                byte[] b = ProtectedData.Unprotect(Convert.FromBase64String(value.Substring(6)), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(b);
            }
            catch { return ""; }
        }

        /// <summary>Flytter brugerdata og autostart fra den gamle Stavekontrol-version til Stavr.</summary>
        private static void MigrateFromOldName()
        {
            try
            {
                string oldFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), OldFolderName);
                // Copies only while the new folder does not exist yet, so this happens once. The
                // old folder and its files stay in place.
                if (!Directory.Exists(Folder) && Directory.Exists(oldFolder))
                {
                    // Bevar den gamle mappe; det nye navn skal ikke koste brugerens data.
                    Directory.CreateDirectory(Folder);
                    // Copies top-level files only; overwrite is false, so a file already in the
                    // new folder is left as it is.
                    foreach (string path in Directory.GetFiles(oldFolder))
                        File.Copy(path, Path.Combine(Folder, Path.GetFileName(path)), false);
                }
            }
            catch { }

            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
                {
                    // Only an existing old Run value is swapped; a user who never had that value
                    // gets no new one.
                    if (key != null && key.GetValue(OldRunName) != null)
                    {
                        key.DeleteValue(OldRunName);
                        // The quotes keep an executable path with spaces together as a single
                        // argument.
                        key.SetValue(RunName, "\"" + Application.ExecutablePath + "\" /tray");
                    }
                }
            }
            catch { }
        }

        // ---------- egne ord ----------

        public void LoadWords()
        {
            // Cleared first so that a reload reflects only the file; a missing file leaves the set
            // empty.
            UserWords.Clear();
            try
            {
                if (!File.Exists(WordsFile)) return;
                foreach (string line in File.ReadAllLines(WordsFile, Utf8NoBom))
                {
                    // Removes a leading U+FEFF character, so the word on the first line still
                    // matches when one is left there.
                    string w = line.Trim().TrimStart('\uFEFF');
                    // Lines starting with #, including the header EnsureWordsFile writes, are
                    // skipped.
                    if (w.Length > 0 && !w.StartsWith("#")) UserWords.Add(w);
                }
            }
            catch { }
        }

        public void AddWord(string word)
        {
            word = word.Trim();
            // Empty words, and words already in the set, stop here and are not appended to the
            // file again.
            if (word.Length == 0 || UserWords.Contains(word)) return;
            // The word goes into the set before the write, so it counts for this session even if
            // writing fails.
            UserWords.Add(word);
            try
            {
                Directory.CreateDirectory(Folder);
                // sørg for at appenden starter på en ny linje
                bool needNewline = false;
                if (File.Exists(WordsFile))
                {
                    var fi = new FileInfo(WordsFile);
                    if (fi.Length > 0)
                    {
                        using (var fs = File.OpenRead(WordsFile))
                        {
                            // Reads only the last byte. A file ending in "hej" with no line break
                            // gets a newline first, so AddWord("dav") puts "hej" and "dav" on
                            // separate lines rather than writing "hejdav".
                            fs.Seek(-1, SeekOrigin.End);
                            needNewline = fs.ReadByte() != '\n';
                        }
                    }
                }
                File.AppendAllText(WordsFile, (needNewline ? Environment.NewLine : "") + word + Environment.NewLine, Utf8NoBom);
            }
            catch { }
        }

        public static void EnsureWordsFile()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // Creates the file only when it is missing, so existing words are never
                // overwritten.
                if (!File.Exists(WordsFile))
                    File.WriteAllText(WordsFile,
                        L.T("# Egne ord - ét ord pr. linje. Linjer der starter med # ignoreres.",
                            "# My words - one word per line. Lines starting with # are ignored.")
                        + Environment.NewLine, Utf8NoBom);
            }
            catch { }
        }

        // ---------- start med Windows ----------

        public static bool StartWithWindows
        {
            get
            {
                try
                {
                    // Opens the key read-only and checks only whether the value exists, not which
                    // path it points to.
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                        return key != null && key.GetValue(RunName) != null;
                }
                catch { return false; }
            }
            set
            {
                try
                {
                    // CreateSubKey opens the key if it exists and creates it otherwise, so the
                    // setter also works on a profile without a Run key.
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                    {
                        // True writes the quoted executable path with /tray, replacing any earlier
                        // path. False deletes the value only when it is present, because
                        // DeleteValue throws for a missing name.
                        if (value)
                            key.SetValue(RunName, "\"" + Application.ExecutablePath + "\" /tray");
                        else if (key.GetValue(RunName) != null)
                            key.DeleteValue(RunName);
                    }
                }
                catch { }
            }
        }
    }
}
