/*
 * Tests the decision step that some spins end in: the won entry waits in PendingVoidEntry with
 * InVoidDecision set until the player takes, rerolls or declines it. StartDecisionRun turns chaos
 * off and funds player 1. PaidPoolOnly narrows the paid pool to void or lunar. SpinToDecision
 * presses the spin key and waits for the decision to open. Take, reroll and decline are driven by
 * the B, R and C keys or by clicking the on-screen buttons. The tests check inventories, lunar
 * coin balances, reroll counters, void curse stacks and maximum health. A lunar decision still
 * open when the stage ends becomes a free lunar spin.
 */
using System.Linq;
using ItemRoulette.Configuration;
using ItemRoulette.Core;
using RoR2;
using StandIn;
using Xunit;

namespace ItemRoulette.Tests
{
    public class DecisionTests
    {
        /// <summary>
        /// players sets how many players join; only player 1 is funded, as the spins here are
        /// started by player 1.
        /// </summary>
        private static Host.HostSession StartDecisionRun(int players = 1)
        {
            var host = TestSupport.StartRun(players);
            ModConfig.EnableChaosSystem.Value = false;
            host.Execute("money 1 1000");
            return host;
        }

        /// <summary>The paid spin draws from one tier only (tier weights of the config).</summary>
        private static void PaidPoolOnly(RouletteTierType tier)
        {
            // Both include flags are assigned on each call, so a flag left on by an earlier call
            // cannot mix a second tier into the pool.
            ModConfig.WeightCommon.Value = ModConfig.WeightUncommon.Value = ModConfig.WeightLegendary.Value = ModConfig.WeightBoss.Value = 0f;
            ModConfig.IncludeVoid.Value = tier == RouletteTierType.Void;
            ModConfig.IncludeLunar.Value = tier == RouletteTierType.Lunar;
        }

        private static void SpinToDecision(Host.HostSession host)
        {
            // The wait lets the spin run out; the assertion fails the test if the win was given
            // directly instead of opening a decision.
            host.Execute("key B");
            host.Execute("wait 6");
            Assert.True(TestSupport.State().InVoidDecision);
        }

        /// <summary>
        /// Reads player n's lunar coins through its network user; the value is unsigned, hence the
        /// u suffixes in the assertions.
        /// </summary>
        private static uint Coins(int n = 1) => GameRun.Player(n).networkUser.lunarCoins;

        /// <summary>
        /// Sums effective counts over every acquired item, so each stack counts in full.
        /// </summary>
        private static int ItemCount(CharacterMaster m) => m.inventory.itemAcquisitionOrder.Sum(i => m.inventory.GetItemCountEffective(i));

        [Fact]
        public void TakeByHotkeyPutsTheWonVoidItemIntoTheInventory()
        {
            using var host = StartDecisionRun();
            PaidPoolOnly(RouletteTierType.Void);
            var player = TestSupport.Player();

            SpinToDecision(host);
            // The entry is captured now; after three more seconds the TAKE button shows its B
            // hotkey and the status names the item, yet the inventory stays empty until the player
            // takes it.
            var won = TestSupport.State().PendingVoidEntry;
            Assert.True(won.IsVoidItem);
            host.Execute("wait 3");
            Assert.NotNull(ScreenLog.Find("✓ TAKE [B]"));
            Assert.Contains(host.Status(), l => l.Contains($"decision: {won.LocalizedName}"));
            Assert.Equal(0, ItemCount(player));

            // Inside a decision B takes the item rather than starting a spin, and afterwards the
            // TAKE button is gone from the screen.
            host.Execute("key B");

            Assert.Equal(1, player.inventory.GetItemCountEffective(won.PickupDef.itemIndex));
            Assert.False(TestSupport.State().InVoidDecision);
            Assert.DoesNotContain(host.Status(), l => l.Contains("decision:"));
            Assert.Null(ScreenLog.Find("✓ TAKE"));
        }

        [Fact]
        public void AVoidItemThePlayerOwnsIsGivenWithoutADecision()
        {
            using var host = StartDecisionRun();
            PaidPoolOnly(RouletteTierType.Void);
            var player = TestSupport.Player();
            // Every item of all four void tiers is owned first; the void-only spin's win is then
            // handed over without a decision, so the total grows by exactly one.
            var owned = Content.PickupsOfTier(ItemTier.VoidTier1).Concat(Content.PickupsOfTier(ItemTier.VoidTier2))
                .Concat(Content.PickupsOfTier(ItemTier.VoidTier3)).Concat(Content.PickupsOfTier(ItemTier.VoidBoss)).ToList();
            foreach (var pickup in owned) player.inventory.GiveItemPermanent(PickupCatalog.GetPickupDef(pickup).itemIndex, 1);

            host.Execute("key B");
            host.Execute("wait 8");

            Assert.False(TestSupport.State().InVoidDecision);
            Assert.Equal(owned.Count + 1, ItemCount(player));
        }

