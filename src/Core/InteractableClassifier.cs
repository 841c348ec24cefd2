/*
 * Classifies interactables into families (Void cradles, Void Potentials, equipment, quality,
 * regular multishops, lunar, cauldron-style) using checks ordered from the most specific to the
 * most general. Methods that take a GameObject look first at its components and at the cost type
 * and tokens of its PurchaseInteraction. When those don't decide, they fall back to lowercase
 * substring tests on the explicit name, or else on the object's name. Name-only methods call each
 * other to rule out more specific families before matching broader words. No state is kept, so
 * calls can come in any order.
 */
using System;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ItemRoulette.Core
{
    // Centralizes interactable classification so void chests, cradles, cauldrons,
    // printers, lunar pods/shops, and equipment multishops can be told apart from
    // regular chests.
    public static class InteractableClassifier
    {
        // Checks whether an interactable is a Void chest/cradle, by component type,
        // purchase tokens, cost type or object name.
        public static bool IsVoidCradle(GameObject obj, string name = null)
        {
            if (obj != null)
            {
                // Matches every component by type name rather than by type reference, so a cradle
                // script is found by the text of its class name alone.
                var comps = obj.GetComponents<Component>();
                foreach (var component in comps)
                {
                    // Null entries are skipped before GetType is called on them.
                    if (component == null) continue;
                    var typeName = component.GetType().Name;
                    if (typeName.IndexOf("FruityCradle", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }

                // Looks on the object first and then up its parents, so a child object of the
                // interactable still reaches its purchase data.
                var purchaseInteraction = obj.GetComponent<PurchaseInteraction>()
                                         ?? obj.GetComponentInParent<PurchaseInteraction>();
                if (purchaseInteraction != null)
                {
                    // Null tokens become empty strings so Contains cannot throw, and uppercasing
                    // makes the match ignore case.
                    string displayToken = (purchaseInteraction.displayNameToken ?? "").ToUpperInvariant();
                    string contextToken = (purchaseInteraction.contextToken ?? "").ToUpperInvariant();
                    if (displayToken.Contains("VOID_CHEST")
                        || displayToken.Contains("CRADLE")
                        || contextToken.Contains("VOID_CHEST")
                        || contextToken.Contains("CRADLE"))
                        return true;
                    // Any interactable that charges a percentage of health counts as a cradle
                    // here, whatever its name.
                    if (purchaseInteraction.costType == CostTypeIndex.PercentHealth)
                        return true;

                    // Also matches cost types by their enum name, so any value whose name contains
                    // "soul" or "health" qualifies.
                    string costType = purchaseInteraction.costType.ToString().ToLowerInvariant();
                    if (costType.Contains("soul") || costType.Contains("health"))
                        return true;
                }
            }

            // An explicit name takes priority over the object's name; when both are null or
            // whitespace the method returns false.
            string source = (name ?? obj?.name ?? "").ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(source)) return false;

            // Any name containing "cradle" or "fruity" is a cradle.
            if (source.Contains("cradle") || source.Contains("fruitycradle") || source.Contains("fruity"))
                return true;

            // "voidchest" names count only without the Potential markers, which IsVoidPotential
            // claims instead; e.g. "voidchest" gives true here but "voidchesttriple" gives false.
            if (source.Contains("voidchest")
                && !source.Contains("potential")
                && !source.Contains("option")
                && !source.Contains("triple"))
                return true;

            return false;
        }

        // Checks whether an interactable is a Void Potential / option chest.
        // Cradles never count as Void Potentials.
        public static bool IsVoidPotential(GameObject obj, string name = null)
        {
            // The cradle test runs first, so "optioncradle" is a cradle and not a Potential even
            // though it contains "option".
            if (IsVoidCradle(obj, name))
                return false;

            string source = (name ?? obj?.name ?? "").ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(source)) return false;

            // Name markers are checked before any component lookup.
            if (source.Contains("potential") || source.Contains("option") || source.Contains("triple"))
                return true;

            if (obj != null)
            {
                // An OptionChestBehavior on the object or a parent also marks a Potential when the
                // name carries no marker.
                var optionBehavior = obj.GetComponent<OptionChestBehavior>()
                                   ?? obj.GetComponentInParent<OptionChestBehavior>();
                if (optionBehavior != null)
                    return true;
            }

            return false;
        }

        // True for any Void chest family interactable (Void chest/barrel/triple, cradle).
        public static bool IsVoidChestName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            string lower = name.ToLowerInvariant();
            // Because "void" alone matches, any name containing it belongs to this family, e.g.
            // "voidbarrel"; "cradle" and "potential" match even without "void".
            return lower.Contains("voidchest")
                || lower.Contains("voidcradle")
                || lower.Contains("voidtriple")
                || lower.Contains("void")
                || lower.Contains("cradle")
                || lower.Contains("optionchest")
                || lower.Contains("fruitycradle")
                || lower.Contains("potential");
        }

        // Normalized checks for Equipment multishops (terminals/computers) and
        // equipment chest variants.
        public static bool IsEquipmentMultishop(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            string lower = name.ToLowerInvariant();
            // "tripleshopequipment" matches directly; otherwise "equipment" must appear with a
            // shop word, e.g. "equipmentterminal" gives true and "equipmentbarrel" gives false.
            return lower.Contains("tripleshopequipment")
                || (lower.Contains("equipment") && (lower.Contains("multishop") || lower.Contains("triple") || lower.Contains("terminal")));
        }

        public static bool IsQualityEquipmentChest(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            string lower = name.ToLowerInvariant();
            // "quality" together with "equipment" anywhere in the name qualifies, e.g.
            // "equipmentbarrelquality" gives true.
            return lower.Contains("qualityequipment")
                || (lower.Contains("quality") && (lower.Contains("equipmentbarrel") || lower.Contains("equipbarrel") || lower.Contains("equipment")));
        }

        public static bool IsEquipmentChest(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            string lower = name.ToLowerInvariant();
            // Multishop and quality variants are excluded first, so only plain names such as
            // "equipmentbarrel" return true, while "equipmentmultishop" returns false.
            if (IsEquipmentMultishop(lower)) return false;
            if (IsQualityEquipmentChest(lower)) return false;
            return lower.Contains("equipmentbarrel") || lower.Contains("equipbarrel") || lower.Contains("equipment");
        }

        // Regular multishops exclude equipment, void and lunar variants.
        // Direct identification by object name, no scene-wide scanning.
        public static bool IsRegularMultishop(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            string lower = name.ToLowerInvariant();
            // Exclusions run before the shop match; since any "void" name is in the Void family,
            // "voidtripleshop" returns false.
            if (IsEquipmentMultishop(lower)) return false;
            if (IsVoidChestName(lower)) return false;
            // With a null object only the name is tested, so names with "lunarshop" or "bazaar"
            // are excluded.
            if (IsLunarInteractable(null, lower)) return false;
            // "triple" alone is enough once the exclusions pass, e.g. "tripleshop" gives true.
            return lower.Contains("multishop")
                || lower.Contains("tripleshop")
                || lower.Contains("triple")
                || lower.Contains("shoplevel1")
                || lower.Contains("shoplevel2");
        }

        public static bool IsEquipmentChestName(string name)
        {
            // True for any of the three equipment kinds.
            return IsEquipmentChest(name) || IsEquipmentMultishop(name) || IsQualityEquipmentChest(name);
        }

        public static bool IsQualityChestName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            string lower = name.ToLowerInvariant();
            // Covers regular quality chests and quality equipment chests.
            return lower.Contains("qualitychest") || IsQualityEquipmentChest(lower);
        }

        // Bazaar detection by active scene name or the current scene definition.
        public static bool IsBazaarScene()
        {
            // Any exception from the scene or catalog lookups is swallowed, and the method then
            // reports that this is not the bazaar.
            try
            {
                string sceneString = SceneManager.GetActiveScene().name;
                if (sceneString.IndexOf("bazaar", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                // Falls back to the scene definition's base name when the active Unity scene name
                // lacks "bazaar".
                var current = SceneCatalog.GetSceneDefForCurrentScene();
                if (current != null && current.baseSceneName.IndexOf("bazaar", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            catch
            {
            }
            return false;
        }

        public static bool IsLunarChestName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            string lower = name.ToLowerInvariant();
            // Only chest and pod names count here; unlike IsLunarInteractable, "lunarshop" and
            // "bazaar" names don't match.
            return lower.Contains("lunarchest") || lower.Contains("lunarpod");
        }

        public static bool IsLunarInteractable(GameObject obj, string name = null)
        {
            if (obj != null)
            {
                var ppi = obj.GetComponent<PurchaseInteraction>() ?? obj.GetComponentInParent<PurchaseInteraction>();
                if (ppi != null)
                {
                    // A lunar-coin cost decides at once; after that, the uppercased tokens are
                    // checked for "LUNAR".
                    if (ppi.costType == CostTypeIndex.LunarCoin)
                        return true;
                    string displayToken = (ppi.displayNameToken ?? "").ToUpperInvariant();
                    string contextToken = (ppi.contextToken ?? "").ToUpperInvariant();
                    if (displayToken.Contains("LUNAR") || contextToken.Contains("LUNAR"))
                        return true;
                }
            }

            // The name fallback also counts anything containing "bazaar", so any object named that
            // way is treated as lunar.
            string source = (name ?? obj?.name ?? "").ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(source)) return false;
            return source.Contains("lunarchest")
                || source.Contains("lunarpod")
                || source.Contains("lunarshop")
                || source.Contains("bazaar");
        }

        public static bool IsCauldronInteractable(GameObject obj, string name = null)
        {
            if (obj != null)
            {
                var ppi = obj.GetComponent<PurchaseInteraction>() ?? obj.GetComponentInParent<PurchaseInteraction>();
                if (ppi != null)
                {
                    // Costs paid in white, green, red or boss items mark a cauldron-style
                    // interactable.
                    if (ppi.costType == CostTypeIndex.WhiteItem
                        || ppi.costType == CostTypeIndex.GreenItem
                        || ppi.costType == CostTypeIndex.RedItem
                        || ppi.costType == CostTypeIndex.BossItem)
                        return true;
                    // The enum-name fallback accepts any cost type whose name contains "item" or
                    // "scrap".
                    string c = ppi.costType.ToString().ToLowerInvariant();
                    if (c.Contains("item") || c.Contains("scrap"))
                        return true;
                }
            }

            string source = (name ?? obj?.name ?? "").ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(source)) return false;
            // The name fallback also covers scrappers, printers and duplicators, not only
            // cauldrons.
            return source.Contains("cauldron")
                || source.Contains("soup")
                || source.Contains("scrapper")
                || source.Contains("cleanse")
                || source.Contains("duplicator")
                || source.Contains("printer");
        }
    }
}
