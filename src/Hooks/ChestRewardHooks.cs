/*
 * Turns server-side openings of chests, barrels, scavenger backpacks and option chests into reward
 * announcements. Each opening is classified by its lowercased object name, its components, its
 * chance fields and the game state. One or more colored chat broadcasts are sent, and each carries
 * a bracketed tag holding the reward kind, the target (All or an escaped player identifier) and a
 * spin count. Hooks installed by Init record which Interactor touched each object and, when the
 * Sale Star rework options are on, a snapshot of the opener's active Sale Stars, both in
 * DropStateManager. The open handlers read these through FindOpenerMaster and
 * ConsumeOpenerSaleStarsServer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using ItemRoulette.Compat;
using ItemRoulette.Configuration;
using ItemRoulette.Core;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ItemRoulette.Hooks
{
    /// <summary>
    /// Holds no per-chest state of its own. Everything shared between the hooks and the handlers
    /// lives in DropStateManager, so the handlers depend on entries the interaction hooks wrote
    /// earlier for the same object, and fall back to the nearest player when none exist.
    /// </summary>
    public static class ChestRewardHooks
    {
        /// <summary>
        /// These reflection handles are looked up once, when the class is first used, and accept
        /// both public and non-public instance fields. A handle is null when OptionChestBehavior
        /// has no field of that name, and the accessor methods below then return their fallback
        /// instead of throwing.
        /// </summary>
        private static readonly FieldInfo _displayTierField = typeof(OptionChestBehavior).GetField("displayTier", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo _pickupPrefabField = typeof(OptionChestBehavior).GetField("pickupPrefab", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo _generatedPickupsField = typeof(OptionChestBehavior).GetField("generatedPickups", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        /// <summary>
        /// Guards Init and Cleanup so the hooks are attached at most once and detached only while
        /// attached. It has no locking.
        /// </summary>
        private static bool _initialized = false;

        /// <summary>
        /// Subscribes the three On. hooks. Calling it again while initialized does nothing, so each
        /// handler can never be attached twice, which would make it run twice per interaction.
        /// </summary>
        public static void Init()
        {
            if (_initialized) return;
            On.RoR2.Interactor.PerformInteraction += OnInteractorPerformInteraction;
            On.RoR2.PurchaseInteraction.OnInteractionBegin += OnPurchaseInteractionBegin;
            On.RoR2.ScavBackpackBehavior.Open += OnScavBackpackOpen;
            _initialized = true;
        }

        /// <summary>
        /// Removes exactly the delegates Init added. A call before Init, or a second call in a row,
        /// returns at once.
        /// </summary>
        public static void Cleanup()
        {
            if (!_initialized) return;
            On.RoR2.Interactor.PerformInteraction -= OnInteractorPerformInteraction;
            On.RoR2.PurchaseInteraction.OnInteractionBegin -= OnPurchaseInteractionBegin;
            On.RoR2.ScavBackpackBehavior.Open -= OnScavBackpackOpen;
            _initialized = false;
        }

        /// <summary>
        /// Records the interactor for every interaction, on server and client alike, so
        /// FindOpenerMaster can later name the opener. The Sale Star snapshot is taken only on the
        /// server with both rework options enabled. Both happen before orig, so the recorded state
        /// describes the moment before the interaction itself is carried out.
        /// </summary>
        private static void OnInteractorPerformInteraction(On.RoR2.Interactor.orig_PerformInteraction orig, Interactor self, GameObject interactableObject)
        {
            if (interactableObject != null && self != null)
            {
                // A later interaction with the same object overwrites this entry. The open
                // handlers remove it once the chest has been rewarded.
                DropStateManager.LastInteractors[interactableObject] = self;
                
                if (NetworkServer.active && ModConfig.EnableSaleStarRework.Value && ModConfig.SaleStarDuplicateChestSpins.Value)
                {
                    CaptureSaleStarSnapshot(interactableObject, self);
                }
            }
            // orig runs whether or not anything was recorded, so these hooks never block an
            // interaction.
            orig(self, interactableObject);
        }

        /// <summary>
        /// Second entry point for the snapshot, covering purchases begun through
        /// PurchaseInteraction. If PerformInteraction already stored a snapshot for this object,
        /// this call replaces it with a newer reading.
        /// </summary>
        private static void OnPurchaseInteractionBegin(On.RoR2.PurchaseInteraction.orig_OnInteractionBegin orig, PurchaseInteraction self, Interactor activator)
        {
            if (NetworkServer.active && self != null && activator != null && ModConfig.EnableSaleStarRework.Value && ModConfig.SaleStarDuplicateChestSpins.Value)
            {
                CaptureSaleStarSnapshot(self.gameObject, activator);
            }
            orig(self, activator);
        }

        /// <summary>
        /// Stores how many active Sale Stars the activator holds, per quality tier, before the
        /// purchase runs. The server and config checks are repeated here so the method behaves the
        /// same whichever hook calls it.
        /// </summary>
        private static void CaptureSaleStarSnapshot(GameObject obj, Interactor activator)
        {
            if (obj == null || activator == null) return;
            if (!NetworkServer.active) return;
            if (!ModConfig.EnableSaleStarRework.Value || !ModConfig.SaleStarDuplicateChestSpins.Value) return;

            // The PurchaseInteraction may sit on the object itself or on a parent. If neither has
            // one, or the one found is not marked saleStarCompatible, no snapshot is made.
            PurchaseInteraction pi = obj.GetComponent<PurchaseInteraction>() ?? obj.GetComponentInParent<PurchaseInteraction>();
            if (pi == null || !pi.saleStarCompatible) return;
            // Only purchases the activator can currently pay for are recorded. A failed attempt
            // therefore leaves no snapshot behind for a later opening of the same chest to pick
            // up.
            if (!pi.CanBeAffordedByInteractor(activator)) return;

            CharacterBody body = activator.GetComponent<CharacterBody>();
            if (body == null || body.master == null || body.master.inventory == null) return;

            // Entries with a zero count are dropped. For example, entries (None,2), (tier A,0) and
            // (tier B,1) give TotalStars 3 and a list of two tuples.
            var starEntriesInfo = QualityCompat.GetActiveSaleStarsInInventory(body.master.inventory);
            if (starEntriesInfo == null || starEntriesInfo.Count == 0) return;

            int totalStarsCount = 0;
            var starEntriesList = new List<(QualityTierCompat, int)>();
            foreach (var entry in starEntriesInfo)
            {
                if (entry.Count > 0)
                {
                    totalStarsCount += entry.Count;
                    starEntriesList.Add((entry.Quality, entry.Count));
                }
            }

            // Every entry may have had a zero count, which leaves nothing worth storing.
            if (totalStarsCount <= 0) return;

            SaleStarSnapshot snapshot = new SaleStarSnapshot
            {
                Master = body.master,
                TotalStars = totalStarsCount,
                StarEntries = starEntriesList,
                Timestamp = Time.time
            };

            // The snapshot is keyed by the object and, when different, also by its root, because
            // the object that later reaches an open handler may be either one. Both keys share the
            // same snapshot instance.
            DropStateManager.ChestSaleStarSnapshots[obj] = snapshot;
            
            if (obj.transform.root != null && obj.transform.root.gameObject != obj)
            {
                DropStateManager.ChestSaleStarSnapshots[obj.transform.root.gameObject] = snapshot;
            }
        }

        /// <summary>
        /// Decides how many Sale Stars boost this opening and marks them spent. It tries three
        /// sources in order: a snapshot stored for the chest, the opener's live inventory, and
        /// finally stars that QualityCompat reports as already used on the chest itself. The first
        /// two sources play the Sale Star proc sound on the opener's body. master may be filled
        /// from the snapshot when the caller found no opener, which changes whose name the caller
        /// announces. Returns false when no source yields stars or the server or config checks
        /// fail.
        /// </summary>
        private static bool ConsumeOpenerSaleStarsServer(GameObject chestObj, ref CharacterMaster master, out int totalStars, out List<(QualityTierCompat Quality, int Count)> starEntries)
        {
            // Outputs are set first, so every early return leaves zero and an empty list. Callers
            // iterate that list without a null check.
            totalStars = 0;
            starEntries = new List<(QualityTierCompat, int)>();

            if (!NetworkServer.active) return false;
            if (!ModConfig.EnableSaleStarRework.Value || !ModConfig.SaleStarDuplicateChestSpins.Value) return false;

            SaleStarSnapshot snapshot = null;
            if (chestObj != null)
            {
                DropStateManager.TryGetSaleStarSnapshot(chestObj, out snapshot);
            }

            // Once a snapshot exists, the live-inventory path and the chest fallback are both
            // skipped.
            if (snapshot != null)
            {
                // An opener found by the caller wins over the snapshot's master; the snapshot only
                // fills a gap.
                if (master == null) master = snapshot.Master;
                totalStars = snapshot.TotalStars;
                starEntries = snapshot.StarEntries;

                if (master != null && master.inventory != null)
                {
                    // The counts come from the snapshot, but any stars still active in the
                    // inventory are converted to their consumed items here, the same way the live
                    // path below does.
                    ConsumeRemainingActiveStarsServer(master.inventory);
                    GameObject bodyObj = master.GetBodyObject();
                    if (bodyObj != null)
                    {
                        RoR2.Util.PlaySound("Play_item_proc_lowerPricedChest", bodyObj);
                    }
                }
                // A snapshot with zero stars reports false, yet the other two sources are still
                // not tried.
                return totalStars > 0;
            }
            else if (master != null && master.inventory != null)
            {
                var starEntriesInfo = QualityCompat.GetActiveSaleStarsInInventory(master.inventory);
                if (starEntriesInfo != null && starEntriesInfo.Count > 0)
                {
                    int totalStarsCount = 0;
                    var starEntriesList = new List<(QualityTierCompat, int)>();
                    foreach (var entry in starEntriesInfo)
                    {
                        if (entry.Count > 0)
                        {
                            totalStarsCount += entry.Count;
                            starEntriesList.Add((entry.Quality, entry.Count));
                        }
                    }

                    if (totalStarsCount > 0)
                    {
                        totalStars = totalStarsCount;
                        starEntries = starEntriesList;

                        // This is the fallback consumed item for any star whose own consumed
                        // variant QualityCompat does not report. If the catalog has no such item
                        // either, ItemIndex.None results and the star is removed without a
                        // replacement.
                        ItemIndex lowerPricedChestsConsumedIndex = ItemCatalog.FindItemIndex("LowerPricedChestsConsumed");

                        foreach (var entry in starEntriesInfo)
                        {
                            if (entry.Count <= 0) continue;

                            ItemIndex consumedIndex = QualityCompat.GetConsumedSaleStarIndex(entry.Index);
                            if (consumedIndex == ItemIndex.None)
                            {
                                consumedIndex = lowerPricedChestsConsumedIndex;
                            }

                            // Removal and grant use the same count, so for example 2 active stars
                            // of one tier become 2 of its consumed item.
                            master.inventory.RemoveItemPermanent(entry.Index, entry.Count);
                            if (consumedIndex != ItemIndex.None)
                            {
                                master.inventory.GiveItemPermanent(consumedIndex, entry.Count);
                            }
                        }

                        GameObject bodyObj = master.GetBodyObject();
                        if (bodyObj != null)
                        {
                            RoR2.Util.PlaySound("Play_item_proc_lowerPricedChest", bodyObj);
                        }

                        // Returns true only after at least one star was counted and consumed.
                        return true;
                    }
                }
            }

            // This is the last resort when neither the snapshot nor the inventory produced stars:
            // the chest itself may report quality Sale Stars used on it. Nothing is removed from
            // any inventory in this case, and the single entry carries that chest's quality tier.
            if (chestObj != null && QualityCompat.GetChestUsedQualitySaleStars(chestObj, out int chestStars, out QualityTierCompat chestQuality))
            {
                totalStars = chestStars;
                starEntries.Add((chestQuality, chestStars));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Converts every active Sale Star in the inventory to its consumed item, tier by tier. It
        /// uses the same fallback item as the live path of ConsumeOpenerSaleStarsServer. A null or
        /// empty star list leaves the inventory untouched.
        /// </summary>
        private static void ConsumeRemainingActiveStarsServer(Inventory inventory)
        {
            var starEntriesInfo = QualityCompat.GetActiveSaleStarsInInventory(inventory);
            if (starEntriesInfo == null || starEntriesInfo.Count == 0) return;

            ItemIndex lowerPricedChestsConsumedIndex = ItemCatalog.FindItemIndex("LowerPricedChestsConsumed");

            foreach (var entry in starEntriesInfo)
            {
                if (entry.Count <= 0) continue;

                ItemIndex consumedIndex = QualityCompat.GetConsumedSaleStarIndex(entry.Index);
                if (consumedIndex == ItemIndex.None)
                {
                    consumedIndex = lowerPricedChestsConsumedIndex;
                }

                inventory.RemoveItemPermanent(entry.Index, entry.Count);
                if (consumedIndex != ItemIndex.None)
                {
                    inventory.GiveItemPermanent(consumedIndex, entry.Count);
                }
            }
        }

        /// <summary>
        /// Server-side reward for a ChestBehavior opening. After the once-per-instance check it
        /// resolves the opener and then picks exactly one branch, using a fixed order of tests on
        /// the lowercased name, components and chance fields; the first match wins. Quality
        /// equipment barrels are tested before plain equipment chests, and quality chests before
        /// the legendary test, so reordering the branches changes which reward a chest gets. Lunar
        /// pods are rewarded before any Sale Star is consumed.
        /// </summary>
        public static void HandleChestOpened(ChestBehavior self)
        {
            if (!NetworkServer.active) return;
            if (self == null || self.gameObject == null) return;

            int instanceId = self.gameObject.GetInstanceID();
            // The instance is marked before any other work, so a second call for the same object
            // returns here, for example when OnScavBackpackOpen and another open path both reach
            // this method. Nothing here ever removes an ID.
            if (DropStateManager.ProcessedChestInstanceIds.Contains(instanceId))
            {
                return;
            }

            DropStateManager.ProcessedChestInstanceIds.Add(instanceId);
            
            // Lowercased once, so every Contains test below compares against lowercase fragments.
            // A null name becomes empty and matches none of the Contains fragments.
            string name = (self.gameObject.name ?? "").ToLowerInvariant();
            CharacterMaster master = FindOpenerMaster(self.gameObject);
            // The entry is dropped once read, so FindOpenerMaster's parent/child scan cannot later
            // match it to an unrelated opening.
            DropStateManager.LastInteractors.Remove(self.gameObject);
            
            if (InteractableClassifier.IsLunarChestName(name))
            {
                string playerName = PlayerUtil.GetMasterDisplayName(master);
                // The identifier is percent-encoded because it sits between colons inside the
                // bracketed tag. The display name is left as is because it appears only in the
                // message text.
                string identifier = Uri.EscapeDataString(PlayerUtil.GetMasterIdentifier(master));
                
                // With the all-players option the tag target is All; otherwise it is the opener's
                // identifier. Lunar pods always grant a count of 1.
                if (ModConfig.LunarChestRewardAllPlayers.Value)
                {
                    ServerEvents.Broadcast("<color=#38BDF8>[ItemRoulette:FreeLunarRoll:All:1] " + playerName + " открыл Лунную Капсулу! Всем игрокам начислена 1 бесплатная крутка Лунных предметов!</color>");
                }
                else
                {
                    ServerEvents.Broadcast("<color=#38BDF8>[ItemRoulette:FreeLunarRoll:" + identifier + ":1] " + playerName + " открыл Лунную Капсулу! Начислена 1 бесплатная крутка Лунных предметов.</color>");
                }
                return;
            }

            // Other lunar interactables, and anything opened in the bazaar scene, give no reward
            // at all and return before Sale Stars are touched.
            if (InteractableClassifier.IsLunarInteractable(self.gameObject, name) || InteractableClassifier.IsBazaarScene())
            {
                return;
            }

            // Runs before classification, so the stars are consumed for every branch below. master
            // may come back filled from the snapshot, which is why the name and identifier are
            // read after this call.
            ConsumeOpenerSaleStarsServer(self.gameObject, ref master, out int bonusStarsCount, out List<(QualityTierCompat Quality, int Count)> starEntries);
            string pName = PlayerUtil.GetMasterDisplayName(master);
            string pIdentifier = Uri.EscapeDataString(PlayerUtil.GetMasterIdentifier(master));
            // Worked example: 2 plain stars and 1 quality star give bonusStarsCount 3, totalRolls
            // 4 and the header text x4. After the loop below, defaultStarsCount is 2 and
            // qualityStarsCount is 1.
            int totalRolls = 1 + bonusStarsCount;
            bool hasOpenerStar = bonusStarsCount > 0;
            string bonusText = hasOpenerStar ? $" (Выгодная звезда: x{totalRolls})!" : "!";
            string bonusTextEng = hasOpenerStar ? $" (Sale Star: x{totalRolls})!" : "!";
            QualityTierCompat starQuality = QualityTierCompat.None;
            int defaultStarsCount = 0;
            int qualityStarsCount = 0;
            // Splits the stars into plain ones (quality None) and quality ones, and keeps the
            // highest quality tier seen. This relies on the enum order of QualityTierCompat to
            // rank the tiers.
            foreach (var entry in starEntries)
            {
                QualityTierCompat q = entry.Quality;
                int count = entry.Count;
                if (q > QualityTierCompat.None)
                {
                    qualityStarsCount += count;
                    if (q > starQuality) starQuality = q;
                }
                else
                {
                    defaultStarsCount += count;
                }
            }
            // When any quality star is present, the header takes the highest tier's color and
            // name, while the count still shows the total of all stars.
            if (starQuality > QualityTierCompat.None)
            {
                string qualityName = QualityCompat.GetQualityName(starQuality);
                string qualityColor = ColorUtility.ToHtmlStringRGB(starQuality.GetQualityColor());
                bonusText = $" (<color=#{qualityColor}>{qualityName} Выгодная звезда: x{totalRolls}</color>)!";
                bonusTextEng = $" (<color=#{qualityColor}>{starQuality} Sale Star: x{totalRolls}</color>)!";
            }

            // Checked before IsEquipmentChest, and only when the quality mod is loaded. Here every
            // star, plain or quality, adds one guaranteed-quality equipment spin, so the worked
            // example above gives 4. No separate per-tier broadcasts follow in this branch.
            if (QualityCompat.IsQualityLoaded && InteractableClassifier.IsQualityEquipmentChest(name))
            {
                int qualityEqRolls = totalRolls;
                // Either the equipment or the quality all-players option switches this barrel to a
                // reward for everyone.
                if (ModConfig.EquipmentChestRewardAllPlayers.Value || ModConfig.QualityChestRewardAllPlayers.Value)
                {
                    // The doubled braces in the interpolated strings produce a literal {0}
                    // placeholder, which Localization.Format receives together with pName. The
                    // Russian and English variants are passed in that order.
                    ServerEvents.Broadcast(Localization.Format(
                        $"<color=#38EF7D>[ItemRoulette:FreeQualityEquipmentRoll:All:{qualityEqRolls}] {{0}} открыл Бочку снаряжения качества!{bonusText} Всем игрокам начислено {qualityEqRolls} бесплатных круток снаряжения с гарантированным качеством!</color>",
                        $"<color=#38EF7D>[ItemRoulette:FreeQualityEquipmentRoll:All:{qualityEqRolls}] {{0}} opened Quality Equipment Barrel!{bonusTextEng} All players awarded {qualityEqRolls} guaranteed Quality equipment spins!</color>",
                        pName), null);
                }
                else
                {
                    ServerEvents.Broadcast(Localization.Format(
                        $"<color=#38EF7D>[ItemRoulette:FreeQualityEquipmentRoll:{pIdentifier}:{qualityEqRolls}] {{0}} открыл Бочку снаряжения качества!{bonusText} Начислено {qualityEqRolls} бесплатных круток снаряжения с гарантированным качеством.</color>",
                        $"<color=#38EF7D>[ItemRoulette:FreeQualityEquipmentRoll:{pIdentifier}:{qualityEqRolls}] {{0}} opened Quality Equipment Barrel!{bonusTextEng} Awarded {qualityEqRolls} guaranteed Quality equipment spins.</color>",
                        pName), null);
                }
            }
            else if (InteractableClassifier.IsEquipmentChest(name))
            {
                // Plain equipment chests count only plain stars toward the base reward. Each
                // quality entry then gets its own broadcast carrying its count and the tier's
                // integer value. For example, 2 plain stars and 1 quality star give 3 free
                // equipment spins plus one +1 quality broadcast.
                int eqNormalRolls = 1 + defaultStarsCount;
                if (ModConfig.EquipmentChestRewardAllPlayers.Value)
                {
                    ServerEvents.Broadcast(Localization.Format(
                        $"<color=#FF9520>[ItemRoulette:FreeEquipmentRoll:All:{eqNormalRolls}] {{0}} открыл Сундук снаряжения!{bonusText} Всем игрокам начислено {eqNormalRolls} бесплатных круток снаряжения!</color>",
                        $"<color=#FF9520>[ItemRoulette:FreeEquipmentRoll:All:{eqNormalRolls}] {{0}} opened Equipment Chest!{bonusTextEng} All players awarded {eqNormalRolls} free equipment spins!</color>",
                        pName), null);
                    
                    // One extra broadcast is sent per quality entry; a plain entry (None) or a
                    // zero count sends nothing.
                    foreach (var entry in starEntries)
                    {
                        QualityTierCompat q = entry.Quality;
                        int qEntryCount = entry.Count;
                        if (q > QualityTierCompat.None && qEntryCount > 0)
                        {
                            string qName = QualityCompat.GetQualityName(q);
                            string qColor = ColorUtility.ToHtmlStringRGB(q.GetQualityColor());
                            ServerEvents.Broadcast(Localization.Format(
                                $"<color=#{qColor}>[ItemRoulette:FreeQualityEquipmentRoll:All:{qEntryCount}:{(int)q}] {{0}} активировал {qName} Выгодную звезду! Всем игрокам начислено +{qEntryCount} круток снаряжения с качеством {qName}!</color>",
                                $"<color=#{qColor}>[ItemRoulette:FreeQualityEquipmentRoll:All:{qEntryCount}:{(int)q}] {{0}} activated {q} Sale Star! All players awarded +{qEntryCount} equipment spin(s) with quality {q}!</color>",
                                pName), null);
                        }
                    }
                }
                else
                {
                    ServerEvents.Broadcast(Localization.Format(
                        $"<color=#FF9520>[ItemRoulette:FreeEquipmentRoll:{pIdentifier}:{eqNormalRolls}] {{0}} открыл Сундук снаряжения!{bonusText} Начислено {eqNormalRolls} бесплатных круток снаряжения.</color>",
                        $"<color=#FF9520>[ItemRoulette:FreeEquipmentRoll:{pIdentifier}:{eqNormalRolls}] {{0}} opened Equipment Chest!{bonusTextEng} Awarded {eqNormalRolls} free equipment spins.</color>",
                        pName), null);
                    
                    foreach (var entry in starEntries)
                    {
                        QualityTierCompat q = entry.Quality;
                        int qEntryCount = entry.Count;
                        if (q > QualityTierCompat.None && qEntryCount > 0)
                        {
                            string qName = QualityCompat.GetQualityName(q);
                            string qColor = ColorUtility.ToHtmlStringRGB(q.GetQualityColor());
                            ServerEvents.Broadcast(Localization.Format(
                                $"<color=#{qColor}>[ItemRoulette:FreeQualityEquipmentRoll:{pIdentifier}:{qEntryCount}:{(int)q}] {{0}} активировал {qName} Выгодную звезду! Начислено +{qEntryCount} круток снаряжения с качеством {qName}.</color>",
                                $"<color=#{qColor}>[ItemRoulette:FreeQualityEquipmentRoll:{pIdentifier}:{qEntryCount}:{(int)q}] {{0}} activated {q} Sale Star! Awarded +{qEntryCount} equipment spin(s) with quality {q}.</color>",
                                pName), null);
                        }
                    }
                }
            }
            else if (name.Contains("scavbackpack") || name.Contains("scavsack") || name.Contains("scavenger") || self.GetComponent<ScavBackpackBehavior>() != null)
            {
                // A sack counts as lunar when its name contains lunar or its lunarChance is at
                // least 1. The lunar reward is a fixed 10 coins for every player, independent of
                // items and stars.
                bool isLunarScav = name.Contains("lunar") || self.lunarChance >= 1f;
                // Prefers the run's participating player count. It falls back to the number of
                // player master controllers, and then to 1 if that list is null.
                int playerCount = (Run.instance != null && Run.instance.participatingPlayerCount > 0) ? Run.instance.participatingPlayerCount : (PlayerCharacterMasterController.instances?.Count ?? 1);
                
                if (isLunarScav)
                {
                    ServerEvents.Broadcast("<color=#4BE0FF>[ItemRoulette:LunarCoinsAll:10] " + pName + " открыл Лунный Мешок Падальщика! Всем игрокам начислено по 10 Лунных монет!</color>");
                }
                else
                {
                    // 10 is used when the backpack component is missing or reports no items.
                    int itemCount = 10;
                    ScavBackpackBehavior backpackBehavior = self.GetComponent<ScavBackpackBehavior>();
                    if (backpackBehavior != null && backpackBehavior.totalItems > 0)
                    {
                        itemCount = backpackBehavior.totalItems;
                    }
                    // Spins are split across the team and rounded up: 10 items for 3 players gives
                    // ceil(3.33) = 4 each. Max(1, …) keeps a player count of 0 from dividing by
                    // zero.
                    int spinsPerPlayer = Mathf.CeilToInt((float)itemCount / Mathf.Max(1, playerCount));
                    ServerEvents.Broadcast($"<color=#FFE853>[ItemRoulette:FreeRollAll:{spinsPerPlayer}] {pName} открыл Мешок Мусорщика! Всем игрокам начислено по {spinsPerPlayer} бесплатных круток ({itemCount} на команду с округлением)!</color>");
                }
            }
            else if (InteractableClassifier.IsVoidCradle(self.gameObject, name))
            {
                // The three void branches record the reward time in DropStateManager and grant
                // exactly one spin, tagged to the opener's identifier rather than to All. The
                // cradle is tested before the potential, and both before the plain void chest
                // name.
                DropStateManager.LastVoidRewardTime = Time.time;
                ServerEvents.Broadcast("<color=#D070FF>[ItemRoulette:VoidChoice:" + pIdentifier + ":1] " + pName + " открыл Колыбель Бездны! Предоставлен выбор бесплатной крутки Бездны.</color>");
            }
            else if (InteractableClassifier.IsVoidPotential(self.gameObject, name))
            {
                DropStateManager.LastVoidRewardTime = Time.time;
                ServerEvents.Broadcast("<color=#BF58FF>[ItemRoulette:FreeVoidPotentialRoll:" + pIdentifier + ":1] " + pName + " открыл Потенциал Бездны! Начислена 1 бесплатная крутка (80% зеленый / 15% красный / 5% босс)!</color>");
            }
            else if (InteractableClassifier.IsVoidChestName(name))
            {
                DropStateManager.LastVoidRewardTime = Time.time;
                ServerEvents.Broadcast("<color=#BF58FF>[ItemRoulette:FreeVoidRoll:" + pIdentifier + ":1] " + pName + " открыл Бездонный Сундук! Начислена 1 бесплатная крутка Бездны (Уровни III или выше)!</color>");
            }
            else if (QualityCompat.IsQualityLoaded && InteractableClassifier.IsQualityChestName(name))
            {
                // A quality chest counts as large when its name contains qualitychest2 or its
                // tier2Chance is at least 0.8. Large chests double both the base spins and each
                // quality entry's bonus. Example: a large chest opened with 1 plain and 1 quality
                // star gives (1+1)*2 = 4 spins, plus a +2 quality broadcast.
                bool isLargeQuality = name.Contains("qualitychest2") || self.tier2Chance >= 0.8f;
                int qMult = isLargeQuality ? 2 : 1;
                int qualityRolls = (1 + defaultStarsCount) * qMult;
                string qTypeName = isLargeQuality ? Localization.Get("Большой Сундук Качества", "Large Quality Chest") : Localization.Get("Сундук Качества", "Quality Chest");
                
                if (ModConfig.QualityChestRewardAllPlayers.Value)
                {
                    ServerEvents.Broadcast(Localization.Format(
                        $"<color=#38EF7D>[ItemRoulette:FreeQualityRoll:All:{qualityRolls}] {{0}} открыл {qTypeName}!{bonusText} Всем игрокам начислено {qualityRolls} бесплатных круток с гарантированным качеством!</color>",
                        $"<color=#38EF7D>[ItemRoulette:FreeQualityRoll:All:{qualityRolls}] {{0}} opened {qTypeName}!{bonusTextEng} All players awarded {qualityRolls} guaranteed Quality spins!</color>",
                        pName), null);
                    
                    foreach (var entry in starEntries)
                    {
                        QualityTierCompat q = entry.Quality;
                        int qEntryCount = entry.Count;
                        if (q > QualityTierCompat.None && qEntryCount > 0)
                        {
                            string qName = QualityCompat.GetQualityName(q);
                            string qColor = ColorUtility.ToHtmlStringRGB(q.GetQualityColor());
                            ServerEvents.Broadcast(Localization.Format(
                                $"<color=#{qColor}>[ItemRoulette:FreeQualityRoll:All:{(qEntryCount * qMult)}:{(int)q}] {{0}} активировал {qName} Выгодную звезду! Всем игрокам начислено +{(qEntryCount * qMult)} круток с качеством {qName}!</color>",
                                $"<color=#{qColor}>[ItemRoulette:FreeQualityRoll:All:{(qEntryCount * qMult)}:{(int)q}] {{0}} activated {q} Sale Star! All players awarded +{(qEntryCount * qMult)} spin(s) with quality {q}!</color>",
                                pName), null);
                        }
                    }
                }
                else
                {
                    ServerEvents.Broadcast(Localization.Format(
                        $"<color=#38EF7D>[ItemRoulette:FreeQualityRoll:{pIdentifier}:{qualityRolls}] {{0}} открыл {qTypeName}!{bonusText} Начислено {qualityRolls} бесплатных круток с гарантированным качеством.</color>",
                        $"<color=#38EF7D>[ItemRoulette:FreeQualityRoll:{pIdentifier}:{qualityRolls}] {{0}} opened {qTypeName}!{bonusTextEng} Awarded {qualityRolls} guaranteed Quality spins.</color>",
                        pName), null);
                    
                    foreach (var entry in starEntries)
                    {
                        QualityTierCompat q = entry.Quality;
                        int qEntryCount = entry.Count;
                        if (q > QualityTierCompat.None && qEntryCount > 0)
                        {
                            string qName = QualityCompat.GetQualityName(q);
                            string qColor = ColorUtility.ToHtmlStringRGB(q.GetQualityColor());
                            ServerEvents.Broadcast(Localization.Format(
                                $"<color=#{qColor}>[ItemRoulette:FreeQualityRoll:{pIdentifier}:{(qEntryCount * qMult)}:{(int)q}] {{0}} активировал {qName} Выгодную звезду! Начислено +{(qEntryCount * qMult)} круток с качеством {qName}.</color>",
                                $"<color=#{qColor}>[ItemRoulette:FreeQualityRoll:{pIdentifier}:{(qEntryCount * qMult)}:{(int)q}] {{0}} activated {q} Sale Star! Awarded +{(qEntryCount * qMult)} spin(s) with quality {q}.</color>",
                                pName), null);
                        }
                    }
                }
            }
            else if (name.Contains("goldchest") || name.Contains("legendary") || self.tier3Chance >= 1f)
            {
                // Legendary chests are recognized by name fragments or a tier3Chance of at least
                // 1. Base spins are 1 plus the plain stars, and quality stars get separate
                // legendary-spin broadcasts.
                int legendaryRolls = 1 + defaultStarsCount;
                if (ModConfig.GoldChestRewardAllPlayers.Value)
                {
                    ServerEvents.Broadcast(Localization.Format(
                        $"<color=#FF5555>[ItemRoulette:FreeLegendaryRoll:All:{legendaryRolls}] {{0}} открыл Золотой Сундук!{bonusText} Всем игрокам начислено {legendaryRolls} бесплатных круток ЛЕГЕНДАРНЫХ (красных) предметов!</color>",
                        $"<color=#FF5555>[ItemRoulette:FreeLegendaryRoll:All:{legendaryRolls}] {{0}} opened Legendary Chest!{bonusTextEng} All players awarded {legendaryRolls} free LEGENDARY (Red) spins!</color>",
                        pName), null);
                    
                    foreach (var entry in starEntries)
                    {
                        QualityTierCompat q = entry.Quality;
                        int qEntryCount = entry.Count;
                        if (q > QualityTierCompat.None && qEntryCount > 0)
                        {
                            string qName = QualityCompat.GetQualityName(q);
                            string qColor = ColorUtility.ToHtmlStringRGB(q.GetQualityColor());
                            ServerEvents.Broadcast(Localization.Format(
                                $"<color=#{qColor}>[ItemRoulette:FreeLegendaryRoll:All:{qEntryCount}:{(int)q}] {{0}} активировал {qName} Выгодную звезду! Всем игрокам начислено +{qEntryCount} легендарных круток с качеством {qName}!</color>",
                                $"<color=#{qColor}>[ItemRoulette:FreeLegendaryRoll:All:{qEntryCount}:{(int)q}] {{0}} activated {q} Sale Star! All players awarded +{qEntryCount} Legendary spin(s) with quality {q}!</color>",
                                pName), null);
                        }
                    }
                }
                else
                {
                    ServerEvents.Broadcast(Localization.Format(
                        $"<color=#FF5555>[ItemRoulette:FreeLegendaryRoll:{pIdentifier}:{legendaryRolls}] {{0}} открыл Золотой Сундук!{bonusText} Начислено {legendaryRolls} бесплатных круток ЛЕГЕНДАРНЫХ предметов.</color>",
                        $"<color=#FF5555>[ItemRoulette:FreeLegendaryRoll:{pIdentifier}:{legendaryRolls}] {{0}} opened Legendary Chest!{bonusTextEng} Awarded {legendaryRolls} free LEGENDARY spins.</color>",
                        pName), null);
                    
                    foreach (var entry in starEntries)
                    {
                        QualityTierCompat q = entry.Quality;
                        int qEntryCount = entry.Count;
                        if (q > QualityTierCompat.None && qEntryCount > 0)
                        {
                            string qName = QualityCompat.GetQualityName(q);
                            string qColor = ColorUtility.ToHtmlStringRGB(q.GetQualityColor());
                            ServerEvents.Broadcast(Localization.Format(
                                $"<color=#{qColor}>[ItemRoulette:FreeLegendaryRoll:{pIdentifier}:{qEntryCount}:{(int)q}] {{0}} активировал {qName} Выгодную звезду! Начислено +{qEntryCount} легендарных круток с качеством {qName}.</color>",
                                $"<color=#{qColor}>[ItemRoulette:FreeLegendaryRoll:{pIdentifier}:{qEntryCount}:{(int)q}] {{0}} activated {q} Sale Star! Awarded +{qEntryCount} Legendary spin(s) with quality {q}.</color>",
                                pName), null);
                        }
                    }
                }
            }
            else
            {
                // Any chest not matched above lands here. Its all-players tag FreeRollAll has no
                // target segment, while the single-player tag FreeRoll carries the identifier.
                int regularRolls = 1 + defaultStarsCount;
                if (ModConfig.PreplacedChestRewardAllPlayers.Value)
                {
                    ServerEvents.Broadcast(Localization.Format(
                        $"<color=#FFE853>[ItemRoulette:FreeRollAll:{regularRolls}] {{0}} открыл сундук!{bonusText} Всем игрокам начислено {regularRolls} бесплатных круток рулетки!</color>",
                        $"<color=#FFE853>[ItemRoulette:FreeRollAll:{regularRolls}] {{0}} opened chest!{bonusTextEng} All players awarded {regularRolls} free roulette spins!</color>",
                        pName), null);
                    
                    foreach (var entry in starEntries)
                    {
                        QualityTierCompat q = entry.Quality;
                        int qEntryCount = entry.Count;
                        if (q > QualityTierCompat.None && qEntryCount > 0)
                        {
                            string qName = QualityCompat.GetQualityName(q);
                            string qColor = ColorUtility.ToHtmlStringRGB(q.GetQualityColor());
                            ServerEvents.Broadcast(Localization.Format(
                                $"<color=#{qColor}>[ItemRoulette:FreeQualityRoll:All:{qEntryCount}:{(int)q}] {{0}} активировал {qName} Выгодную звезду! Всем игрокам начислено +{qEntryCount} круток с качеством {qName}!</color>",
                                $"<color=#{qColor}>[ItemRoulette:FreeQualityRoll:All:{qEntryCount}:{(int)q}] {{0}} activated {q} Sale Star! All players awarded +{qEntryCount} spin(s) with quality {q}!</color>",
                                pName), null);
                        }
                    }
                }
                else
                {
                    ServerEvents.Broadcast(Localization.Format(
                        $"<color=#FFE853>[ItemRoulette:FreeRoll:{pIdentifier}:{regularRolls}] {{0}} открыл сундук!{bonusText} Начислено {regularRolls} бесплатных круток рулетки.</color>",
                        $"<color=#FFE853>[ItemRoulette:FreeRoll:{pIdentifier}:{regularRolls}] {{0}} opened chest!{bonusTextEng} Awarded {regularRolls} free roulette spins.</color>",
                        pName), null);
                    
                    foreach (var entry in starEntries)
                    {
                        QualityTierCompat q = entry.Quality;
                        int qEntryCount = entry.Count;
                        if (q > QualityTierCompat.None && qEntryCount > 0)
                        {
                            string qName = QualityCompat.GetQualityName(q);
                            string qColor = ColorUtility.ToHtmlStringRGB(q.GetQualityColor());
                            ServerEvents.Broadcast(Localization.Format(
                                $"<color=#{qColor}>[ItemRoulette:FreeQualityRoll:{pIdentifier}:{qEntryCount}:{(int)q}] {{0}} активировал {qName} Выгодную звезду! Начислено +{qEntryCount} круток с качеством {qName}.</color>",
                                $"<color=#{qColor}>[ItemRoulette:FreeQualityRoll:{pIdentifier}:{qEntryCount}:{(int)q}] {{0}} activated {q} Sale Star! Awarded +{qEntryCount} spin(s) with quality {q}.</color>",
                                pName), null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the displayTier field by reflection. A null chest, a missing field, a null value
        /// or any exception all yield the same fixed fallback value cast to ItemTier.
        /// </summary>
        public static ItemTier GetOptionChestDisplayTier(OptionChestBehavior chest)
        {
            if (chest == null || _displayTierField == null) return (ItemTier)1000;
            try
            {
                return (ItemTier)(_displayTierField.GetValue(chest) ?? (ItemTier)1000);
            }
            catch
            {
                return (ItemTier)1000;
            }
        }

        /// <summary>
        /// Returns null for a null chest, a missing field, a value that is not a GameObject, or any
        /// reflection exception.
        /// </summary>
        public static GameObject GetOptionChestPickupPrefab(OptionChestBehavior chest)
        {
            if (chest == null || _pickupPrefabField == null) return null;
            try
            {
                return _pickupPrefabField.GetValue(chest) as GameObject;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sets the generatedPickups field to null on the given chest. Reflection failures are
        /// swallowed, so the caller cannot tell a call that changed nothing from one that worked.
        /// </summary>
        public static void ClearOptionChestGeneratedPickups(OptionChestBehavior chest)
        {
            if (chest == null || _generatedPickupsField == null) return;
            try
            {
                _generatedPickupsField.SetValue(chest, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Server-side reward for an OptionChestBehavior opening. It uses the same
        /// once-per-instance guard and Sale Star handling as HandleChestOpened, but has fewer
        /// branches: void cradle, then any void chest or void potential, then legendary, then
        /// regular. Void status comes from the name, the chest's display tier or its pickup
        /// prefab's name, so a void option chest is caught even when its object name does not say
        /// so.
        /// </summary>
        public static void HandleOptionChestOpened(OptionChestBehavior self)
        {
            if (!NetworkServer.active) return;
            if (self == null || self.gameObject == null) return;

            int instanceId = self.gameObject.GetInstanceID();
            if (DropStateManager.ProcessedChestInstanceIds.Contains(instanceId))
            {
                return;
            }

            DropStateManager.ProcessedChestInstanceIds.Add(instanceId);
            
            string name = (self.gameObject.name ?? "").ToLowerInvariant();
            // Skipped objects return before the opener lookup, so their LastInteractors entry
            // stays in place.
            if (InteractableClassifier.IsLunarInteractable(self.gameObject, name) || InteractableClassifier.IsBazaarScene())
            {
                return;
            }

            CharacterMaster master = FindOpenerMaster(self.gameObject);
            DropStateManager.LastInteractors.Remove(self.gameObject);

            ItemTier itemTier = GetOptionChestDisplayTier(self);
            bool isVoidTier = itemTier == ItemTier.VoidTier1 || itemTier == ItemTier.VoidTier2 || itemTier == ItemTier.VoidTier3 || itemTier == ItemTier.VoidBoss;
            GameObject pickupPrefab = GetOptionChestPickupPrefab(self);
            // Case-insensitive search for Void anywhere in the prefab name. A missing prefab
            // counts as not void.
            bool isVoidPickup = pickupPrefab != null && pickupPrefab.name.IndexOf("Void", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isVoid = InteractableClassifier.IsVoidChestName(name) || isVoidTier || isVoidPickup;

            // Checked before the general void test, so a cradle gets the choice reward rather than
            // the potential roll.
            if (InteractableClassifier.IsVoidCradle(self.gameObject, name))
            {
                string playerName = PlayerUtil.GetMasterDisplayName(master);
                string identifier = Uri.EscapeDataString(PlayerUtil.GetMasterIdentifier(master));
                
                DropStateManager.LastVoidRewardTime = Time.time;
                ServerEvents.Broadcast("<color=#D070FF>[ItemRoulette:VoidChoice:" + identifier + ":1] " + playerName + " открыл Колыбель Бездны! Предоставлен выбор бесплатной крутки Бездны.</color>");
                return;
            }

            // Returns before ConsumeOpenerSaleStarsServer, so void option chests leave the
            // opener's Sale Stars unspent.
            if (isVoid || InteractableClassifier.IsVoidPotential(self.gameObject, name))
            {
                string playerName = PlayerUtil.GetMasterDisplayName(master);
                string identifier = Uri.EscapeDataString(PlayerUtil.GetMasterIdentifier(master));
                
                DropStateManager.LastVoidRewardTime = Time.time;
                ServerEvents.Broadcast("<color=#BF58FF>[ItemRoulette:FreeVoidPotentialRoll:" + identifier + ":1] " + playerName + " открыл Потенциал Бездны! Начислена 1 бесплатная крутка (80% зеленый / 15% красный / 5% босс)!</color>");
                return;
            }

            ConsumeOpenerSaleStarsServer(self.gameObject, ref master, out int bonusStarsCount, out List<(QualityTierCompat Quality, int Count)> starEntries);
            string pName = PlayerUtil.GetMasterDisplayName(master);
            string pIdentifier = Uri.EscapeDataString(PlayerUtil.GetMasterIdentifier(master));
            int totalRolls = 1 + bonusStarsCount;
            bool hasOpenerStar = bonusStarsCount > 0;
            string bonusText = hasOpenerStar ? $" (Выгодная звезда: x{totalRolls})!" : "!";
            string bonusTextEng = hasOpenerStar ? $" (Sale Star: x{totalRolls})!" : "!";
            QualityTierCompat starQuality = QualityTierCompat.None;
            int defaultStarsCount = 0;
            int qualityStarsCount = 0;
            foreach (var entry in starEntries)
            {
                QualityTierCompat q = entry.Quality;
                int count = entry.Count;
                if (q > QualityTierCompat.None)
                {
                    qualityStarsCount += count;
                    if (q > starQuality) starQuality = q;
                }
                else
                {
                    defaultStarsCount += count;
                }
            }
            if (starQuality > QualityTierCompat.None)
            {
                string qualityName = QualityCompat.GetQualityName(starQuality);
                string qualityColor = ColorUtility.ToHtmlStringRGB(starQuality.GetQualityColor());
                bonusText = $" (<color=#{qualityColor}>{qualityName} Выгодная звезда: x{totalRolls}</color>)!";
                bonusTextEng = $" (<color=#{qualityColor}>{starQuality} Sale Star: x{totalRolls}</color>)!";
            }

            // Legendary when the name has a legendary fragment or the display tier is Tier3. Rolls
            // and star broadcasts match the legendary branch of HandleChestOpened.
            if (name.Contains("goldchest") || name.Contains("legendary") || itemTier == ItemTier.Tier3)
            {
                int legendaryRolls = 1 + defaultStarsCount;
                if (ModConfig.GoldChestRewardAllPlayers.Value)
                {
                    ServerEvents.Broadcast(Localization.Format(
                        $"<color=#FF5555>[ItemRoulette:FreeLegendaryRoll:All:{legendaryRolls}] {{0}} открыл Золотой Сундук!{bonusText} Всем игрокам начислено {legendaryRolls} бесплатных круток ЛЕГЕНДАРНЫХ (красных) предметов!</color>",
                        $"<color=#FF5555>[ItemRoulette:FreeLegendaryRoll:All:{legendaryRolls}] {{0}} opened Legendary Chest!{bonusTextEng} All players awarded {legendaryRolls} free LEGENDARY (Red) spins!</color>",
                        pName), null);
                    
                    foreach (var entry in starEntries)
                    {
                        QualityTierCompat q = entry.Quality;
                        int qEntryCount = entry.Count;
                        if (q > QualityTierCompat.None && qEntryCount > 0)
                        {
                            string qName = QualityCompat.GetQualityName(q);
                            string qColor = ColorUtility.ToHtmlStringRGB(q.GetQualityColor());
                            ServerEvents.Broadcast(Localization.Format(
                                $"<color=#{qColor}>[ItemRoulette:FreeLegendaryRoll:All:{qEntryCount}:{(int)q}] {{0}} активировал {qName} Выгодную звезду! Всем игрокам начислено +{qEntryCount} легендарных круток с качеством {qName}!</color>",
                                $"<color=#{qColor}>[ItemRoulette:FreeLegendaryRoll:All:{qEntryCount}:{(int)q}] {{0}} activated {q} Sale Star! All players awarded +{qEntryCount} Legendary spin(s) with quality {q}!</color>",
                                pName), null);
                        }
                    }
                }
                else
                {
                    ServerEvents.Broadcast(Localization.Format(
                        $"<color=#FF5555>[ItemRoulette:FreeLegendaryRoll:{pIdentifier}:{legendaryRolls}] {{0}} открыл Золотой Сундук!{bonusText} Начислено {legendaryRolls} бесплатных круток ЛЕГЕНДАРНЫХ предметов.</color>",
                        $"<color=#FF5555>[ItemRoulette:FreeLegendaryRoll:{pIdentifier}:{legendaryRolls}] {{0}} opened Legendary Chest!{bonusTextEng} Awarded {legendaryRolls} free LEGENDARY spins.</color>",
                        pName), null);
                    
                    foreach (var entry in starEntries)
                    {
                        QualityTierCompat q = entry.Quality;
                        int qEntryCount = entry.Count;
                        if (q > QualityTierCompat.None && qEntryCount > 0)
                        {
                            string qName = QualityCompat.GetQualityName(q);
                            string qColor = ColorUtility.ToHtmlStringRGB(q.GetQualityColor());
                            ServerEvents.Broadcast(Localization.Format(
                                $"<color=#{qColor}>[ItemRoulette:FreeLegendaryRoll:{pIdentifier}:{qEntryCount}:{(int)q}] {{0}} активировал {qName} Выгодную звезду! Начислено +{qEntryCount} легендарных круток с качеством {qName}.</color>",
                                $"<color=#{qColor}>[ItemRoulette:FreeLegendaryRoll:{pIdentifier}:{qEntryCount}:{(int)q}] {{0}} activated {q} Sale Star! Awarded +{qEntryCount} Legendary spin(s) with quality {q}.</color>",
                                pName), null);
                        }
                    }
                }
            }
            else
            {
                // Every other option chest gets the regular spin reward: 1 plus the plain stars,
                // with quality stars announced in separate broadcasts.
                int regularRolls = 1 + defaultStarsCount;
                if (ModConfig.PreplacedChestRewardAllPlayers.Value)
                {
                    ServerEvents.Broadcast(Localization.Format(
                        $"<color=#FFE853>[ItemRoulette:FreeRollAll:{regularRolls}] {{0}} открыл сундук!{bonusText} Всем игрокам начислено {regularRolls} бесплатных круток рулетки!</color>",
                        $"<color=#FFE853>[ItemRoulette:FreeRollAll:{regularRolls}] {{0}} opened chest!{bonusTextEng} All players awarded {regularRolls} free roulette spins!</color>",
                        pName), null);
                    
                    foreach (var entry in starEntries)
                    {
                        QualityTierCompat q = entry.Quality;
                        int qEntryCount = entry.Count;
                        if (q > QualityTierCompat.None && qEntryCount > 0)
                        {
                            string qName = QualityCompat.GetQualityName(q);
                            string qColor = ColorUtility.ToHtmlStringRGB(q.GetQualityColor());
                            ServerEvents.Broadcast(Localization.Format(
                                $"<color=#{qColor}>[ItemRoulette:FreeQualityRoll:All:{qEntryCount}:{(int)q}] {{0}} активировал {qName} Выгодную звезду! Всем игрокам начислено +{qEntryCount} круток с качеством {qName}!</color>",
                                $"<color=#{qColor}>[ItemRoulette:FreeQualityRoll:All:{qEntryCount}:{(int)q}] {{0}} activated {q} Sale Star! All players awarded +{qEntryCount} spin(s) with quality {q}!</color>",
                                pName), null);
                        }
                    }
                }
                else
                {
                    ServerEvents.Broadcast(Localization.Format(
                        $"<color=#FFE853>[ItemRoulette:FreeRoll:{pIdentifier}:{regularRolls}] {{0}} открыл сундук!{bonusText} Начислено {regularRolls} бесплатных круток рулетки.</color>",
                        $"<color=#FFE853>[ItemRoulette:FreeRoll:{pIdentifier}:{regularRolls}] {{0}} opened chest!{bonusTextEng} Awarded {regularRolls} free roulette spins.</color>",
                        pName), null);
                    
                    foreach (var entry in starEntries)
                    {
                        QualityTierCompat q = entry.Quality;
                        int qEntryCount = entry.Count;
                        if (q > QualityTierCompat.None && qEntryCount > 0)
                        {
                            string qName = QualityCompat.GetQualityName(q);
                            string qColor = ColorUtility.ToHtmlStringRGB(q.GetQualityColor());
                            ServerEvents.Broadcast(Localization.Format(
                                $"<color=#{qColor}>[ItemRoulette:FreeQualityRoll:{pIdentifier}:{qEntryCount}:{(int)q}] {{0}} активировал {qName} Выгодную звезду! Начислено +{qEntryCount} круток с качеством {qName}.</color>",
                                $"<color=#{qColor}>[ItemRoulette:FreeQualityRoll:{pIdentifier}:{qEntryCount}:{(int)q}] {{0}} activated {q} Sale Star! Awarded +{qEntryCount} spin(s) with quality {q}.</color>",
                                pName), null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves who opened obj in four steps, stopping at the first that yields a
        /// CharacterMaster. It tries a LastInteractors entry for obj, then one for its root, then
        /// the first entry whose object is a parent or child of obj, and finally the nearest
        /// player-controlled body within 25 units. Returns null if every step fails; the handlers
        /// then pass null on to PlayerUtil for the name and identifier.
        /// </summary>
        public static CharacterMaster FindOpenerMaster(GameObject obj)
        {
            if (obj == null) return null;

            Interactor interactor = null;
            if (!DropStateManager.LastInteractors.TryGetValue(obj, out interactor))
            {
                if (obj.transform.root != null && DropStateManager.LastInteractors.TryGetValue(obj.transform.root.gameObject, out Interactor rootInteractor))
                {
                    interactor = rootInteractor;
                }
                else
                {
                    // The scan follows the dictionary's enumeration order, so when several related
                    // entries exist, nothing here determines which one is chosen. Keys whose
                    // objects were destroyed compare equal to null under Unity's operator and are
                    // skipped.
                    foreach (var kvp in DropStateManager.LastInteractors)
                    {
                        if (kvp.Key != null)
                        {
                            if (kvp.Key.transform.IsChildOf(obj.transform) || obj.transform.IsChildOf(kvp.Key.transform))
                            {
                                interactor = kvp.Value;
                                break;
                            }
                        }
                    }
                }
            }

            // An interactor without a CharacterBody, or a body without a master, falls through to
            // the distance search just as a missing entry does.
            CharacterMaster master = interactor?.GetComponent<CharacterBody>()?.master;

            if (master == null)
            {
                // Starts at 25, so only bodies strictly closer than that count. Each closer match
                // shrinks the radius, leaving the nearest one. Distance runs from each body's
                // corePosition to obj's transform position.
                float nearestDist = 25f;
                foreach (CharacterBody pBody in CharacterBody.readOnlyInstancesList)
                {
                    if (pBody != null && pBody.isPlayerControlled && pBody.master != null)
                    {
                        float d = Vector3.Distance(pBody.corePosition, obj.transform.position);
                        if (d < nearestDist)
                        {
                            nearestDist = d;
                            master = pBody.master;
                        }
                    }
                }
            }

            return master;
        }

        public static void HandleShopTerminalOpened(ShopTerminalBehavior self)
        {
        }

        /// <summary>
        /// Routes backpack openings into HandleChestOpened through the backpack's ChestBehavior,
        /// before the game's own Open runs. The instance-ID guard there keeps a second call for the
        /// same chest from paying out again. Without a ChestBehavior on the same object, this hook
        /// rewards nothing and only calls orig.
        /// </summary>
        private static void OnScavBackpackOpen(On.RoR2.ScavBackpackBehavior.orig_Open orig, ScavBackpackBehavior self)
        {
            if (NetworkServer.active && self != null && self.gameObject != null)
            {
                ChestBehavior chest = self.GetComponent<ChestBehavior>();
                if (chest != null)
                {
                    HandleChestOpened(chest);
                }
            }
            orig(self);
        }
    }
}
