using ItemRoulette.Core;
using RoR2;
using Xunit;

namespace ItemRoulette.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void TokenFileGivesEnglishText()
        {
            using var host = TestSupport.Start();
            // A UI warning, an options category, an option name and a chaos result line.
            Assert.StartsWith("Not enough gold", Localization.Get("ITEMROULETTE_UI_NOT_ENOUGH_GOLD"));
            Assert.Contains("Casino", Language.english.GetLocalizedStringByToken("ITEMROULETTE_CAT_06"));
            Assert.Equal("Spin Duration", Language.english.GetLocalizedStringByToken("ITEMROULETTE_CONFIG_SPINDURATION_NAME"));
            Assert.StartsWith("Gold balance doubled", Localization.Get("ITEMROULETTE_CHAOS_DOUBLE_GOLD_RESULT"));
        }
    }
}
