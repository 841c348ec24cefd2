/*
 * Exercises the roulette's soft-dependency paths with and without the ItemQualities and ZetAspects
 * plugins loaded in a simulated run. Each test starts a host session through TestSupport with the
 * named plugins and funds player 1. It then drives the run with console-style commands such as
 * spawn, open, option, chaos and key. Finally it checks inventories, spin counters and spawned
 * interactables. Spin turns the chaos system off before pressing the spin key and waiting, so the
 * spin is the only thing that changes the inventory.
 */
using System;
using System.Linq;
using ItemRoulette.Compat;
using ItemRoulette.Configuration;
using ItemRoulette.Host;
using RoR2;
using StandIn;
using Xunit;

namespace ItemRoulette.Tests
{
    public class CompatTests : IDisposable
    {
        // Soft dependencies are detected once per process: each test (and the next one) starts fresh.
        public CompatTests() => FreshProcess.Forget(typeof(QualityCompat), typeof(ZetAspectsCompat));
        public void Dispose() => FreshProcess.Forget(typeof(QualityCompat), typeof(ZetAspectsCompat));

        /// <summary>
        /// Starts a one-player run with the given plugin names loaded and gives player 1 1000 money
        /// so paid spins can be afforded; the caller owns the returned session and disposes it.
        /// </summary>
        private static HostSession StartRun(params string[] with)
        {
            var host = TestSupport.StartRun(1, with);
            host.Execute("money 1 1000");
            return host;
        }

        /// <summary>
        /// Lists player 1's item indexes in acquisition order, keeping only those with a positive
        /// effective count, so items once held but now at zero are left out.
        /// </summary>
        private static ItemIndex[] Items() => TestSupport.Player().inventory.itemAcquisitionOrder.Where(i => TestSupport.Player().inventory.GetItemCountEffective(i) > 0).ToArray();

        // Chaos events are off for spins (they would change the inventory); the chaos command runs one anyway.
        private static void Spin(HostSession host)
        {
            ModConfig.EnableChaosSystem.Value = false;
            host.Execute("key B");
            host.Execute("wait 8");
        }

        [Fact]
        public void QualityChestSpawnsAsAllowedAndPaysAQualitySpin()
        {
            using var host = StartRun("ItemQualities");
            Assert.True(QualityCompat.IsQualityLoaded);
            // Counting before and after shows whether the spawn command created the chest, since a
            // refused spawn leaves the list unchanged.
            int spawned = Interactables.Spawned.Count;
            host.Execute("spawn qualitychest1");
            Assert.Equal(spawned + 1, Interactables.Spawned.Count);

            // Opening pays one free quality spin instead of a drop; the next spin spends it and
            // must yield a single item of at least Uncommon quality.
            host.Execute("open qualitychest1");
            Assert.Equal(1, TestSupport.State().FreeQualityRollsAvailable);
            Spin(host);
            var item = Assert.Single(Items());
            Assert.True(QualityCompat.GetQualityTier(item) >= QualityTierCompat.Uncommon);
            Assert.Equal(0, TestSupport.State().FreeQualityRollsAvailable);

            // With AllowQualityChestSpawns off the count stays at spawned + 1, so the second spawn
            // was refused.
            host.Execute("option AllowQualityChestSpawns false");
            host.Execute("spawn qualitychest1");
            Assert.Equal(spawned + 1, Interactables.Spawned.Count);
        }

        [Fact]
        public void QualitySaleStarSpinGivesAnItemOfAtLeastItsQuality()
        {
            using var host = StartRun("ItemQualities");
            // Opening the placed chest consumes the Epic sale star, so afterwards the inventory
            // holds exactly one tiered item, the spin's win, and one NoTier item, the consumed
            // Epic star.
            host.Execute("give 1 LowerPricedChestsEpic");
            host.Execute("place chest1");
            host.Execute("open chest1");
            Spin(host);

            var won = Assert.Single(Items(), i => ItemCatalog.GetItemDef(i).tier != ItemTier.NoTier);
            Assert.True(QualityCompat.GetQualityTier(won) >= QualityTierCompat.Epic);
            Assert.Equal(ItemCatalog.FindItemIndex("LowerPricedChestsConsumedEpic"), Assert.Single(Items(), i => ItemCatalog.GetItemDef(i).tier == ItemTier.NoTier));
        }