        [Fact]
        public void EquipmentIsTakenByButtonIntoTheActiveSlotOrDroppedToTheFloor()
        {
            using var host = StartDecisionRun();
            var inv = TestSupport.Player().inventory;
            // Ten lunar coins let the test show that equipment decisions offer no reroll: no
            // REROLL button appears, R changes nothing and the balance stays at 10.
            host.Execute("coins 1 10");

            // An equipment barrel's spin opens a decision on an equipment; clicking TAKE puts it
            // in the active slot.
            host.Execute("spawn equipmentbarrel");
            host.Execute("open equipmentbarrel");
            SpinToDecision(host);
            var first = TestSupport.State().PendingVoidEntry.PickupDef.equipmentIndex;
            Assert.NotEqual(EquipmentIndex.None, first);
            Assert.Null(ScreenLog.Find("REROLL"));
            host.Execute("click ✓ TAKE");
            Assert.Equal(first, inv.currentEquipmentIndex);
            Assert.False(TestSupport.State().InVoidDecision);

            host.Execute("spawn equipmentbarrel");
            host.Execute("open equipmentbarrel");
            SpinToDecision(host);
            var second = TestSupport.State().PendingVoidEntry.PickupIndex;
            host.Execute("key R");
            Assert.Equal(10u, Coins());
            Assert.Equal(0, TestSupport.State().VoidRerollsUsed);

            // Declining with C drops the second equipment as an unclaimed droplet and keeps the
            // first in the slot.
            host.Execute("key C");

            Assert.False(TestSupport.State().InVoidDecision);
            Assert.Equal(first, inv.currentEquipmentIndex);
            Assert.Contains(Interactables.Droplets, d => d.Info.pickup.pickupIndex == second && d.PickedUpBy == null);

            // Without the choice the equipment is given at the claim, and the banner still shows it.
            ModConfig.EnableEquipmentDropChoice.Value = false;
            host.Execute("spawn equipmentbarrel");
            host.Execute("open equipmentbarrel");
            // PendingAward holds the win while the spin runs; stepping until it clears, plus half
            // a second, lets the award and the banner appear.
            host.Execute("key B");
            var third = TestSupport.State().PendingAward;
            TestSupport.StepUntil(() => TestSupport.State().PendingAward == null);
            host.Execute("wait 0.5");
            Assert.Equal(third.PickupDef.equipmentIndex, inv.currentEquipmentIndex);
            Assert.NotNull(ScreenLog.Find($"ROULETTE: WON {third.LocalizedName}"));
        }

        [Fact]
        public void RerollCostsLunarCoinsAndIsRefusedWithoutCoinsOrPastTheLimit()
        {
            using var host = StartDecisionRun();
            PaidPoolOnly(RouletteTierType.Void);
            // With a limit of 2 and exactly one reroll's cost, the first reroll leaves 0 coins.
            // The second is then refused for lack of coins. With cost + 1 coins the second
            // succeeds and leaves 1. The third hits the 2/2 limit with the balance unchanged.
            ModConfig.VoidRerollMaxPerItem.Value = 2;
            int cost = ModConfig.VoidRerollLunarCoinsCost.Value;
            host.Execute($"coins 1 {cost}");
            SpinToDecision(host);

            host.Execute("key R");
            Assert.Equal(0u, Coins());
            Assert.Equal(1, TestSupport.State().VoidRerollsUsed);
            // The wait lets the rerolled spin finish so the new WON banner names the replacement
            // entry.
            host.Execute("wait 6");
            Assert.NotNull(ScreenLog.Find($"WON: {TestSupport.State().PendingVoidEntry.LocalizedName}"));

            var shown = TestSupport.State().PendingVoidEntry;
            host.Execute("key R");
            Assert.NotNull(ScreenLog.Find($"Not enough Lunar Coins for reroll (0/{cost}"));
            // A refused reroll leaves the very same entry object pending.
            Assert.Same(shown, TestSupport.State().PendingVoidEntry);

            host.Execute($"coins 1 {cost + 1}");
            host.Execute("click ↻ REROLL");
            Assert.Equal(1u, Coins());
            Assert.Equal(2, TestSupport.State().VoidRerollsUsed);
            host.Execute("wait 6");

            host.Execute("key R");
            Assert.NotNull(ScreenLog.Find("Reroll limit reached for this item (2/2)"));
            Assert.Equal(1u, Coins());
            Assert.True(TestSupport.State().InVoidDecision);
        }

