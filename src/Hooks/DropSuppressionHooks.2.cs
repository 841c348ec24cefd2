/*
 * Sets up and tears down a group of game hooks, sends the host's feature toggles to clients, and
 * turns text tags of the form [ItemRoulette:Prefix:...] into server actions such as money changes,
 * item grants and removals, suicides, chaos events and admin actions. DropSuppressionHooks.Init
 * starts six sub-hook classes and subscribes a player-discovery handler. Cleanup undoes them in
 * the same order, and a shared _initialized flag makes repeated calls to either do nothing.
 * ProcessNetworkTag splits a tag on colons, takes the prefix from the second field and the target
 * from the fourth and fifth, and passes unknown prefixes to ChaosEventManager.ProcessLocalAction.
 * ItemDescriptionHooks wraps the game's token localization and appends a config-driven paragraph
 * to five item description tokens.
 */
using System;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using ItemRoulette.Configuration;
using ItemRoulette.Core;

namespace ItemRoulette.Hooks
{
    /// <summary>
    /// Master hook class coordinating network interceptions and hooks
    /// </summary>
    public static class DropSuppressionHooks
    {
        /// <summary>
        /// Set only after all sub-hooks have started and the handler is subscribed, so a second
        /// Init cannot subscribe the handler twice.
        /// </summary>
        private static bool _initialized;

        /// <summary>
        /// Holds the exact delegate instance that Init subscribed. Removing an event handler needs
        /// that same instance, and a new lambda created in Cleanup would not match.
        /// </summary>
        private static NetworkUser.NetworkUserGenericDelegate _networkUserDiscoveredHandler;

        public static void Init()
        {
            if (_initialized) return;

            // Each sub-hook class has its own Init/Cleanup pair, and Cleanup below calls them in
            // this same order.
            SpawnSuppressionHooks.Init();
            ChestRewardHooks.Init();
            TeleporterRewardHooks.Init();
            DropletInterceptHooks.Init();
            CursePenaltyHooks.Init();
            ItemDescriptionHooks.Init();

            // The handler is registered on every peer, but only the server acts on a discovery.
            // Clients ignore it.
            _networkUserDiscoveredHandler = (NetworkUser user) =>
            {
                // When a new player joins, rebroadcast the active host configuration
                if (NetworkServer.active)
                {
                    BroadcastHostConfigSync();
                }
            };
            NetworkUser.onNetworkUserDiscovered += _networkUserDiscoveredHandler;

            _initialized = true;
        }

        public static void Cleanup()
        {
            // Calling Cleanup before Init, or calling it twice, returns here without touching the
            // sub-hooks.
            if (!_initialized) return;

            SpawnSuppressionHooks.Cleanup();
            ChestRewardHooks.Cleanup();
            TeleporterRewardHooks.Cleanup();
            DropletInterceptHooks.Cleanup();
            CursePenaltyHooks.Cleanup();
            ItemDescriptionHooks.Cleanup();

            if (_networkUserDiscoveredHandler != null)
            {
                NetworkUser.onNetworkUserDiscovered -= _networkUserDiscoveredHandler;
                // Clearing the field lets a later Init build and subscribe a fresh handler.
                _networkUserDiscoveredHandler = null;
            }

            _initialized = false;
        }

        public static void ResetStageDropState()
        {
            // Forwards directly to DropStateManager. This class keeps no per-stage state of its
            // own.
            DropStateManager.ResetForNewStage();
        }

        /// <summary>
        /// Sends the host's five toggles in two forms: packed into one byte of a
        /// ClientEventMessage, and as readable True/False text in a chat tag.
        /// </summary>
        public static void BroadcastHostConfigSync()
        {
            // On a client this returns silently, so the discovery handler and any other caller can
            // invoke it on every peer.
            if (!NetworkServer.active) return;
            // Any exception from reading config or sending is only logged as a warning, so a
            // failed sync does not escape into the discovery event that triggered it.
            try
            {
                bool casino = ModConfig.EnableCasinoRoulette.Value;
                bool admin = ModConfig.EnableAdminPanel.Value;
                bool chaos = ModConfig.EnableChaosSystem.Value;
                bool lifeBet = ModConfig.EnableLifeBet.Value;
                bool voidChests = ModConfig.EnableVoidChests.Value;

                // Bit layout: casino 1, admin 2, chaos 4, life bet 8, void chests 16. For example,
                // casino and chaos on with the rest off gives flags 5, and the chat text reads
                // [ItemRoulette:SyncConfig:True:False:True:False:False].
                byte flags = 0;
                if (casino) flags |= 1 << 0;
                if (admin) flags |= 1 << 1;
                if (chaos) flags |= 1 << 2;
                if (lifeBet) flags |= 1 << 3;
                if (voidChests) flags |= 1 << 4;

                var msg = new ClientEventMessage { kind = 11, flags = flags };
                ServerEvents.SendToAll(msg);

                NetworkHelper.SendChatMessage($"[ItemRoulette:SyncConfig:{casino}:{admin}:{chaos}:{lifeBet}:{voidChests}]");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ItemRoulette] Exception in BroadcastHostConfigSync: {ex}");
            }
        }

