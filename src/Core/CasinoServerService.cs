/*
 * Runs casino roulette spins with the server as the authority: a client sends a spin request, and
 * the server validates the bet, takes money and lunar coins, rolls the wheel and a chaos event,
 * and answers with a result message. Winnings, item duplication or loss, life-bet outcomes and
 * chaos effects are not applied at spin time. They are stored as one pending award per
 * CharacterMaster and applied when a claim message arrives, when the same master spins again, or
 * when all pending awards are flushed. On a host without a ready connection, both send methods
 * skip the network and call the server logic directly. Handlers are registered again on server
 * start, client start, each stage start and each run start.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using ItemRoulette.Compat;
using ItemRoulette.Configuration;

namespace ItemRoulette.Core
{
    public static class CasinoServerService
    {
        /// <summary>
        /// Message ids for the request, result and claim messages; the sending and handling sides
        /// must use the same values for the handlers to match.
        /// </summary>
        public const short CasinoSpinRequestMsgType = 10084;
        public const short CasinoSpinResultMsgType = 10085;
        public const short CasinoClaimAwardMsgType = 10086;

        /// <summary>
        /// Raised on the client after a result is applied, both for network results and for the
        /// direct host path; exceptions from subscribers are caught and logged so they do not stop
        /// result processing.
        /// </summary>
        public static event Action<CasinoSpinResultMessage> OnCasinoSpinResultReceived;

        /// <summary>
        /// Hooks registration into several lifecycle points so the handlers exist whichever of
        /// server start, client start, stage start or run start comes first; run start also resets
        /// the shared spin history.
        /// </summary>
        public static void Init()
        {
            RoR2.Networking.NetworkManagerSystem.onStartServerGlobal += EnsureServerHandlers;
            RoR2.Networking.NetworkManagerSystem.onStartClientGlobal += (client) => EnsureClientHandlers();
            Stage.onStageStartGlobal += (stage) => { EnsureServerHandlers(); EnsureClientHandlers(); };
            Run.onRunStartGlobal += (run) => { EnsureServerHandlers(); EnsureClientHandlers(); CasinoRouletteHelper.ClearSpinHistory(); };
        }

        public static void EnsureServerHandlers()
        {
            // Server handlers are only registered while a server is running; on a pure client this
            // returns without registering.
            if (!NetworkServer.active) return;
            try
            {
                NetworkServer.RegisterHandler(CasinoSpinRequestMsgType, OnServerReceiveCasinoSpinRequest);
                NetworkServer.RegisterHandler(CasinoClaimAwardMsgType, OnServerReceiveCasinoClaimAward);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception registering CasinoServerService server handler: {ex}");
            }
        }

        public static void EnsureClientHandlers()
        {
            try
            {
                // Registers on every client in the list, so a host's local client and any other
                // client all receive spin results.
                foreach (var client in NetworkClient.allClients)
                {
                    if (client != null)
                    {
                        client.RegisterHandler(CasinoSpinResultMsgType, OnClientReceiveCasinoSpinResult);
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception registering CasinoServerService client handler: {ex}");
            }
        }

        public static void SendCasinoSpinRequest(CasinoSpinRequestMessage req)
        {
            if (req == null) return;
            // A connected ready connection sends the request over the network. Otherwise, on a
            // host with an active server, the spin runs in-process and the result is applied at
            // once. With neither, the request is dropped without feedback.
            if (ClientScene.readyConnection != null && ClientScene.readyConnection.isConnected)
            {
                ClientScene.readyConnection.Send(CasinoSpinRequestMsgType, req);
            }
            else if (NetworkServer.active)
            {
                var master = PlayerUtil.GetLocalMaster();
                if (master != null)
                {
                    var result = ExecuteCasinoSpinOnServer(master, req);
                    OnClientReceiveCasinoSpinResultDirect(result);
                }
            }
        }

        public static void SendCasinoClaimAwardRequest(string txId)
        {
            // A null id becomes empty, which GrantPendingCasinoAwardServer treats as matching any
            // pending award of that master.
            var req = new CasinoClaimAwardRequestMessage { txId = txId ?? "" };
            if (ClientScene.readyConnection != null && ClientScene.readyConnection.isConnected)
            {
                ClientScene.readyConnection.Send(CasinoClaimAwardMsgType, req);
            }
            else if (NetworkServer.active)
            {
                var master = PlayerUtil.GetLocalMaster();
                if (master != null)
                {
                    GrantPendingCasinoAwardServer(master, txId ?? "");
                }
            }
        }

        private static void OnServerReceiveCasinoClaimAward(NetworkMessage netMsg)
        {
            if (!NetworkServer.active) return;
            try
            {
                var req = netMsg.ReadMessage<CasinoClaimAwardRequestMessage>();
                if (req == null) return;
                // The master comes from the sending connection, not from the message, so a claim
                // settles only the sender's own pending award.
                var master = ServerSpinService.GetMasterFromConnection(netMsg.conn);
                if (master != null)
                {
                    GrantPendingCasinoAwardServer(master, req.txId);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception handling CasinoClaimAward: {ex}");
            }
        }

        private static void OnServerReceiveCasinoSpinRequest(NetworkMessage netMsg)
        {
            if (!NetworkServer.active) return;
            try
            {
                var req = netMsg.ReadMessage<CasinoSpinRequestMessage>();
                if (req == null) return;

                // As with claims, the paying master is taken from the connection; a connection
                // with no resolvable master gets no reply.
                var master = ServerSpinService.GetMasterFromConnection(netMsg.conn);
                if (master == null)
                {
                    UnityEngine.Debug.LogWarning("[ItemRoulette] CasinoSpinRequest received but sender master could not be resolved.");
                    return;
                }

                var result = ExecuteCasinoSpinOnServer(master, req);
                // Rejected spins are sent back too, carrying a rejectReason and the unchanged
                // money so the client can resync.
                netMsg.conn.Send(CasinoSpinResultMsgType, result);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception handling CasinoSpinRequest: {ex}");
            }
        }

        private static void OnClientReceiveCasinoSpinResult(NetworkMessage netMsg)
        {
            try
            {
                // A read failure is caught and logged, leaving the local money and history
                // unchanged.
                var result = netMsg.ReadMessage<CasinoSpinResultMessage>();
                if (result != null)
                {
                    OnClientReceiveCasinoSpinResultDirect(result);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception handling CasinoSpinResult: {ex}");
            }
        }

        /// <summary>
        /// Shared by the network handler and the host shortcut in SendCasinoSpinRequest.
        /// </summary>
        public static void OnClientReceiveCasinoSpinResultDirect(CasinoSpinResultMessage result)
        {
            if (result == null) return;

            var master = PlayerUtil.GetLocalMaster();
            // On success the local money is overwritten with the server's value after the charge;
            // winnings are not in it yet, because they are paid when the award is applied.
            if (master != null && result.success)
            {
                master.money = result.updatedPlayerMoney;
            }

            // When a server is active, ExecuteCasinoSpinOnServer has already recorded this pocket
            // in the shared history, so only a pure client records it here, which avoids a double
            // entry on a host.
            if (result.success && !NetworkServer.active)
            {
                RoulettePocket resultPocket = new RoulettePocket(
                    result.winningNumber,
                    (RouletteColor)result.winningColor,
                    (ChaosPolarity)result.chaosPolarity,
                    (ChaosEventType)result.chaosEvent
                );
                CasinoRouletteHelper.RecordSpinResult(resultPocket);
            }

            try { OnCasinoSpinResultReceived?.Invoke(result); }
            catch (Exception ex) { UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception in OnCasinoSpinResultReceived event handler: {ex}"); }
        }

        // -------------------------------------------------------------
        // Server-side Spin Execution & Award Storage
        // -------------------------------------------------------------
        public static CasinoSpinResultMessage ExecuteCasinoSpinOnServer(CharacterMaster master, CasinoSpinRequestMessage req)
        {
            // Builds the result in stages: settle any earlier pending award, validate, charge,
            // roll, compute outcomes, store them as pending, then fill the result. After the null
            // check, every early return reports a rejectReason and the master's current money, and
            // nothing is charged before all checks pass.
            var res = new CasinoSpinResultMessage
            {
                txId = req.txId,
                isLifeBet = req.isLifeBet,
                duplicatedItemIndex = -1,
                duplicatedItemQuality = 0
            };

            if (master == null)
            {
                res.success = false;
                // Reject codes used in this method: 1 money, 2 item, 3 dead, 4 invalid request or
                // server error, 5 lunar.
                res.rejectReason = 4; // Server Error
                return res;
            }

            // A master holds at most one pending award, so an unclaimed earlier spin is applied
            // here before anything else, even when this new spin is then rejected.
            if (_pendingCasinoAwards.TryGetValue(master, out var pending))
            {
                _pendingCasinoAwards.Remove(master);
                ExecutePendingCasinoAward(master, pending);
            }

            // 1. Validate bet availability
            if (req.isLifeBet)
            {
                // Life bets cost no money; they need the config switch to be on and a living,
                // player-controlled body, since a loss kills it.
                if (!ModConfig.IsLifeBetActive)
                {
                    res.success = false;
                    res.rejectReason = 4;
                    res.updatedPlayerMoney = master.money;
                    return res;
                }

                var body = master.GetBody();
                bool isAlive = master.hasBody && body != null && body.healthComponent != null && body.healthComponent.alive;
                // No body, a dead body or a body not under player control all reject with code 3.
                if (!isAlive || (body != null && !body.isPlayerControlled))
                {
                    res.success = false;
                    res.rejectReason = 3; // Dead
                    res.updatedPlayerMoney = master.money;
                    return res;
                }
            }

            // Life bets never take money, and negative amounts count as zero. nonLifeBetCount
            // counts the main bet as 1 only for a positive money bet that is not of Life type, and
            // the count sets the lunar price.
            int moneyToDeduct = req.isLifeBet ? 0 : Math.Max(0, req.moneyBetAmount);
            int nonLifeBetCount = (req.isLifeBet || req.moneyBetAmount <= 0 || req.betType == (int)CasinoBetType.Life) ? 0 : 1;
            // Minimum stake: a main bet of 1 to 24 is refused, while 0 means no main money bet.
            // Extra bets have no such floor.
            if (moneyToDeduct > 0 && moneyToDeduct < 25)
            {
                res.success = false;
                res.rejectReason = 1; // Money
                res.updatedPlayerMoney = master.money;
                return res;
            }

            long extraMoneyToDeduct = 0;
            if (req.extraBetAmounts != null && req.extraBetAmounts.Length != 0)
            {
                // Extra bets are accepted only alongside a StraightNumber main bet, with type and
                // amount arrays of equal length, and each extra must itself be StraightNumber; any
                // other shape is refused with code 4.
                if (req.betType != (int)CasinoBetType.StraightNumber || req.extraBetTypes == null || req.extraBetTypes.Length != req.extraBetAmounts.Length)
                {
                    res.success = false;
                    res.rejectReason = 4;
                    res.updatedPlayerMoney = master.money;
                    return res;
                }

                for (int i = 0; i < req.extraBetAmounts.Length; i++)
                {
                    int extraAmount = Math.Max(0, req.extraBetAmounts[i]);
                    if (req.extraBetTypes[i] != (int)CasinoBetType.StraightNumber)
                    {
                        res.success = false;
                        res.rejectReason = 4;
                        res.updatedPlayerMoney = master.money;
                        return res;
                    }

                    // Positive extras always raise the bet count, even on a life bet, but add
                    // money only when it is not a life bet. Example: a main bet of 100 with extras
                    // of 50, 0 and 30 gives a count of 3 and a total charge of 180.
                    if (extraAmount > 0)
                    {
                        nonLifeBetCount++;
                        if (!req.isLifeBet)
                        {
                            extraMoneyToDeduct += extraAmount;
                        }
                    }
                }
            }

            // Summed as long so many large extras cannot overflow int before the total is compared
            // with the master's money.
            long totalMoneyToDeduct = (long)moneyToDeduct + extraMoneyToDeduct;
            if (totalMoneyToDeduct > 0 && (long)master.money < totalMoneyToDeduct)
            {
                res.success = false;
                res.rejectReason = 1; // Money
                res.updatedPlayerMoney = master.money;
                return res;
            }

            var networkUser = master.playerCharacterMasterController != null ? master.playerCharacterMasterController.networkUser : null;
            // Without a network user the balance counts as 0, so any positive lunar cost rejects
            // the spin.
            uint clientLunars = networkUser != null ? networkUser.lunarCoins : 0;

            int lunarCost = CasinoRouletteHelper.CalculateMultiBetLunarCost(nonLifeBetCount);
            if (lunarCost > 0 && clientLunars < lunarCost)
            {
                res.success = false;
                res.rejectReason = 5; // Lunar
                res.updatedPlayerMoney = master.money;
                return res;
            }

            // Negative indices map to -1, which is ItemIndex.None, meaning no item is staked.
            ItemIndex chosenItem = (ItemIndex)(req.itemIndex >= 0 ? req.itemIndex : -1);
            if (chosenItem != ItemIndex.None)
            {
                // A staked item must be held right now; the check uses the effective item count.
                if (master.inventory == null || master.inventory.GetItemCountEffective(chosenItem) <= 0)
                {
                    res.success = false;
                    res.rejectReason = 2; // Item
                    res.updatedPlayerMoney = master.money;
                    return res;
                }
            }

            // 2. Deduct money
            if (totalMoneyToDeduct > 0)
            {
                // Money is clamped at zero, though the check above already ensures the balance
                // covers the total.
                master.money = (uint)Math.Max(0L, (long)master.money - totalMoneyToDeduct);
            }

            // 2.1 Deduct Lunar Coins
            if (lunarCost > 0 && networkUser != null)
            {
                // Lunar coins are taken only when a network user exists, which the lunar check
                // requires for any positive cost.
                networkUser.DeductLunarCoins((uint)lunarCost);
            }

            // 3. Roll Roulette
            int orderCount = CasinoRouletteHelper.EuropeanWheelOrder.Length;
            // Both ranges exclude the upper bound, so pocket is always a valid index into the
            // wheel order; the run's stage RNG is used whenever a run exists.
            int pocket = Run.instance != null ? Run.instance.stageRng.RangeInt(0, orderCount) : UnityEngine.Random.Range(0, orderCount);
            int winningNum = CasinoRouletteHelper.EuropeanWheelOrder[pocket];
            RouletteColor winningCol = CasinoRouletteHelper.GetColorForNumber(winningNum);

            ChaosEventType rolledChaos = ChaosEventType.None;
            ChaosPolarity rolledPolarity = ChaosPolarity.None;
            // Any failure while calculating or rolling the chaos event is swallowed and leaves no
            // event and no polarity, so the spin still completes.
            try
            {
                var chaosChances = ChaosEventManager.CalculateChances(master, false);
                rolledChaos = ChaosEventManager.RollEvent(chaosChances, null);
                var chaosDef = ChaosEventManager.GetDefinition(rolledChaos);
                rolledPolarity = chaosDef != null ? chaosDef.Polarity : ChaosPolarity.None;
            }
            catch { }

            // 4. Calculate discrete outcomes
            uint totalPayout = 0;
            bool wonMoney = false;

            // Money payouts apply only to non-life bets. Each winning bet adds its amount times
            // the multiplier from DoesBetWin, clamped to uint.MaxValue. Example: a 100 bet whose
            // multiplier comes back as 36 adds 3600.
            if (!req.isLifeBet)
            {
                CasinoBetType mainBetType = (CasinoBetType)req.betType;
                if (mainBetType != CasinoBetType.Life && req.moneyBetAmount > 0)
                {
                    if (CasinoRouletteHelper.DoesBetWin(mainBetType, req.targetNumber, winningNum, out int mult))
                    {
                        totalPayout = (uint)Math.Min((long)uint.MaxValue, (long)totalPayout + (long)req.moneyBetAmount * mult);
                        wonMoney = true;
                    }
                }

                if (req.extraBetTypes != null)
                {
                    for (int i = 0; i < req.extraBetTypes.Length; i++)
                    {
                        CasinoBetType extType = (CasinoBetType)req.extraBetTypes[i];
                        // Missing target or amount entries default to 0, and a bet with amount 0
                        // is skipped, so it can neither win nor lose.
                        int extNum = req.extraTargetNumbers != null && i < req.extraTargetNumbers.Length ? req.extraTargetNumbers[i] : 0;
                        int extAmount = req.extraBetAmounts != null && i < req.extraBetAmounts.Length ? req.extraBetAmounts[i] : 0;
                        
                        if (extType != CasinoBetType.Life && extAmount > 0)
                        {
                            if (CasinoRouletteHelper.DoesBetWin(extType, extNum, winningNum, out int extMult))
                            {
                                totalPayout = (uint)Math.Min((long)uint.MaxValue, (long)totalPayout + (long)extAmount * extMult);
                                wonMoney = true;
                            }
                        }
                    }
                }
            }

            bool duplicateItem = false;
            bool removeItem = false;
            byte duplicatedItemQuality = 0;
            
            // The item target is clamped into 0 to 36; for example -5 becomes 0 and 40 becomes 36.
            int itemTargetNumber = req.itemTargetNumber;
            if (itemTargetNumber < 0) itemTargetNumber = 0;
            if (itemTargetNumber > 36) itemTargetNumber = 36;

            // A staked item is all or nothing: landing exactly on its target number duplicates one
            // copy, and any other number removes one copy. The quality tier is recorded only when
            // the Quality integration is loaded and reports a tier.
            if (chosenItem != ItemIndex.None && master.inventory != null)
            {
                if (winningNum == itemTargetNumber)
                {
                    duplicateItem = true;
                    if (QualityCompat.IsQualityLoaded)
                    {
                        var qTier = QualityCompat.GetQualityTier(chosenItem);
                        if (qTier != QualityTierCompat.None) duplicatedItemQuality = (byte)qTier;
                    }
                    res.duplicatedItemIndex = (int)chosenItem;
                    res.duplicatedItemQuality = duplicatedItemQuality;
                }
                else
                {
                    removeItem = true;
                }
            }

            bool lifeBetSurvived = false;
            uint lifeBetJackpot = 0;
            if (req.isLifeBet)
            {
                // A life bet survives when its bet type and target win. The jackpot is the current
                // life-bet price times the multiplier, with 2 used when the multiplier is not
                // positive. Example: a price of 500 and a multiplier of 0 give a jackpot of 1000.
                lifeBetSurvived = CasinoRouletteHelper.DoesBetWin((CasinoBetType)req.betType, req.targetNumber, winningNum, out int lifeMult);
                uint lifeBetPrice = CasinoRouletteHelper.CalculateLifeBetPrice(master).Item1;
                if (lifeBetSurvived)
                {
                    int finalMult = lifeMult > 0 ? lifeMult : 2;
                    lifeBetJackpot = (uint)((long)lifeBetPrice * finalMult);
                }
            }

            // Everything needed to apply the outcome later is captured now, so nothing is rolled
            // again when the award is applied. totalBet holds only the main bet's money, not the
            // extras.
            var pendingAward = new PendingCasinoAward
            {
                txId = req.txId,
                winningNum = winningNum,
                winningCol = winningCol,
                totalPayout = totalPayout,
                chosenItem = chosenItem,
                itemTargetNumber = itemTargetNumber,
                duplicateItem = duplicateItem,
                removeItem = removeItem,
                duplicatedItemQuality = duplicatedItemQuality,
                isLifeBet = req.isLifeBet,
                lifeSurvived = lifeBetSurvived,
                lifeJackpot = lifeBetJackpot,
                betType = (CasinoBetType)req.betType,
                targetNumber = req.targetNumber,
                chaosEvt = rolledChaos,
                totalBet = moneyToDeduct,
                timestamp = Time.time
            };

            // Store as pending to execute effects on next claim request
            _pendingCasinoAwards[master] = pendingAward;

            // Store spin in history
            RoulettePocket resultPocket = new RoulettePocket(winningNum, winningCol, rolledPolarity, rolledChaos);
            // The server records every successful spin in the shared history; pure clients record
            // theirs when the result arrives.
            CasinoRouletteHelper.RecordSpinResult(resultPocket);

            res.success = true;
            res.rejectReason = 0;
            res.winningNumber = winningNum;
            res.winningColor = (byte)winningCol;
            res.chaosEvent = (byte)rolledChaos;
            res.chaosPolarity = (byte)rolledPolarity;
            res.totalPayout = totalPayout;
            res.wonMoney = wonMoney;
            res.isLifeBet = req.isLifeBet;
            res.lifeBetSurvived = lifeBetSurvived;
            res.lifeBetJackpot = lifeBetJackpot;
            // The money reported back is after the charge but before any payout, which is granted
            // only when the award is applied.
            res.updatedPlayerMoney = master.money;
            return res;
        }

        /// <summary>
        /// Applies and removes the master's pending award only when the ids agree or either id is
        /// empty. A mismatched id leaves the award pending for a later claim, a new spin or a
        /// flush.
        /// </summary>
        public static void GrantPendingCasinoAwardServer(CharacterMaster master, string txId)
        {
            if (master == null) return;
            if (_pendingCasinoAwards.TryGetValue(master, out var award))
            {
                // Match transaction ID if provided
                if (string.IsNullOrEmpty(txId) || string.IsNullOrEmpty(award.txId) || award.txId == txId)
                {
                    _pendingCasinoAwards.Remove(master);
                    ExecutePendingCasinoAward(master, award);
                }
            }
        }

        /// <summary>
        /// Applies one stored outcome, in order: money, item, life-bet result, then chaos event,
        /// each reading only the award. Each caller in this class removes the award from the
        /// pending table first, so it is not applied twice.
        /// </summary>
        public static void ExecutePendingCasinoAward(CharacterMaster master, PendingCasinoAward award)
        {
            if (master == null || award == null) return;

            // Grant money
            if (!award.isLifeBet && award.totalPayout > 0)
            {
                // Life bets are paid through the jackpot below instead of totalPayout, which stays
                // 0 for them.
                master.GiveMoney(award.totalPayout, true);
            }

            // Handle item duplication/removal
            if (award.chosenItem != ItemIndex.None && master.inventory != null)
            {
                var itemDef = ItemCatalog.GetItemDef(award.chosenItem);
                string itemName = itemDef != null ? Language.GetString(itemDef.nameToken) : award.chosenItem.ToString();
                string playerName = PlayerUtil.GetMasterDisplayName(master);

                if (award.duplicateItem)
                {
                    // The staked item gains or loses exactly one copy, and the result is broadcast
                    // with the player's and item's names.
                    master.inventory.GiveItem(award.chosenItem, 1);
                    ServerEvents.Broadcast(Localization.FormatToken("ITEMROULETTE_CASINO_ITEM_DUPLICATED", award.itemTargetNumber, playerName, itemName), playerName);
                }
                else if (award.removeItem)
                {
                    master.inventory.RemoveItemPermanent(award.chosenItem, 1);
                    ServerEvents.Broadcast(Localization.FormatToken("ITEMROULETTE_CASINO_ITEM_LOST", award.winningNum, award.itemTargetNumber, playerName, itemName), playerName);
                }
            }

            // Handle Life Bet outcomes
            if (award.isLifeBet)
            {
                string betName = CasinoRouletteHelper.GetBetTypeName(award.betType, award.targetNumber);
                string playerName = PlayerUtil.GetMasterDisplayName(master);

                if (award.lifeSurvived)
                {
                    if (award.lifeJackpot > 0)
                    {
                        master.GiveMoney(award.lifeJackpot, true);
                    }
                    ServerEvents.Broadcast(Localization.FormatToken("ITEMROULETTE_CASINO_LIFE_WON", playerName, betName, award.lifeJackpot), playerName);
                }
                else
                {
                    // Died
                    ServerEvents.Broadcast(Localization.FormatToken("ITEMROULETTE_CASINO_LIFE_LOST", playerName, betName, award.winningNum), playerName);
                    
                    // A loss first deals damage far above full combined health, with armor, block
                    // and one-shot protection bypassed, and then calls TrueKill. Failures are
                    // logged rather than thrown, so the chaos event below still runs.
                    try
                    {
                        var body = master.GetBody();
                        if (body != null && body.healthComponent != null)
                        {
                            DamageInfo trueKillDamage = new DamageInfo
                            {
                                damage = body.healthComponent.fullCombinedHealth * 9999f,
                                attacker = null,
                                inflictor = null,
                                damageType = DamageType.BypassArmor | DamageType.BypassOneShotProtection | DamageType.BypassBlock,
                                damageColorIndex = DamageColorIndex.DeathMark,
                                crit = true
                            };
                            body.healthComponent.TakeDamage(trueKillDamage);
                        }
                        master.TrueKill();
                    }
                    catch (Exception ex)
                    {
                        UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception executing life bet true kill: {ex}");
                    }
                }
            }

            // Fire Chaos Event
            if (award.chaosEvt != ChaosEventType.None)
            {
                try
                {
                    // The item handed to the chaos event is picked in order: the staked item, else
                    // a random visible, tiered item the master holds, else a random pool roll,
                    // else a Syringe. The staked and inventory choices are wrapped with tier
                    // Uncommon, the Syringe with Common.
                    RouletteItemEntry chaosItem = null;
                    if (award.chosenItem != ItemIndex.None)
                    {
                        chaosItem = ItemPoolHelper.CreateEntry(PickupCatalog.FindPickupIndex(award.chosenItem), RouletteTierType.Uncommon);
                    }
                    else if (master.inventory != null)
                    {
                        List<ItemIndex> candidates = new List<ItemIndex>();
                        foreach (var idx in master.inventory.itemAcquisitionOrder)
                        {
                            var def = ItemCatalog.GetItemDef(idx);
                            if (def != null && !def.hidden && def.tier != ItemTier.NoTier && master.inventory.GetItemCountEffective(idx) > 0)
                            {
                                candidates.Add(idx);
                            }
                        }
                        if (candidates.Count > 0)
                        {
                            // This pick uses UnityEngine.Random, not the run's RNG.
                            var fallback = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                            chaosItem = ItemPoolHelper.CreateEntry(PickupCatalog.FindPickupIndex(fallback), RouletteTierType.Uncommon);
                        }
                    }

                    if (chaosItem == null || chaosItem.PickupDef == null || chaosItem.PickupDef.itemIndex == ItemIndex.None)
                    {
                        var randomEntry = ItemPoolHelper.RollRandomEntry(null, null, null, master, false, 0f, QualityTierCompat.None);
                        chaosItem = randomEntry ?? ItemPoolHelper.CreateEntry(PickupCatalog.FindPickupIndex(RoR2Content.Items.Syringe.itemIndex), RouletteTierType.Common);
                    }
                    
                    // Only the main bet's amount is passed, so a spin with only extra bets passes
                    // 0.
                    ChaosEventManager.ExecuteEvent(master, award.chaosEvt, chaosItem, award.totalBet);
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception executing chaos event from casino: {ex}");
                }
            }
        }

        public static void FlushAllPendingAwardsServer()
        {
            if (_pendingCasinoAwards.Count == 0) return;
            
            // The table is copied and cleared before any award is applied, so no award runs twice
            // and the loop never walks the dictionary while awards are being applied.
            var entries = new List<KeyValuePair<CharacterMaster, PendingCasinoAward>>(_pendingCasinoAwards);
            _pendingCasinoAwards.Clear();

            foreach (var kvp in entries)
            {
                // A destroyed master compares equal to null under Unity's equality, so it is
                // skipped and its award is dropped.
                if (kvp.Key != null)
                {
                    ExecutePendingCasinoAward(kvp.Key, kvp.Value);
                }
            }
        }

        /// <summary>
        /// Drops all pending awards without applying them; money and lunar coins already charged
        /// for those spins stay spent.
        /// </summary>
        public static void ClearPendingAwardsServer()
        {
            _pendingCasinoAwards.Clear();
        }

        // Server-side dictionary of pending full server-auth awards awaiting client claim
        private static readonly Dictionary<CharacterMaster, PendingCasinoAward> _pendingCasinoAwards = new Dictionary<CharacterMaster, PendingCasinoAward>();
    }
}