        [Fact]
        public void DeclineCostsLunarCoinsAndIsRefusedWithoutThem()
        {
            using var host = StartDecisionRun();
            PaidPoolOnly(RouletteTierType.Void);
            // Decline is switched to lunar coins; starting with cost - 1 coins shows the refusal,
            // which keeps the decision open, the balance untouched and no "declined" notification.
            ModConfig.VoidDeclineCostType.Value = VoidDeclineCostMode.LunarCoins;
            int cost = ModConfig.VoidDeclineLunarCoinsCost.Value;
            host.Execute($"coins 1 {cost - 1}");
            SpinToDecision(host);

            host.Execute("key C");
            Assert.NotNull(ScreenLog.Find("Not enough Lunar Coins!"));
            Assert.True(TestSupport.State().InVoidDecision);
            Assert.Equal((uint)cost - 1, Coins());
            Assert.DoesNotContain(NotificationManager.GetArchiveSnapshot(), e => e.Message.Contains("declined"));

            // With cost + 1 coins the decline goes through, leaving exactly 1 coin, no item and no
            // curse stack, since the coin cost takes the place of the health penalty.
            host.Execute($"coins 1 {cost + 1}");
            host.Execute("key C");

            Assert.False(TestSupport.State().InVoidDecision);
            Assert.Single(NotificationManager.GetArchiveSnapshot(), e => e.Message.Contains("declined"));
            Assert.Equal(1u, Coins());
            Assert.Equal(0, ItemCount(TestSupport.Player()));
            Assert.Equal(0, RouletteManager.Instance.GetVoidCurseStacks(TestSupport.Player()));
        }

        [Fact]
        public void DeclineCursesOnlyTheDecliningPlayersBodyUntilTheStageEnds()
        {
            using var host = StartDecisionRun(2);
            PaidPoolOnly(RouletteTierType.Void);
            // The default decline mode is checked so the health expectations below rest on it.
            Assert.Equal(VoidDeclineCostMode.MaxHealthPenalty, ModConfig.VoidDeclineCostType.Value);
            var p1 = TestSupport.Player(1);
            var p2 = TestSupport.Player(2);
            float full = p1.GetBody().maxHealth;
            // The percentage becomes a fraction; with a setting of 10, one decline leaves 90% of
            // full health and two leave 80%, as full * (1 - n * percent) expects.
            float percent = ModConfig.VoidDeclineMaxHealthPenaltyPercent.Value / 100f;

            SpinToDecision(host);
            host.Execute("key C");

            Assert.Equal(1, RouletteManager.Instance.GetVoidCurseStacks(p1));
            Assert.Equal(full * (1f - percent), p1.GetBody().maxHealth, 0);
            Assert.Equal(full, p2.GetBody().maxHealth);
            Assert.Equal(0, RouletteManager.Instance.GetVoidCurseStacks(p2));
            Assert.Equal(0, ItemCount(p1));
            // A monster spawned afterwards must carry no PermanentCurse buff, so the curse stays
            // on the declining player's body.
            var monster = GameRun.SpawnMonster("LemurianBody");
            host.Execute("wait 0.1");
            Assert.Equal(0, monster.GetBody().GetBuffCount(RoR2Content.Buffs.PermanentCurse));
            Assert.Contains(host.Status(), l => l.Contains("curse: 1 stack(s)"));

            SpinToDecision(host);
            host.Execute("key C");
            Assert.Equal(2, RouletteManager.Instance.GetVoidCurseStacks(p1));
            Assert.Equal(full * (1f - 2 * percent), p1.GetBody().maxHealth, 0);
            Assert.Equal(full, p2.GetBody().maxHealth);

            // A stage change clears player 1's stacks and restores full maximum health.
            host.Execute("stage");
            Assert.Equal(0, RouletteManager.Instance.GetVoidCurseStacks(p1));
            Assert.Equal(full, p1.GetBody().maxHealth);
        }

        [Fact]
        public void LeavingTheStageWithALunarDecisionOpenLeavesAFreeLunarSpin()
        {
            using var host = StartDecisionRun();
            PaidPoolOnly(RouletteTierType.Lunar);
            SpinToDecision(host);
            Assert.True(TestSupport.State().PendingVoidEntry.IsLunarItem);

            // Leaving the stage closes the open lunar decision and turns it into one free lunar
            // spin rather than a pending void spin; the screen then lists it under the lunar case.
            host.Execute("stage");

            var st = TestSupport.State();
            Assert.False(st.InVoidDecision);
            Assert.Equal(1, st.FreeLunarRollsAvailable);
            Assert.Equal(0, st.PendingVoidRollsAvailable);
            host.Execute("screen");
            Assert.NotNull(ScreenLog.Find("LUNAR CASE (Blue): FREE (1)"));
            Assert.Null(ScreenLog.Find("Void: FREE"));
        }
    }
}
