/*
 * The host's event channel. Broadcast shows a text to every player and acts on the
 * [ItemRoulette:<Kind>:<target|All>:<count>[:<value>]] tags inside it: the host credits the
 * per-player server state and tells the players concerned through a ClientEventMessage (message
 * 10078), whose client handler updates the local counters the tray shows. A client that is not the
 * host hands its text to the host instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using ItemRoulette.Configuration;
using ItemRoulette.Core;
using ItemRoulette.UI;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ItemRoulette
{
    public static class ServerEvents
    {
        public const short ClientEventMsgType = 10078;

        // The tag and the blank after it are cut out of the text players see.
        private static readonly Regex TagRegex = new Regex(@"\[ItemRoulette:([^\]]*)\]\s*");

        // Tag kinds that grant rolls, with the client event each one becomes.
        private static readonly Dictionary<string, ClientEventKind> RollKinds = new Dictionary<string, ClientEventKind>
        {
            { "FreeRoll", ClientEventKind.FreeRoll },
            { "FreeLegendaryRoll", ClientEventKind.FreeLegendary },
            { "FreeQualityRoll", ClientEventKind.FreeQuality },
            { "FreeHighTierRoll", ClientEventKind.FreeHighTier },
            { "FreeUncommonRoll", ClientEventKind.FreeUncommon },
            { "FreeBossRoll", ClientEventKind.FreeBoss },
            { "FreeEquipmentRoll", ClientEventKind.FreeEquipment },
            { "FreeQualityEquipmentRoll", ClientEventKind.FreeQualityEquipment },
            { "FreeLunarRoll", ClientEventKind.FreeLunar },
            { "FreeVoidPotentialRoll", ClientEventKind.FreeVoidPotential },
            { "FreeVoidRoll", ClientEventKind.VoidChoice },
            { "VoidChoice", ClientEventKind.VoidChoice },
            { "FreeAurelioniteMax", ClientEventKind.AurelioniteMax },
            { "FreeSolitudeRoll", ClientEventKind.SolitudeFreeRoll }
        };

        public static void Init()
        {
            RoR2.Networking.NetworkManagerSystem.onStartClientGlobal += client => EnsureClientHandlerRegistered();
            Run.onRunStartGlobal += _ => EnsureClientHandlerRegistered();
            Stage.onStageStartGlobal += _ => EnsureClientHandlerRegistered();
            NotificationManager.Init();
        }

        public static void EnsureClientHandlerRegistered()
        {
            try
            {
                foreach (var client in NetworkClient.allClients)
                {
                    if (client != null)
                    {
                        client.RegisterHandler(ClientEventMsgType, OnClientReceiveEvent);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ItemRoulette] Exception registering ServerEvents client handler: {ex}");
            }
        }

        /// <summary>
        /// On the host: acts on every tag in the text, then shows the text without its tags to
        /// everyone. On a client: hands the text to the host.
        /// </summary>
        public static void Broadcast(string message, string initiator = null)
        {
            if (string.IsNullOrEmpty(message)) return;

            if (!NetworkServer.active)
            {
                NetworkHelper.SendToServer(message);
                return;
            }

            foreach (Match tag in TagRegex.Matches(message))
            {
                try
                {
                    ApplyTagServer(tag.Groups[1].Value.Split(':'));
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[ItemRoulette] Exception applying {tag.Value}: {ex}");
                }
            }

            Show(TagRegex.Replace(message, ""), initiator);
        }

        /// <summary>
        /// The text to everyone; tags in it are not acted on.
        /// </summary>
        public static void BroadcastPlain(string text)
        {
            Show(text, null);
        }

        public static void SendToAll(ClientEventMessage msg)
        {
            if (!NetworkServer.active || msg == null) return;
            NetworkServer.SendToAll(ClientEventMsgType, msg);
        }

        /// <summary>
        /// Sends to the connection that owns the master; the host's own player is on the local
        /// connection, so its message reaches the same client handler.
        /// </summary>
        public static void SendToTarget(CharacterMaster master, ClientEventMessage msg)
        {
            if (!NetworkServer.active || master == null || msg == null) return;
            foreach (var conn in NetworkServer.connections)
            {
                if (conn != null && ServerSpinService.GetMasterFromConnection(conn) == master)
                {
                    conn.Send(ClientEventMsgType, msg);
                    return;
                }
            }
        }

        private static void Show(string text, string initiator)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "{0}", paramTokens = new[] { text } });
            NotificationManager.BroadcastNotification(text, null, null, initiator);
        }

        // p holds the tag's fields after "ItemRoulette": the kind, then the target, count and value
        // (the *All kinds carry no target).
        private static void ApplyTagServer(string[] p)
        {
            switch (p[0])
            {
                case "FreeRollAll":
                    int rolls = ParseInt(p, 1);
                    RouletteManager.AddFreeRollsToAllServer(rolls);
                    SendToAll(new ClientEventMessage { kind = (byte)ClientEventKind.FreeRoll, count = rolls });
                    return;
                case "FreeSolitudeRollAll":
                    Credit("All", ClientEventKind.SolitudeFreeRoll, ParseInt(p, 1), ParseFloat(p, 2));
                    return;
                case "LunarCoinsAll":
                    int coins = ParseInt(p, 1);
                    foreach (var user in NetworkUser.readOnlyInstancesList)
                    {
                        if (user != null) user.AwardLunarCoins((uint)Math.Max(0, coins));
                    }
                    SendToAll(new ClientEventMessage { kind = (byte)ClientEventKind.LunarCoins, count = coins });
                    return;
                case "SetStageGravity":
                    if (p.Length < 2 || !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float gravity)) return;
                    RouletteManager.Instance.ApplyStageLowGravity(gravity);
                    SendToAll(new ClientEventMessage { kind = (byte)ClientEventKind.SetStageGravity, value = gravity });
                    return;
                case "SetPlayerTierLuck":
                    if (p.Length < 2 || !uint.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint netId)) return;
                    float luck = ParseFloat(p, 2, 1f);
                    RouletteManager.Instance.SetPlayerTierMultiplier(netId, luck);
                    SendToAll(new ClientEventMessage { kind = (byte)ClientEventKind.SetPlayerTierLuck, subjectNetId = netId, value = luck });
                    return;
                case "SyncConfig":
                    // BroadcastHostConfigSync sends its own SyncConfig message with the flags.
                    return;
            }

            if (p.Length >= 3 && RollKinds.TryGetValue(p[0], out var kind))
            {
                // Without a fifth field the tag carries no quality: -1 queues no quality floor.
                Credit(p[1], kind, ParseInt(p, 2), ParseFloat(p, 3, -1f));
            }
        }

        // The server state is credited through AddTargetedFreeRollServer only; the local counters
        // the tray shows change when the message reaches the client handler (the host's own too).
        private static void Credit(string target, ClientEventKind kind, int count, float value)
        {
            var msg = new ClientEventMessage { kind = (byte)kind, count = count, value = value };
            if (target == "All")
            {
                foreach (var pcmc in PlayerCharacterMasterController.instances)
                {
                    if (pcmc != null && pcmc.master != null)
                    {
                        RouletteManager.AddTargetedFreeRollServer(pcmc.master, kind, count, value);
                    }
                }
                SendToAll(msg);
                return;
            }

            var master = PlayerUtil.FindMaster(target);
            if (master == null) return;
            RouletteManager.AddTargetedFreeRollServer(master, kind, count, value);
            SendToTarget(master, msg);
        }

        private static int ParseInt(string[] p, int i)
        {
            return i < p.Length && int.TryParse(p[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;
        }

        private static float ParseFloat(string[] p, int i, float fallback = 0f)
        {
            return i < p.Length && float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;
        }

        private static void OnClientReceiveEvent(NetworkMessage netMsg)
        {
            try
            {
                var msg = netMsg.ReadMessage<ClientEventMessage>();
                if (msg != null) HandleClientEvent(msg);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ItemRoulette] Exception handling ClientEventMessage: {ex}");
            }
        }

        private static void HandleClientEvent(ClientEventMessage msg)
        {
            var rm = RouletteManager.Instance;
            switch ((ClientEventKind)msg.kind)
            {
                case ClientEventKind.FreeRoll: rm.AddFreeRolls(msg.count); break;
                case ClientEventKind.FreeLegendary: rm.AddFreeLegendaryRolls(msg.count); break;
                case ClientEventKind.FreeQuality: rm.AddFreeQualityRolls(msg.count); break;
                case ClientEventKind.FreeHighTier: rm.AddFreeHighTierRolls(msg.count); break;
                case ClientEventKind.FreeUncommon: rm.AddFreeUncommonRolls(msg.count); break;
                case ClientEventKind.FreeBoss: rm.AddFreeBossRolls(msg.count); break;
                case ClientEventKind.FreeEquipment: rm.AddFreeEquipmentRolls(msg.count); break;
                case ClientEventKind.FreeQualityEquipment: rm.AddFreeQualityEquipmentRolls(msg.count); break;
                case ClientEventKind.FreeLunar: rm.AddFreeLunarRolls(msg.count); break;
                case ClientEventKind.FreeVoidPotential: rm.AddFreeVoidPotentialRolls(msg.count); break;
                case ClientEventKind.VoidChoice: rm.AddPendingVoidRolls(msg.count); break;
                case ClientEventKind.SolitudeFreeRoll: rm.AddSolitudeFreeRolls(msg.count, msg.value); break;
                case ClientEventKind.AurelioniteMax:
                    // A fixed bundle, as AddTargetedFreeRollServer grants it.
                    rm.AddFreeLegendaryRolls(1);
                    rm.AddFreeVoidPotentialRolls(2);
                    break;
                case ClientEventKind.SyncConfig:
                    if (NetworkServer.active) break;
                    ModConfig.SyncedEnableCasinoRoulette = (msg.flags & 1) != 0;
                    ModConfig.SyncedEnableAdminPanel = (msg.flags & 2) != 0;
                    ModConfig.SyncedEnableChaosSystem = (msg.flags & 4) != 0;
                    ModConfig.SyncedEnableLifeBet = (msg.flags & 8) != 0;
                    ModConfig.SyncedEnableVoidChests = (msg.flags & 16) != 0;
                    break;
                case ClientEventKind.SyncVoidCurse: rm.SetVoidCurseStacksClient(msg.subjectNetId, msg.count); break;
                case ClientEventKind.SetStageGravity: rm.ApplyStageLowGravity(msg.value); break;
                case ClientEventKind.SetPlayerTierLuck: rm.SetPlayerTierMultiplier(msg.subjectNetId, msg.value); break;
                case ClientEventKind.MandatoryLunarVoidSpin:
                    if (RouletteUI.Instance != null) RouletteUI.Instance.QueueOrTriggerMandatorySpin(RouletteTierType.LunarVoid);
                    break;
            }
        }
    }
}
