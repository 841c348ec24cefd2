/*
 * Checks the hold-key spin controls. Holding V for a second toggles persistent auto-spin. Holding
 * C spends a pending void roll on a free void spin, or queues it behind a spin already running.
 * The Anomalous Mutation calamity starts a mandatory lunar/void spin. StartSpinRun turns the chaos
 * system off, so no fortune or calamity changes gold or adds rolls mid-test.
 */
using System.Linq;
using BepInEx.Configuration;
using ItemRoulette.Configuration;
using ItemRoulette.Core;
using StandIn;
using Xunit;

namespace ItemRoulette.Tests
{
    public class AutoAndVoidSpinTests
    {
        private static Host.HostSession StartSpinRun()
        {
            var host = TestSupport.StartRun();
            ModConfig.EnableChaosSystem.Value = false;
            return host;
        }

        [Fact]
        public void HoldingVTogglesAutoSpinWhichSpinsWhileThePlayerCanPay()
        {
            using var host = StartSpinRun();
            var player = TestSupport.Player();
            var st = TestSupport.State();
            // These are the prices of the first two paid spins with no penalty. Gold is set to
            // their sum plus 5, so auto-spin pays twice and then stalls with 5 left, which has to
            // be below the third price.
            int first = RoulettePricing.CalculateCost(0, 0f), second = RoulettePricing.CalculateCost(1, 0f);
            host.Execute($"money 1 {first + second + 5}");

            // A 0.3-second hold is under the one-second threshold, so it shows the hint and spins
            // nothing.
            host.Execute("hold V 0.3");
            Assert.NotNull(ScreenLog.Find("[AUTO-SPIN] Hold [V] 1.0s to toggle"));
            Assert.Equal(0, st.TotalRolls);

            host.Execute("hold V 1.2");
            Assert.NotNull(ScreenLog.Find("[AUTO-SPIN] Persistent mode ON"));
            host.Execute("wait 20");
            Assert.Equal(2, st.PaidRollsThisStage);
            Assert.Equal(5u, player.money);
            Assert.NotNull(ScreenLog.Find("Auto: ON (Waiting $)"));

            // Holding again turns auto-spin off. Even 500 fresh gold then buys no spin: rolls stay
            // at 2 and gold stays at 500.
            host.Execute("hold V 1.2");
            Assert.NotNull(ScreenLog.Find("[AUTO-SPIN] Persistent mode OFF"));
            host.Execute("money 1 500");
            host.Execute("wait 5");
            Assert.Equal(2, st.TotalRolls);
            Assert.Equal(500u, player.money);
        }

        [Fact]
        public void HoldingCSpendsAPendingVoidRollOnAFreeVoidSpin()
        {
            using var host = StartSpinRun();
            var st = TestSupport.State();

            host.Execute("hold C 1.2");
            Assert.NotNull(ScreenLog.Find("[VOID] No Void spins available"));
            Assert.Equal(0, st.TotalRolls);

            // Opening a void cradle grants the one pending void roll.
            host.Execute("spawn voidcradle");
            host.Execute("open voidcradle");
            Assert.Equal(1, st.PendingVoidRollsAvailable);
            host.Execute("hold C 1.2");
            Assert.NotNull(ScreenLog.Find("SPINNING ROULETTE (VOID - FREE)"));
            host.Execute("wait 6");

            // The void spin used up the roll, cost no gold, and stopped at a take-or-decline
            // choice on a void item.
            Assert.Equal(0, st.PendingVoidRollsAvailable);
            Assert.Equal(1, st.TotalRolls);
            Assert.Equal(0u, TestSupport.Player().money);
            Assert.True(st.InVoidDecision);
            Assert.True(st.PendingVoidEntry.IsVoidItem);
        }

