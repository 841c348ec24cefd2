/*
 * Exercises the casino table that N opens. It covers money bets, multi-number bets, item bets and
 * life bets, refused spins, and an award left unclaimed until the stage ends. RigNextPocket fixes
 * each outcome by seeding the stage rng, so a test picks a winning or losing pocket before it
 * clicks spin. OpenTable turns the chaos system off and sets the player's gold before opening the
 * table.
 */
using System;
using System.Linq;
using ItemRoulette.Configuration;
using ItemRoulette.Core;
using RoR2;
using StandIn;
using Xunit;

namespace ItemRoulette.Tests
{
    public class CasinoTests
    {
        private static Host.HostSession OpenTable(uint money = 1000)
        {
            var host = TestSupport.StartRun();
            ModConfig.EnableChaosSystem.Value = false;
            host.Execute($"money 1 {money}");
            host.Execute("key N");
            return host;
        }

        /// <summary>Seeds the stage rng so that the next pocket the host rolls is one the test wants.</summary>
        private static int RigNextPocket(Func<int, bool> want)
        {
            // Tries seeds 1, 2, 3 and so on, predicting each seed's first draw from the wheel
            // order, and installs the first seed whose pocket passes want. This works only if the
            // host takes the pocket as its first RangeInt(0, length) from stageRng. A predicate
            // that no pocket meets loops forever.
            var order = CasinoRouletteHelper.EuropeanWheelOrder;
            for (ulong seed = 1; ; seed++)
            {
                int number = order[new Xoroshiro128Plus(seed).RangeInt(0, order.Length)];
                if (!want(number)) continue;
                // A new generator on the same seed repeats the draw just tested.
                Run.instance.stageRng = new Xoroshiro128Plus(seed);
                return number;
            }
        }

        private static void Spin(Host.HostSession host, string button = "[ SPIN ]")
        {
            host.Execute("click " + button);
            host.Execute("wait 7");
        }

        private static int Syringes() => TestSupport.Player().inventory.GetItemCountEffective(RoR2Content.Items.Syringe.itemIndex);

        [Fact]
        public void CasinoKeyOpensTheTableOnlyWhileTheCasinoIsEnabled()
        {
            using var host = OpenTable();
            Assert.True(UI.CasinoRouletteUI.IsOpen);
            // Pressing N again closes the table. With the casino disabled, N no longer reopens it.
            host.Execute("key N");
            ModConfig.EnableCasinoRoulette.Value = false;
            host.Execute("key N");
            Assert.False(UI.CasinoRouletteUI.IsOpen);
        }

        [Fact]
        public void SingleBetWinPaysByItsMultiplierAndLossKeepsTheStake()
        {
            using var host = OpenTable();
            var player = TestSupport.Player();
            host.Execute("click $100");
            host.Execute("click RED");

            int rolled = RigNextPocket(n => CasinoRouletteHelper.RedNumbers.Contains(n));
            Spin(host);
            // Red pays even money: 1000 - 100 stake + 200 = 1100. The black loss then takes the
            // 100 stake, bringing gold back to 1000.
            Assert.Equal(1100u, player.money);
            Assert.Equal(rolled, Assert.Single(CasinoRouletteHelper.SpinHistory).Number);

            RigNextPocket(n => CasinoRouletteHelper.BlackNumbers.Contains(n));
            Spin(host);
            Assert.Equal(1000u, player.money);
            Assert.Equal(2, CasinoRouletteHelper.SpinHistory.Count);
            host.Execute("screen");
            Assert.NotNull(ScreenLog.Find("Table bets lost: -$100"));
        }

        [Fact]
        public void SeveralNumbersChargeTheShownSumAndPayTheWinningOne()
        {
            using var host = OpenTable();
            var player = TestSupport.Player();
            // A bet on several numbers also costs lunar coins, four here, so ten coins leave six
            // after the spin.
            host.Execute("coins 1 10");
            host.Execute("click $100");
            host.Execute("click 7");
            host.Execute("click 9");
            host.Execute("screen");
            Assert.NotNull(ScreenLog.Find("Table Bet: $200"));

            RigNextPocket(n => n == 9);
            Spin(host);
            // The $100 on 9 wins 36 times its stake and the $100 on 7 is lost: 1000 - 200 + 3600 =
            // 4400.
            Assert.Equal(1000u - 200u + 3600u, player.money);
            Assert.Equal(6u, GameRun.Player(1).networkUser.lunarCoins);
        }

