/*
 * Tests how world interactables pay free spins of matching kinds instead of their usual rewards,
 * either to the opener or to the whole team. Each test starts a run with chaos off and 5000 money
 * per player, spawns or places an interactable and opens it as a chosen player. It then checks
 * per-player spin counters and the counters on RouletteManager.Instance. It also checks droplets,
 * inventories, lunar coins and chat. The spawn command is refused for kinds that the disable
 * options remove, while place puts the object down regardless. The last test checks which kinds
 * the stage population and later spawns keep under those options.
 */
using System.Linq;
using ItemRoulette.Configuration;
using ItemRoulette.Core;
using RoR2;
using StandIn;
using Xunit;

namespace ItemRoulette.Tests
{
    public class InteractableTests
    {
        private static int ItemCount(CharacterMaster m) => m.inventory.itemAcquisitionOrder.Sum(i => m.inventory.GetItemCountEffective(i));

        private static int Count(CharacterMaster m, string item) => m.inventory.GetItemCountEffective(ItemCatalog.FindItemIndex(item));

        private static Host.HostSession StartRun(int players = 1)
        {
            var host = TestSupport.StartRun(players);
            ModConfig.EnableChaosSystem.Value = false;
            // Funds every player so that paid spins and purchases by any opener can be afforded.
            for (int n = 1; n <= players; n++) host.Execute($"money {n} 5000");
            return host;
        }

        private static bool ChatHas(string text) => GameRun.Chat.Any(l => l.Contains(text));

        /// <summary>The names of what the current stage holds (removed objects left out).</summary>
        private static string[] StageKinds() => Interactables.Spawned.Where(g => g != null).Select(g => g.name.Replace("(Clone)", "")).ToArray();

        [Fact]
        public void PreplacedChestPaysAFreeSpinThatTheNextSpinSpends()
        {
            using var host = StartRun();
            var player = TestSupport.Player();

            // Chest spawns are disabled by default, so spawn adds no Chest1 and the chest is
            // placed instead.
            host.Execute("spawn chest1");
            Assert.DoesNotContain("Chest1", StageKinds());
            host.Execute("place chest1");
            host.Execute("open chest1");

            // Opening pays one free spin, seen in both the player state and the manager, with no
            // droplet and no item.
            Assert.Equal(1, TestSupport.State().FreeRollsAvailable);
            Assert.Equal(1, RouletteManager.Instance.FreeRollsAvailable);
            Assert.True(ChatHas("Player1 opened chest!"));
            Assert.Empty(Interactables.Droplets);
            Assert.Equal(0, ItemCount(player));
            host.Execute("screen");
            Assert.NotNull(ScreenLog.Find("FREE (1)"));

            // The money snapshot shows the next spin spends the free spin rather than gold.
            uint money = player.money;
            host.Execute("key B");
            host.Execute("wait 8");
            Assert.Equal(money, player.money);
            Assert.Equal(1, ItemCount(player));
            Assert.Equal(0, TestSupport.State().FreeRollsAvailable);
        }

        [Fact]
        public void UnsharedChestPaysOnlyTheOpenerAndKeepsItsDropWhenDropsAreOn()
        {
            using var host = StartRun(2);
            // With the reward unshared and drops on, only player 2, the opener, gets a spin, the
            // team counter stays at 0, and the chest's one droplet leaves player 2 with one item.
            ModConfig.PreplacedChestRewardAllPlayers.Value = false;
            ModConfig.DisableChestDrops.Value = false;

            host.Execute("place chest1");
            host.Execute("open chest1 2");

            Assert.Equal(0, TestSupport.State(1).FreeRollsAvailable);
            Assert.Equal(1, TestSupport.State(2).FreeRollsAvailable);
            Assert.Equal(0, RouletteManager.Instance.FreeRollsAvailable);
            Assert.Single(Interactables.Droplets);
            Assert.Equal(1, ItemCount(TestSupport.Player(2)));
        }

        [Fact]
        public void GoldChestPaysTheTeamALegendarySpinAndAnEquipmentBarrelPaysTheOpener()
        {
            using var host = StartRun(2);

            // The gold chest's legendary spin goes to both players although player 2 opened it,
            // while the barrel's equipment spin goes to player 2 alone; neither pays a general
            // spin or drops anything.
            host.Execute("place goldchest");
            host.Execute("open goldchest 2");
            host.Execute("place equipmentbarrel");
            host.Execute("open equipmentbarrel 2");

            Assert.Equal(1, TestSupport.State(1).FreeLegendaryRollsAvailable);
            Assert.Equal(1, TestSupport.State(2).FreeLegendaryRollsAvailable);
            Assert.Equal(0, TestSupport.State(1).FreeEquipmentRollsAvailable);
            Assert.Equal(1, TestSupport.State(2).FreeEquipmentRollsAvailable);
            Assert.Equal(0, TestSupport.State(2).FreeRollsAvailable);
            Assert.Empty(Interactables.Droplets);
        }

