/*
 * Exercises the per-stage spin grants of the roulette through a host session driven by typed
 * commands. Each test starts a run and issues commands such as shrine, teleporter, bosses or
 * stage. It then checks each player's server-side state and, after a short wait, the values
 * mirrored on RouletteManager.Instance. Config values are set on ModConfig after the run starts
 * and before the command they affect, so their order matters.
 */
using System.Globalization;
using System.Linq;
using ItemRoulette.Configuration;
using ItemRoulette.Core;
using RoR2;
using StandIn;
using Xunit;

namespace ItemRoulette.Tests
{
    public class StageCycleTests
    {
        /// <summary>
        /// Resolves the item by its catalog name and returns the effective count held in the
        /// master's inventory.
        /// </summary>
        private static int Count(CharacterMaster m, string item) => m.inventory.GetItemCountEffective(ItemCatalog.FindItemIndex(item));

        /// <summary>
        /// Sums effective counts over every item in acquisition order, giving the total number of
        /// items held; one won item gives 1.
        /// </summary>
        private static int ItemCount(CharacterMaster m) => m.inventory.itemAcquisitionOrder.Sum(i => m.inventory.GetItemCountEffective(i));

        [Fact]
        public void TeleporterChargeGivesTheTeamItsSpinsPlusOnePerMountainShrine()
        {
            // Two players, so the team-wide grant can be checked on each of them.
            using var host = TestSupport.StartRun(2);
            host.Execute("shrine mountain 1");
            host.Execute("shrine mountain 2");
            Assert.Equal(2, GameRun.Chat.Count(l => l.Contains("Mountain Shrine activated")));

            host.Execute("teleporter");
            // 3 = 1 for the teleporter charge + 1 for each of the two Mountain Shrines, granted as
            // boss spins to both players.
            Assert.Equal(3, TestSupport.State(1).FreeBossRollsAvailable);
            Assert.Equal(3, TestSupport.State(2).FreeBossRollsAvailable);
            Assert.Contains(GameRun.Chat, l => l.Contains("(Teleporter: +1, Mountain Shrine x2: +2)"));
            host.Execute("wait 0.2");
            // After the wait, RouletteManager.Instance reads the same 3 as the server state.
            Assert.Equal(3, RouletteManager.Instance.FreeBossRollsAvailable);

            // The next stage counts its own shrines (none) and charges anew; plain spins without boss rolls.
            host.Execute("stage");
            ModConfig.MountainShrineGrantsBossRolls.Value = false;
            host.Execute("teleporter");
            Assert.Equal(1, TestSupport.State(1).FreeRollsAvailable);
            Assert.Equal(1, TestSupport.State(2).FreeRollsAvailable);
            // Boss spins left from the first stage stay at 3, so the earlier grant is kept across
            // the stage change.
            Assert.Equal(3, TestSupport.State(1).FreeBossRollsAvailable);
        }

        /// <summary>
        /// Each row names the command that must not convert the Sale Stars for that timing, then
        /// the one that must.
        /// </summary>
        [Theory]
        [InlineData(SaleStarBossTriggerTiming.OnTeleporterCharged, "bosses", "teleporter")]
        [InlineData(SaleStarBossTriggerTiming.OnAllBossesDefeated, "teleporter", "bosses")]
        public void SaleStarsTurnIntoBossSpinsAtTheConfiguredMoment(SaleStarBossTriggerTiming timing, string before, string at)
        {
            using var host = TestSupport.StartRun();
            ModConfig.SaleStarBossTriggerTimingSetting.Value = timing;
            // No teleporter spins, so the only boss spins counted come from the converted Sale
            // Stars.
            ModConfig.FreeRollsOnTeleporterCharged.Value = 0;
            var player = TestSupport.Player();
            host.Execute("give 1 LowerPricedChests 2");

            host.Execute(before);
            Assert.Equal(2, Count(player, "LowerPricedChests"));
            Assert.Equal(0, TestSupport.State().FreeBossRollsAvailable);

            // Both stars become LowerPricedChestsConsumed and one boss spin each: 2 items give 2
            // spins.
            host.Execute(at);
            Assert.Equal(0, Count(player, "LowerPricedChests"));
            Assert.Equal(2, Count(player, "LowerPricedChestsConsumed"));
            Assert.Equal(2, TestSupport.State().FreeBossRollsAvailable);
        }

        [Fact]
        public void BossGroupDropsOnlyWhenBossDropsAreNotDisabled()
        {
            using var host = TestSupport.StartRun();
            // Before DisableBossDrops is set to false, defeating the boss group leaves no
            // droplets.
            host.Execute("bosses");
            Assert.Empty(Interactables.Droplets);

            host.Execute("stage");
            ModConfig.DisableBossDrops.Value = false;
            host.Execute("bosses");
            Assert.NotEmpty(Interactables.Droplets);
        }

