using System.Globalization;

namespace Stavekontrol
{
    /// <summary>Programmets sprog: dansk eller engelsk tekst.</summary>
    public static class L
    {
        public static bool English { get; private set; }

        /// <summary>auto = Windows' sprog (dansk, ellers engelsk), da eller en.</summary>
        public static void Set(string mode)
        {
            if (mode == "da") English = false;
            else if (mode == "en") English = true;
            else English = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "da";
        }

        public static string T(string da, string en)
        {
            return English ? en : da;
        }

        /// <summary>Stavesproget der passer til Windows' sprog ved første start.</summary>
        public static string DefaultSpellLanguage()
        {
            CultureInfo c = CultureInfo.CurrentUICulture;
            if (c.TwoLetterISOLanguageName == "en") return c.Name == "en-US" ? "en-US" : "en-GB";
            return "da-DK";
        }
    }
}
