/*
 * Drives a running game with key, click, wait and typing commands to check how the mod's windows
 * and roulette tray work with the game's input. F7 opens the admin panel, N the casino, J the
 * journal and B starts a spin. Escape closes a mod window instead of pausing the game, and the
 * cursor is shown and released along with the windows. Time stops in single player when
 * PauseGameWhileOpen is set. Skills and movement are held back while a window is open, and hotkeys
 * are ignored while chat typing is on.
 */
using ItemRoulette.Configuration;
using ItemRoulette.UI;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace ItemRoulette.Tests
{
    public class MenuTests
    {
        /// <summary>
        /// The keyboard-and-mouse event system counts cursor openers, and any count above zero
        /// means some UI is keeping the cursor visible.
        /// </summary>
        private static bool CursorShown => MPEventSystemManager.kbmEventSystem.cursorOpenerCount > 0;

        private static bool AdminOpen => AdminMenuUI.Instance.IsOpen;

        [Fact]
        public void EscapeClosesAModWindowInsteadOfOpeningThePauseScreen()
        {
            using var host = TestSupport.StartRun();
            ModConfig.EnableAdminPanel.Value = true;

            host.Execute("key F7");
            Assert.True(AdminOpen);
            host.Execute("key Escape");
            Assert.False(AdminOpen);
            Assert.False(PauseManager.isPaused);
            // A second Escape right after is still taken by the mod.
            host.Execute("key Escape");
            Assert.False(PauseManager.isPaused);

            host.Execute("key N");
            Assert.True(CasinoRouletteUI.IsOpen);
            host.Execute("key Escape");
            Assert.False(CasinoRouletteUI.IsOpen);

            host.Execute("key J");
            Assert.True(NotificationJournalUI.IsOpen);
            host.Execute("key Escape");
            Assert.False(NotificationJournalUI.IsOpen);
            Assert.False(PauseManager.isPaused);
            Assert.False(CursorShown);

            // With no window open, a moment later, Escape is the game's again.
            host.Execute("wait 0.5");
            host.Execute("key Escape");
            Assert.True(PauseManager.isPaused);
        }

        [Fact]
        public void CursorIsReleasedAfterTheAdminPanelsCasinoButton()
        {
            using var host = TestSupport.StartRun();
            ModConfig.EnableAdminPanel.Value = true;
            host.Execute("key F7");
            Assert.True(CursorShown);

            host.Execute("click Casino");
            Assert.True(CasinoRouletteUI.IsOpen);
            // Opening the casino from the admin panel's button leaves the cursor shown, since a
            // mod window is still open.
            Assert.True(CursorShown);

            host.Execute("key N");
            Assert.False(CasinoRouletteUI.IsOpen);
            // Closing the casino with its own hotkey must also release the cursor taken for the
            // admin panel, leaving no opener behind.
            Assert.False(CursorShown);
        }

        [Fact]
        public void SinglePlayerTimeStopsWhileAWindowOrTheRouletteIsOpen()
        {
            using var host = TestSupport.StartRun();
            ModConfig.EnableChaosSystem.Value = false;
            host.Execute("key N");
            // PauseGameWhileOpen is still at its default here, and with that default, time keeps
            // running while the casino is open.
            Assert.Equal(1f, Time.timeScale);
            host.Execute("key N");

            ModConfig.PauseGameWhileOpen.Value = true;
            host.Execute("key N");
            Assert.Equal(0f, Time.timeScale);
            // The run stopwatch is read while paused. An unchanged value one second later shows
            // that run time is frozen, not just the time scale.
            float runTime = Run.instance.GetRunStopwatch();
            host.Execute("wait 1");
            Assert.Equal(runTime, Run.instance.GetRunStopwatch());
            host.Execute("key N");
            Assert.Equal(1f, Time.timeScale);

            host.Execute("money 1 500");
            host.Execute("key B");
            Assert.Equal(0f, Time.timeScale);
            // B starts a paid spin, which also stops time. Eight seconds covers the spin, so the
            // time scale is back to 1 and the won item is in the inventory.
            host.Execute("wait 8");
            Assert.Equal(1f, Time.timeScale);
            Assert.NotEmpty(TestSupport.Player().inventory.itemAcquisitionOrder);
        }

        [Fact]
        public void OpenWindowsHoldBackSkillsAndMovement()
        {
            using var host = TestSupport.StartRun();
            var bank = TestSupport.Player().GetBody().inputBank;

            // Baseline with no window open: R drives skill4 and W gives full forward movement.
            host.Execute("down R");
            host.Execute("down W");
            Assert.True(bank.skill4.down);
            Assert.Equal(1f, bank.moveVector.z);
            host.Execute("up R");
            host.Execute("up W");

            host.Execute("key N");
            host.Execute("down R");
            host.Execute("down W");
            Assert.False(bank.skill4.down);
            Assert.Equal(0f, bank.moveVector.z);

            // Closed while R is still held: the skill stays up until R is let go and pressed again.
            host.Execute("key N");
            Assert.False(bank.skill4.down);
            // Movement, unlike the skill, resumes at once because W is still held.
            Assert.Equal(1f, bank.moveVector.z);
            host.Execute("up R");
            host.Execute("down R");
            Assert.True(bank.skill4.down);
        }

        [Fact]
        public void HotkeysDoNothingWhileTypingInChat()
        {
            using var host = TestSupport.StartRun();
            ModConfig.EnableAdminPanel.Value = true;
            host.Execute("money 1 500");

            // With chat typing on, none of the four hotkeys act. The eight-second wait and the
            // unchanged 500 gold show that B started no spin.
            host.Execute("typing on");
            foreach (var key in new[] { "F7", "N", "J", "B" }) host.Execute("key " + key);
            host.Execute("wait 8");
            Assert.False(AdminOpen);
            Assert.False(CasinoRouletteUI.IsOpen);
            Assert.False(NotificationJournalUI.IsOpen);
            Assert.Equal(500u, TestSupport.Player().money);

            host.Execute("typing off");
            host.Execute("key F7");
            Assert.True(AdminOpen);
        }
    }
}
