/*
 * Checks how a roulette spin is paid for. A paid spin charges the price shown on the tray and
 * grants one item, and the next price is higher. A new stage resets the paid-roll count. A free
 * roll is spent before gold, and too little gold brings a warning with the cost and charges
 * nothing. Each run turns the chaos system off first.
 */
using System.Linq;
using ItemRoulette.Configuration;
using ItemRoulette.Core;
using StandIn;
using Xunit;

namespace ItemRoulette.Tests
{
    public class SpinTests
    {
        /// <summary>
        /// Totals the effective stack count over every item type the player has acquired, so one
        /// granted item gives 1.
        /// </summary>
        private static int ItemCount(RoR2.CharacterMaster m) => m.inventory.itemAcquisitionOrder.Sum(i => m.inventory.GetItemCountEffective(i));

        private static Host.HostSession StartSpinRun()
        {
            var host = TestSupport.StartRun();
            ModConfig.EnableChaosSystem.Value = false;
            return host;
        }

        [Fact]
        public void PaidSpinChargesTheTrayCostAndGrantsOneItem()
        {
            using var host = StartSpinRun();
            var player = TestSupport.Player();
            host.Execute("money 1 500");
            // With 0 paid rolls so far this stage, this is the first spin's price.
            int cost = RoulettePricing.CalculateCost(0, 0f);
            Assert.NotNull(ScreenLog.Find($"Spin Roulette: ${cost}"));

            host.Execute("key B");
            host.Execute("wait 8");

            Assert.Equal(500u - (uint)cost, player.money);
            Assert.Equal(1, ItemCount(player));
            Assert.Single(GameRun.Notifications);
            Assert.Equal(1, TestSupport.State().PaidRollsThisStage);
            int next = RoulettePricing.CalculateCost(1, 0f);
            Assert.True(next > cost);
            host.Execute("screen");
            Assert.NotNull(ScreenLog.Find($"${next}"));

            // A new stage sets the paid-roll count back to 0.
            host.Execute("stage");
            Assert.Equal(0, TestSupport.State().PaidRollsThisStage);
        }

        [Fact]
        public void FreeRollIsSpentBeforeGold()
        {
            using var host = StartSpinRun();
            var player = TestSupport.Player();
            host.Execute("money 1 500");
            RouletteManager.AddFreeRollsToAllServer(1);
            host.Execute("wait 0.5");

            host.Execute("key B");
            host.Execute("wait 8");

            // Gold and the paid-roll count are unchanged and the free roll is used up, so the free
            // roll paid for the spin.
            Assert.Equal(500u, player.money);
            Assert.Equal(1, ItemCount(player));
            Assert.Equal(0, TestSupport.State().FreeRollsAvailable);
            Assert.Equal(0, TestSupport.State().PaidRollsThisStage);
        }

        [Fact]
        public void TooLittleGoldWarnsWithTheCostAndChargesNothing()
        {
            using var host = StartSpinRun();
            var player = TestSupport.Player();
            host.Execute("money 1 10");

            host.Execute("key B");
            host.Execute("screen");

            Assert.NotNull(ScreenLog.Find($"Not enough gold! A spin costs ${RoulettePricing.CalculateCost(0, 0f)}"));
            // Waiting out a full spin's time confirms that no spin started.
            host.Execute("wait 8");
            Assert.Equal(10u, player.money);
            Assert.Equal(0, ItemCount(player));
        }
    }
}
