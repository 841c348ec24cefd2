/*
 * Groups the mod's hook modules behind one Init/Cleanup pair, sends the host's feature toggles to
 * clients, and runs server-side commands written as colon-separated "[ItemRoulette:...]" tags.
 * Init wires the sub-hook classes and subscribes a handler that resends the config whenever a
 * network user is discovered on the server. Cleanup undoes both in the same order, and the
 * _initialized flag turns repeated Init or Cleanup calls into no-ops. ProcessNetworkTag parses a
 * tag and resolves the target master through PlayerUtil. It then changes money, items, health or
 * roulette state, hands admin commands to ExecuteAdminActionServer and passes unmatched kinds to
 * ChaosEventManager.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using ItemRoulette.Compat;
using ItemRoulette.Configuration;
using ItemRoulette.Core;

namespace ItemRoulette.Hooks
{
    public static class DropSuppressionHooks
    {
        private static bool _initialized;
        /// <summary>
        /// Kept in a field so Cleanup can unsubscribe this exact delegate instance; an anonymous
        /// delegate written again would not match and could not be removed.
        /// </summary>
        private static NetworkUser.NetworkUserGenericDelegate _networkUserDiscoveredHandler;

        public static void Init()
        {
            // Without this guard a second Init would subscribe every hook again, and each handler
            // would then run twice per event.
            if (_initialized) return;

            SpawnSuppressionHooks.Init();
            ChestRewardHooks.Init();
            TeleporterRewardHooks.Init();
            DropletInterceptHooks.Init();
            CursePenaltyHooks.Init();
            ItemDescriptionHooks.Init();

            // The toggles are resent each time a user is discovered, so players who join later
            // still receive them. On a client NetworkServer.active is false and nothing is sent.
            _networkUserDiscoveredHandler = delegate (NetworkUser user)
            {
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
            if (!_initialized) return;

            SpawnSuppressionHooks.Cleanup();
            ChestRewardHooks.Cleanup();
            TeleporterRewardHooks.Cleanup();
            DropletInterceptHooks.Cleanup();
            CursePenaltyHooks.Cleanup();
            ItemDescriptionHooks.Cleanup();

            // The null check makes Cleanup harmless if the handler was never assigned or was
            // already removed.
            if (_networkUserDiscoveredHandler != null)
            {
                NetworkUser.onNetworkUserDiscovered -= _networkUserDiscoveredHandler;
                _networkUserDiscoveredHandler = null;
            }

            _initialized = false;
        }

        public static void ResetStageDropState()
        {
            DropStateManager.ResetForNewStage();
        }

        public static void BroadcastHostConfigSync()
        {
            if (!NetworkServer.active) return;
            try
            {
                bool isCasino = ModConfig.EnableCasinoRoulette.Value;
                bool isAdmin = ModConfig.EnableAdminPanel.Value;
                bool isChaos = ModConfig.EnableChaosSystem.Value;
                bool isLifeBet = ModConfig.EnableLifeBet.Value;
                bool isVoidChests = ModConfig.EnableVoidChests.Value;

                // Packs the five toggles into bit flags: casino 1, admin 2, chaos 4, life bet 8,
                // void chests 16. Example: casino and chaos on, the rest off gives 1 | 4 = 5.
                byte flags = 0;
                if (isCasino) flags |= 1;
                if (isAdmin) flags |= 2;
                if (isChaos) flags |= 4;
                if (isLifeBet) flags |= 8;
                if (isVoidChests) flags |= 16;

                ServerEvents.SendToAll(new ClientEventMessage
                {
                    kind = (byte)ClientEventKind.SyncConfig,
                    flags = flags
                });

                // The same toggles also go out as a text chat tag built from bool.ToString, e.g.
                // "[ItemRoulette:SyncConfig:True:False:True:False:False]".
                NetworkHelper.SendChatMessage($"[ItemRoulette:SyncConfig:{isCasino}:{isAdmin}:{isChaos}:{isLifeBet}:{isVoidChests}]");
            }
            catch (Exception ex)
            {
                // Exceptions are logged rather than rethrown, so a failure here does not escape
                // into the user-discovered event handler.
                Debug.LogWarning($"[ItemRoulette] Exception in BroadcastHostConfigSync: {ex}");
            }
        }

        /// <summary>
        /// Void items go through the curse penalty path with isLunar set to false.
        /// </summary>
        public static void ApplyVoidHealthPenaltyServer(CharacterMaster master, string itemName)
        {
            CursePenaltyHooks.ApplyCursePenaltyServer(master, itemName, isLunar: false);
        }

        /// <summary>
        /// These overloads forward unchanged to PlayerUtil.
        /// </summary>
        public static CharacterMaster FindMaster(uint masterNetId, string safeName, CharacterMaster senderHint = null)
            => PlayerUtil.FindMaster(masterNetId, safeName, senderHint);

        public static CharacterMaster FindMaster(string idStr, CharacterMaster senderHint = null)
            => PlayerUtil.FindMaster(idStr, senderHint);

        public static string GetMasterIdentifier(CharacterMaster master)
            => PlayerUtil.GetMasterIdentifier(master);

        public static string GetMasterDisplayName(CharacterMaster master)
            => PlayerUtil.GetMasterDisplayName(master);

        /// <summary>
        /// After the brackets are trimmed, the tag is split on ':' into "ItemRoulette", the kind,
        /// then fields. For most kinds parts[3] is a master net id, parts[4] is passed to
        /// FindMaster with the sender hint, and parts[5] onward carry the payload; parts[2] is not
        /// read in these branches.
        /// </summary>
        public static void ProcessNetworkTag(string tag, CharacterMaster sender = null)
        {
            if (string.IsNullOrEmpty(tag)) return;
            // Trim removes any run of '[' and ']' from both ends, so the tag is accepted with or
            // without its brackets.
            string cleanTag = tag.Trim('[', ']');
            if (!cleanTag.StartsWith("ItemRoulette:")) return;

            string[] parts = cleanTag.Split(':');
            if (parts.Length < 2) return;

            string kind = parts[1];

            if (kind == "ServerBroadcastChat" && parts.Length >= 3)
            {
                // Everything after the kind is rejoined with ':' so a message that contains colons
                // survives the split. Example: "ItemRoulette:ServerBroadcastChat:a:b" sends "a:b".
                string msg = string.Join(":", new ArraySegment<string>(parts, 2, parts.Length - 2));
                ServerEvents.BroadcastPlain(msg);
                return;
            }

            if (kind == "ServerMoneyDelta" && parts.Length >= 6)
            {
                if (uint.TryParse(parts[3], out var netId) && int.TryParse(parts[5], out int delta))
                {
                    var m = PlayerUtil.FindMaster(netId, parts[4], sender);
                    if (m != null)
                    {
                        // The sum is computed as long, so a negative result clamps to zero instead
                        // of wrapping. Example: money 30 with delta -50 gives -20, which becomes
                        // 0; delta 0 also lands here and leaves money unchanged.
                        if (delta > 0) m.GiveMoney((uint)delta);
                        else m.money = (uint)Math.Max(0L, m.money + delta);
                    }
                }
                return;
            }

            if (kind == "ServerSuicide" && parts.Length >= 5)
            {
                if (uint.TryParse(parts[3], out uint netId))
                {
                    var m = PlayerUtil.FindMaster(netId, parts[4], sender);
                    // If the master, its body or its health component is missing, the
                    // null-conditional chain does nothing.
                    m?.GetBody()?.healthComponent?.Suicide(null, null, default);
                }
                return;
            }

            // Needs at least seven parts even though only indices 3 to 5 are read, so shorter tags
            // of this kind fall through.
            if (kind == "ServerItemAward" && parts.Length >= 7)
            {
                if (uint.TryParse(parts[3], out uint netId) && int.TryParse(parts[5], out int itemIdx))
                {
                    var m = PlayerUtil.FindMaster(netId, parts[4], sender);
                    if (m != null && m.inventory != null)
                        m.inventory.GiveItemPermanent((ItemIndex)itemIdx);
                }
                return;
            }

            if (kind == "ServerItemRemove" && parts.Length >= 7)
            {
                if (uint.TryParse(parts[3], out uint netId) && int.TryParse(parts[5], out int itemIdx))
                {
                    var m = PlayerUtil.FindMaster(netId, parts[4], sender);
                    if (m != null && m.inventory != null)
                        m.inventory.RemoveItemPermanent((ItemIndex)itemIdx);
                }
                return;
            }

            if (kind == "ExecuteCasinoChaos" && parts.Length >= 6)
            {
                if (uint.TryParse(parts[3], out uint netId) && int.TryParse(parts[5], out int chaosType))
                {
                    var m = PlayerUtil.FindMaster(netId, parts[4], sender);
                    // An optional parts[6] replaces the value passed to ExecuteEvent; without it,
                    // or if it fails to parse, 100 is used.
                    int maxQ = (parts.Length >= 7 && int.TryParse(parts[6], out int mq)) ? mq : 100;
                    // Enum.IsDefined drops chaos numbers that match no ChaosEventType member.
                    if (m != null && Enum.IsDefined(typeof(ChaosEventType), (ChaosEventType)chaosType))
                    {
                        // If no entry can be rolled, a Common Syringe entry is used so the event
                        // still has an item to act on.
                        var entry = ItemPoolHelper.RollRandomEntry(master: m) ?? ItemPoolHelper.CreateEntry(PickupCatalog.FindPickupIndex(RoR2Content.Items.Syringe.itemIndex), RouletteTierType.Common);
                        ChaosEventManager.ExecuteEvent(m, (ChaosEventType)chaosType, entry, maxQ);
                    }
                }
                return;
            }

            if (kind == "AdminAction" && parts.Length >= 6)
            {
                // Checked here as well as inside ExecuteAdminActionServer, so a disabled panel
                // stops the tag before the master lookup.
                if (!ModConfig.IsAdminPanelActive) return;
                if (uint.TryParse(parts[3], out uint netId))
                {
                    var m = PlayerUtil.FindMaster(netId, parts[4], sender);
                    if (m != null)
                    {
                        string actionKind = parts[5];
                        // The numeric parameter is optional and defaults to 0 when it is absent or
                        // does not parse.
                        int param = (parts.Length >= 7 && int.TryParse(parts[6], out int p)) ? p : 0;
                        ExecuteAdminActionServer(m, actionKind, param);
                    }
                }
                return;
            }

            // Kinds not handled above go to ChaosEventManager. This includes a known kind whose
            // tag has too few parts, because its length check fails and control drops through.
            ChaosEventManager.ProcessLocalAction(kind, parts);
        }

        public static void ExecuteAdminActionServer(CharacterMaster target, string actionKind, int param)
        {
            // Does nothing unless this instance is the server, the admin panel is active and a
            // target exists.
            if (!NetworkServer.active || !ModConfig.IsAdminPanelActive || target == null)
                return;

            // The identifier is URI-escaped, which turns ':' into "%3A", so it cannot split the
            // broadcast tags below into extra parts.
            string safeId = Uri.EscapeDataString(PlayerUtil.GetMasterIdentifier(target));
            // The state is fetched before the switch, although only SetFiftyFifty and ResetCost
            // use it.
            var state = RouletteManager.GetServerState(target);

            switch (actionKind)
            {
                case "AddMoney":
                    // Zero or negative amounts become 1, so AddMoney always grants at least one
                    // unit.
                    target.GiveMoney((uint)Math.Max(1, param));
                    break;
                case "AddFreeRolls":
                    // These three cases change no server state directly; they broadcast tags
                    // carrying the escaped identifier and the count.
                    ServerEvents.Broadcast($"[ItemRoulette:FreeRoll:{safeId}:{param}]");
                    break;
                case "AddFreeLegendary":
                    ServerEvents.Broadcast($"[ItemRoulette:FreeLegendaryRoll:{safeId}:{param}]");
                    break;

                case "AddPendingVoid":
                    ServerEvents.Broadcast($"[ItemRoulette:VoidChoice:{safeId}:{param}]");
                    break;

                case "SetFiftyFifty":
                    state.FiftyFiftyActive = (param != 0);
                    break;
                case "ResetCost":
                    state.ChaosCostPenaltyMultiplier = 0f;
                    break;
                case "ResetLuck":
                    // When the master has no net id (Value 0), the Unity instance ID is used as
                    // the key instead, and the same key goes into the luck broadcast.
                    uint netId = (uint)(target.netId.Value == 0 ? target.GetInstanceID() : (int)target.netId.Value);
                    RouletteManager.Instance.SetPlayerTierMultiplier(netId, 1f);
                    ServerEvents.Broadcast($"[ItemRoulette:SetPlayerTierLuck:{netId}:1.0]");
                    break;

                case "GrantSpectral":
                    if (target.inventory != null)
                    {
                        var entry = ItemPoolHelper.RollRandomEntry(master: target);
                        if (entry?.PickupDef != null)
                        {
                            // A positive parameter sets the count; otherwise 5 spectral items are
                            // granted. GrantTemp below defaults to 10 items with a 60-second
                            // duration.
                            RouletteManager.Instance.GrantSpectralItems(target, entry.PickupDef.itemIndex, param > 0 ? param : 5);
                        }
                    }
                    break;
                case "GrantTemp":
                    if (target.inventory != null)
                    {
                        var entry = ItemPoolHelper.RollRandomEntry(master: target);
                        if (entry?.PickupDef != null)
                        {
                            RouletteManager.Instance.GrantTemporaryItems(target, entry.PickupDef.itemIndex, param > 0 ? param : 10, 60f);
                        }
                    }
                    break;
                case "TestChaos":
                    if (Enum.IsDefined(typeof(ChaosEventType), (ChaosEventType)param))
                    {
                        var t = (ChaosEventType)param;
                        // The roll falls back to a Common Syringe entry. The entry is then tagged
                        // with the event and its polarity, using Neutral when no definition
                        // exists, and the current roulette cost is passed instead of a parameter.
                        var entry = ItemPoolHelper.RollRandomEntry(master: target) ?? ItemPoolHelper.CreateEntry(PickupCatalog.FindPickupIndex(RoR2Content.Items.Syringe.itemIndex), RouletteTierType.Common);
                        entry.ChaosEvent = t;
                        var def = ChaosEventManager.GetDefinition(t);
                        entry.ChaosPolarity = def != null ? def.Polarity : ChaosPolarity.Neutral;
                        int cost = RouletteManager.Instance.GetCurrentCost();
                        ChaosEventManager.ExecuteEvent(target, t, entry, cost);
                    }
                    break;
            }
        }
    }
}
