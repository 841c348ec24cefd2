// Stand-in for the game's interaction and purchase (Interactor, PurchaseInteraction, CostTypeIndex):
// a body's Interactor interacts with an object's PurchaseInteraction, which takes the cost from the
// opener (gold, lunar coins, health or items) and then runs the object's purchase action.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum CostTypeIndex
    {
        None, Money, PercentHealth, LunarCoin, WhiteItem, GreenItem, RedItem, BossItem, LunarItemOrEquipment, SoulCost,
    }

    public class Interactor : MonoBehaviour
    {
        public void PerformInteraction(GameObject interactableObject) =>
            On.RoR2.Interactor.Chain_PerformInteraction(static (self, target) =>
            {
                if (target == null) return;
                // Only a PurchaseInteraction on the target is handled here, whereas the game's
                // Interactor works through any component that implements IInteractable and checks
                // its interactability first.
                var purchase = target.GetComponent<PurchaseInteraction>();
                if (purchase != null) purchase.OnInteractionBegin(self);
            })(this, interactableObject);
    }

    public class PurchaseInteraction : MonoBehaviour
    {
        public string displayNameToken;
        public string contextToken;
        public CostTypeIndex costType;
        public int cost;
        public bool available = true;
        public bool saleStarCompatible;
        /// <summary>What the object does once paid (open the chest, drop the shop's pickup, …).</summary>
        public Action<Interactor> onPurchase;

        private static CharacterMaster MasterOf(Interactor activator) => activator != null ? activator.GetComponent<CharacterBody>()?.master : null;

        private static ItemTier? ItemCostTier(CostTypeIndex c) =>
            c == CostTypeIndex.WhiteItem ? ItemTier.Tier1 : c == CostTypeIndex.GreenItem ? ItemTier.Tier2 : c == CostTypeIndex.RedItem ? ItemTier.Tier3
            : c == CostTypeIndex.BossItem ? ItemTier.Boss : c == CostTypeIndex.LunarItemOrEquipment ? ItemTier.Lunar : (ItemTier?)null;

        /// <summary>Items of the tier the cost takes, in the order they were acquired (permanent copies only).</summary>
        private static ItemIndex[] PayableItems(Inventory inv, ItemTier tier) =>
            inv.itemAcquisitionOrder.Where(i => ItemCatalog.GetItemDef(i) is ItemDef d && d.tier == tier && d.canRemove && inv.GetItemCountPermanent(i) > 0).ToArray();

        public bool CanBeAffordedByInteractor(Interactor activator)
        {
            var master = MasterOf(activator);
            if (master == null) return false;
            switch (costType)
            {
                case CostTypeIndex.None: return true;
                case CostTypeIndex.Money: return master.money >= cost;
                case CostTypeIndex.LunarCoin: return (master.playerCharacterMasterController?.networkUser?.lunarCoins ?? 0) >= cost;
                case CostTypeIndex.PercentHealth: case CostTypeIndex.SoulCost: return master.GetBody()?.healthComponent?.alive ?? false;
                default:
                    var inv = master.inventory;
                    return inv != null && PayableItems(inv, ItemCostTier(costType).Value).Sum(i => inv.GetItemCountPermanent(i)) >= cost;
            }
        }

        private void Pay(CharacterMaster master)
        {
            switch (costType)
            {
                case CostTypeIndex.Money: master.money -= (uint)cost; break;
                case CostTypeIndex.LunarCoin: master.playerCharacterMasterController.networkUser.DeductLunarCoins((uint)cost); break;
                case CostTypeIndex.PercentHealth: case CostTypeIndex.SoulCost:
                    var hc = master.GetBody().healthComponent;
                    hc.health = Mathf.Max(1f, hc.health - hc.fullHealth * cost / 100f);
                    break;
                case CostTypeIndex.None: break;
                default:
                    // Items are spent in acquisition order here, whereas the game spends scrap
                    // before other items of the tier.
                    int left = cost;
                    foreach (var i in PayableItems(master.inventory, ItemCostTier(costType).Value))
                    {
                        int n = Math.Min(left, master.inventory.GetItemCountPermanent(i));
                        master.inventory.RemoveItemPermanent(i, n);
                        if ((left -= n) == 0) break;
                    }
                    break;
            }
        }

        public void OnInteractionBegin(Interactor activator) =>
            On.RoR2.PurchaseInteraction.Chain_OnInteractionBegin(static (self, who) =>
            {
                if (!NetworkServer.active || !self.available || !self.CanBeAffordedByInteractor(who))
                {
                    StandIn.Interactables.Record($"{self.gameObject.name}: refused ({(self.available ? "cannot pay" : "not available")})");
                    return;
                }
                self.Pay(MasterOf(who));
                // Every paid purchase makes the object unavailable here, whereas in the game
                // repeatable objects such as shrines of chance stay available and the object's own
                // purchase handlers decide.
                self.available = false;
                StandIn.Interactables.Record($"{self.gameObject.name}: paid {self.cost} {self.costType}");
                self.onPurchase?.Invoke(who);
            })(this, activator);
    }
}