        [Fact]
        public void AVoidSpinAskedForDuringASpinFollowsIt()
        {
            using var host = StartSpinRun();
            var st = TestSupport.State();
            host.Execute("money 1 100");
            host.Execute("spawn voidcradle");
            host.Execute("open voidcradle");

            host.Execute("key B");
            // Held during the paid spin that B started, the void request waits. The pending roll
            // is spent only when the void spin begins.
            host.Execute("hold C 1.2");
            Assert.NotNull(ScreenLog.Find("Void spin queued for next spin"));
            Assert.Equal(1, st.PendingVoidRollsAvailable);
            host.Execute("wait 6");
            Assert.NotNull(ScreenLog.Find("SPINNING ROULETTE (VOID - FREE)"));
            host.Execute("wait 6");

            // Two rolls, only one of them paid: the queued void spin was free.
            Assert.Equal(2, st.TotalRolls);
            Assert.Equal(1, st.PaidRollsThisStage);
            Assert.Equal(0, st.PendingVoidRollsAvailable);
            Assert.True(st.InVoidDecision);
            Assert.True(st.PendingVoidEntry.IsVoidItem);
        }

        [Fact]
        public void AnomalousMutationStartsTheMandatoryLunarVoidSpinAfterTheSpinOrAtOnce()
        {
            using var host = TestSupport.StartRun();
            var player = TestSupport.Player();
            var st = TestSupport.State();
            // Every paid spin carries the one calamity left allowed.
            foreach (var p in typeof(ModConfig).GetProperties().Where(p => p.Name.StartsWith("AllowEvent")))
                ((ConfigEntry<bool>)p.GetValue(null)).Value = p.Name == nameof(ModConfig.AllowEventRandomLunarOrVoid);
            // Fortunes are zeroed, calamities are certain, and only RandomLunarOrVoid is allowed,
            // so the paid spin is sure to carry Anomalous Mutation. The per-item lunar/void bonus
            // is zeroed so items cannot shift the odds.
            ModConfig.BaseGoodEventChance.Value = 0f;
            ModConfig.BaseBadEventChance.Value = 100f;
            ModConfig.LunarVoidChancePerItem.Value = 0f;
            host.Execute("money 1 100");

            host.Execute("key B");
            // The event was already attached when B started the spin. Dropping the bad chance
            // afterwards keeps later spins from carrying another one.
            ModConfig.BaseBadEventChance.Value = 0f;
            host.Execute("wait 6");
            Assert.Contains(GameRun.Chat, l => l.Contains("<b>Anomalous Mutation</b>"));
            // The anomaly spin waits for the paid spin to finish and begins about two seconds
            // later.
            Assert.Null(ScreenLog.Find("ANOMALY"));
            host.Execute("wait 2");
            Assert.NotNull(ScreenLog.Find("SPINNING ROULETTE (ANOMALY - VOID / LUNAR)"));
            host.Execute("wait 6");
            Assert.True(st.InVoidDecision);
            Assert.True(st.CurrentDecisionIsLunarVoid);
            Assert.Equal(2, st.TotalRolls);
            Assert.Equal(1, st.PaidRollsThisStage);
            uint money = player.money;

            // Pressing B here settles the pending choice, leaving exactly one lunar or void item
            // in the inventory.
            host.Execute("key B");
            Assert.Equal(1, player.inventory.itemAcquisitionOrder.Count(i => { var t = RoR2.ItemCatalog.GetItemDef(i).tier; return t == RoR2.ItemTier.Lunar || t >= RoR2.ItemTier.VoidTier1 && t <= RoR2.ItemTier.VoidBoss; }));
            // Fired with no spin running, the event starts its spin at once and charges nothing.
            host.Execute("chaos RandomLunarOrVoid");
            Assert.NotNull(ScreenLog.Find("SPINNING ROULETTE (ANOMALY - VOID / LUNAR)"));
            host.Execute("wait 6");
            Assert.True(st.CurrentDecisionIsLunarVoid);
            Assert.Equal(3, st.TotalRolls);
            Assert.Equal(money, player.money);
        }
    }
}
