/*
 * Keeps item-giving interactables out of a run, or changes what they give, according to the
 * ModConfig switches. It works at three stages. The first removes cards and zeroes category
 * weights while the scene director builds its selections. The second refuses DirectorCore spawn
 * requests. The third destroys instances after a server-side interactable spawn. Drop methods of
 * chests, option chests, shops, roulette chests, scavenger backpacks and chance shrines are
 * wrapped so rewards go through ChestRewardHooks, go straight to the buyer, or are skipped. None
 * of this is active until Init runs, and Cleanup removes exactly what Init added; the _initialized
 * flag makes repeated calls to either harmless.
 */
using System;
using System.Collections.Generic;
using ItemRoulette.Configuration;
using ItemRoulette.Compat;
using ItemRoulette.Core;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace ItemRoulette.Hooks;

public static class SpawnSuppressionHooks
{
    /// <summary>
    /// Stops a second Init from attaching every handler twice, and stops Cleanup from unsubscribing
    /// handlers that were never attached.
    /// </summary>
    private static bool _initialized;

    /// <summary>
    /// Set to true while the original ShopTerminalBehavior.DropPickup runs for a
    /// shop purchase whose item was already granted directly to the buyer.
    /// </summary>
    public static bool IsSuppressingShopDroplet;

    public static void Init()
    {
        if (_initialized) return;

        On.RoR2.SceneDirector.GenerateInteractableCardSelection += OnGenerateInteractableCardSelection;
        SceneDirector.onGenerateInteractableCardSelection += OnEventGenerateInteractableCardSelection;
        On.RoR2.DirectorCore.TrySpawnObject += OnDirectorCoreTrySpawnObject;
        SceneDirector.onSpawnInteractableServer += OnSpawnInteractableServer;
        On.RoR2.ChestBehavior.ItemDrop += OnChestItemDrop;
        On.RoR2.OptionChestBehavior.ItemDrop += OnOptionChestItemDrop;
        On.RoR2.ShopTerminalBehavior.DropPickup += OnShopTerminalDropPickup;
        On.RoR2.RouletteChestController.EjectPickupServer += OnRouletteChestEjectPickupServer;
        On.RoR2.RouletteChestController.Awake += OnRouletteChestAwake;
        On.RoR2.RouletteChestController.Start += OnRouletteChestStart;
        On.RoR2.ScavBackpackBehavior.ItemDrop += OnScavBackpackItemDrop;
        On.RoR2.ShrineChanceBehavior.AddShrineStack += OnShrineChanceAddStack;
        _initialized = true;
    }

    /// <summary>
    /// Unsubscribes the same twelve handlers Init attached and clears the flag, so Init can attach
    /// them again later.
    /// </summary>
    public static void Cleanup()
    {
        if (!_initialized) return;

        On.RoR2.SceneDirector.GenerateInteractableCardSelection -= OnGenerateInteractableCardSelection;
        SceneDirector.onGenerateInteractableCardSelection -= OnEventGenerateInteractableCardSelection;
        On.RoR2.DirectorCore.TrySpawnObject -= OnDirectorCoreTrySpawnObject;
        SceneDirector.onSpawnInteractableServer -= OnSpawnInteractableServer;
        On.RoR2.ChestBehavior.ItemDrop -= OnChestItemDrop;
        On.RoR2.OptionChestBehavior.ItemDrop -= OnOptionChestItemDrop;
        On.RoR2.ShopTerminalBehavior.DropPickup -= OnShopTerminalDropPickup;
        On.RoR2.RouletteChestController.EjectPickupServer -= OnRouletteChestEjectPickupServer;
        On.RoR2.RouletteChestController.Awake -= OnRouletteChestAwake;
        On.RoR2.RouletteChestController.Start -= OnRouletteChestStart;
        On.RoR2.ScavBackpackBehavior.ItemDrop -= OnScavBackpackItemDrop;
        On.RoR2.ShrineChanceBehavior.AddShrineStack -= OnShrineChanceAddStack;

        _initialized = false;
    }

