/*
 * Hooks game text so item descriptions and character subtitles show the mod's own wording. The
 * language hook appends an extra paragraph, built from current config, to five vanilla item
 * description tokens. The subtitle hook resolves the mod's own subtitle tokens, some of which
 * carry a name after a colon. Init and Cleanup add and remove both hooks as a pair, guarded by
 * _initialized.
 */
using System;
using ItemRoulette.Compat;
using ItemRoulette.Configuration;
using ItemRoulette.Core;
using RoR2;

namespace ItemRoulette.Hooks
{
    public static class ItemDescriptionHooks
    {
        private static bool _initialized;

        public static void Init()
        {
            if (_initialized) return;
            // The hooks are registered with MonoMod On detours; each handler receives the original
            // method and decides whether to call it.
            On.RoR2.Language.GetLocalizedStringByToken += OnGetLocalizedStringByToken;
            On.RoR2.CharacterBody.GetSubtitle += OnGetSubtitle;
            _initialized = true;
        }

        public static void Cleanup()
        {
            if (!_initialized) return;
            // Delegates made from the same static method compare equal, so -= removes exactly what
            // Init added.
            On.RoR2.Language.GetLocalizedStringByToken -= OnGetLocalizedStringByToken;
            On.RoR2.CharacterBody.GetSubtitle -= OnGetSubtitle;
            _initialized = false;
        }

        private static string OnGetSubtitle(On.RoR2.CharacterBody.orig_GetSubtitle orig, CharacterBody self)
        {
            // The subtitle token may carry a name after the prefix, as in
            // "ITEMROULETTE_SUBTITLE_COMPANION:<owner>"; the text after the colon becomes the
            // format argument.
            if (self != null && !string.IsNullOrEmpty(self.subtitleNameToken))
            {
                // The specific prefixes are tested first. Otherwise the generic "ITEMROULETTE_"
                // branch would catch them and look up the whole string, name suffix included, as a
                // token.
                if (self.subtitleNameToken.StartsWith("ITEMROULETTE_SUBTITLE_COMPANION:"))
                {
                    string ownerName = self.subtitleNameToken.Substring("ITEMROULETTE_SUBTITLE_COMPANION:".Length);
                    return Localization.FormatToken("ITEMROULETTE_SUBTITLE_COMPANION", ownerName);
                }
                else if (self.subtitleNameToken.StartsWith("ITEMROULETTE_SUBTITLE_DRONE:"))
                {
                    string baseName = self.subtitleNameToken.Substring("ITEMROULETTE_SUBTITLE_DRONE:".Length);
                    return Localization.FormatToken("ITEMROULETTE_SUBTITLE_DRONE", baseName);
                }
                else if (self.subtitleNameToken.StartsWith("ITEMROULETTE_"))
                {
                    return Localization.Get(self.subtitleNameToken);
                }
            }
            // Null bodies, empty tokens and tokens outside the mod's prefix get the game's normal
            // subtitle.
            return orig(self);
        }

        private static string OnGetLocalizedStringByToken(On.RoR2.Language.orig_GetLocalizedStringByToken orig, Language self, string token)
        {
            // The original text is fetched first. If additions are disabled or the lookup gave
            // nothing, it is returned untouched.
            string str = orig(self, token);
            if (!ModConfig.EnableItemDescriptionAdditions.Value || string.IsNullOrEmpty(str)) return str;
            // Text that already carries the marker is returned unchanged, so a description is
            // never extended twice.
            if (str.Contains("[ItemRoulette]")) return str;

            string extraDesc;
            if (TryGetModDescription(token, out extraDesc))
            {
                // The addition is separated from the vanilla text by one blank line.
                return str + "\n\n" + extraDesc;
            }

            return str;
        }