        [Fact]
        public void ItemBetDuplicatesTheItemOnItsNumberAndLosesItOtherwise()
        {
            using var host = TestSupport.StartRun();
            ModConfig.EnableChaosSystem.Value = false;
            host.Execute("give 1 Syringe 2");
            host.Execute("key N");
            host.Execute("click BET ITEM ON A NUMBER");
            host.Execute("click 5");

            // A hit on the bet number adds one Syringe, taking 2 to 3. A miss takes one away,
            // taking 3 back to 2.
            RigNextPocket(n => n == 5);
            Spin(host);
            Assert.Equal(3, Syringes());

            RigNextPocket(n => n != 5);
            Spin(host);
            Assert.Equal(2, Syringes());
            Assert.Contains(GameRun.Chat, line => line.Contains("item bet lost"));
        }

        [Fact]
        public void LifeBetAsksTwiceThenPaysTheJackpotOrKills()
        {
            using var host = OpenTable();
            var player = TestSupport.Player();
            host.Execute("click BET LIFE ON SECTOR");
            host.Execute("click BLACK");
            // The jackpot is worked out before any spin, as twice this player's life price.
            uint jackpot = CasinoRouletteHelper.CalculateLifeBetPrice(player).total * 2;

            RigNextPocket(n => CasinoRouletteHelper.BlackNumbers.Contains(n));
            // The first spin click only asks for confirmation. No gold moves, nothing enters the
            // history, and the rigged black pocket stays unused for the confirmed spin.
            Spin(host);
            Assert.Equal(1000u, player.money);
            Assert.Empty(CasinoRouletteHelper.SpinHistory);

            host.Execute("click [ SPIN ]");
            Spin(host, "CONFIRM LIFE");
            Assert.Equal(1000u + jackpot, player.money);
            Assert.True(player.hasBody);

            RigNextPocket(n => CasinoRouletteHelper.RedNumbers.Contains(n));
            host.Execute("click [ SPIN ]");
            // On red the player loses their body, and the gold stays as it was.
            Spin(host, "CONFIRM LIFE");
            Assert.False(player.hasBody);
            Assert.Equal(1000u + jackpot, player.money);
        }

        [Fact]
        public void RefusedSpinShowsWhyAndTakesNothing()
        {
            using var host = OpenTable();
            var player = TestSupport.Player();
            host.Execute("click [ SPIN ]");
            host.Execute("screen");
            Assert.NotNull(ScreenLog.Find("Place a bet on the table"));

            host.Execute("coins 1 4");
            host.Execute("click $100");
            host.Execute("click 7");
            host.Execute("click 9");
            // There were enough coins to place the bets, but none are left when spinning, so the
            // refusal names the four needed.
            host.Execute("coins 1 0");
            host.Execute("click [ SPIN ]");
            host.Execute("screen");
            Assert.NotNull(ScreenLog.Find("Not enough Lunar Coins for multi-bets! (Need: 4"));

            host.Execute("coins 1 4");
            host.Execute("money 1 150");
            host.Execute("click [ SPIN ]");
            host.Execute("screen");
            Assert.NotNull(ScreenLog.Find("Not enough gold! You have $150, need $200."));

            // After all three refusals, nothing was charged and no spin was recorded.
            host.Execute("wait 7");
            Assert.Equal(150u, player.money);
            Assert.Equal(4u, GameRun.Player(1).networkUser.lunarCoins);
            Assert.Empty(CasinoRouletteHelper.SpinHistory);
        }

        [Fact]
        public void UnclaimedAwardIsPaidOnceWhenTheStageEnds()
        {
            // Player 2 plays from a client of its own that spins and leaves before claiming.
            using var host = TestSupport.StartRun(2);
            ModConfig.EnableChaosSystem.Value = false;
            var player2 = TestSupport.Player(2);
            host.Execute("money 2 1000");
            var client = StandIn.Network.Connect();
            // Adding a controller for player 2's network user makes messages sent on this
            // connection count as player 2's.
            client.connection.playerControllers.Add(new UnityEngine.Networking.PlayerController(GameRun.Player(2).networkUser.gameObject));
            RigNextPocket(n => CasinoRouletteHelper.RedNumbers.Contains(n));
            // The spin request is sent directly: $100 on red, with itemIndex -1 for no item.
            client.connection.Send(CasinoServerService.CasinoSpinRequestMsgType, new CasinoSpinRequestMessage { txId = "p2", betType = (byte)CasinoBetType.Red, moneyBetAmount = 100, itemIndex = -1 });
            host.Execute("wait 7");
            Assert.Equal(900u, player2.money);

            host.Execute("stage");
            // Ending the stage pays the unclaimed win once: 900 + 200 = 1100. Waiting afterwards
            // pays nothing more.
            Assert.Equal(1100u, player2.money);
            host.Execute("wait 7");
            Assert.Equal(1100u, player2.money);
            Assert.Single(CasinoRouletteHelper.SpinHistory);
        }
    }
}
