// Stand-in for the game's localisation lookup: the current language and a sheet -> key -> text table.
using System.Collections.Generic;

namespace TeamCherry.Localization
{
    public enum LanguageCode
    {
        EN,
        ZH,
        DE
    }

    public static class Language
    {
        private static LanguageCode currentLanguage = LanguageCode.EN;

        public static readonly Dictionary<string, Dictionary<string, string>> Sheets = new Dictionary<string, Dictionary<string, string>>();

        public static LanguageCode CurrentLanguage()
        {
            return currentLanguage;
        }

        public static void SwitchLanguage(LanguageCode code)
        {
            currentLanguage = code;
        }

        public static bool Has(string key, string sheetTitle)
        {
            return key != null && sheetTitle != null
                && Sheets.TryGetValue(sheetTitle, out Dictionary<string, string> sheet) && sheet.ContainsKey(key);
        }

        public static string Get(string key, string sheetTitle)
        {
            if (key != null && sheetTitle != null
                && Sheets.TryGetValue(sheetTitle, out Dictionary<string, string> sheet)
                && sheet.TryGetValue(key, out string text))
            {
                return text;
            }
            return "#!#" + key + "#!#";
        }
    }
}
