/*
 * Hooks teleporter charging, boss reward drops, Mountain Shrine use, character deaths and
 * level-ups, and turns them into roulette reward announcements sent through ServerEvents.Broadcast
 * with bracketed machine tags. Init and Cleanup attach and detach every handler as a pair, guarded
 * by one flag. Stage-scoped flags on DropStateManager stop the teleporter reward and the Sale Star
 * conversion from firing twice in a stage. A configuration choice decides whether Sale Stars
 * trigger on teleporter charge or when the boss group drops rewards. Each handler wraps its work
 * in try/catch and logs a warning, so a failure in the mod's logic never escapes into the game's
 * event dispatch.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using ItemRoulette.Configuration;
using ItemRoulette.Core;

namespace ItemRoulette.Hooks
{
    public static class TeleporterRewardHooks
    {
        /// <summary>
        /// Makes Init and Cleanup idempotent. A second Init does not double-subscribe, and Cleanup
        /// before Init does not unsubscribe handlers that were never added.
        /// </summary>
        private static bool _initialized = false;

        public static void Init()
        {
            if (_initialized) return;
            TeleporterInteraction.onTeleporterChargedGlobal += OnTeleporterChargedGlobal;
            On.RoR2.BossGroup.DropRewards += OnBossGroupDropRewards;
            On.RoR2.ShrineBossBehavior.AddShrineStack += OnShrineBossAddShrineStack;
            GlobalEventManager.onCharacterDeathServer += OnCharacterDeathServer;
            GlobalEventManager.onCharacterLevelUp += OnCharacterLevelUpServer;
            _initialized = true;
        }

        public static void Cleanup()
        {
            if (!_initialized) return;
            TeleporterInteraction.onTeleporterChargedGlobal -= OnTeleporterChargedGlobal;
            On.RoR2.BossGroup.DropRewards -= OnBossGroupDropRewards;
            On.RoR2.ShrineBossBehavior.AddShrineStack -= OnShrineBossAddShrineStack;
            GlobalEventManager.onCharacterDeathServer -= OnCharacterDeathServer;
            GlobalEventManager.onCharacterLevelUp -= OnCharacterLevelUpServer;
            _initialized = false;
        }

        // ==========================================
        // Teleporter Hooks & Triggers
        // ==========================================

        private static void OnTeleporterChargedGlobal(TeleporterInteraction tp)
        {
            try
            {
                // Only the first charge event in a stage is handled. The flag is set before the
                // server check, so clients mark the stage as charged too.
                if (DropStateManager.TeleporterChargedThisStage) return;
                DropStateManager.TeleporterChargedThisStage = true;

                // Sale Star conversion runs here only in the OnTeleporterCharged timing mode. The
                // other mode runs it from OnBossGroupDropRewards instead.
                if (NetworkServer.active && ModConfig.EnableSaleStarRework.Value && ModConfig.SaleStarBossTriggerTimingSetting.Value == Configuration.SaleStarBossTriggerTiming.OnTeleporterCharged)
                {
                    if (!DropStateManager.BossSaleStarAwardedThisStage)
                    {
                        // A null teleporter falls back to the world origin for the sound position.
                        Vector3 pos = tp != null ? tp.transform.position : Vector3.zero;
                        ProcessBossSaleStarRewardsServer(pos);
                    }
                }

                int shrineOnTeleporter = tp != null ? tp.shrineBonusStacks : 0;
                // Takes the larger of the manager's shrine counter and the teleporter's own bonus
                // stacks. Example: 2 shrines counted and 3 stacks gives 3. With 1 free roll per
                // shrine and 1 base roll, shrineFree is 3 and the total is 4.
                int mountainShrineCount = Mathf.Max(RouletteManager.Instance.MountainShrinesUsedThisStage, shrineOnTeleporter);

                int baseFree = ModConfig.FreeRollsOnTeleporterCharged.Value;
                int shrineFree = mountainShrineCount * ModConfig.FreeRollsPerMountainShrine.Value;

                if (NetworkServer.active)
                {
                    // The same total is announced either as Boss Reward spins or as ordinary free
                    // spins, depending on this setting. Nothing is broadcast when the total is 0
                    // or less.
                    if (ModConfig.MountainShrineGrantsBossRolls.Value)
                    {
                        int totalBossFree = baseFree + shrineFree;
                        if (totalBossFree > 0)
                        {
                            // The breakdown suffix is added only when shrines contributed.
                            // Otherwise the message ends right after the main text.
                            string extraStr = shrineFree > 0 ? 
                                Localization.Format(" (Портал: +{0}, Тотем Горы x{1}: +{2})", " (Teleporter: +{0}, Mountain Shrine x{1}: +{2})", baseFree, mountainShrineCount, shrineFree) : "";
                            
                            ServerEvents.Broadcast(Localization.Format(
                                "<color=#FFCE31>[ItemRoulette:FreeBossRoll:All:{0}] Портал заряжен и босс повержен! Всем игрокам начислено +{0} круток Награды Босса (85% Зелёный / 5% Красный / 10% Босс)!{1}</color>",
                                "<color=#FFCE31>[ItemRoulette:FreeBossRoll:All:{0}] Teleporter charged and boss defeated! All players awarded +{0} Boss Reward spins (85% Green / 5% Red / 10% Boss)!{1}</color>",
                                totalBossFree, extraStr));
                        }
                    }
                    else
                    {
                        int totalFree = baseFree + shrineFree;
                        if (totalFree > 0)
                        {
                            string extraStr = shrineFree > 0 ? 
                                Localization.Format(" (Портал: +{0}, Тотем Горы x{1}: +{2})", " (Teleporter: +{0}, Mountain Shrine x{1}: +{2})", baseFree, mountainShrineCount, shrineFree) : "";
                            
                            // totalFree fills both the tag slot {0} and the visible count {1}.
                            ServerEvents.Broadcast(Localization.Format(
                                "<color=#FFE853>[ItemRoulette:FreeRollAll:{0}] Портал полностью заряжен! Всем игрокам начислено +{1} бесплатных круток рулетки!{2}</color>",
                                "<color=#FFE853>[ItemRoulette:FreeRollAll:{0}] Teleporter fully charged! All players awarded +{1} free roulette spins!{2}</color>",
                                totalFree, totalFree, extraStr));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ItemRoulette] Exception in OnTeleporterChargedGlobal: {ex}");
            }
        }

        // ==========================================
        // Other Hooks (Bosses, Shrines, Solitude)
        // ==========================================

        private static void OnBossGroupDropRewards(On.RoR2.BossGroup.orig_DropRewards orig, BossGroup self)
        {
            // Sale Star processing happens before the original method runs, and it runs even when
            // boss drops are disabled below.
            if (NetworkServer.active && ModConfig.EnableSaleStarRework.Value)
            {
                if (ModConfig.SaleStarBossTriggerTimingSetting.Value == Configuration.SaleStarBossTriggerTiming.OnAllBossesDefeated)
                {
                    try
                    {
                        // Uses the group's drop point when it exists, otherwise the world origin.
                        Vector3 pos = (self != null && self.dropPosition != null) ? self.dropPosition.position : Vector3.zero;
                        ProcessBossSaleStarRewardsServer(pos);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning($"[ItemRoulette] Exception in OnBossGroupDropRewards SaleStar: {ex}");
                    }
                }
            }

            // Returning without calling orig suppresses the game's boss item drops entirely.
            if (ModConfig.DisableBossDrops.Value) return;
            orig(self);
        }

        private static void OnShrineBossAddShrineStack(On.RoR2.ShrineBossBehavior.orig_AddShrineStack orig, ShrineBossBehavior self, Interactor activator)
        {
            // orig runs first so the shrine stack is applied before the counter that the
            // teleporter handler reads is bumped. Only the server counts.
            orig(self, activator);
            if (!NetworkServer.active) return;
            try
            {
                RouletteManager.Instance.OnMountainShrineActivated();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ItemRoulette] Exception in OnMountainShrineActivated: {ex}");
            }
        }

        private static void OnCharacterDeathServer(DamageReport report)
        {
            if (!NetworkServer.active) return;
            try
            {
                if (report?.victimBody != null)
                {
                    string bodyName = report.victimBody.name ?? "";
                    // The boss is matched either by a case-insensitive name substring or by
                    // catalog body index. Either match is enough.
                    if (bodyName.ToLowerInvariant().Contains("superroboball") ||
                        report.victimBody.bodyIndex == BodyCatalog.FindBodyIndex("SuperRoboBallBossBody"))
                    {
                        // In all-players mode the tag carries "All" and no killer is resolved.
                        if (ModConfig.SecretBossRewardAllPlayers.Value)
                        {
                            ServerEvents.Broadcast(Localization.Get(
                                "<color=#FF5555>[ItemRoulette:FreeLegendaryRoll:All:1] Секретный босс 4 этапа повержен (Alloy Worship Unit)! Всем игрокам начислена 1 бесплатная крутка ЛЕГЕНДАРНЫХ (красных) предметов!</color>",
                                "<color=#FF5555>[ItemRoulette:FreeLegendaryRoll:All:1] Stage 4 secret boss defeated (Alloy Worship Unit)! All players awarded 1 free LEGENDARY (Red) spin!</color>"));
                        }
                        else
                        {
                            // A kill by a minion is credited to the minion's owner, so a player's
                            // drone kill rewards that player.
                            CharacterMaster killerMaster = report.attackerMaster;
                            if (killerMaster != null)
                            {
                                var minionOwnership = killerMaster.GetComponent<MinionOwnership>();
                                if (minionOwnership != null && minionOwnership.ownerMaster != null)
                                {
                                    killerMaster = minionOwnership.ownerMaster;
                                }
                            }
                            string playerName = Core.PlayerUtil.GetMasterDisplayName(killerMaster);
                            // The identifier is URI-escaped so characters such as ':' inside it
                            // cannot split the colon-separated tag.
                            string ident = Uri.EscapeDataString(Core.PlayerUtil.GetMasterIdentifier(killerMaster));

                            ServerEvents.Broadcast(Localization.Format(
                                "<color=#FF5555>[ItemRoulette:FreeLegendaryRoll:{0}:1] Секретный босс 4 этапа повержен (Alloy Worship Unit)! {1} начислена 1 бесплатная крутка ЛЕГЕНДАРНЫХ (красных) предметов!</color>",
                                "<color=#FF5555>[ItemRoulette:FreeLegendaryRoll:{0}:1] Stage 4 secret boss defeated (Alloy Worship Unit)! {1} awarded 1 free LEGENDARY (Red) spin!</color>",
                                ident, playerName));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ItemRoulette] Exception in OnCharacterDeathServer: {ex}");
            }
        }

        private static void OnCharacterLevelUpServer(CharacterBody body)
        {
            // Only player-controlled masters holding at least one Longstanding Solitude get
            // rewards on level-up.
            if (!NetworkServer.active || !ModConfig.EnableLongstandingSolitudeMechanic.Value) return;
            try
            {
                if (body == null || body.master == null || body.master.inventory == null) return;
                if (body.master.playerCharacterMasterController == null) return;

                int solitudeCount = RouletteManager.GetSolitudeCount(body.master.inventory);
                if (solitudeCount <= 0) return;

                int baseFree = ModConfig.LongstandingSolitudeFreeRollsBase.Value;
                // The first stack gives the base amount, and each extra stack adds the per-stack
                // amount. Example: 3 stacks, base 2, per stack 1 gives 2 + 2 = 4 spins. A
                // non-positive total sends nothing.
                int stackFree = (solitudeCount - 1) * ModConfig.LongstandingSolitudeFreeRollsPerStack.Value;
                int totalFree = baseFree + stackFree;
                if (totalFree <= 0) return;

                float baseMult = ModConfig.LongstandingSolitudeRarityMultiplierBase.Value;
                float stackMult = (solitudeCount - 1) * ModConfig.LongstandingSolitudeRarityMultiplierPerStack.Value;
                // The multiplier is pre-formatted with the invariant culture, so the tag always
                // uses a dot, for example 1.5 + 2 × 0.25 gives "2.00". Because it is a string, the
                // :F2 in the templates inserts it unchanged.
                string totalMult = (baseMult + stackMult).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);

                string playerName = Core.PlayerUtil.GetMasterDisplayName(body.master);

                // The all-players tag omits the identifier, so its argument positions differ from
                // the single-player template below.
                if (ModConfig.LongstandingSolitudeRewardAllPlayers.Value)
                {
                    ServerEvents.Broadcast(Localization.Format(
                        "<color=#4ADEDE>[ItemRoulette:FreeSolitudeRollAll:{0}:{1:F2}] {2} повысил уровень с 'Затяжным одиночеством' ({3} шт.)! Всем игрокам начислено +{0} бесплатных круток (множитель редкости +x{1:F2})!</color>",
                        "<color=#4ADEDE>[ItemRoulette:FreeSolitudeRollAll:{0}:{1:F2}] {2} leveled up with Longstanding Solitude (x{3})! All players awarded +{0} free spins (rarity multiplier +x{1:F2})!</color>",
                        totalFree, totalMult, playerName, solitudeCount));
                }
                else
                {
                    string ident = Uri.EscapeDataString(Core.PlayerUtil.GetMasterIdentifier(body.master));
                    ServerEvents.Broadcast(Localization.Format(
                        "<color=#4ADEDE>[ItemRoulette:FreeSolitudeRoll:{0}:{1}:{2:F2}] {3} повысил уровень с 'Затяжным одиночеством' ({4} шт.)! Начислено +{1} бесплатных круток (множитель редкости +x{2:F2})!</color>",
                        "<color=#4ADEDE>[ItemRoulette:FreeSolitudeRoll:{0}:{1}:{2:F2}] {3} leveled up with Longstanding Solitude (x{4})! Awarded +{1} free spins (rarity multiplier +x{2:F2})!</color>",
                        ident, totalFree, totalMult, playerName, solitudeCount));
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ItemRoulette] Exception in OnCharacterLevelUpServer: {ex}");
            }
        }

        // ==========================================
        // Boss Sale Star Individual Rework
        // ==========================================
        public static void ProcessBossSaleStarRewardsServer(Vector3 soundPosition)
        {
            // Returns early when the stage's Sale Star reward was already given. This makes the
            // teleporter and boss-group call sites safe to both reach in one stage.
            if (!NetworkServer.active || !ModConfig.EnableSaleStarRework.Value) return;
            if (DropStateManager.BossSaleStarAwardedThisStage) return;
            if (PlayerCharacterMasterController.instances == null) return;

            // A generic consumed Sale Star item, used when a star has no quality-specific consumed
            // variant.
            ItemIndex lowerPricedChestsConsumedIndex = ItemCatalog.FindItemIndex("LowerPricedChestsConsumed");
            bool awardedAnyone = false;

            foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
            {
                if (pcmc == null || pcmc.master == null || pcmc.master.inventory == null) continue;
                // Each entry carries an item index, a stack count and a quality tier. A player
                // with no active stars is skipped and does not count as awarded.
                var starsList = Compat.QualityCompat.GetActiveSaleStarsInInventory(pcmc.master.inventory);
                if (starsList.Count == 0) continue;

                int totalStarStacks = 0;
                int qualityStarStacks = 0;
                Compat.QualityTierCompat highestTier = Compat.QualityTierCompat.None;

                foreach (var starTuple in starsList)
                {
                    totalStarStacks += starTuple.Count;
                    if (starTuple.Quality != Compat.QualityTierCompat.None)
                    {
                        qualityStarStacks += starTuple.Count;
                        if (starTuple.Quality > highestTier)
                        {
                            highestTier = starTuple.Quality;
                        }
                    }

                    ItemIndex qualityConsumedIdx = Compat.QualityCompat.GetConsumedSaleStarIndex(starTuple.Index);
                    // Prefers the quality-specific consumed item and falls back to the generic
                    // one. If neither exists, the stars are removed with no replacement.
                    if (qualityConsumedIdx == ItemIndex.None) qualityConsumedIdx = lowerPricedChestsConsumedIndex;

                    // Every active star stack is consumed in full, so a player's whole set of
                    // stars converts at once.
                    pcmc.master.inventory.RemoveItemPermanent(starTuple.Index, starTuple.Count);
                    if (qualityConsumedIdx != ItemIndex.None)
                    {
                        pcmc.master.inventory.GiveItemPermanent(qualityConsumedIdx, starTuple.Count);
                    }
                }

                if (totalStarStacks > 0)
                {
                    GameObject bodyObj = pcmc.master.GetBodyObject();
                    if (bodyObj != null)
                    {
                        Util.PlaySound("Play_item_proc_lowerPricedChest", bodyObj);
                    }

                    string ident = Uri.EscapeDataString(Core.PlayerUtil.GetMasterIdentifier(pcmc.master));
                    string playerName = Core.PlayerUtil.GetMasterDisplayName(pcmc.master);

                    // One broadcast goes out per star entry, each granting spins equal to that
                    // entry's count. A quality star names its tier only when the minimum-tier
                    // guarantee setting is on. Otherwise it gets the generic boss-spin message.
                    foreach (var starTuple in starsList)
                    {
                        if (starTuple.Quality != Compat.QualityTierCompat.None && ModConfig.SaleStarQualityGuaranteesMinimumTier.Value)
                        {
                            string qualName = Compat.QualityCompat.GetQualityName(starTuple.Quality);
                            string hexColor = ColorUtility.ToHtmlStringRGB(Compat.QualityCompat.GetQualityColor(starTuple.Quality));

                            // The interpolated string bakes in the color, identifier, count and
                            // quality number. The doubled braces survive interpolation as {0} and
                            // {1}, so Localization.Format then fills in the player name and count.
                            ServerEvents.Broadcast(Localization.Format(
                                $"<color=#{hexColor}>[ItemRoulette:FreeBossRoll:{ident}:{starTuple.Count}:{(int)starTuple.Quality}] {{0}} — {qualName} Выгодная звезда ({{1}} шт.) сработала на награду босса! Начислено +{{1}} круток Награды Босса (мин. качество: {qualName})!</color>",
                                $"<color=#{hexColor}>[ItemRoulette:FreeBossRoll:{ident}:{starTuple.Count}:{(int)starTuple.Quality}] {{0}} — {starTuple.Quality} Sale Star (x{{1}}) triggered on boss reward! Awarded +{{1}} Boss Reward spin(s) (min. quality: {starTuple.Quality})!</color>",
                                playerName, starTuple.Count));
                        }
                        else
                        {
                            ServerEvents.Broadcast(Localization.Format(
                                $"<color=#FFCE31>[ItemRoulette:FreeBossRoll:{ident}:{starTuple.Count}] {{0}} — Выгодная звезда ({{1}} шт.) сработала на награду босса! Начислено +{{1}} круток Награды Босса (85% Зелёный / 5% Красный / 10% Босс)!</color>",
                                $"<color=#FFCE31>[ItemRoulette:FreeBossRoll:{ident}:{starTuple.Count}] {{0}} — Sale Star (x{{1}}) triggered on boss reward! Awarded +{{1}} Boss Reward spin(s) (85% Green / 5% Red / 10% Boss)!</color>",
                                playerName, starTuple.Count));
                        }
                    }

                    awardedAnyone = true;
                }
            }

            // The stage flag is set only when someone was awarded, so a stage with no Sale Star
            // holders can still convert stars on a later call.
            if (awardedAnyone)
            {
                DropStateManager.BossSaleStarAwardedThisStage = true;
            }
        }
    }
}