        /// <summary>
        /// Helper exposed for other subsystems (curse penalty hook) to apply the penalty on the server.
        /// Delegates to <see cref="CursePenaltyHooks.ApplyCursePenaltyServer"/>.
        /// </summary>
        public static void ApplyVoidHealthPenaltyServer(CharacterMaster master, string itemName)
        {
            // Always passes false as the third argument of ApplyCursePenaltyServer.
            CursePenaltyHooks.ApplyCursePenaltyServer(master, itemName, false);
        }

        public static CharacterMaster FindMaster(uint masterNetId, string safeName, CharacterMaster senderHint = null)
        {
            // Both FindMaster overloads and the two identifier helpers below forward their
            // arguments unchanged to PlayerUtil.
            return PlayerUtil.FindMaster(masterNetId, safeName, senderHint);
        }

        public static CharacterMaster FindMaster(string idStr, CharacterMaster senderHint = null)
        {
            return PlayerUtil.FindMaster(idStr, senderHint);
        }

        public static string GetMasterIdentifier(CharacterMaster master)
        {
            return PlayerUtil.GetMasterIdentifier(master);
        }

        public static string GetMasterDisplayName(CharacterMaster master)
        {
            return PlayerUtil.GetMasterDisplayName(master);
        }

        /// <summary>
        /// Fields are split on ':'. Field 0 is the ItemRoulette marker, field 1 is the prefix, and
        /// for targeted prefixes field 3 is the net id, field 4 is the name and field 5 is the
        /// value. For example, [ItemRoulette:ServerMoneyDelta:_:42:p1:-30] gives six fields, net id
        /// 42, name p1 and delta -30. Field 2 is not read by any targeted branch.
        /// </summary>
        public static void ProcessNetworkTag(string tag, CharacterMaster sender = null)
        {
            // Null or empty tags are ignored.
            if (string.IsNullOrEmpty(tag)) return;
            // Trim removes every leading and trailing bracket, not just one pair, so [[...]] is
            // accepted as well.
            string stripped = tag.Trim('[', ']');
            if (stripped.StartsWith("ItemRoulette:"))
            {
                string[] parts = stripped.Split(':');
                // This check always passes once the prefix test has passed, because
                // "ItemRoulette:" already contains a colon and so yields at least two fields.
                if (parts.Length >= 2)
                {
                    string prefix = parts[1];

                    if (prefix == "ServerBroadcastChat" && parts.Length >= 3)
                    {
                        // Rejoins every field from index 2 onward, so colons inside the chat text
                        // survive the split. For example, [ItemRoulette:ServerBroadcastChat:a:b]
                        // broadcasts "a:b".
                        string plain = string.Join(":", new ArraySegment<string>(parts, 2, parts.Length - 2));
                        ServerEvents.BroadcastPlain(plain);
                    }
                    else if (prefix == "ServerMoneyDelta" && parts.Length >= 6)
                    {
                        // The net id and the delta must both parse. Otherwise the tag is dropped
                        // without any message.
                        if (uint.TryParse(parts[3], out uint masterNetId) &&
                            int.TryParse(parts[5], out int delta))
                        {
                            string safeName = parts[4];
                            // The sender is passed as a hint to the lookup together with the net
                            // id and name.
                            var master = PlayerUtil.FindMaster(masterNetId, safeName, sender);
                            if (master != null)
                            {
                                // A positive delta goes through GiveMoney. Zero or negative deltas
                                // take the else branch, where zero leaves money unchanged.
                                if (delta > 0)
                                {
                                    master.GiveMoney((uint)delta, true);
                                }
                                else
                                {
                                    // The subtraction is done in long and clamped at 0 before
                                    // converting back to uint, so it cannot wrap around. For
                                    // example, money 20 with delta -30 gives max(0, -10) = 0.
                                    master.money = (uint)Math.Max(0L, (long)master.money + (long)delta);
                                }
                            }
                        }
                    }
                    else if (prefix == "ServerSuicide" && parts.Length >= 5)
                    {
                        if (uint.TryParse(parts[3], out uint masterNetId))
                        {
                            string safeName = parts[4];
                            var master = PlayerUtil.FindMaster(masterNetId, safeName, sender);
                            // A missing master or body leaves body null, and nothing happens.
                            var body = master?.GetBody();
                            if (body != null && body.healthComponent != null)
                            {
                                body.healthComponent.Suicide();
                            }
                        }
                    }
                    else if (prefix == "ServerItemAward" && parts.Length >= 7)
                    {
                        // This branch requires at least seven fields, although it reads only
                        // fields 3 to 5.
                        if (uint.TryParse(parts[3], out uint masterNetId) && int.TryParse(parts[5], out int itemIndex))
                        {
                            string safeName = parts[4];
                            var master = PlayerUtil.FindMaster(masterNetId, safeName, sender);
                            if (master != null && master.inventory != null)
                            {
                                // Grants exactly one permanent stack of the given item index per
                                // tag.
                                master.inventory.GiveItemPermanent((ItemIndex)itemIndex, 1);
                            }
                        }
                    }
                    else if (prefix == "ServerItemRemove" && parts.Length >= 7)
                    {
                        if (uint.TryParse(parts[3], out uint masterNetId) && int.TryParse(parts[5], out int itemIndex))
                        {
                            string safeName = parts[4];
                            var master = PlayerUtil.FindMaster(masterNetId, safeName, sender);
                            if (master != null && master.inventory != null)
                            {
                                // Removes exactly one permanent stack per tag.
                                master.inventory.RemoveItemPermanent((ItemIndex)itemIndex, 1);
                            }
                        }
                    }
                    else if (prefix == "ExecuteCasinoChaos" && parts.Length >= 6)
                    {
                        if (uint.TryParse(parts[3], out uint targetNetId))
                        {
                            string safeName = parts[4];
                            if (int.TryParse(parts[5], out int eventByte))
                            {
                                // The chance defaults to 100 when the optional seventh field is
                                // absent or does not parse.
                                int chance = 100;
                                if (parts.Length >= 7 && int.TryParse(parts[6], out int parsedChance))
                                {
                                    chance = parsedChance;
                                }

                                var master = PlayerUtil.FindMaster(targetNetId, safeName, sender);
                                // Event numbers that are not defined members of ChaosEventType are
                                // dropped. Checking the master first avoids running an event on
                                // nobody.
                                if (master != null && Enum.IsDefined(typeof(ChaosEventType), (ChaosEventType)eventByte))
                                {
                                    // When the roll yields no entry, a Common entry built from the
                                    // Syringe pickup is used, so ExecuteEvent always receives a
                                    // non-null entry.
                                    RouletteItemEntry entry = ItemPoolHelper.RollRandomEntry(master: master)
                                        ?? ItemPoolHelper.CreateEntry(PickupCatalog.FindPickupIndex(RoR2Content.Items.Syringe.itemIndex), RouletteTierType.Common);
                                    ChaosEventManager.ExecuteEvent(master, (ChaosEventType)eventByte, entry, chance);
                                }
                            }
                        }
                    }
                    else if (prefix == "AdminAction" && parts.Length >= 6)
                    {
                        // This return leaves the whole method, so admin tags do nothing while the
                        // admin panel is inactive.
                        if (!ModConfig.IsAdminPanelActive) return;

                        if (uint.TryParse(parts[3], out uint targetNetId))
                        {
                            string safeName = parts[4];
                            var target = PlayerUtil.FindMaster(targetNetId, safeName, sender);
                            if (target != null)
                            {
                                string actionKind = parts[5];
                                // The parameter falls back to 0 when the seventh field is absent
                                // or does not parse.
                                int param = parts.Length >= 7 && int.TryParse(parts[6], out int p) ? p : 0;
                                ExecuteAdminActionServer(target, actionKind, param);
                            }
                        }
                    }
                    else
                    {
                        // Any prefix not matched above, including ones whose field count was too
                        // short for their branch, goes here with the full field array.
                        ChaosEventManager.ProcessLocalAction(prefix, parts);
                    }
                }
            }
        }