        /// <summary>
        /// Maps a vanilla token to an extra paragraph. It returns false, leaving extraDesc empty,
        /// for unknown tokens, for features switched off in config and for values of zero or less.
        /// </summary>
        private static bool TryGetModDescription(string token, out string extraDesc)
        {
            extraDesc = string.Empty;
            if (string.IsNullOrEmpty(token)) return false;

            switch (token)
            {
                case "ITEM_ONLEVELUPFREEUNLOCK_DESC":
                    if (!ModConfig.EnableLongstandingSolitudeMechanic.Value) return false;
                    int freeRollsBase = ModConfig.LongstandingSolitudeFreeRollsBase.Value;
                    int freeRollsPerStack = ModConfig.LongstandingSolitudeFreeRollsPerStack.Value;
                    float rarityMultiBase = ModConfig.LongstandingSolitudeRarityMultiplierBase.Value;
                    float rarityMultiPerStack = ModConfig.LongstandingSolitudeRarityMultiplierPerStack.Value;
                    // Both a Russian and an English template are passed with the same arguments.
                    // {2:F2} shows two decimals, so a base multiplier of 0.25 appears as "+x0.25".
                    extraDesc = Localization.Format(
                        "<style=cSub><color=#4ADEDE>[ItemRoulette]</color> При повышении уровня даёт <color=#FFFFFF>{0}</color> бесплатную крутку рулетки (<color=#FFFFFF>+{1}</color> за стак) с бонусом <color=#4ADEDE>+x{2:F2}</color> (<color=#4ADEDE>+{3:F2}</color> за стак) к множителю редкости.</style>",
                        "<style=cSub><color=#4ADEDE>[ItemRoulette]</color> On level up, grants <color=#FFFFFF>{0}</color> free roulette spin (<color=#FFFFFF>+{1}</color> per stack) with a <color=#4ADEDE>+x{2:F2}</color> (<color=#4ADEDE>+{3:F2}</color> per stack) rarity multiplier bonus.</style>",
                        freeRollsBase,
                        freeRollsPerStack,
                        rarityMultiBase,
                        rarityMultiPerStack);
                    return true;
                case "ITEM_EXTRASHRINEITEM_DESC":
                    if (!ModConfig.EnableChanceDollSupport.Value) return false;
                    float dollBase = ModConfig.ChanceDollBaseChancePercent.Value;
                    float dollPerStack = ModConfig.ChanceDollStackChancePercent.Value;
                    // F0 shows whole percents, so a configured 15.4 base chance is shown as "15%".
                    extraDesc = Localization.Format(
                        "<style=cSub><color=#38E54D>[ItemRoulette]</color> Даёт <color=#38E54D>{0:F0}%</color> шанс (<color=#38E54D>+{1:F0}%</color> за стак) улучшить качество выпавшего в рулетке предмета на +1 тир (Обычный → Необычный → Легендарный).</style>",
                        "<style=cSub><color=#38E54D>[ItemRoulette]</color> Grants a <color=#38E54D>{0:F0}%</color> chance (<color=#38E54D>+{1:F0}%</color> per stack) to upgrade the won item's tier in the roulette (Common → Uncommon → Legendary).</style>",
                        dollBase,
                        dollPerStack);
                    return true;
                case "ITEM_LOWERPRICEDCHESTS_DESC":
                    if (ModConfig.EnableSaleStarRework.Value)
                    {
                        // timingSource holds the Russian phrase and is only used when
                        // Localization.IsRussian is true; the English phrase is chosen below from
                        // the same setting.
                        string timingSource = ModConfig.SaleStarBossTriggerTimingSetting.Value == SaleStarBossTriggerTiming.OnAllBossesDefeated
                            ? "при убийстве боссов"
                            : "при зарядке портала";
                        // The quality sentence is added only when the Quality compatibility is
                        // loaded and its setting is on. Otherwise it is empty, so {1} adds
                        // nothing.
                        string qualityMinimum = QualityCompat.IsQualityLoaded && ModConfig.SaleStarQualityGuaranteesMinimumTier.Value
                            ? Localization.Get(" Качественные звёзды гарантируют минимальное качество крутки не ниже качества самой звезды.", " Quality Stars guarantee minimum spin quality equal to the star's tier.")
                            : "";
                            
                        string timingSourceDisplay = Localization.IsRussian ? timingSource : (ModConfig.SaleStarBossTriggerTimingSetting.Value == SaleStarBossTriggerTiming.OnAllBossesDefeated ? "on all bosses defeated" : "on teleporter charged");
                        
                        extraDesc = Localization.Format(
                            "<style=cSub><color=#8CE6FF>[ItemRoulette]</color> Звезда может быть потрачена либо на сундук (<color=#FFFFFF>дублируя</color> получаемые крутки), либо на награду с босса этапа {0} (даруя <color=#FFFFFF>+1</color> за стак бесплатную крутку <color=#FFCE31>Награды Босса</color>: 85% Зелёный / 5% Красный / 10% Босс).{1} Срабатывание на одном источнике блокирует срабатывание на другом до следующего этапа.</style>",
                            "<style=cSub><color=#8CE6FF>[ItemRoulette]</color> Can be consumed either on a chest (<color=#FFFFFF>duplicating</color> awarded spins) or on stage boss reward {0} (granting <color=#FFFFFF>+1</color> per stack free <color=#FFCE31>Boss Reward</color> spin: 85% Green / 5% Red / 10% Boss).{1} Consuming on one source blocks it for the other until next stage.</style>",
                            timingSourceDisplay,
                            qualityMinimum);
                        return true;
                    }
                    else
                    {
                        // Without the rework the star grants spins at each stage start. A
                        // per-stack value of zero or less adds no description.
                        int rollsPerStack = ModConfig.FreeRollsPerSaleStar.Value;
                        if (rollsPerStack <= 0) return false;
                        extraDesc = Localization.Format(
                            "<style=cSub><color=#8CE6FF>[ItemRoulette]</color> В начале каждого этапа дарует <color=#FFFFFF>+{0}</color> бесплатную крутку рулетки за каждый стак предмета.</style>",
                            "<style=cSub><color=#8CE6FF>[ItemRoulette]</color> At the start of each stage, grants <color=#FFFFFF>+{0}</color> free roulette spin per item stack.</style>",
                            rollsPerStack);
                        return true;
                    }
                case "ITEM_CLOVER_DESC":
                    // The Clover and Purity additions appear only while the chaos system is active
                    // and their per-item value is positive.
                    if (!ModConfig.IsChaosSystemActive) return false;
                    float cloverBonus = ModConfig.CloverBonusPerItem.Value;
                    if (cloverBonus <= 0f) return false;
                    extraDesc = Localization.Format(
                        "<style=cSub><color=#4ADE80>[ItemRoulette]</color> Прокрутки рулетки более благосклонны. Увеличивает шанс положительных событий Хаоса (Удача) на <color=#4ADE80>+{0:F0}%</color> за каждый стак предмета.</style>",
                        "<style=cSub><color=#4ADE80>[ItemRoulette]</color> Roulette spins are luckier. Increases the chance of positive Chaos events (Fortune) by <color=#4ADE80>+{0:F0}%</color> per item stack.</style>",
                        cloverBonus);
                    return true;
                case "ITEM_LUNARBADLUCK_DESC":
                    if (!ModConfig.IsChaosSystemActive) return false;
                    float purityPenalty = ModConfig.PurityPenaltyPerItem.Value;
                    if (purityPenalty <= 0f) return false;
                    extraDesc = Localization.Format(
                        "<style=cSub><color=#F87171>[ItemRoulette]</color> Прокрутки рулетки менее благосклонны. Увеличивает шанс отрицательных событий Хаоса (Бедствие) на <color=#F87171>+{0:F0}%</color> за каждый стак предмета.</style>",
                        "<style=cSub><color=#F87171>[ItemRoulette]</color> Roulette spins are unluckier. Increases the chance of negative Chaos events (Calamity) by <color=#F87171>+{0:F0}%</color> per item stack.</style>",
                        purityPenalty);
                    return true;
            }

            // Every other token gets no addition.
            return false;
        }
    }
}
