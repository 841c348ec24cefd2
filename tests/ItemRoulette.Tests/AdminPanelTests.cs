/*
 * Drives the admin panel the way a player would, through host commands for key presses, button
 * clicks and waits, then checks the roulette state, the player's gold and inventory, and the text
 * found on screen. OpenPanel is the common start: it turns on the host's panel setting before
 * pressing F7, and fails at once if the menu heading does not appear. The last test instead joins
 * a remote host as a client. There are no host commands to issue there, so it polls with
 * StepUntil.
 */
using System;
using System.Linq;
using ItemRoulette.Configuration;
using ItemRoulette.Core;
using ItemRoulette.UI;
using RoR2;
using StandIn;
using Xunit;

namespace ItemRoulette.Tests
{
    public class AdminPanelTests
    {
        /// <summary>
        /// Sums a per-item counter over every item the inventory has acquired, so a grant can be
        /// checked without knowing which items it picked: five spectral copies spread over two
        /// items still total 5.
        /// </summary>
        private static int Count(Inventory inv, Func<ItemIndex, int> count) => inv.itemAcquisitionOrder.Sum(count);

        private static bool CursorShown => MPEventSystemManager.kbmEventSystem.cursorOpenerCount > 0;

        /// <summary>A run with the host's admin panel setting on and the panel opened by its key.</summary>
        private static Host.HostSession OpenPanel()
        {
            var host = TestSupport.StartRun();
            // Has to be set before the key press. With the setting off, F7 only shows the disabled
            // message, as PanelStaysShutWhileTheHostSettingIsOff checks.
            ModConfig.EnableAdminPanel.Value = true;
            host.Execute("key F7");
            Assert.NotNull(ScreenLog.Find("CHAOS ADMIN TEST MENU"));
            return host;
        }

        [Fact]
        public void GrantButtonsActOnThePlayer()
        {
            using var host = OpenPanel();
            var player = TestSupport.Player();

            foreach (var button in new[] { "+1,000 Gold", "+5 Free", "+1 Red", "+1 Void", "50/50", "+Spectral x5", "+Temp x10" })
                host.Execute("click " + button);

            var st = TestSupport.State();
            // An exact 1000 holds only because the run starts the player with no gold.
            Assert.Equal(1000u, player.money);
            Assert.Equal(5, st.FreeRollsAvailable);
            // +1 Red shows up as a free legendary roll, and +1 Void as a pending void roll, not as
            // items.
            Assert.Equal(1, st.FreeLegendaryRollsAvailable);
            Assert.Equal(1, st.PendingVoidRollsAvailable);
            Assert.True(st.FiftyFiftyActive);
            Assert.Equal(5, Count(player.inventory, player.inventory.GetItemCountRented));
            Assert.Equal(10, Count(player.inventory, player.inventory.GetItemCountTemp));
        }

        [Fact]
        public void TestButtonsRunTheEventAndResetButtonsUndoIt()
        {
            using var host = OpenPanel();
            var player = TestSupport.Player();

            // A row's test button runs the event directly, so neither event counts as a roll.
            host.Execute("clickrow Test Gambling Tax");
            host.Execute("clickrow Test Rarity Blessing");
            Assert.Equal(0.1f, TestSupport.State().ChaosCostPenaltyMultiplier, 3);
            Assert.True(RouletteManager.Instance.GetPlayerTierMultiplier(player) > 1f);
            Assert.Equal(0, TestSupport.State().TotalRolls);

            // Reset Cost and Reset Luck undo exactly those two effects: the penalty goes back to 0
            // and the multiplier back to 1.
            host.Execute("click Reset Cost");
            host.Execute("click Reset Luck");
            Assert.Equal(0f, TestSupport.State().ChaosCostPenaltyMultiplier);
            Assert.Equal(1f, RouletteManager.Instance.GetPlayerTierMultiplier(player));
        }

        [Fact]
        public void SpinButtonClosesThePanelAndSpinsTheChosenEventForFree()
        {
            using var host = OpenPanel();
            var player = TestSupport.Player();
            // With 100 gold, a free Gold Jackpot doubles to 200. A charged spin would have left
            // less than 100 before the doubling.
            host.Execute("money 1 100");

            host.Execute("clickrow Spin Gold Jackpot");
            Assert.False(AdminMenuUI.Instance.IsOpen);
            Assert.False(CursorShown);
            host.Execute("wait 8");

            Assert.Equal(200u, player.money);
            Assert.Equal(1, TestSupport.State().TotalRolls);
        }

        [Fact]
        public void LifePriceAutoSpinAndCasinoButtons()
        {
            using var host = OpenPanel();
            var player = TestSupport.Player();
            host.Execute("give 1 Soldier's Syringe 3");

            host.Execute("click Life Price");
            host.Execute("screen");
            // The panel's line has to show the same total that the helper computes for this
            // player.
            Assert.NotNull(ScreenLog.Find($"[Life Price] Total: ${CasinoRouletteHelper.CalculateLifeBetPrice(player).total}"));

            // The label reflects the current state, so after the click it reads "Auto: ON".
            host.Execute("click Auto: OFF");
            Assert.True(RouletteUI.Instance.IsAutoSpinActive);
            Assert.NotNull(ScreenLog.Find("Auto: ON"));

            host.Execute("click Casino");
            Assert.True(CasinoRouletteUI.IsOpen);
            Assert.False(AdminMenuUI.Instance.IsOpen);
        }

        [Fact]
        public void PanelStaysShutWhileTheHostSettingIsOff()
        {
            using var host = TestSupport.StartRun();
            host.Execute("key F7");
            host.Execute("screen");
            Assert.False(AdminMenuUI.Instance.IsOpen);
            Assert.Null(ScreenLog.Find("CHAOS ADMIN TEST MENU"));
            Assert.NotNull(ScreenLog.Find("Panel is disabled in host settings"));
            Assert.False(CursorShown);

            // Turned off by the host while open: the panel closes and lets the cursor go.
            ModConfig.EnableAdminPanel.Value = true;
            host.Execute("key F7");
            Assert.True(AdminMenuUI.Instance.IsOpen);
            // This is turned off while the panel is open, with no key press. The panel closes
            // within a tenth of a second.
            ModConfig.EnableAdminPanel.Value = false;
            host.Execute("wait 0.1");
            Assert.False(AdminMenuUI.Instance.IsOpen);
            Assert.False(CursorShown);
        }

        [Fact]
        public void ClientPanelActsThroughTheHostWithTheHostsSetting()
        {
            // This process joins as Player2; its own config leaves the panel off, the host's turns it on.
            using var remote = new RemoteHost("[05a. Chaos System - Settings & Odds]\nEnableAdminPanel = true\n");
            // The host's setting arrives over the connection. The test waits until the panel
            // counts as active, while the local entry stays false.
            TestSupport.StepUntil(() => ModConfig.IsAdminPanelActive);
            Assert.False(ModConfig.EnableAdminPanel.Value);
            var me = remote.Me;

            StandIn.Input.Press(UnityEngine.KeyCode.F7);
            TestSupport.StepUntil(() => ScreenLog.Find("+1,000 Gold") != null);
            ScreenLog.Click("+1,000 Gold");
            // Each button's effect is applied by the host and reaches this client later, so each
            // result is polled for.
            TestSupport.StepUntil(() => me.money == 1000u);
            ScreenLog.Click("+5 Free");
            TestSupport.StepUntil(() => RouletteManager.Instance.FreeRollsAvailable == 5);
        }
    }
}
