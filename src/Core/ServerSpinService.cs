/*
 * Routes roulette spins and their follow-up decisions between a client and the authoritative
 * server. A client sends a request message; the server finds the player's CharacterMaster from the
 * connection, runs the spin or decision against that player's server-side PlayerRouletteState, and
 * replies with a result that also carries a snapshot of the roll counters. A host with no ready
 * client connection skips the network, calls the same server logic directly, and passes the result
 * to the same client-side applier. A successful spin either parks the rolled entry for a
 * keep/reroll/decline decision or stores it as a pending award that a separate claim request
 * grants. Handlers are registered again on every server start, client start, stage start and run
 * start.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Networking;
using UnityEngine.UI;
using TMPro;
using ItemRoulette.Configuration;

namespace ItemRoulette.Core
{
    // =========================================================
    // RPC Messages
    // =========================================================
    public class SpinRequestMessage : MessageBase
    {
        /// <summary>
        /// Selects the roll path on the server. 1 takes the void path and 2 the lunar-void path.
        /// Any other value, not only 0, falls through to the standard path.
        /// </summary>
        public byte tierKind; // 0 = STANDARD, 1 = VOID, 2 = LUNAR_VOID
        /// <summary>
        /// Per-request id made by the sender. The server copies it unchanged into the result so the
        /// client can pair a reply with its request.
        /// </summary>
        public string txId = "";
        /// <summary>
        /// Carries a ChaosEventType cast to short. The server honours it only when it is above
        /// zero, is a defined enum member, and the admin panel is active.
        /// </summary>
        public short forcedChaosEvent = 0;

        /// <summary>
        /// Field order must match Deserialize exactly because the wire format has no tags: byte,
        /// string, then 16-bit integer. A null txId goes out as an empty string.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(tierKind);
            writer.Write(txId ?? "");
            writer.Write(forcedChaosEvent);
        }

        /// <summary>
        /// Reads the fields in the same order and widths that Serialize writes them, so a received
        /// txId is never null.
        /// </summary>
        public override void Deserialize(NetworkReader reader)
        {
            tierKind = reader.ReadByte();
            txId = reader.ReadString();
            forcedChaosEvent = reader.ReadInt16();
        }
    }

    /// <summary>
    /// Server reply to a spin. It holds the outcome and reject reason, a full snapshot of the
    /// player's roll counters that the client copies over its local values, and the rolled entry's
    /// details on success. On an early rejection the snapshot is still filled and the roll fields
    /// keep their defaults.
    /// </summary>
    public class SpinResultMessage : MessageBase
    {
        public string txId = "";
        public bool success = false;
        /// <summary>
        /// Set only by ExecuteSpinOnServer, and always 0 when success is true.
        /// </summary>
        public byte rejectReason = 0; // 0 = none, 1 = insufficient_money, 2 = no_pending_void, 3 = void_decision_pending, 4 = roll_failed

        // Client-relevant state sync if fields change
        public int freeRolls = 0;
        public int freeUncommon = 0;
        public int freeBoss = 0;
        public int freeLegendary = 0;
        public int freeVoidPotential = 0;
        public int freeHighTier = 0;
        public int freeQuality = 0;
        public int freeEquipment = 0;
        public int freeQualityEquipment = 0;
        public int freeLunar = 0;
        public int pendingVoidRolls = 0;
        public int solitudeRolls = 0;
        /// <summary>
        /// Rarity bonus passed to the roll only while solitude rolls remain and no tier is forced.
        /// The server resets it to 0 when the last solitude roll is spent.
        /// </summary>
        public float solitudeRarityBonus = 0f;

        public int paidRollsThisStage = 0;
        public int totalRolls = 0;
        /// <summary>
        /// The second input to RouletteManager.CalculateCost, beside paidRollsThisStage. Both are
        /// synced so the client mirrors the server's cost inputs.
        /// </summary>
        public float chaosCostPenaltyMultiplier = 1f;
        public bool fiftyFiftyActive = false;
        /// <summary>
        /// True when the accepted spin took no money. That covers void, lunar-void, forced-chaos
        /// and every free-roll spin.
        /// </summary>
        public bool lastSpinWasFree = false;

        // Actual rolled result (if successful)
        public int pickupIndex = 0;
        /// <summary>
        /// RouletteTierType of the rolled entry, narrowed to a byte.
        /// </summary>
        public byte tierType = 0;
        /// <summary>
        /// Both itemIndex and equipIndex stay -1 only when the entry has no PickupDef. Otherwise
        /// both are copied from the PickupDef, so one of them holds its type's None value.
        /// </summary>
        public int itemIndex = -1;
        public int equipIndex = -1;
        public byte qualityTier = 0;
        public byte chaosEvent = 0; // ChaosEventType
        public byte chaosPolarity = 0; // ChaosPolarity
        /// <summary>
        /// Money actually taken for this spin; 0 on every free path.
        /// </summary>
        public int paidCost = 0;
        /// <summary>
        /// True when the entry was parked as PendingVoidEntry. The server then refuses further
        /// spins until the client answers through SendVoidDecision.
        /// </summary>
        public bool requiresVoidDecision = false;

        // ChanceDoll sync
        public bool upgradedByChanceDoll = false;
        /// <summary>
        /// Name of the entry that the chance-doll upgrade replaced. Empty when no upgrade happened
        /// or the name came back null.
        /// </summary>
        public string oldItemName = "";

        // Current cost sync
        public uint currentCost = 0;

        /// <summary>
        /// Writes 33 fields in a fixed order that Deserialize mirrors one for one. A field added to
        /// only one side, or at a different position, shifts every later read.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(txId ?? "");
            writer.Write(success);
            writer.Write(rejectReason);

            writer.Write(freeRolls);
            writer.Write(freeUncommon);
            writer.Write(freeBoss);
            writer.Write(freeLegendary);
            writer.Write(freeVoidPotential);
            writer.Write(freeHighTier);
            writer.Write(freeQuality);
            writer.Write(freeEquipment);
            writer.Write(freeQualityEquipment);
            writer.Write(freeLunar);
            writer.Write(pendingVoidRolls);
            writer.Write(solitudeRolls);
            writer.Write(solitudeRarityBonus);

            writer.Write(paidRollsThisStage);
            writer.Write(totalRolls);
            writer.Write(chaosCostPenaltyMultiplier);
            writer.Write(fiftyFiftyActive);
            writer.Write(lastSpinWasFree);

            writer.Write(pickupIndex);
            writer.Write(tierType);
            writer.Write(itemIndex);
            writer.Write(equipIndex);
            writer.Write(qualityTier);
            writer.Write(chaosEvent);
            writer.Write(chaosPolarity);
            writer.Write(paidCost);
            writer.Write(requiresVoidDecision);

            writer.Write(upgradedByChanceDoll);
            writer.Write(oldItemName ?? "");
            // currentCost is the only unsigned field here, and Deserialize reads it back with
            // ReadUInt32.
            writer.Write(currentCost);
        }

        /// <summary>
        /// Reads in the same sequence and widths as Serialize: ints as 32-bit, flags as booleans,
        /// and values derived from enums as single bytes.
        /// </summary>
        public override void Deserialize(NetworkReader reader)
        {
            txId = reader.ReadString();
            success = reader.ReadBoolean();
            rejectReason = reader.ReadByte();

            freeRolls = reader.ReadInt32();
            freeUncommon = reader.ReadInt32();
            freeBoss = reader.ReadInt32();
            freeLegendary = reader.ReadInt32();
            freeVoidPotential = reader.ReadInt32();
            freeHighTier = reader.ReadInt32();
            freeQuality = reader.ReadInt32();
            freeEquipment = reader.ReadInt32();
            freeQualityEquipment = reader.ReadInt32();
            freeLunar = reader.ReadInt32();
            pendingVoidRolls = reader.ReadInt32();
            solitudeRolls = reader.ReadInt32();
            solitudeRarityBonus = reader.ReadSingle();

            paidRollsThisStage = reader.ReadInt32();
            totalRolls = reader.ReadInt32();
            chaosCostPenaltyMultiplier = reader.ReadSingle();
            fiftyFiftyActive = reader.ReadBoolean();
            lastSpinWasFree = reader.ReadBoolean();

            pickupIndex = reader.ReadInt32();
            tierType = reader.ReadByte();
            itemIndex = reader.ReadInt32();
            equipIndex = reader.ReadInt32();
            qualityTier = reader.ReadByte();
            chaosEvent = reader.ReadByte();
            chaosPolarity = reader.ReadByte();
            paidCost = reader.ReadInt32();
            requiresVoidDecision = reader.ReadBoolean();

            upgradedByChanceDoll = reader.ReadBoolean();
            oldItemName = reader.ReadString();
            currentCost = reader.ReadUInt32();
        }
    }

    /// <summary>
    /// The client's answer to a parked entry. The server picks a branch from decision and reads
    /// tierType only to decide whether a reroll or a curse penalty is lunar. pickupIndex is sent
    /// but ExecuteVoidDecisionOnServer never reads it.
    /// </summary>
    public class VoidDecisionRequestMessage : MessageBase
    {
        /// <summary>
        /// A value other than 0, 1 or 2 matches no branch. The server then replies with success
        /// left false and leaves the parked entry untouched.
        /// </summary>
        public byte decision = 0; // 0 = keep, 1 = reroll, 2 = decline
        public string txId = "";
        public int pickupIndex = 0;
        public byte tierType = 0;

        /// <summary>
        /// Order is decision byte, txId string, pickupIndex int, then tierType byte. Deserialize
        /// reads the same sequence.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(decision);
            writer.Write(txId ?? "");
            writer.Write(pickupIndex);
            writer.Write(tierType);
        }

        public override void Deserialize(NetworkReader reader)
        {
            decision = reader.ReadByte();
            txId = reader.ReadString();
            pickupIndex = reader.ReadInt32();
            tierType = reader.ReadByte();
        }
    }

    /// <summary>
    /// Server reply to a decision. message is filled only on failure paths. On success the client
    /// gets the refreshed pendingVoidRolls, and after a reroll also the new entry's pickup index
    /// and quality tier.
    /// </summary>
    public class VoidDecisionResultMessage : MessageBase
    {
        public string txId = "";
        public bool success = false;
        public byte decision = 0;
        public string message = "";
        public int newPickupIndex = 0;
        /// <summary>
        /// QualityTier of the new entry cast to byte, or 0 when no entry was produced.
        /// </summary>
        public byte newQualityTier = 0;
        public int pendingVoidRolls = 0;

        /// <summary>
        /// Written in field order; Deserialize reads the same seven values back in that order.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(txId ?? "");
            writer.Write(success);
            writer.Write(decision);
            writer.Write(message ?? "");
            writer.Write(newPickupIndex);
            writer.Write(newQualityTier);
            writer.Write(pendingVoidRolls);
        }

        public override void Deserialize(NetworkReader reader)
        {
            txId = reader.ReadString();
            success = reader.ReadBoolean();
            decision = reader.ReadByte();
            message = reader.ReadString();
            newPickupIndex = reader.ReadInt32();
            newQualityTier = reader.ReadByte();
            pendingVoidRolls = reader.ReadInt32();
        }
    }

    /// <summary>
    /// Asks the server to grant the award stored by the last spin. The server handler never reads
    /// the body, so txId is carried but unused. The award comes from the sender's own state.
    /// </summary>
    public class ClaimAwardRequestMessage : MessageBase
    {
        public string txId = "";

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(txId ?? "");
        }

        public override void Deserialize(NetworkReader reader)
        {
            txId = reader.ReadString();
        }
    }

    // =========================================================
    // Server Spin Manager
    // =========================================================
    public static class ServerSpinService
    {
        /// <summary>
        /// Each id ties a message class to its handler. The sending and receiving side must use the
        /// same constant for a message to reach its handler.
        /// </summary>
        public const short SpinRequestMsgType = 10079;
        public const short SpinResultMsgType = 10080;
        public const short VoidDecisionRequestMsgType = 10081;
        public const short VoidDecisionResultMsgType = 10082;
        public const short ClaimAwardMsgType = 10083;

        /// <summary>
        /// Raised after RouletteManager.Instance has been updated from the message, so subscribers
        /// already see the synced counters. It is also raised on a host that ran the spin
        /// in-process.
        /// </summary>
        public static event System.Action<SpinResultMessage> OnSpinResultReceived;
        /// <summary>
        /// Raised after the pending void roll count has been copied into RouletteManager.Instance,
        /// on both the network path and the host path.
        /// </summary>
        public static event System.Action<VoidDecisionResultMessage> OnVoidDecisionResultReceived;

        /// <summary>
        /// Ties registration to lifecycle events, so handlers are installed whenever a server or
        /// client starts and again at every run and stage start. Each call to Init adds another set
        /// of subscriptions.
        /// </summary>
        public static void Init()
        {
            NetworkManagerSystem.onStartServerGlobal += EnsureServerHandlers;
            // The client argument is ignored because EnsureClientHandlers walks every entry in
            // NetworkClient.allClients.
            NetworkManagerSystem.onStartClientGlobal += client => EnsureClientHandlers();
            // Stage and run starts call both methods. EnsureServerHandlers does nothing when no
            // server is active.
            Stage.onStageStartGlobal += _ =>
            {
                EnsureServerHandlers();
                EnsureClientHandlers();
            };
            Run.onRunStartGlobal += _ =>
            {
                EnsureServerHandlers();
                EnsureClientHandlers();
            };
        }

        /// <summary>
        /// Acts only while NetworkServer.active, so on a pure client it does nothing. Repeated
        /// calls register the same handlers under the same ids again. Any exception is logged and
        /// swallowed so a failed registration does not break the lifecycle callback that triggered
        /// it.
        /// </summary>
        public static void EnsureServerHandlers()
        {
            if (NetworkServer.active)
            {
                try
                {
                    NetworkServer.RegisterHandler(SpinRequestMsgType, OnServerReceiveSpinRequest);
                    NetworkServer.RegisterHandler(VoidDecisionRequestMsgType, OnServerReceiveVoidDecisionRequest);
                    NetworkServer.RegisterHandler(ClaimAwardMsgType, OnServerReceiveClaimAward);
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[ItemRoulette] Exception registering ServerSpinService handlers: {e}");
                }
            }
        }

        /// <summary>
        /// Registers the two result handlers on every non-null client, including a host's local
        /// client. With no clients the loop does nothing, and exceptions are logged rather than
        /// rethrown.
        /// </summary>
        public static void EnsureClientHandlers()
        {
            try
            {
                foreach (var client in NetworkClient.allClients)
                {
                    if (client != null)
                    {
                        client.RegisterHandler(SpinResultMsgType, OnClientReceiveSpinResult);
                        client.RegisterHandler(VoidDecisionResultMsgType, OnClientReceiveVoidDecisionResult);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ItemRoulette] Exception registering client Spin handlers: {e}");
            }
        }

        /// <summary>
        /// Walks the connection's player controllers and returns the master of the first one whose
        /// GameObject has a NetworkUser with a master. Returns null for a null connection, no
        /// controllers, or users with no master yet. Callers treat null as a request to ignore.
        /// </summary>
        public static CharacterMaster GetMasterFromConnection(NetworkConnection conn)
        {
            if (conn == null || conn.playerControllers == null) return null;
            foreach (var pc in conn.playerControllers)
            {
                if (pc != null && pc.gameObject != null)
                {
                    var netUser = pc.gameObject.GetComponent<NetworkUser>();
                    if (netUser != null && netUser.master != null)
                    {
                        return netUser.master;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Prefers the NetworkUser linked through the master's PlayerCharacterMasterController,
        /// otherwise scans every live NetworkUser for one pointing at this master. Returns null for
        /// a null master or a master with no user. The decision code then treats any lunar-coin
        /// cost as unaffordable.
        /// </summary>
        public static NetworkUser GetNetworkUserForMaster(CharacterMaster master)
        {
            if (master == null) return null;
            if (master.playerCharacterMasterController != null && master.playerCharacterMasterController.networkUser != null)
            {
                return master.playerCharacterMasterController.networkUser;
            }
            foreach (var nu in NetworkUser.readOnlyInstancesList)
            {
                if (nu != null && nu.master == master)
                {
                    return nu;
                }
            }
            return null;
        }

        // =========================================================
        // Client Request Senders
        // =========================================================
        public static void SendSpinRequest(bool explicitVoid, ChaosEventType forcedEvent = ChaosEventType.None)
        {
            // Maps the flag to tier kinds: true becomes 1 (void) and false becomes 0 (standard).
            // The lunar-void kind 2 is reachable only through the byte overload.
            SendSpinRequest(explicitVoid ? (byte)1 : (byte)0, forcedEvent);
        }

        /// <summary>
        /// Sends a spin request over the network or, on a host without a ready connection, runs it
        /// in-process. The forced event travels as a short and the server checks it.
        /// </summary>
        public static void SendSpinRequest(byte tierKind, ChaosEventType forcedEvent = ChaosEventType.None)
        {
            // Guid format "N" gives 32 hex digits without dashes, a fresh id for every request.
            string txId = Guid.NewGuid().ToString("N");
            var msg = new SpinRequestMessage
            {
                tierKind = tierKind,
                txId = txId,
                forcedChaosEvent = (short)forcedEvent
            };

            // With a connected ready connection the request goes to the server and the reply
            // arrives through OnClientReceiveSpinResult. Otherwise, only while a server is active,
            // the spin runs in-process for the local master and its result is applied at once.
            if (ClientScene.readyConnection != null && ClientScene.readyConnection.isConnected)
            {
                ClientScene.readyConnection.Send(SpinRequestMsgType, msg);
            }
            else if (NetworkServer.active)
            {
                // If no local master is found, or neither branch applies, the request is dropped
                // silently and no result event is raised.
                var localMaster = PlayerUtil.GetLocalMaster();
                if (localMaster != null)
                {
                    ProcessSpinServerDirect(localMaster, msg);
                }
            }
        }

        /// <summary>
        /// Same routing as SendSpinRequest: a network send when a ready connection exists,
        /// otherwise direct server execution on a host. pickupIndex and tierType default to 0, and
        /// the server reads tierType only in the reroll and curse-decline branches.
        /// </summary>
        public static void SendVoidDecision(byte decision, int pickupIndex = 0, byte tierType = 0)
        {
            string txId = Guid.NewGuid().ToString("N");
            var msg = new VoidDecisionRequestMessage
            {
                decision = decision,
                txId = txId,
                pickupIndex = pickupIndex,
                tierType = tierType
            };

            if (ClientScene.readyConnection != null && ClientScene.readyConnection.isConnected)
            {
                ClientScene.readyConnection.Send(VoidDecisionRequestMsgType, msg);
            }
            else if (NetworkServer.active)
            {
                var localMaster = PlayerUtil.GetLocalMaster();
                if (localMaster != null)
                {
                    ProcessVoidDecisionServerDirect(localMaster, msg);
                }
            }
        }

        /// <summary>
        /// Same routing again, but neither path returns a result message or raises an event. The
        /// claimed award shows up through broadcasts, inventory changes and pickup notifications
        /// instead.
        /// </summary>
        public static void SendClaimAwardRequest()
        {
            string txId = Guid.NewGuid().ToString("N");
            var msg = new ClaimAwardRequestMessage
            {
                txId = txId
            };

            if (ClientScene.readyConnection != null && ClientScene.readyConnection.isConnected)
            {
                ClientScene.readyConnection.Send(ClaimAwardMsgType, msg);
            }
            else if (NetworkServer.active)
            {
                var localMaster = PlayerUtil.GetLocalMaster();
                if (localMaster != null)
                {
                    // GetServerState gives the per-master state where the spin stored its
                    // PendingAward. GrantPendingAwardServer returns early if there is no award.
                    var state = RouletteManager.GetServerState(localMaster);
                    GrantPendingAwardServer(localMaster, state);
                }
            }
        }

        // =========================================================
        // Server Message Handlers
        // =========================================================
        private static void OnServerReceiveClaimAward(NetworkMessage netMsg)
        {
            // Ignores the message if the server is no longer active when the handler runs.
            if (!NetworkServer.active) return;
            try
            {
                // The message body is never read. The award comes from the resolved sender's
                // state, so a claim with no stored award, or one made while a decision is open,
                // does nothing.
                var master = GetMasterFromConnection(netMsg.conn);
                if (master == null) return;

                var state = RouletteManager.GetServerState(master);
                GrantPendingAwardServer(master, state);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ItemRoulette] Exception handling ClaimAwardRequest: {e}");
            }
        }

        /// <summary>
        /// Server entry for spin requests. It deserializes the message, finds the sender, runs the
        /// spin and replies on the same connection, including on rejections, so the client can
        /// match the txId. If an exception occurs, it is logged and no reply is sent.
        /// </summary>
        private static void OnServerReceiveSpinRequest(NetworkMessage netMsg)
        {
            if (!NetworkServer.active) return;

            try
            {
                var requestMsg = netMsg.ReadMessage<SpinRequestMessage>();
                if (requestMsg == null) return;

                // The player is taken from the connection, never from the message, so a client can
                // spin only for the master tied to its own connection.
                var senderMaster = GetMasterFromConnection(netMsg.conn);
                if (senderMaster == null)
                {
                    Debug.LogWarning("[ItemRoulette] SpinRequest received but could not resolve sender master.");
                    return;
                }

                var resultMsg = ExecuteSpinOnServer(senderMaster, requestMsg);
                netMsg.conn.Send(SpinResultMsgType, resultMsg);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ItemRoulette] Exception handling SpinRequest: {e}");
            }
        }

        /// <summary>
        /// Same flow as the spin handler, but for decisions. A sender that cannot be resolved is
        /// dropped without a log entry.
        /// </summary>
        private static void OnServerReceiveVoidDecisionRequest(NetworkMessage netMsg)
        {
            if (!NetworkServer.active) return;

            try
            {
                var requestMsg = netMsg.ReadMessage<VoidDecisionRequestMessage>();
                if (requestMsg == null) return;

                var senderMaster = GetMasterFromConnection(netMsg.conn);
                if (senderMaster == null) return;

                var resultMsg = ExecuteVoidDecisionOnServer(senderMaster, requestMsg);
                netMsg.conn.Send(VoidDecisionResultMsgType, resultMsg);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ItemRoulette] Exception handling VoidDecisionRequest: {e}");
            }
        }

        /// <summary>
        /// Host path: runs the server logic and hands the result straight to the client-side
        /// applier. The host therefore sees the same sequence as a remote client, a state update
        /// followed by the event.
        /// </summary>
        private static void ProcessSpinServerDirect(CharacterMaster localMaster, SpinRequestMessage req)
        {
            var resultMsg = ExecuteSpinOnServer(localMaster, req);
            OnClientReceiveSpinResultDirect(resultMsg);
        }

        /// <summary>
        /// Host counterpart for decisions, with the same order of server execution, state update
        /// and event.
        /// </summary>
        private static void ProcessVoidDecisionServerDirect(CharacterMaster localMaster, VoidDecisionRequestMessage req)
        {
            var resultMsg = ExecuteVoidDecisionOnServer(localMaster, req);
            OnClientReceiveVoidDecisionResultDirect(resultMsg);
        }


        /// <summary>
        /// Copies every counter the client mirrors from the server state into the result, and
        /// computes currentCost from the current PaidRollsThisStage and penalty multiplier.
        /// ExecuteSpinOnServer calls it before validation, so rejections carry fresh counters, and
        /// again after deductions, so a success reports values after the spin.
        /// </summary>
        private static void PopulateSyncState(SpinResultMessage result, PlayerRouletteState state)
        {
            result.freeRolls = state.FreeRollsAvailable;
            result.freeUncommon = state.FreeUncommonRollsAvailable;
            result.freeBoss = state.FreeBossRollsAvailable;
            result.freeLegendary = state.FreeLegendaryRollsAvailable;
            result.freeVoidPotential = state.FreeVoidPotentialRollsAvailable;
            result.freeHighTier = state.FreeHighTierRollsAvailable;
            result.freeQuality = state.FreeQualityRollsAvailable;
            result.freeEquipment = state.FreeEquipmentRollsAvailable;
            result.freeQualityEquipment = state.FreeQualityEquipmentRollsAvailable;
            result.freeLunar = state.FreeLunarRollsAvailable;
            result.pendingVoidRolls = state.PendingVoidRollsAvailable;
            result.solitudeRolls = state.SolitudeRollsAvailable;
            result.solitudeRarityBonus = state.SolitudeRarityMultiplierBonus;

            result.paidRollsThisStage = state.PaidRollsThisStage;
            result.totalRolls = state.TotalRolls;
            result.chaosCostPenaltyMultiplier = state.ChaosCostPenaltyMultiplier;
            result.fiftyFiftyActive = state.FiftyFiftyActive;
            result.lastSpinWasFree = state.LastSpinWasFree;
            result.currentCost = (uint)RouletteManager.CalculateCost(state.PaidRollsThisStage, state.ChaosCostPenaltyMultiplier);
        }

        /// <summary>
        /// Runs the spin on the server. It validates first (open decision, pending void or
        /// lunar-void spins, funds), then rolls. Only after a usable roll does it change state: it
        /// dequeues quality floors, clears fifty-fifty, counts the roll, and spends money or a free
        /// roll. A failed roll therefore leaves the player's resources as they were. The entry then
        /// either opens a decision or becomes the pending award; nothing is granted here.
        /// </summary>
        private static SpinResultMessage ExecuteSpinOnServer(CharacterMaster master, SpinRequestMessage msg)
        {
            var state = RouletteManager.GetServerState(master);
            state.UpdateStarsIfPending(master);

            var result = new SpinResultMessage { txId = msg.txId, totalRolls = state.TotalRolls };
            // Fills the counter snapshot now so every early return below still sends current
            // values.
            PopulateSyncState(result, state);

            // If the flag is set with no parked entry, it is cleared and the spin goes on. With an
            // entry present, the spin is refused with reason 3 until a decision arrives.
            if (state.InVoidDecision)
            {
                if (state.PendingVoidEntry == null)
                {
                    state.InVoidDecision = false;
                }
                else
                {
                    Debug.LogWarning($"[ItemRoulette] SpinRequest rejected: Player '{PlayerUtil.GetMasterIdentifier(master)}' is currently in a pending decision for '{state.PendingVoidEntry.LocalizedName}'.");
                    result.success = false;
                    result.rejectReason = 3; // void_decision_pending
                    return result;
                }
            }

            // A forced event needs a positive value, a defined ChaosEventType member and an active
            // admin panel. Otherwise selectedChaos stays None and the spin runs as a normal one.
            ChaosEventType selectedChaos = ChaosEventType.None;
            if (msg.forcedChaosEvent > 0 &&
                Enum.IsDefined(typeof(ChaosEventType), (ChaosEventType)msg.forcedChaosEvent) &&
                ModConfig.IsAdminPanelActive)
            {
                selectedChaos = (ChaosEventType)msg.forcedChaosEvent;
            }

            // On the standard path a forced chaos spin is free and skips DeductFirstFreeRoll,
            // though a solitude roll is still spent if any remain. On the void paths it still uses
            // the void resources.
            bool isForcedChaos = selectedChaos != ChaosEventType.None;

            RouletteTierType? forcedTier = null;
            int cost = 0;
            bool isFree = false;
            bool isQuality = false;

            // Kinds 1 and 2 are exclusive. Any other byte, including values above 2, leaves both
            // false and uses the standard path.
            bool requestVoid = msg.tierKind == 1;
            bool requestLunarVoid = msg.tierKind == 2;

            // The lunar-void path needs PendingLunarVoidSpins above 0 and forces the LunarVoid
            // tier at no cost. The spin counter is decremented only after the roll succeeds.
            if (requestLunarVoid)
            {
                if (state.PendingLunarVoidSpins <= 0)
                {
                    Debug.LogWarning($"[ItemRoulette] SpinRequest rejected: Player '{PlayerUtil.GetMasterIdentifier(master)}' has no Void / Lunar spin pending.");
                    result.success = false;
                    result.rejectReason = 2; // no_pending_void
                    return result;
                }
                isFree = true;
                forcedTier = RouletteTierType.LunarVoid;
                cost = 0;
            }
            else if (requestVoid)
            {
                // The void path needs at least one PendingVoidRollsAvailable and forces the Void
                // tier. The counter is decremented later, once the roll has succeeded.
                if (state.PendingVoidRollsAvailable <= 0)
                {
                    Debug.LogWarning($"[ItemRoulette] SpinRequest rejected: Player '{PlayerUtil.GetMasterIdentifier(master)}' has no Void rolls available.");
                    result.success = false;
                    result.rejectReason = 2; // no_pending_void
                    return result;
                }
                isFree = true;
                forcedTier = RouletteTierType.Void;
                cost = 0;
            }
            else
            {
                // Forced chaos leaves the tier unforced so the normal chance table picks the
                // rarity.
                if (isForcedChaos)
                {
                    isFree = true;
                    cost = 0;
                    forcedTier = null;
                }
                else
                {
                    // Free-roll priority runs from a tier-specific free roll, to a solitude roll,
                    // to generic or quality free rolls. Solitude counts only when no tier-specific
                    // free roll is active, the same condition used when a roll is spent later.
                    var pendingFreeTier = state.GetActiveFreeRollTier();
                    bool pendingSolitude = !pendingFreeTier.HasValue && state.SolitudeRollsAvailable > 0;
                    isFree = pendingFreeTier.HasValue || pendingSolitude || state.FreeRollsAvailable > 0 || state.FreeQualityRollsAvailable > 0;
                    // Free spins cost 0 and skip the funds check. Paid spins are priced from this
                    // stage's paid roll count and the chaos penalty.
                    cost = isFree ? 0 : RouletteManager.CalculateCost(state.PaidRollsThisStage, state.ChaosCostPenaltyMultiplier);

                    if (!isFree)
                    {
                        // Example: with money 40 and cost 50 the spin is refused with reason 1,
                        // and currentCost carries the refused 50.
                        if (master.money < (uint)cost)
                        {
                            Debug.LogWarning($"[ItemRoulette] SpinRequest rejected: Player '{PlayerUtil.GetMasterIdentifier(master)}' has insufficient funds (has ${master.money}, needs ${cost}).");
                            result.success = false;
                            result.rejectReason = 1; // insufficient_money
                            result.currentCost = (uint)cost;
                            return result;
                        }
                        forcedTier = null;
                    }
                    else
                    {
                        // The forced tier is the tier-specific free roll, or null for solitude,
                        // generic and quality free rolls. A QualityEquipment free roll turns on
                        // quality rolling, as does any available quality free roll when no
                        // tier-specific roll is active.
                        forcedTier = pendingFreeTier;
                        if (pendingFreeTier == RouletteTierType.QualityEquipment)
                        {
                            isQuality = true;
                        }
                        else if (!pendingFreeTier.HasValue && state.FreeQualityRollsAvailable > 0)
                        {
                            isQuality = true;
                        }
                    }
                }
            }

            // Queued minimum quality tiers. A BossReward spin uses the boss queue when it has
            // entries. Any other spin, or a boss spin with an empty boss queue, uses the general
            // queue. Here the head is only peeked; the matching Dequeue runs after a successful
            // roll, so a failed roll keeps the floor queued. Any floor forces quality rolling.
            var pendingMinQuality = ItemRoulette.Compat.QualityTierCompat.None;
            if (forcedTier == RouletteTierType.BossReward && state.PendingBossMinQualityTiers.Count > 0)
            {
                pendingMinQuality = state.PendingBossMinQualityTiers.Peek();
                isQuality = true;
            }
            else if (state.PendingGeneralMinQualityTiers.Count > 0)
            {
                pendingMinQuality = state.PendingGeneralMinQualityTiers.Peek();
                isQuality = true;
            }

            // Chances use the player's fifty-fifty flag. The flag is cleared after a successful
            // roll, so it applies to a single successful spin.
            var chaosModifiedChances = ChaosEventManager.CalculateChances(master, state.FiftyFiftyActive);
            // The solitude bonus applies only when no tier is forced and solitude rolls remain.
            // That is the same condition under which the standard free path later spends a
            // solitude roll.
            float solitudeBonus = !forcedTier.HasValue && state.SolitudeRollsAvailable > 0 ? 
                state.SolitudeRarityMultiplierBonus : 0f;
            var rolledEntry = ItemPoolHelper.RollRandomEntry(null, chaosModifiedChances, forcedTier, master, isQuality, solitudeBonus, pendingMinQuality);

            // A null entry, or one without a PickupDef, is refused with reason 4 before any state
            // has changed.
            if (rolledEntry == null || rolledEntry.PickupDef == null)
            {
                Debug.LogWarning($"[ItemRoulette] Spin roll failed on server: ItemPoolHelper.RollRandomEntry returned null for player '{PlayerUtil.GetMasterIdentifier(master)}', resolvedTier={forcedTier}, isFree={isFree}. No currency or free rolls were deducted.");
                result.success = false;
                result.rejectReason = 4; // roll_failed
                return result;
            }

            // Repeats the Peek condition so that the queue that supplied the floor is the one that
            // loses its head.
            if (forcedTier == RouletteTierType.BossReward && state.PendingBossMinQualityTiers.Count > 0)
            {
                state.PendingBossMinQualityTiers.Dequeue();
            }
            else if (state.PendingGeneralMinQualityTiers.Count > 0)
            {
                state.PendingGeneralMinQualityTiers.Dequeue();
            }

            // On the host the local RouletteManager flag is cleared too, so the host's own view
            // agrees at once.
            if (state.FiftyFiftyActive)
            {
                state.FiftyFiftyActive = false;
                if (NetworkHelper.IsLocalMaster(master))
                {
                    RouletteManager.Instance.FiftyFiftyActive = false;
                }
            }

            // From here on the spin is committed and counted.
            state.TotalRolls++;
            state.LastSpinWasFree = isFree;

            // At most one resource is spent per committed spin: a lunar-void spin, a void roll,
            // money plus a paid-roll count (which raises the next cost), a solitude roll, or the
            // first free roll. Forced chaos on the standard path spends only a solitude roll, and
            // only if one remains.
            if (!requestLunarVoid)
            {
                if (requestVoid)
                {
                    state.PendingVoidRollsAvailable--;
                }
                else if (!isFree)
                {
                    // Money was checked against cost before the roll. Incrementing
                    // PaidRollsThisStage raises the cost of the next paid spin.
                    master.money -= (uint)cost;
                    state.PaidRollsThisStage++;
                }
                else
                {
                    if (!forcedTier.HasValue && state.SolitudeRollsAvailable > 0)
                    {
                        state.SolitudeRollsAvailable--;
                        // Spending the last solitude roll also resets the rarity bonus, so the
                        // bonus does not stay once solitude rolls run out.
                        if (state.SolitudeRollsAvailable <= 0)
                        {
                            state.SolitudeRarityMultiplierBonus = 0f;
                        }
                    }
                    else if (!isForcedChaos)
                    {
                        // Standard free spin with no solitude roll available: DeductFirstFreeRoll
                        // chooses which free counter to spend.
                        state.DeductFirstFreeRoll();
                    }
                }
            }
            else
            {
                state.PendingLunarVoidSpins--;
            }

            // A forced event replaces whatever chaos event the roll produced. If no definition is
            // found, polarity stays at its default.
            if (isForcedChaos)
            {
                rolledEntry.ChaosEvent = selectedChaos;
                var chaosDef = ChaosEventManager.GetDefinition(selectedChaos);
                rolledEntry.ChaosPolarity = chaosDef?.Polarity ?? default(ChaosPolarity);
            }

            // Runs after payment and may replace rolledEntry through ref. The doll results are
            // saved only when the entry becomes a pending award, not when it opens a decision.
            bool upgradedByDoll = RouletteManager.Instance.TryUpgradeWithChanceDoll(master, ref rolledEntry, out string oldItemNameDoll, out float chanceDollChanceVal, out int chanceDollCountVal);

            bool isVoidItem = rolledEntry.IsVoidItem;
            bool isLunarItem = rolledEntry.IsLunarItem;
            bool isEquipment = rolledEntry.PickupDef != null && rolledEntry.PickupDef.equipmentIndex != EquipmentIndex.None;
            // True when the master already holds the rolled void item; such items skip the void
            // choice.
            bool hasVoidUpgrade = isVoidItem && RouletteManager.HasItemInInventory(master, rolledEntry.PickupDef?.itemIndex ?? ItemIndex.None);

            // Decision rules: lunar-void spins always stop. Equipment stops when
            // EnableEquipmentDropChoice is on. A void item the player lacks stops when
            // EnableVoidCorruptChoice is on. A lunar item stops when that same setting is on or
            // the spin forced the Lunar tier. Everything else becomes the pending award.
            bool stopForDecision = false;
            if (!requestLunarVoid)
            {
                if (isEquipment && ModConfig.EnableEquipmentDropChoice.Value)
                {
                    stopForDecision = true;
                }
                else if (!isEquipment && isVoidItem && !hasVoidUpgrade && ModConfig.EnableVoidCorruptChoice.Value)
                {
                    stopForDecision = true;
                }
                else if (!isEquipment && isLunarItem)
                {
                    stopForDecision = ModConfig.EnableVoidCorruptChoice.Value || forcedTier == RouletteTierType.Lunar;
                }
            }
            else
            {
                stopForDecision = true;
            }

            // Set on every successful spin so a later reroll knows whether to use the lunar-void
            // pool.
            state.CurrentDecisionIsLunarVoid = requestLunarVoid;

            if (stopForDecision)
            {
                // Parks the entry for ExecuteVoidDecisionOnServer and resets the reroll count.
                // PendingAward is cleared here and replaced in the other branch, so an award still
                // unclaimed from an earlier spin is dropped on every successful spin.
                state.InVoidDecision = true;
                state.PendingVoidEntry = rolledEntry;
                // Stored so ChaosEventManager.ExecuteEvent receives this cost if the parked entry
                // is kept.
                state.PaidCostForVoidSpin = cost;
                state.VoidRerollsUsed = 0;
                state.PendingAward = null;
            }
            else
            {
                state.InVoidDecision = false;
                // The award is only stored here. GrantPendingAwardServer delivers it when the
                // client sends a claim.
                state.PendingAward = rolledEntry;
                state.PendingAwardPaidCost = cost;
                state.PendingAwardUpgradedByDoll = upgradedByDoll;
                state.PendingAwardOldItemName = oldItemNameDoll;
                state.PendingAwardDollCount = chanceDollCountVal;
                state.PendingAwardDollChance = chanceDollChanceVal;
            }

            result.success = true;
            result.rejectReason = 0;
            result.pickupIndex = rolledEntry.PickupIndex.value;
            result.tierType = (byte)rolledEntry.TierType;
            // Both indices are copied from the PickupDef; -1 appears only when there is none.
            result.itemIndex = rolledEntry.PickupDef != null ? (int)rolledEntry.PickupDef.itemIndex : -1;
            result.equipIndex = rolledEntry.PickupDef != null ? (int)rolledEntry.PickupDef.equipmentIndex : -1;
            result.qualityTier = (byte)rolledEntry.QualityTier;
            result.chaosEvent = (byte)rolledEntry.ChaosEvent;
            result.chaosPolarity = (byte)rolledEntry.ChaosPolarity;
            result.paidCost = cost;
            result.requiresVoidDecision = stopForDecision;
            result.upgradedByChanceDoll = upgradedByDoll;
            result.oldItemName = oldItemNameDoll ?? "";

            // Refreshes the snapshot after deductions, so currentCost reflects the higher
            // paid-roll count.
            PopulateSyncState(result, state);
            return result;
        }

        /// <summary>
        /// Resolves a parked entry with decision 0 keep, 1 reroll or 2 decline. Keep grants the
        /// entry and ends the decision. Reroll charges lunar coins and swaps the parked entry but
        /// leaves the decision open. Decline drops equipment to the ground, or charges coins or a
        /// curse, then ends the decision.
        /// </summary>
        private static VoidDecisionResultMessage ExecuteVoidDecisionOnServer(CharacterMaster master, VoidDecisionRequestMessage msg)
        {
            var state = RouletteManager.GetServerState(master);

            // Both the flag and the entry must be present. Unlike the spin path, a stale flag is
            // not cleared here.
            if (!state.InVoidDecision || state.PendingVoidEntry == null)
            {
                return new VoidDecisionResultMessage
                {
                    txId = msg.txId,
                    decision = msg.decision,
                    success = false,
                    message = Localization.Get("Нет активного решения Бездны.", "No active Void decision.")
                };
            }

            // May be null; only the coin-charging branches need it.
            var networkUser = GetNetworkUserForMaster(master);

            var result = new VoidDecisionResultMessage { txId = msg.txId, decision = msg.decision };

            if (msg.decision == 0) // KEEP
            {
                var entry = state.PendingVoidEntry;
                // Without a PickupDef nothing is granted or announced, but the decision is still
                // closed below.
                if (entry != null && entry.PickupDef != null)
                {
                    string playerName = PlayerUtil.GetMasterDisplayName(master);
                    string safeName = !string.IsNullOrEmpty(entry.LocalizedName) ? entry.LocalizedName : "Предмет Бездны";
                    string tierStr = !string.IsNullOrEmpty(entry.TierLabel) ? $" ({entry.TierLabel})" : "";
                    // A quality label is shown only when the tier, compared as an int, is above -1
                    // and the label is not empty.
                    string qualityStr = (int)entry.QualityTier > -1 && !string.IsNullOrEmpty(entry.QualityLabel) ? $" [{entry.QualityLabel}]" : "";
                    // Falls back to the void colour when the entry's colour is unset or fully
                    // transparent. The hex string places that colour in the localized broadcast.
                    Color voidColor = entry.RarityColor != default(Color) && entry.RarityColor != Color.clear ? entry.RarityColor : ItemPoolHelper.ColorVoid;
                    string hexColor = ColorUtility.ToHtmlStringRGB(voidColor);
                    NotificationManager.BroadcastNotification(
                        Localization.FormatToken("ITEMROULETTE_ROULETTE_VOID_CHOSE", hexColor, playerName, safeName, tierStr, qualityStr),
                        voidColor,
                        NotificationCategory.Roulette,
                        playerName
                    );

                    // An entry counts as an item first, and as equipment only when it has no item
                    // index.
                    if (entry.PickupDef.itemIndex != ItemIndex.None)
                    {
                        // Gives one stack of the item permanently. A null inventory skips the
                        // grant.
                        master.inventory?.GiveItemPermanent(entry.PickupDef.itemIndex, 1);
                        // Показать уведомление о получении на клиенте
                        if (NetworkHelper.IsLocalMaster(master))
                        {
                            // The pickup toast is shown only for the host's own master. Any
                            // exception from it is swallowed so it cannot abort the rest of the
                            // keep flow.
                            try
                            {
                                var uniquePickup = new RoR2.UniquePickup { pickupIndex = entry.PickupIndex, isRental = false };
                                CharacterMasterNotificationQueue.PushPickupNotification(master, uniquePickup);
                            }
                            catch { }
                        }
                    }
                    else if (entry.PickupDef.equipmentIndex != EquipmentIndex.None)
                    {
                        // Equipment goes through the shared RouletteManager grant, followed by the
                        // same host-only toast.
                        RouletteManager.ExecuteGrantEquipmentServer(master, entry.PickupDef.equipmentIndex);
                        // Показать уведомление о получении на клиенте
                        if (NetworkHelper.IsLocalMaster(master))
                        {
                            try
                            {
                                var uniquePickup = new RoR2.UniquePickup { pickupIndex = entry.PickupIndex, isRental = false };
                                CharacterMasterNotificationQueue.PushPickupNotification(master, uniquePickup);
                            }
                            catch { }
                        }
                    }

                    if (entry.ChaosEvent != ChaosEventType.None)
                    {
                        // A chaos event on the kept entry fires after the grant, with the cost
                        // recorded when the spin was made.
                        ChaosEventManager.ExecuteEvent(master, entry.ChaosEvent, entry, state.PaidCostForVoidSpin);
                    }
                }

                // Closing the decision lets the next spin request through.
                state.InVoidDecision = false;
                state.PendingVoidEntry = null;
                state.CurrentDecisionIsLunarVoid = false;
                // PendingVoidRollsAvailable was already decremented at the roll resolution step
                state.UpdateStarsIfPending(master);

                result.success = true;
                result.pendingVoidRolls = state.PendingVoidRollsAvailable;
            }
            else if (msg.decision == 1) // REROLL
            {
                // Rerolls are refused for equipment and once VoidRerollsUsed reaches
                // VoidRerollMaxPerItem, which is reset to 0 for each new parked entry. Example:
                // with a limit of 2, the third reroll of the same entry is refused.
                var currentEntry = state.PendingVoidEntry;
                if (currentEntry != null && currentEntry.PickupDef != null && currentEntry.PickupDef.equipmentIndex != EquipmentIndex.None)
                {
                    result.success = false;
                    result.message = Localization.Get("Переролл недоступен для снаряжения.", "Reroll is not available for equipment.");
                    return result;
                }

                int maxReroll = ModConfig.VoidRerollMaxPerItem.Value;
                if (state.VoidRerollsUsed >= maxReroll)
                {
                    result.success = false;
                    result.message = Localization.Get("Лимит рероллов исчерпан!", "Reroll limit reached!");
                    return result;
                }

                // Coins are checked and taken before rolling, so a reroll that produces nothing
                // still costs coins and one reroll use.
                int costCoins = ModConfig.VoidRerollLunarCoinsCost.Value;
                // A master with no NetworkUser cannot pay and is refused.
                if (networkUser == null || networkUser.lunarCoins < (uint)costCoins)
                {
                    result.success = false;
                    result.message = Localization.Get("Недостаточно Лунных монет!", "Not enough Lunar Coins!");
                    return result;
                }

                networkUser.DeductLunarCoins((uint)costCoins);
                state.VoidRerollsUsed++;

                RouletteItemEntry newEntry;
                // A lunar-void decision rerolls from the dedicated lunar-void pool. Otherwise the
                // tier is Lunar when the parked entry is lunar or the client reported a Lunar
                // tier, and Void in every other case.
                if (state.CurrentDecisionIsLunarVoid)
                {
                    var lunarVoidPool = CustomRoulettePool.CreateLunarVoidPool();
                    newEntry = lunarVoidPool.Roll(null, master);
                }
                else
                {
                    bool isLunarVoid = (state.PendingVoidEntry?.IsLunarItem ?? false) || msg.tierType == (byte)RouletteTierType.Lunar;
                    var chosenTier = isLunarVoid ? RouletteTierType.Lunar : RouletteTierType.Void;
                    newEntry = ItemPoolHelper.RollRandomEntry(null, null, chosenTier, master);
                }

                // If the reroll produced nothing usable, the previous entry stays parked. Only
                // when there is none does it fall back to a lunar-chest or high-tier-pylon pool
                // roll.
                if (newEntry == null || newEntry.PickupDef == null)
                {
                    bool isLunarVoid = (state.PendingVoidEntry?.IsLunarItem ?? false) || msg.tierType == (byte)RouletteTierType.Lunar;
                    newEntry = currentEntry ?? (isLunarVoid ? CustomRoulettePool.CreateLunarChestPool().Roll(null, master) : CustomRoulettePool.CreateHighTierPylonPool().Roll(null, master));
                }

                // The decision stays open so the client can keep, reroll again or decline the new
                // entry.
                state.PendingVoidEntry = newEntry;
                state.InVoidDecision = true;

                result.success = true;
                // Falls back to the previous entry's index, then 0, when no entry exists.
                result.newPickupIndex = newEntry != null ? newEntry.PickupIndex.value : (currentEntry != null ? currentEntry.PickupIndex.value : 0);
                result.newQualityTier = newEntry != null ? (byte)newEntry.QualityTier : (byte)0;
                result.pendingVoidRolls = state.PendingVoidRollsAvailable;
            }
            else if (msg.decision == 2) // DECLINE
            {
                var entry = state.PendingVoidEntry;
                bool isEquipment = entry != null && entry.PickupDef != null && entry.PickupDef.equipmentIndex != EquipmentIndex.None;

                // Declined equipment is dropped to the ground through RouletteManager, with no
                // charge.
                if (isEquipment && entry != null)
                {
                    RouletteManager.ExecuteDropEquipmentToGroundServer(master, entry.PickupIndex);
                }
                else
                {
                    // Declining anything else costs lunar coins in the LunarCoins mode. In any
                    // other mode it applies a curse penalty, lunar when the entry is lunar or the
                    // client sent a Lunar tier.
                    if (ModConfig.VoidDeclineCostType.Value == VoidDeclineCostMode.LunarCoins)
                    {
                        int costCoins = ModConfig.VoidDeclineLunarCoinsCost.Value;
                        // Too few coins leaves the entry parked and the decision open, so the
                        // client must choose again.
                        if (networkUser == null || networkUser.lunarCoins < (uint)costCoins)
                        {
                            result.success = false;
                            result.message = Localization.Get("Недостаточно Лунных монет!", "Not enough Lunar Coins!");
                            return result;
                        }
                        networkUser.DeductLunarCoins((uint)costCoins);
                    }
                    else
                    {
                        bool isLunarVoid = (state.PendingVoidEntry?.IsLunarItem ?? false) || msg.tierType == (byte)RouletteTierType.Lunar;
                        ItemRoulette.Hooks.CursePenaltyHooks.ApplyCursePenaltyServer(master, state.PendingVoidEntry?.LocalizedName ?? "", isLunarVoid);
                    }
                }

                // The decline is broadcast to all players in gray, using a generic name when the
                // entry has none.
                if (entry != null)
                {
                    string playerName = PlayerUtil.GetMasterDisplayName(master);
                    string safeName = !string.IsNullOrEmpty(entry.LocalizedName) ? entry.LocalizedName : "Предмет";
                    NotificationManager.BroadcastNotification(
                        Localization.FormatToken("ITEMROULETTE_ROULETTE_VOID_DECLINED", playerName, safeName),
                        UnityEngine.Color.gray,
                        NotificationCategory.Roulette,
                        playerName
                    );
                }

                // Closes the decision the same way keep does, allowing the next spin.
                state.InVoidDecision = false;
                state.PendingVoidEntry = null;
                state.CurrentDecisionIsLunarVoid = false;
                state.UpdateStarsIfPending(master);

                result.success = true;
                result.pendingVoidRolls = state.PendingVoidRollsAvailable;
            }

            return result;
        }

        /// <summary>
        /// Delivers the award stored by the last spin that did not open a decision. It does nothing
        /// without a master, state or award, or while a decision is open. The award is cleared from
        /// state before any broadcast or grant, so a second claim cannot grant it twice even if a
        /// later step throws.
        /// </summary>
        public static void GrantPendingAwardServer(CharacterMaster master, PlayerRouletteState state)
        {
            if (master == null || state == null || state.PendingAward == null || state.InVoidDecision)
                return;

            // Copies the award fields into locals because PendingAward is nulled next. The other
            // PendingAward fields stay set until the next award overwrites them.
            var entry = state.PendingAward;
            int paidCost = state.PendingAwardPaidCost;
            bool upgradedByDoll = state.PendingAwardUpgradedByDoll;
            string oldItemNameDoll = state.PendingAwardOldItemName;
            int chanceDollCountVal = state.PendingAwardDollCount;
            float chanceDollChanceVal = state.PendingAwardDollChance;

            state.PendingAward = null;

            string playerName = PlayerUtil.GetMasterDisplayName(master);
            string safeName = !string.IsNullOrEmpty(entry.LocalizedName) ? entry.LocalizedName : "Предмет";
            string tierStr = !string.IsNullOrEmpty(entry.TierLabel) ? $" ({entry.TierLabel})" : "";
            string qualityStr = (int)entry.QualityTier > -1 && !string.IsNullOrEmpty(entry.QualityLabel) ? $" [{entry.QualityLabel}]" : "";
            // An unset or transparent rarity colour falls back to white.
            Color color = entry.RarityColor != default(Color) && entry.RarityColor != Color.clear ? entry.RarityColor : Color.white;
            string hexColor = ColorUtility.ToHtmlStringRGB(color);

            NotificationManager.BroadcastNotification(
                Localization.FormatToken("ITEMROULETTE_ROULETTE_WON", hexColor, playerName, safeName, tierStr, qualityStr),
                color,
                NotificationCategory.Roulette,
                playerName
            );

            // The chance-doll notice goes out through ServerEvents.Broadcast with the old name,
            // the new name, the tier label and the chance.
            if (upgradedByDoll)
            {
                var chanceDollServerNotif = Localization.FormatToken("ITEMROULETTE_ROULETTE_CHANCE_DOLL", playerName, oldItemNameDoll ?? "", entry.LocalizedName, entry.TierLabel, chanceDollChanceVal);
                ServerEvents.Broadcast(chanceDollServerNotif, playerName);
            }

            if (entry.PickupDef != null)
            {
                // An item is checked before equipment, as in the keep branch. An entry with
                // neither index grants nothing but still fires its chaos event below.
                if (entry.PickupDef.itemIndex != ItemIndex.None)
                {
                    master.inventory?.GiveItemPermanent(entry.PickupDef.itemIndex, 1);
                    if (NetworkHelper.IsLocalMaster(master))
                    {
                        try
                        {
                            var pickup = entry.PickupIndex;
                            // Unlike the keep branch, the toast is skipped when the pickup index
                            // is PickupIndex.none.
                            if (pickup != PickupIndex.none)
                            {
                                var uniquePickup = new RoR2.UniquePickup { pickupIndex = pickup, isRental = false };
                                CharacterMasterNotificationQueue.PushPickupNotification(master, uniquePickup);
                            }
                        }
                        catch { }
                    }
                }
                else if (entry.PickupDef.equipmentIndex != EquipmentIndex.None)
                {
                    // Equipment goes through the shared RouletteManager grant, followed by the
                    // same guarded host-only toast.
                    RouletteManager.ExecuteGrantEquipmentServer(master, entry.PickupDef.equipmentIndex);
                    if (NetworkHelper.IsLocalMaster(master))
                    {
                        try
                        {
                            var pickup = entry.PickupIndex;
                            if (pickup != PickupIndex.none)
                            {
                                var uniquePickup = new RoR2.UniquePickup { pickupIndex = pickup, isRental = false };
                                CharacterMasterNotificationQueue.PushPickupNotification(master, uniquePickup);
                            }
                        }
                        catch { }
                    }
                }
            }

            // The chaos event receives the paid cost stored with the award at spin time.
            if (entry.ChaosEvent != ChaosEventType.None)
            {
                ChaosEventManager.ExecuteEvent(master, entry.ChaosEvent, entry, paidCost);
            }

            // Called after the grant and any chaos event, the same point at which the decision
            // branches call it.
            state.UpdateStarsIfPending(master);
        }

        // =========================================================
        // Client Hooks
        // =========================================================
        private static void OnClientReceiveSpinResult(NetworkMessage netMsg)
        {
            // Unpacks the network reply and applies it through the shared direct path. Malformed
            // messages are logged and dropped.
            try
            {
                var msg = netMsg.ReadMessage<SpinResultMessage>();
                if (msg != null)
                {
                    OnClientReceiveSpinResultDirect(msg);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ItemRoulette] Exception handling SpinResult on client: {e}");
            }
        }

        /// <summary>
        /// Same unpacking for decision replies, applied through the shared decision path.
        /// </summary>
        private static void OnClientReceiveVoidDecisionResult(NetworkMessage netMsg)
        {
            try
            {
                var msg = netMsg.ReadMessage<VoidDecisionResultMessage>();
                if (msg != null)
                {
                    OnClientReceiveVoidDecisionResultDirect(msg);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ItemRoulette] Exception handling VoidDecisionResult on client: {e}");
            }
        }

        /// <summary>
        /// Copies the server snapshot over the local RouletteManager counters, on rejected spins
        /// too, then raises OnSpinResultReceived. currentCost and the roll details are not copied;
        /// subscribers read them from the message.
        /// </summary>
        private static void OnClientReceiveSpinResultDirect(SpinResultMessage msg)
        {
            var rm = RouletteManager.Instance;
            rm.FreeRollsAvailable = msg.freeRolls;
            rm.FreeUncommonRollsAvailable = msg.freeUncommon;
            rm.FreeBossRollsAvailable = msg.freeBoss;
            rm.FreeLegendaryRollsAvailable = msg.freeLegendary;
            rm.FreeVoidPotentialRollsAvailable = msg.freeVoidPotential;
            rm.FreeHighTierRollsAvailable = msg.freeHighTier;
            rm.FreeQualityRollsAvailable = msg.freeQuality;
            rm.FreeEquipmentRollsAvailable = msg.freeEquipment;
            rm.FreeQualityEquipmentRollsAvailable = msg.freeQualityEquipment;
            rm.FreeLunarRollsAvailable = msg.freeLunar;
            rm.PendingVoidRollsAvailable = msg.pendingVoidRolls;
            rm.SolitudeRollsAvailable = msg.solitudeRolls;
            rm.SolitudeRarityMultiplierBonus = msg.solitudeRarityBonus;
            rm.PaidRollsThisStage = msg.paidRollsThisStage;
            rm.TotalRolls = msg.totalRolls;
            rm.ChaosCostPenaltyMultiplier = msg.chaosCostPenaltyMultiplier;
            rm.FiftyFiftyActive = msg.fiftyFiftyActive;
            rm.LastSpinWasFree = msg.lastSpinWasFree;

            OnSpinResultReceived?.Invoke(msg);
        }

        /// <summary>
        /// Only the pending void roll count is synced from a decision result; everything else
        /// reaches subscribers through the message. Failure replies leave that field at its default
        /// of 0, and that 0 is copied as well.
        /// </summary>
        private static void OnClientReceiveVoidDecisionResultDirect(VoidDecisionResultMessage msg)
        {
            var rm = RouletteManager.Instance;
            rm.PendingVoidRollsAvailable = msg.pendingVoidRolls;

            OnVoidDecisionResultReceived?.Invoke(msg);
        }
    }
}