    /// <summary>
    /// Calls the original builder first, then prunes the returned weighted selection in place. It
    /// walks from the last index to 0, so removing choice i never shifts an index that is still to
    /// be visited. For example, with [A, B, C] where A and B are suppressed, it visits C, then
    /// removes B, then removes A.
    /// </summary>
    private static WeightedSelection<DirectorCard> OnGenerateInteractableCardSelection(On.RoR2.SceneDirector.orig_GenerateInteractableCardSelection orig, SceneDirector self)
    {
        WeightedSelection<DirectorCard> result = orig(self);
        if (result != null)
        {
            for (int i = result.Count - 1; i >= 0; i--)
            {
                DirectorCard card = result.GetChoice(i).value;
                if (card != null)
                {
                    // A card without a spawn card yields empty names and a null prefab, so the
                    // classifier calls never receive null strings.
                    string cardName = card.spawnCard != null ? card.spawnCard.name : "";
                    string prefabName = card.spawnCard != null && card.spawnCard.prefab != null ? card.spawnCard.prefab.name : "";
                    if (ShouldSuppressInteractable(cardName, prefabName, card.spawnCard != null ? card.spawnCard.prefab : null))
                    {
                        result.RemoveChoice(i);
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Event handler that filters the DirectorCardCategorySelection at the category level. The
    /// detour above filters the flattened weighted selection instead.
    /// </summary>
    private static void OnEventGenerateInteractableCardSelection(SceneDirector sceneDirector, DirectorCardCategorySelection dccs)
    {
        FilterCategorySelection(dccs);
    }

    /// <summary>
    /// Zeroes the weight of printer and fabricator categories by keyword in the lowercased category
    /// name. It then rebuilds each category's card array with only the cards
    /// ShouldSuppressInteractable keeps. A category can therefore get weight 0 from its name even
    /// when some of its cards survive.
    /// </summary>
    private static void FilterCategorySelection(DirectorCardCategorySelection dccs)
    {
        if (dccs == null || dccs.categories == null) return;
        for (int i = 0; i < dccs.categories.Length; i++)
        {
            // A null category name becomes an empty string, so every keyword check on it simply
            // fails.
            string catName = dccs.categories[i].name?.ToLowerInvariant() ?? "";
            if (ModConfig.DisablePrinters.Value)
            {
                if (catName.Contains("duplicator") || catName.Contains("printer"))
                {
                    dccs.categories[i].selectionWeight = 0f;
                }
            }

            if (ModConfig.DisableFabricators.Value)
            {
                if (catName.Contains("fabricator") || catName.Contains("casino") || catName.Contains("adaptive") || catName.Contains("roulette"))
                {
                    dccs.categories[i].selectionWeight = 0f;
                }
            }

            if (dccs.categories[i].cards != null)
            {
                List<DirectorCard> filtered = new List<DirectorCard>();
                for (int j = 0; j < dccs.categories[i].cards.Length; j++)
                {
                    DirectorCard card = dccs.categories[i].cards[j];
                    if (card == null) continue;
                    string cardName = card.spawnCard != null ? card.spawnCard.name : "";
                    string prefabName = card.spawnCard != null && card.spawnCard.prefab != null ? card.spawnCard.prefab.name : "";
                    if (!ShouldSuppressInteractable(cardName, prefabName, card.spawnCard != null ? card.spawnCard.prefab : null))
                    {
                        filtered.Add(card);
                    }
                }
                // The array is replaced even when nothing was suppressed, and null cards skipped
                // above are dropped from it too.
                dccs.categories[i].cards = filtered.ToArray();
                // A category whose cards were all removed, for example three cards all judged
                // suppressed, gets weight 0 so it cannot be picked with an empty card array.
                if (filtered.Count == 0)
                {
                    dccs.categories[i].selectionWeight = 0f;
                }
            }
        }
    }

    /// <summary>
    /// The first rule that matches returns, so the order decides conflicts. Void chests (when
    /// enabled), lunar interactables other than disabled lunar chests, cauldrons, anything in the
    /// bazaar and allowed quality chests are kept. Equipment multishops, equipment chests and
    /// regular multishops each follow their own switch and stop further checks. Only then do
    /// keyword rules and prefab components apply.
    /// </summary>
    private static bool ShouldSuppressInteractable(string cardName, string prefabName, GameObject prefab)
    {
        if (ModConfig.EnableVoidChests.Value)
        {
            if (InteractableClassifier.IsVoidChestName(cardName) || InteractableClassifier.IsVoidChestName(prefabName)) return false;
        }
        if (InteractableClassifier.IsLunarInteractable(null, cardName) || InteractableClassifier.IsLunarInteractable(null, prefabName))
        {
            // A lunar interactable that is not a lunar chest returns false here, so later keyword
            // rules such as "chance" or "terminal" can never remove it.
            return (InteractableClassifier.IsLunarChestName(cardName) || InteractableClassifier.IsLunarChestName(prefabName)) && !ModConfig.EnableLunarChests.Value;
        }
        if (InteractableClassifier.IsCauldronInteractable(null, cardName) || InteractableClassifier.IsCauldronInteractable(null, prefabName)) return false;
        // Comes after the lunar check, so a disabled lunar chest is still removed in the bazaar
        // while every later rule is skipped there.
        if (InteractableClassifier.IsBazaarScene()) return false;
        // When Quality is not loaded or not allowed, quality chest names fall through to
        // IsSuppressedCardOrPrefab, which suppresses them.
        if (QualityCompat.IsQualityLoaded && ModConfig.AllowQualityChestSpawns.Value)
        {
            if (InteractableClassifier.IsQualityChestName(cardName) || InteractableClassifier.IsQualityChestName(prefabName)) return false;
        }
        if (InteractableClassifier.IsEquipmentMultishop(cardName) || InteractableClassifier.IsEquipmentMultishop(prefabName))
        {
            return ModConfig.DisableEquipmentMultishops.Value;
        }
        if (InteractableClassifier.IsEquipmentChest(cardName) || InteractableClassifier.IsEquipmentChest(prefabName))
        {
            return ModConfig.DisableEquipmentChests.Value;
        }
        if (InteractableClassifier.IsRegularMultishop(cardName) || InteractableClassifier.IsRegularMultishop(prefabName))
        {
            return ModConfig.DisableMultishops.Value;
        }
        // Name-based rules; a match on either the card name or the prefab name is enough to
        // suppress.
        if (IsSuppressedCardOrPrefab(cardName) || IsSuppressedCardOrPrefab(prefabName)) return true;
        // Component fallback for prefabs whose names matched none of the classifier or keyword
        // rules above.
        if (prefab != null)
        {
            if (ModConfig.DisableFabricators.Value && prefab.GetComponent<RouletteChestController>() != null) return true;
            if (prefab.GetComponent<ShopTerminalBehavior>() != null)
            {
                if (InteractableClassifier.IsEquipmentMultishop(cardName) || InteractableClassifier.IsEquipmentMultishop(prefabName) || InteractableClassifier.IsEquipmentMultishop(prefab.name))
                {
                    return ModConfig.DisableEquipmentMultishops.Value;
                }
                return ModConfig.DisableMultishops.Value;
            }
            // Chests not recognised as equipment chests are suppressed only when
            // DisableChestSpawns is on; otherwise control reaches the final return false.
            if (prefab.GetComponent<ChestBehavior>() != null)
            {
                if (InteractableClassifier.IsEquipmentChest(cardName) || InteractableClassifier.IsEquipmentChest(prefabName) || InteractableClassifier.IsEquipmentChest(prefab.name))
                {
                    return ModConfig.DisableEquipmentChests.Value;
                }
                else if (ModConfig.DisableChestSpawns.Value)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Name-only rules on the lowercased name, and a blank name never suppresses. Unlike
    /// ShouldSuppressInteractable, a quality chest name here returns true unless Quality is loaded
    /// and allowed. Suppose a hypothetical name "SmallChest" matches no classifier category and
    /// DisableChestSpawns is on: "smallchest" contains "chest", so it returns true.
    /// </summary>
    private static bool IsSuppressedCardOrPrefab(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        string lower = name.ToLowerInvariant();

        if (ModConfig.EnableVoidChests.Value)
        {
            if (InteractableClassifier.IsVoidChestName(lower)) return false;
        }
        if (InteractableClassifier.IsLunarInteractable(null, lower))
        {
            return InteractableClassifier.IsLunarChestName(lower) && !ModConfig.EnableLunarChests.Value;
        }
        if (InteractableClassifier.IsCauldronInteractable(null, lower)) return false;
        if (InteractableClassifier.IsEquipmentMultishop(lower)) return ModConfig.DisableEquipmentMultishops.Value;
        if (InteractableClassifier.IsEquipmentChest(lower)) return ModConfig.DisableEquipmentChests.Value;
        if (InteractableClassifier.IsRegularMultishop(lower)) return ModConfig.DisableMultishops.Value;
        if (InteractableClassifier.IsQualityChestName(lower))
        {
            if (QualityCompat.IsQualityLoaded && ModConfig.AllowQualityChestSpawns.Value) return false;
            return true;
        }
        if (ModConfig.DisableFabricators.Value)
        {
            // Fabricator keywords are substring matches, so any name containing "roulette" or
            // "adaptive" is also removed while DisableFabricators is on.
            if (lower.Contains("fabricator") || lower.Contains("casinochest") || lower.Contains("casino") || lower.Contains("adaptive") || lower.Contains("roulette"))
            {
                return true;
            }
        }
        // Any remaining name containing "chest" is treated as a regular chest; equipment chests
        // have already returned at 203.
        if (ModConfig.DisableChestSpawns.Value && !InteractableClassifier.IsEquipmentChest(lower) && lower.Contains("chest"))
        {
            return true;
        }
        // With DisableMultishops on, any name containing "triple", "multishop" or "terminal" is
        // removed, unless it was classified as an equipment multishop.
        if (ModConfig.DisableMultishops.Value && !InteractableClassifier.IsEquipmentMultishop(lower))
        {
            if (lower.Contains("triple") || lower.Contains("multishop") || lower.Contains("terminal"))return true;
        }
        if (ModConfig.DisablePrinters.Value)
        {
            if (lower.Contains("duplicator") || lower.Contains("printer")) return true;
        }
        // Removes chance shrines from spawning by name; OnShrineChanceAddStack separately blocks
        // use of any that still exist.
        if (ModConfig.DisableChanceShrines.Value)
        {
            if (lower.Contains("chance") || lower.Contains("gamble")) return true;
        }
        return false;
    }

    /// <summary>
    /// Final gate before the director instantiates anything. Returning null without calling orig
    /// means the object is never created, and the caller sees a failed spawn. Every request
    /// carrying a spawn card goes through the same test.
    /// </summary>
    private static GameObject OnDirectorCoreTrySpawnObject(On.RoR2.DirectorCore.orig_TrySpawnObject orig, DirectorCore self, DirectorSpawnRequest directorSpawnRequest)
    {
        if (directorSpawnRequest?.spawnCard != null)
        {
            string cardName = directorSpawnRequest.spawnCard.name ?? "";
            string prefabName = directorSpawnRequest.spawnCard.prefab != null ? directorSpawnRequest.spawnCard.prefab.name : "";
            if (ShouldSuppressInteractable(cardName, prefabName, directorSpawnRequest.spawnCard.prefab))
            {
                return null;
            }
        }
        return orig(self, directorSpawnRequest);
    }

    /// <summary>
    /// Server-side check on the actual spawned instance, using its object name and components, that
    /// destroys it when disabled. This catches instances whose cards passed the earlier filters.
    /// </summary>
    private static void OnSpawnInteractableServer(SceneDirector sceneDirector, GameObject spawnedObject, DirectorCard card)
    {
        if (spawnedObject == null) return;
        string objName = spawnedObject.name ?? "";
        // Runs before the exemption block below, so a disabled lunar chest is destroyed even in
        // the bazaar, where everything else is kept.
        if (InteractableClassifier.IsLunarChestName(objName) && !ModConfig.EnableLunarChests.Value)
        {
            DestroySpawned(spawnedObject);
            return;
        }
        bool isVoidChest = ModConfig.EnableVoidChests.Value && InteractableClassifier.IsVoidChestName(objName);
        bool isLunarInteractable = InteractableClassifier.IsLunarInteractable(spawnedObject, objName);
        bool isCauldronInteractable = InteractableClassifier.IsCauldronInteractable(spawnedObject, objName);
        bool isBazaarScene = InteractableClassifier.IsBazaarScene();
        bool isQualityChestName = QualityCompat.IsQualityLoaded && ModConfig.AllowQualityChestSpawns.Value && InteractableClassifier.IsQualityChestName(objName);

        // Any one exemption keeps the object untouched, including every object in the bazaar.
        if (isVoidChest || isLunarInteractable || isCauldronInteractable || isBazaarScene || isQualityChestName) return;

        // Besides the RouletteChestController component, only three name keywords are checked
        // here; "adaptive" and "roulette" names are caught only through the component.
        if (ModConfig.DisableFabricators.Value)
        {
            if (spawnedObject.GetComponent<RouletteChestController>() != null ||
                objName.IndexOf("fabricator", StringComparison.OrdinalIgnoreCase) >= 0 ||
                objName.IndexOf("casinochest", StringComparison.OrdinalIgnoreCase) >= 0 ||
                objName.IndexOf("casino", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                DestroySpawned(spawnedObject);
                return;
            }
        }
        // Each classified category returns whether or not it destroyed the object, so later
        // component checks never see it.
        if (InteractableClassifier.IsEquipmentMultishop(objName))
        {
            if (ModConfig.DisableEquipmentMultishops.Value)
            {
                DestroySpawned(spawnedObject);
            }
            return;
        }
        if (InteractableClassifier.IsQualityChestName(objName))
        {
            if (!QualityCompat.IsQualityLoaded || !ModConfig.AllowQualityChestSpawns.Value)
            {
                DestroySpawned(spawnedObject);
            }
            return;
        }
        if (InteractableClassifier.IsEquipmentChest(objName))
        {
            if (ModConfig.DisableEquipmentChests.Value)
            {
                DestroySpawned(spawnedObject);
            }
            return;
        }
        if (InteractableClassifier.IsRegularMultishop(objName))
        {
            if (ModConfig.DisableMultishops.Value)
            {
                DestroySpawned(spawnedObject);
            }
            return;
        }
        // Chests the classifier did not name as a known category follow DisableChestSpawns.
        if (spawnedObject.GetComponent<ChestBehavior>() != null)
        {
            if (InteractableClassifier.IsEquipmentChest(objName))
            {
                if (ModConfig.DisableEquipmentChests.Value)
                {
                    DestroySpawned(spawnedObject);
                    return;
                }
            }
            else if (ModConfig.DisableChestSpawns.Value)
            {
                DestroySpawned(spawnedObject);
            }
            return;
        }
        // Shop terminals the classifier did not name as a known category follow DisableMultishops.
        if (spawnedObject.GetComponent<ShopTerminalBehavior>() != null)
        {
            if (InteractableClassifier.IsEquipmentMultishop(objName))
            {
                if (ModConfig.DisableEquipmentMultishops.Value)
                {
                    DestroySpawned(spawnedObject);
                    return;
                }
            }
            else if (ModConfig.DisableMultishops.Value)
            {
                DestroySpawned(spawnedObject);
            }
            return;
        }
    }

    /// <summary>
    /// Deactivates first, so the object stops rendering and interacting at once even though Unity
    /// destroys objects at the end of the frame. On the server, NetworkServer.Destroy also removes
    /// the object from clients; otherwise only the local copy is destroyed.
    /// </summary>
    private static void DestroySpawned(GameObject obj)
    {
        obj.SetActive(false);
        if (NetworkServer.active)
        {
            NetworkServer.Destroy(obj);
        }
        else
        {
            UnityEngine.Object.Destroy(obj);
        }
    }

    /// <summary>
    /// On clients, in the bazaar, and for lunar interactables other than lunar chests, the original
    /// drop runs unchanged. Otherwise ChestRewardHooks.HandleChestOpened runs first, then the
    /// vanilla drop runs only if drops are enabled and the chest is not a lunar chest.
    /// </summary>
    private static void OnChestItemDrop(On.RoR2.ChestBehavior.orig_ItemDrop orig, ChestBehavior self)
    {
        if (!NetworkServer.active)
        {
            orig(self);
            return;
        }

        if (self != null && self.gameObject != null)
        {
            if (InteractableClassifier.IsLunarInteractable(self.gameObject, self.gameObject.name) &&
                !InteractableClassifier.IsLunarChestName(self.gameObject.name))
            {
                orig(self);
                return;
            }
            if (InteractableClassifier.IsBazaarScene())
            {
                orig(self);
                return;
            }
        }

        // Exceptions from reward handling are logged and swallowed so the drop decision below
        // still runs.
        try { if (self != null) ChestRewardHooks.HandleChestOpened(self); }
        catch (Exception e) { Debug.LogWarning($"[ItemRoulette] Exception in HandleChestOpened: {e}"); }

        // Lunar chests never produce their vanilla drop on this path, whatever DisableChestDrops
        // is set to.
        if (ModConfig.DisableChestDrops.Value ||
            (self != null && self.gameObject != null && InteractableClassifier.IsLunarChestName(self.gameObject.name)))
        {
            return;
        }

        orig(self);
    }

    /// <summary>
    /// Follows the same flow as OnChestItemDrop, but uses the option-chest reward handler.
    /// </summary>
    private static void OnOptionChestItemDrop(On.RoR2.OptionChestBehavior.orig_ItemDrop orig, OptionChestBehavior self)
    {
        if (!NetworkServer.active)
        {
            orig(self);
            return;
        }

        if (self != null && self.gameObject != null)
        {
            if (InteractableClassifier.IsLunarInteractable(self.gameObject, self.gameObject.name) &&
                !InteractableClassifier.IsLunarChestName(self.gameObject.name))
            {
                orig(self);
                return;
            }
            if (InteractableClassifier.IsBazaarScene())
            {
                orig(self);
                return;
            }
        }

        try { if (self != null) ChestRewardHooks.HandleOptionChestOpened(self); }
        catch (Exception e) { Debug.LogWarning($"[ItemRoulette] Exception in HandleOptionChestOpened: {e}"); }

        if (ModConfig.DisableChestDrops.Value ||
            (self != null && self.gameObject != null && InteractableClassifier.IsLunarChestName(self.gameObject.name)))
        {
            // Runs only when the vanilla drop is skipped; when orig runs, the generated pickups
            // are left for it to use.
            if (self != null) ChestRewardHooks.ClearOptionChestGeneratedPickups(self);
            return;
        }

        orig(self);
    }

    /// <summary>
    /// Outside the bazaar and the lunar and cauldron exceptions, puts the purchased pickup straight
    /// into the opener's inventory and announces it. It still calls orig, with
    /// IsSuppressingShopDroplet true for that call. If there is no opener, no pickup, or the pickup
    /// is neither an item nor equipment, granted stays false and orig runs normally, so the usual
    /// drop happens.
    /// </summary>
    private static void OnShopTerminalDropPickup(On.RoR2.ShopTerminalBehavior.orig_DropPickup orig, ShopTerminalBehavior self)
    {
        if (!NetworkServer.active)
        {
            orig(self);
            return;
        }

        if (self != null && self.gameObject != null)
        {
            if (InteractableClassifier.IsBazaarScene())
            {
                orig(self);
                return;
            }
            if (InteractableClassifier.IsLunarInteractable(self.gameObject, self.gameObject.name))
            {
                orig(self);
                return;
            }
            if (InteractableClassifier.IsCauldronInteractable(self.gameObject, self.gameObject.name))
            {
                orig(self);
                return;
            }
        }

        // Grant the purchased item directly to the opener.
        CharacterMaster opener = self != null && self.gameObject != null
            ? ChestRewardHooks.FindOpenerMaster(self.gameObject)
            : null;
        // Guards against PickupIndex.none, so GetPickupDef is only asked for a real pickup.
        PickupIndex pickupIdx = self != null ? self.CurrentPickupIndex() : PickupIndex.none;
        var def = pickupIdx != PickupIndex.none ? PickupCatalog.GetPickupDef(pickupIdx) : null;
        bool granted = false;

        if (opener != null && opener.inventory != null && def != null)
        {
            if (def.itemIndex != ItemIndex.None)
            {
                // Each purchase adds exactly one permanent stack of the item.
                opener.inventory.GiveItemPermanent(def.itemIndex, 1);
                // The notification is pushed only when the opener is the local master; any failure
                // is ignored because the item is already granted.
                if (NetworkHelper.IsLocalMaster(opener))
                {
                    try
                    {
                        CharacterMasterNotificationQueue.PushPickupNotification(opener, new UniquePickup { pickupIndex = pickupIdx });
                    }
                    catch { }
                }
                granted = true;
            }
            else if (def.equipmentIndex != EquipmentIndex.None)
            {
                // Equipment is handed to RouletteManager rather than placed in the inventory here.
                RouletteManager.ExecuteGrantEquipmentServer(opener, def.equipmentIndex);
                granted = true;
            }

            if (granted)
            {
                string playerName = PlayerUtil.GetMasterDisplayName(opener);
                // The display name falls back from the localized token, to internalName, to
                // "Item".
                string itemName = def.nameToken != null ? Language.GetString(def.nameToken) : def.internalName ?? "Item";
                // The doubled braces produce literal {0} and {1} placeholders, which
                // Localization.Format fills with the player and item names.
                ServerEvents.Broadcast(
                    Localization.Format(
                        $"<color=#4ADE80>[ItemRoulette] {{0}} приобрёл в магазине: {{1}}!</color>",
                        $"<color=#4ADE80>[ItemRoulette] {{0}} purchased from shop: {{1}}!</color>",
                        playerName, itemName), null);
                // Runs only after a successful grant, so star updates are tied to an actual
                // purchase.
                RouletteManager.GetServerState(opener).UpdateStarsIfPending(opener);
            }
        }

        if (granted)
        {
            IsSuppressingShopDroplet = true;
            // The finally block resets the flag even if orig throws, so later drops are never
            // treated as suppressed.
            try { orig(self); } finally { IsSuppressingShopDroplet = false; }
            return;
        }

        orig(self);
    }

    /// <summary>
    /// When chest drops or fabricators are disabled, nothing is ejected and no reward is
    /// redirected.
    /// </summary>
    private static void OnRouletteChestEjectPickupServer(On.RoR2.RouletteChestController.orig_EjectPickupServer orig, RouletteChestController self, UniquePickup pickup)
    {
        if (ModConfig.DisableChestDrops.Value || ModConfig.DisableFabricators.Value)
        {
            return;
        }
        orig(self, pickup);
    }

    /// <summary>
    /// After the original Awake, a fabricator is deactivated when fabricators are disabled; it is
    /// network-destroyed only on the server, and clients just deactivate it.
    /// </summary>
    private static void OnRouletteChestAwake(On.RoR2.RouletteChestController.orig_Awake orig, RouletteChestController self)
    {
        orig(self);
        if (ModConfig.DisableFabricators.Value && self != null && self.gameObject != null)
        {
            self.gameObject.SetActive(false);
            if (NetworkServer.active)
            {
                NetworkServer.Destroy(self.gameObject);
            }
        }
    }

    /// <summary>
    /// Repeats the Awake check after Start, using the same rule for deactivation and server-only
    /// destruction.
    /// </summary>
    private static void OnRouletteChestStart(On.RoR2.RouletteChestController.orig_Start orig, RouletteChestController self)
    {
        orig(self);
        if (ModConfig.DisableFabricators.Value && self != null && self.gameObject != null)
        {
            self.gameObject.SetActive(false);
            if (NetworkServer.active)
            {
                NetworkServer.Destroy(self.gameObject);
            }
        }
    }

    /// <summary>
    /// Unlike chests, a backpack with drops disabled gives nothing at all, because no reward
    /// handler is called.
    /// </summary>
    private static void OnScavBackpackItemDrop(On.RoR2.ScavBackpackBehavior.orig_ItemDrop orig, ScavBackpackBehavior self)
    {
        if (ModConfig.DisableChestDrops.Value)
        {
            return;
        }
        orig(self);
    }

    /// <summary>
    /// When chance shrines are disabled, the shrine's stack logic never runs for this activation.
    /// </summary>
    private static void OnShrineChanceAddStack(On.RoR2.ShrineChanceBehavior.orig_AddShrineStack orig, ShrineChanceBehavior self, Interactor activator)
    {
        if (ModConfig.DisableChanceShrines.Value)
        {
            return;
        }
        orig(self, activator);
    }

}
