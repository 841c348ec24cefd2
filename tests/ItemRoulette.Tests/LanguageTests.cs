/*
 * Checks the mod's localization. Its token file must supply English text through both the mod's
 * own lookup and the game's English language table. A language chosen in the mod's options must
 * override the game's current language until the option is set back to Auto.
 */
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

        [Fact]
        public void LanguageSettingOverridesTheGameLanguage()
        {
            using var host = TestSupport.StartRun();
            host.Execute("language ru");
            Assert.NotNull(StandIn.ScreenLog.Find("Крутить рулетку"));
            // The game is in Russian at this point, so English tray text can only come from the
            // mod's Language option. The game's token lookup follows that option too.
            host.Execute("option Language English");
            Assert.NotNull(StandIn.ScreenLog.Find("Spin Roulette"));
            Assert.Equal("Spin Duration", Language.GetString("ITEMROULETTE_CONFIG_SPINDURATION_NAME"));

            host.Execute("language en");
            host.Execute("option Language Russian");
            Assert.NotNull(StandIn.ScreenLog.Find("Крутить рулетку"));
            // Auto hands the choice back to the game, which is now English again.
            host.Execute("option Language Auto");
            Assert.NotNull(StandIn.ScreenLog.Find("Spin Roulette"));
        }
    }
}