        [Fact]
        public void LunarPodPaysALunarSpinAndNeverDrops()
        {
            using var host = StartRun(2);
            ModConfig.DisableChestDrops.Value = false;
            // Two pod openings take player 1 from 5 coins to 3, so each opening costs one coin.
            host.Execute("coins 1 5");

            host.Execute("spawn lunarchest");
            host.Execute("open lunarchest 1");
            Assert.Equal(1, TestSupport.State(1).FreeLunarRollsAvailable);
            Assert.Equal(0, TestSupport.State(2).FreeLunarRollsAvailable);

            // Sharing the lunar reward makes the second pod pay both players, bringing player 1 to
            // 2 spins and player 2 to 1.
            ModConfig.LunarChestRewardAllPlayers.Value = true;
            host.Execute("spawn lunarchest");
            host.Execute("open lunarchest 1");
            Assert.Equal(2, TestSupport.State(1).FreeLunarRollsAvailable);
            Assert.Equal(1, TestSupport.State(2).FreeLunarRollsAvailable);
            Assert.Equal(3u, GameRun.Player(1).networkUser.lunarCoins);
            Assert.Empty(Interactables.Droplets);

            // With every lunar item switched off, the pod's spin still draws lunar equipment.
            foreach (var p in typeof(ModConfig).GetProperties().Where(p => p.GetValue(null) is BepInEx.Configuration.ConfigEntry<bool> e && e.Definition.Section == "03c. Item Pools - Lunar Items"))
                ((BepInEx.Configuration.ConfigEntry<bool>)p.GetValue(null)).Value = false;
            // The spin ends in a lunar decision, so the win is read from the pending entry rather
            // than from the inventory.
            host.Execute("key B");
            host.Execute("wait 8");
            Assert.True(EquipmentCatalog.GetEquipmentDef(TestSupport.State(1).PendingVoidEntry.PickupDef.equipmentIndex).isLunar);
        }

        [Fact]
        public void ScavengerBackpacksShareTheirItemsAsSpinsAndTheLunarOneGivesCoins()
        {
            using var host = StartRun(3);

            // Player 3 opens both backpacks; the regular one's items become spins split among the
            // three players, and the lunar one gives each player 10 lunar coins.
            host.Execute("place scavbackpack");
            host.Execute("open scavbackpack 3");
            host.Execute("place lunarscavbackpack");
            host.Execute("open lunarscavbackpack 3");

            for (int n = 1; n <= 3; n++)
            {
                Assert.Equal(4, TestSupport.State(n).FreeRollsAvailable); // ceil(10 items / 3 players)
                Assert.Equal(10u, GameRun.Player(n).networkUser.lunarCoins);
            }
            Assert.Empty(Interactables.Droplets);
        }

        [Fact]
        public void VoidCradleGivesTheOpenerAVoidChoice()
        {
            using var host = StartRun(2);

            // Only the opener, player 1, gets a pending void spin, which the manager also counts;
            // no void potential spin is paid.
            host.Execute("spawn voidcradle");
            host.Execute("open voidcradle 1");

            Assert.Equal(1, TestSupport.State(1).PendingVoidRollsAvailable);
            Assert.Equal(0, TestSupport.State(2).PendingVoidRollsAvailable);
            Assert.Equal(1, RouletteManager.Instance.PendingVoidRollsAvailable);
            Assert.Equal(0, TestSupport.State(1).FreeVoidPotentialRollsAvailable);
            Assert.Empty(Interactables.Droplets);
            host.Execute("screen");
            Assert.NotNull(ScreenLog.Find("Void: FREE (1)"));
        }

        [Fact]
        public void OptionChestPaysVoidPotentialAndAnotherVoidChestAVoidSpin()
        {
            using var host = StartRun();

            // The triple void chest pays a void potential spin; the lockbox then adds a pending
            // void spin and leaves that count at 1.
            host.Execute("spawn voidtriple");
            host.Execute("open voidtriple");
            Assert.Equal(1, TestSupport.State().FreeVoidPotentialRollsAvailable);
            Assert.Equal(0, TestSupport.State().PendingVoidRollsAvailable);

            host.Execute("place voidlockbox");
            host.Execute("open voidlockbox");
            Assert.Equal(1, TestSupport.State().FreeVoidPotentialRollsAvailable);
            Assert.Equal(1, TestSupport.State().PendingVoidRollsAvailable);
            Assert.Empty(Interactables.Droplets);
        }