        [Fact]
        public void SecretBossGivesALegendarySpinToItsKillerOrToTheTeam()
        {
            using var host = TestSupport.StartRun(2);
            ModConfig.SecretBossRewardAllPlayers.Value = false;
            // Credits the kill to player 2; with the team reward off, only the killer gets the
            // legendary spin.
            host.Execute("secretboss 2");
            Assert.Equal(0, TestSupport.State(1).FreeLegendaryRollsAvailable);
            Assert.Equal(1, TestSupport.State(2).FreeLegendaryRollsAvailable);
            Assert.Contains(GameRun.Chat, l => l.Contains("Player2 awarded 1 free LEGENDARY"));

            ModConfig.SecretBossRewardAllPlayers.Value = true;
            // With the team reward on, every player gets one more: player 1 goes from 0 to 1,
            // player 2 from 1 to 2.
            host.Execute("secretboss 2");
            Assert.Equal(1, TestSupport.State(1).FreeLegendaryRollsAvailable);
            Assert.Equal(2, TestSupport.State(2).FreeLegendaryRollsAvailable);
        }

        [Fact]
        public void LevelUpWithSolitudeGivesSpinsWithItsMultiplierWhateverTheNumberFormat()
        {
            var culture = CultureInfo.CurrentCulture;
            // A culture with a comma decimal separator, so any parsing or formatting of the rarity
            // multiplier that follows the current culture would show up in the 0.3 checks.
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            CultureInfo.CurrentCulture = comma;
            try
            {
                using var host = TestSupport.StartRun(2);
                // Only player 1 holds the two OnLevelUpFreeUnlock items, so player 2's level-up
                // grants nothing.
                host.Execute("give 1 OnLevelUpFreeUnlock 2");
                host.Execute("levelup 1");
                host.Execute("levelup 2");

                // Player 1's level-up with two items gives 2 spins and a multiplier bonus of 0.3,
                // compared to three decimal places.
                Assert.Equal(2, TestSupport.State(1).SolitudeRollsAvailable);
                Assert.Equal(0.3f, TestSupport.State(1).SolitudeRarityMultiplierBonus, 3);
                Assert.Equal(0, TestSupport.State(2).SolitudeRollsAvailable);
                host.Execute("wait 0.2");
                Assert.Equal(0.3f, RouletteManager.Instance.SolitudeRarityMultiplierBonus, 3);
            }
            finally
            {
                // Restored in finally so a failed assert does not leave later tests running under
                // the comma culture.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void LeavingTheStageMidSpinGrantsTheAwardOnceAndStartsTheStageFresh()
        {
            using var host = TestSupport.StartRun();
            // Chaos off and a base of one free spin per stage, so the next stage is expected to
            // start with exactly 1 free spin.
            ModConfig.EnableChaosSystem.Value = false;
            ModConfig.FreeRollsPerStageBase.Value = 1;
            var player = TestSupport.Player();
            host.Execute("money 1 500");
            // With 500 money, key B starts a paid spin; a second later its award is still pending
            // and counted as this stage's paid spin.
            host.Execute("key B");
            host.Execute("wait 1");
            Assert.NotNull(TestSupport.State().PendingAward);
            Assert.Equal(1, TestSupport.State().PaidRollsThisStage);

            // Changing stage while the award is pending grants it: the player ends with one item
            // and the paid counter resets to 0.
            host.Execute("stage");
            Assert.Equal(1, ItemCount(player));
            Assert.Equal(0, TestSupport.State().PaidRollsThisStage);
            Assert.Equal(1, TestSupport.State().FreeRollsAvailable);
            // The 8-second wait shows the interrupted spin does not finish later and grant a
            // second item, and the new stage's free spin stays unused.
            host.Execute("wait 8");
            Assert.Equal(1, ItemCount(player));
            Assert.Equal(1, RouletteManager.Instance.FreeRollsAvailable);
        }

        [Fact]
        public void NewRunStartsWithNoSpinsAndNoSyncedSettings()
        {
            using var host = TestSupport.StartRun();
            host.Execute("shrine mountain");
            host.Execute("teleporter");
            // One Mountain Shrine plus the charge gives 2 boss spins.
            Assert.Equal(2, TestSupport.State().FreeBossRollsAvailable);
            // A synced setting is set here so the new run can be seen clearing it back to null.
            ModConfig.SyncedEnableChaosSystem = false;

            host.Execute("run");
            Assert.Equal(0, TestSupport.State().FreeBossRollsAvailable);
            Assert.Equal(0, RouletteManager.Instance.FreeBossRollsAvailable);
            Assert.Null(ModConfig.SyncedEnableChaosSystem);
            // The shrine count restarts with the run, so this charge gives only 1.
            host.Execute("teleporter");
            Assert.Equal(1, TestSupport.State().FreeBossRollsAvailable);
        }
    }
}
