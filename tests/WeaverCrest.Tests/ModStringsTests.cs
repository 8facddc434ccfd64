/*
 * Checks that the WeaverCrest language sheet answers for NAME and not for an unknown key, and that
 * the crest's display name follows the active language: Chinese under ZH, English under DE. The
 * language is global, so finally switches back to EN.
 */
using TeamCherry.Localization;
using WeaverCrestMod;
using Xunit;

namespace WeaverCrest.Tests
{
    public class ModStringsTests
    {
        [Fact]
        public void WeaverSheetAnswersInChineseForZhAndEnglishOtherwise()
        {
            Loaded.Ensure();
            ToolCrest crest = ToolItemManager.GetCrestByName(WeaverCrestPlugin.CrestId);
            Assert.True(Language.Has("NAME", "WeaverCrest"));
            Assert.False(Language.Has("NO_SUCH_KEY", "WeaverCrest"));
            try
            {
                Language.SwitchLanguage(LanguageCode.ZH);
                Assert.Equal("编织者纹章", crest.DisplayName);
                Language.SwitchLanguage(LanguageCode.DE);
                Assert.Equal("Weaver Crest", crest.DisplayName);
            }
            finally
            {
                Language.SwitchLanguage(LanguageCode.EN);
            }
        }
    }
}