        /// <summary>
        /// Runs only on the server, with the admin panel active and a target present. An
        /// unrecognized actionKind falls through the switch and does nothing.
        /// </summary>
        public static void ExecuteAdminActionServer(CharacterMaster target, string actionKind, int param)
        {
            if (!NetworkServer.active || !ModConfig.IsAdminPanelActive || target == null) return;

            // Escaping keeps colons in the identifier from breaking the colon-split tags broadcast
            // below. For example, a:b becomes a%3Ab.
            string safeName = Uri.EscapeDataString(PlayerUtil.GetMasterIdentifier(target));
            // Fetched before the switch, but only SetFiftyFifty and ResetCost use it.
            PlayerRouletteState targetState = RouletteManager.GetServerState(target);

            switch (actionKind)
            {
                case "AddMoney":
                    // Zero or negative values of param give 1 money, and Math.Max runs before the
                    // uint cast, so the cast never sees a negative number.
                    target.GiveMoney((uint)Math.Max(1, param), true);
                    break;
                case "AddFreeRolls":
                    // These three cases change no server state here. They only broadcast a tag
                    // carrying the escaped identifier and the raw param.
                    ServerEvents.Broadcast($"[ItemRoulette:FreeRoll:{safeName}:{param}]");
                    break;
                case "AddFreeLegendary":
                    ServerEvents.Broadcast($"[ItemRoulette:FreeLegendaryRoll:{safeName}:{param}]");
                    break;
                case "AddPendingVoid":
                    ServerEvents.Broadcast($"[ItemRoulette:VoidChoice:{safeName}:{param}]");
                    break;
                case "SetFiftyFifty":
                    // Any nonzero param turns the flag on, and 0 turns it off.
                    targetState.FiftyFiftyActive = param != 0;
                    break;
                case "ResetCost":
                    // Resets the multiplier to 0, not 1.
                    targetState.ChaosCostPenaltyMultiplier = 0f;
                    break;
                case "ResetLuck":
                    // When the network id is 0, the Unity instance id is used instead. The same
                    // value goes to SetPlayerTierMultiplier and into the broadcast tag, so the
                    // local setting and the tag use one key.
                    uint netId = target.netId.Value == 0u ? (uint)target.GetInstanceID() : target.netId.Value;
                    RouletteManager.Instance.SetPlayerTierMultiplier(netId, 1.0f);
                    ServerEvents.Broadcast($"[ItemRoulette:SetPlayerTierLuck:{netId}:1.0]");
                    break;
                case "GrantSpectral":
                    if (target.inventory != null)
                    {
                        RouletteItemEntry entry = ItemPoolHelper.RollRandomEntry(master: target);
                        if (entry?.PickupDef != null)
                        {
                            // Grants 5 when param is 0 or negative, using the item index of a
                            // freshly rolled entry.
                            RouletteManager.Instance.GrantSpectralItems(target, entry.PickupDef.itemIndex, param > 0 ? param : 5);
                        }
                    }
                    break;
                case "GrantTemp":
                    if (target.inventory != null)
                    {
                        RouletteItemEntry entry = ItemPoolHelper.RollRandomEntry(master: target);
                        if (entry?.PickupDef != null)
                        {
                            // Grants 10 when param is 0 or negative, and passes 60f as the last
                            // argument.
                            RouletteManager.Instance.GrantTemporaryItems(target, entry.PickupDef.itemIndex, param > 0 ? param : 10, 60f);
                        }
                    }
                    break;
                case "TestChaos":
                    // Here param is read as a ChaosEventType number, and undefined values do
                    // nothing.
                    if (Enum.IsDefined(typeof(ChaosEventType), (ChaosEventType)param))
                    {
                        ChaosEventType ev = (ChaosEventType)param;
                        RouletteItemEntry entry = ItemPoolHelper.RollRandomEntry(master: target)
                            ?? ItemPoolHelper.CreateEntry(PickupCatalog.FindPickupIndex(RoR2Content.Items.Syringe.itemIndex), RouletteTierType.Common);
                        // The rolled or fallback entry is overwritten so that it carries the
                        // forced event. When no definition exists, its polarity is the enum's
                        // default value.
                        entry.ChaosEvent = ev;
                        var def = ChaosEventManager.GetDefinition(ev);
                        entry.ChaosPolarity = def != null ? def.Polarity : default(ChaosPolarity);

                        int cost = RouletteManager.Instance.GetCurrentCost();
                        // Passes the current roulette cost as the fourth argument, where the tag
                        // path passes its chance value.
                        ChaosEventManager.ExecuteEvent(target, ev, entry, cost);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Localization hooks that append mod-specific descriptions to item tooltips dynamically and accurately representing runtime scaling coefficients.
    /// </summary>
    public static class ItemDescriptionHooks
    {
        /// <summary>
        /// Guards against hooking the localization call twice, which would run the hook twice per
        /// lookup.
        /// </summary>
        private static bool _initialized;

        public static void Init()
        {
            if (_initialized) return;
            // Subscribing to this On. hook wraps every token lookup, so the handler below runs for
            // every localized string, not only item descriptions.
            On.RoR2.Language.GetLocalizedStringByToken += OnGetLocalizedStringByToken;
            _initialized = true;
        }

        public static void Cleanup()
        {
            if (!_initialized) return;
            On.RoR2.Language.GetLocalizedStringByToken -= OnGetLocalizedStringByToken;
            _initialized = false;
        }

        private static string OnGetLocalizedStringByToken(On.RoR2.Language.orig_GetLocalizedStringByToken orig, Language self, string token)
        {
            // The original lookup always runs first, and its result is returned unchanged when
            // additions are off or the text is empty.
            string result = orig(self, token);
            if (!ModConfig.EnableItemDescriptionAdditions.Value || string.IsNullOrEmpty(result))
            {
                return result;
            }

            // Prevent re-appending if the description is already decorated
            if (result.Contains("[ItemRoulette]")) return result;

            // The extra paragraph is appended after a blank line. Its text contains the
            // [ItemRoulette] marker, so the check above blocks a second append on text that has
            // already been decorated.
            if (TryGetModDescription(token, out string extraDesc))
            {
                return result + "\n\n" + extraDesc;
            }

            return result;
        }

        /// <summary>
        /// Returns false with an empty string for any token other than the five listed, or when the
        /// feature behind a token is off. Localization.Format and Localization.Get receive a
        /// Russian template first and an English one second.
        /// </summary>
        private static bool TryGetModDescription(string token, out string extraDesc)
        {
            extraDesc = string.Empty;
            if (string.IsNullOrEmpty(token)) return false;

            switch (token)
            {
                case "ITEM_ONLEVELUPFREEUNLOCK_DESC":
                    if (!ModConfig.EnableLongstandingSolitudeMechanic.Value) return false;
                    int baseRolls = ModConfig.LongstandingSolitudeFreeRollsBase.Value;
                    int stackRolls = ModConfig.LongstandingSolitudeFreeRollsPerStack.Value;
                    float baseMult = ModConfig.LongstandingSolitudeRarityMultiplierBase.Value;
                    float stackMult = ModConfig.LongstandingSolitudeRarityMultiplierPerStack.Value;
                    // F2 prints the multipliers with two decimals. For example, a base of 1.5 and
                    // a per-stack value of 0.25 show as +x1.50 and +0.25.
                    extraDesc = Localization.Format(
                        "<style=cSub><color=#4ADEDE>[ItemRoulette]</color> При повышении уровня даёт <color=#FFFFFF>{0}</color> бесплатную крутку рулетки (<color=#FFFFFF>+{1}</color> за стак) с бонусом <color=#4ADEDE>+x{2:F2}</color> (<color=#4ADEDE>+{3:F2}</color> за стак) к множителю редкости.</style>",
                        "<style=cSub><color=#4ADEDE>[ItemRoulette]</color> On level up, grants <color=#FFFFFF>{0}</color> free roulette spin (<color=#FFFFFF>+{1}</color> per stack) with a <color=#4ADEDE>+x{2:F2}</color> (<color=#4ADEDE>+{3:F2}</color> per stack) rarity multiplier bonus.</style>",
                        baseRolls, stackRolls, baseMult, stackMult);
                    return true;

                case "ITEM_EXTRASHRINEITEM_DESC":
                    if (!ModConfig.EnableChanceDollSupport.Value) return false;
                    float chanceBase = ModConfig.ChanceDollBaseChancePercent.Value;
                    float chanceStack = ModConfig.ChanceDollStackChancePercent.Value;
                    // F0 prints the percentages without decimals. For example, 15.0 shows as 15%.
                    extraDesc = Localization.Format(
                        "<style=cSub><color=#38E54D>[ItemRoulette]</color> Даёт <color=#38E54D>{0:F0}%</color> шанс (<color=#38E54D>+{1:F0}%</color> за стак) улучшить качество выпавшего в рулетке предмета на +1 тир (Обычный → Необычный → Легендарный).</style>",
                        "<style=cSub><color=#38E54D>[ItemRoulette]</color> Grants a <color=#38E54D>{0:F0}%</color> chance (<color=#38E54D>+{1:F0}%</color> per stack) to upgrade the won item's tier in the roulette (Common → Uncommon → Legendary).</style>",
                        chanceBase, chanceStack);
                    return true;

                case "ITEM_LOWERPRICEDCHESTS_DESC":
                    if (ModConfig.EnableSaleStarRework.Value)
                    {
                        // Any timing value other than OnAllBossesDefeated selects the
                        // teleporter-charge wording.
                        string triggerKey = ModConfig.SaleStarBossTriggerTimingSetting.Value == SaleStarBossTriggerTiming.OnAllBossesDefeated
                            ? "при убийстве боссов" : "при зарядке портала";
                        string triggerKeyEn = ModConfig.SaleStarBossTriggerTimingSetting.Value == SaleStarBossTriggerTiming.OnAllBossesDefeated
                            ? "when all boss monsters are defeated" : "when the teleporter charges";
                        string trigger = Localization.Get(triggerKey, triggerKeyEn);

                        // This text is non-empty only when the Quality compatibility is loaded and
                        // the minimum-tier setting is on. It fills the {1} slot, directly after
                        // the trigger sentence.
                        string qualityAdvisory = Compat.QualityCompat.IsQualityLoaded && ModConfig.SaleStarQualityGuaranteesMinimumTier.Value
                            ? Localization.Get(" Качественные звёзды гарантируют минимальное качество крутки не ниже качества самой звезды.", " Quality Stars guarantee minimum spin quality equal to the star's tier.")
                            : "";

                        extraDesc = Localization.Format(
                            "<style=cSub><color=#8CE6FF>[ItemRoulette]</color> Звезда может быть потрачена либо на сундук (<color=#FFFFFF>дублируя</color> получаемые крутки), либо на награду с босса этапа {0} (даруя <color=#FFFFFF>+1</color> за стак бесплатную крутку <color=#FFCE31>Награды Босса</color>: 85% Зелёный / 5% Красный / 10% Босс).{1} Срабатывание на одном источнике блокирует срабатывание на другом до следующего этапа.</style>",
                            "<style=cSub><color=#8CE6FF>[ItemRoulette]</color> Can be consumed either on a chest (<color=#FFFFFF>duplicating</color> awarded spins) or on stage boss reward {0} (granting <color=#FFFFFF>+1</color> per stack free <color=#FFCE31>Boss Reward</color> spin: 85% Green / 5% Red / 10% Boss).{1} Consuming on one source blocks it for the other until next stage.</style>",
                            trigger, qualityAdvisory);
                    }
                    else
                    {
                        int freeRolls = ModConfig.FreeRollsPerSaleStar.Value;
                        // Without the rework, zero or negative free rolls produce no text at all.
                        if (freeRolls <= 0) return false;

                        extraDesc = Localization.Format(
                            "<style=cSub><color=#8CE6FF>[ItemRoulette]</color> В начале каждого этапа дарует <color=#FFFFFF>+{0}</color> бесплатную крутку рулетки за каждый стак предмета.</style>",
                            "<style=cSub><color=#8CE6FF>[ItemRoulette]</color> At the start of each stage, grants <color=#FFFFFF>+{0}</color> free roulette spin per item stack.</style>",
                            freeRolls);
                    }
                    // Both Sale Star paths reach here only when they have built their text.
                    return true;

                case "ITEM_CLOVER_DESC":
                    // The Clover and Purity texts appear only while the chaos system is active and
                    // the per-item value is positive.
                    if (!ModConfig.IsChaosSystemActive) return false;
                    float luckBonus = ModConfig.CloverBonusPerItem.Value;
                    if (luckBonus <= 0f) return false;
                    extraDesc = Localization.Format(
                        "<style=cSub><color=#4ADE80>[ItemRoulette]</color> Прокрутки рулетки более благосклонны. Увеличивает шанс положительных событий Хаоса (Удача) на <color=#4ADE80>+{0:F0}%</color> за каждый стак предмета.</style>",
                        "<style=cSub><color=#4ADE80>[ItemRoulette]</color> Roulette spins are luckier. Increases the chance of positive Chaos events (Fortune) by <color=#4ADE80>+{0:F0}%</color> per item stack.</style>",
                        luckBonus);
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

                default:
                    // Tokens not listed here keep their original text unchanged.
                    return false;
            }
        }
    }
}
