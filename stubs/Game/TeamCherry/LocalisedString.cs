// Stand-in for the game's LocalisedString: a sheet and key whose text comes from Language.Get.
namespace TeamCherry.Localization
{
    public struct LocalisedString
    {
        public string Sheet;
        public string Key;

        public LocalisedString(string sheet, string key)
        {
            Sheet = sheet;
            Key = key;
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Key) ? "" : Language.Get(Key, Sheet);
        }
    }
}