        [Fact]
        public void OptionDropletPaysTheTeamTheSpinOfItsTierInsteadOfSpawning()
        {
            using var host = StartRun(2);

            // After both Tier2 droplets, each player and the manager hold exactly one uncommon
            // spin.
            host.Execute("droplet CommandCube Tier2 Tier2 Tier2");
            host.Execute("droplet CommandCube Tier2 Tier2");
            for (int n = 1; n <= 2; n++) Assert.Equal(1, TestSupport.State(n).FreeUncommonRollsAvailable);
            Assert.Equal(1, RouletteManager.Instance.FreeUncommonRollsAvailable);

            // After the wait, a further droplet leaves each player with one legendary spin and two
            // void potential spins; no droplet or item exists at the end.
            host.Execute("wait 1.5");
            host.Execute("droplet AurelioniteFragmentPickup Tier2 Tier2 Tier2 Tier2 Tier2");
            for (int n = 1; n <= 2; n++)
            {
                Assert.Equal(1, TestSupport.State(n).FreeLegendaryRollsAvailable);
                Assert.Equal(2, TestSupport.State(n).FreeVoidPotentialRollsAvailable);
            }
            Assert.Empty(Interactables.Droplets);
            Assert.Equal(0, ItemCount(TestSupport.Player(1)) + ItemCount(TestSupport.Player(2)));
        }

        [Fact]
        public void ShopTerminalPurchaseGoesStraightIntoTheBuyersInventory()
        {
            using var host = StartRun(2);
            host.Execute("place shopterminal");
            // The terminal's item is read before buying, since the purchase goes straight into
            // player 2's inventory for money, with no droplet and nothing for player 1.
            var shows = Interactables.Spawned.Last().GetComponent<ShopTerminalBehavior>().CurrentPickupIndex();
            uint money = TestSupport.Player(2).money;

            host.Execute("open shopterminal 2");

            var bought = PickupCatalog.GetPickupDef(shows).itemIndex;
            Assert.Equal(1, TestSupport.Player(2).inventory.GetItemCountEffective(bought));
            Assert.Equal(0, ItemCount(TestSupport.Player(1)));
            Assert.True(TestSupport.Player(2).money < money);
            Assert.Empty(Interactables.Droplets);
            Assert.True(ChatHas("Player2 purchased from shop"));
        }

        [Fact]
        public void SaleStarsAddSpinsToTheChestAndAreConsumed()
        {
            using var host = StartRun();
            var player = TestSupport.Player();
            // Two sale stars add two spins to the chest's one, making 3, and both are consumed; a
            // second chest then adds only its own spin, giving 4.
            host.Execute("give 1 LowerPricedChests 2");

            host.Execute("place chest1");
            host.Execute("open chest1");

            Assert.Equal(3, TestSupport.State().FreeRollsAvailable);
            Assert.Equal(0, Count(player, "LowerPricedChests"));
            Assert.Equal(2, Count(player, "LowerPricedChestsConsumed"));

            host.Execute("place chest1");
            host.Execute("open chest1");
            Assert.Equal(4, TestSupport.State().FreeRollsAvailable);
        }

        [Fact]
        public void StagePopulationAndDirectorSpawnsFollowTheDisableOptions()
        {
            using var host = StartRun();
            // These kinds are kept out of the default stage population, so none of them may appear
            // in it.
            string[] removedByDefault = { "Chest1", "Chest2", "GoldChest", "TripleShop", "Duplicator", "DuplicatorGreen", "DuplicatorRed", "DuplicatorBoss", "Fabricator", "CasinoChest", "ShrineChance" };
            Assert.NotEmpty(StageKinds());
            Assert.Empty(StageKinds().Intersect(removedByDefault));
            int populated = Interactables.Spawned.Count;
            // Under the defaults, of these six requests only the equipment barrel and the
            // equipment multishop are created, in request order.
            foreach (var kind in new[] { "chest1", "multishop", "chanceshrine", "fabricator", "equipmentbarrel", "equipmentmultishop" })
                host.Execute($"spawn {kind}");
            Assert.Equal(new[] { "EquipmentBarrel(Clone)", "TripleShopEquipment(Clone)" }, Interactables.Spawned.Skip(populated).Select(g => g.name));

            // A chance shrine that the stage still holds takes the gold and gives nothing.
            host.Execute("place chanceshrine");
            host.Execute("open chanceshrine");
            Assert.Empty(Interactables.Droplets);
            Assert.Equal(0, ItemCount(TestSupport.Player()));

            foreach (var option in new[] { ModConfig.DisableChestSpawns, ModConfig.DisableMultishops, ModConfig.DisablePrinters, ModConfig.DisableFabricators, ModConfig.DisableChanceShrines })
                option.Value = false;
            ModConfig.DisableEquipmentChests.Value = true;
            ModConfig.DisableEquipmentMultishops.Value = true;
            // A new stage repopulates under the changed options: chests return, equipment kinds
            // are gone, and the same six requests now create only the four non-equipment kinds.
            host.Execute("stage");
            Assert.Contains("Chest1", StageKinds());
            Assert.DoesNotContain(StageKinds(), k => k.Contains("Equipment"));
            populated = Interactables.Spawned.Count;
            foreach (var kind in new[] { "chest1", "multishop", "chanceshrine", "fabricator", "equipmentbarrel", "equipmentmultishop" })
                host.Execute($"spawn {kind}");
            Assert.Equal(new[] { "Chest1(Clone)", "TripleShop(Clone)", "ShrineChance(Clone)", "Fabricator(Clone)" }, Interactables.Spawned.Skip(populated).Select(g => g.name));
        }
    }
}