        [Fact]
        public void PaidSpinRollsQualityWithItemQualitiesGlobalChance()
        {
            using var host = StartRun("ItemQualities");
            // A global quality chance of 100 makes the paid spin's quality roll certain, so the
            // single won item must be Uncommon or better.
            ItemQualities.Configs.General.GlobalQualityChance.Value = 100f;
            Spin(host);
            Assert.True(QualityCompat.GetQualityTier(Assert.Single(Items())) >= QualityTierCompat.Uncommon);
        }

        [Fact]
        public void AspectItemsJoinThePoolAndTheAspectEventGrantsOne()
        {
            using var host = StartRun("ZetAspects");
            // With all four main tier weights at zero, the later spin is expected to give a second
            // aspect item; the aspects must still be missing from the run's boss drop list.
            foreach (var weight in new[] { "WeightCommon", "WeightUncommon", "WeightLegendary", "WeightBoss" }) host.Execute($"option {weight} 0");
            var aspects = TPDespair.ZetAspects.Catalog.aspectItemIndexes;
            Assert.DoesNotContain(Run.instance.availableBossDropList, p => aspects.Contains(PickupCatalog.GetPickupDef(p).itemIndex));

            // The chaos command runs the event even with chaos off; while ZetAspects is loaded it
            // grants one aspect as an item, and the equipment slot stays empty.
            host.Execute("chaos ElementalAspectDrop");
            Assert.Contains(Assert.Single(Items()), aspects);
            Spin(host);
            Assert.Equal(2, aspects.Sum(i => TestSupport.Player().inventory.GetItemCountEffective(i)));
            Assert.Equal(EquipmentIndex.None, TestSupport.Player().inventory.currentEquipmentIndex);
        }

        [Fact]
        public void WithoutThePluginsQualityAndAspectPathsStayVanilla()
        {
            // No plugin names are passed, so both detection flags are false and the quality chest
            // spawn is refused.
            using var host = StartRun();
            Assert.False(QualityCompat.IsQualityLoaded);
            Assert.False(ZetAspectsCompat.IsZetAspectsLoaded);
            int spawned = Interactables.Spawned.Count;
            host.Execute("spawn qualitychest1");
            Assert.Equal(spawned, Interactables.Spawned.Count);

            // Without ZetAspects the same chaos event gives an elite equipment, recognized by its
            // passive buff, and no item.
            host.Execute("chaos ElementalAspectDrop");
            var equipment = EquipmentCatalog.GetEquipmentDef(TestSupport.Player().inventory.currentEquipmentIndex);
            Assert.NotNull(equipment?.passiveBuffDef);
            Assert.Empty(Items());

            // A spin of the aspects' own tier draws only the aspects left allowed.
            foreach (var option in new[] { "WeightCommon 0", "WeightUncommon 0", "WeightLegendary 0", "WeightBoss 0", "IncludeVoid false", "IncludeLunar false",
                "VanillaAspectsPoolMode DedicatedTier", "EnableEquipmentDropChoice false", "AllowAspectLightning false", "AllowAspectIce false",
                "AllowAspectMalachite false", "AllowAspectCelestine false", "AllowAspectMending false", "AllowAspectPerfected false", "AllowAspectVoid false" })
                host.Execute("option " + option);
            // Other tiers are zeroed, void and lunar are excluded and the equipment drop choice is
            // off, so the win lands straight in the equipment slot, where AffixRed is expected.
            Spin(host);
            Assert.Equal(RoR2Content.Equipment.AffixRed.equipmentIndex, TestSupport.Player().inventory.currentEquipmentIndex);
        }
    }
}
