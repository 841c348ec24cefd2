/*
 * Checks the mod's notifications: lines from spins, chests and broadcasts become on-screen toasts
 * and entries in an archive that the J journal window lists. Covered cases are toast order and
 * headers, and category, colour and initiator read from a broadcast's text. Also covered are
 * one-second duplicate suppression, the four-toast limit with fading, journal tabs and Clear, and
 * a joined client getting the host's line. Most tests start through StartQuietRun, which turns the
 * chaos system off before any line is counted.
 */
using System;
using System.Linq;
using ItemRoulette.Configuration;
using ItemRoulette.Core;
using StandIn;
using Xunit;

namespace ItemRoulette.Tests
{
    public class NotificationTests
    {
        /// <summary>
        /// Starts a run and turns chaos off. The session is handed back undisposed, so the caller's
        /// using statement ends it.
        /// </summary>
        private static Host.HostSession StartQuietRun()
        {
            var host = TestSupport.StartRun();
            ModConfig.EnableChaosSystem.Value = false;
            return host;
        }

        /// <summary>
        /// Counts screen-log entries that contain the text. A prefix such as "Event number"
        /// therefore matches every numbered line.
        /// </summary>
        private static int OnScreen(string text) => ScreenLog.Entries.Count(e => e.Text.Contains(text));

        [Fact]
        public void SpinWinAndChestGrantShowAsToastsThenInTheJournal()
        {
            using var host = StartQuietRun();
            host.Execute("money 1 500");
            host.Execute("key B");
            // The default spin lasts 5.2 seconds, so six seconds lets the win line post before the
            // chest is opened.
            host.Execute("wait 6");
            host.Execute("spawn equipmentbarrel");
            host.Execute("open equipmentbarrel");
            host.Execute("screen");

            var won = ScreenLog.Find("Player1 won");
            var chest = ScreenLog.Find("Player1 opened Equipment Chest");
            Assert.NotNull(won);
            Assert.NotNull(chest);
            Assert.True(chest.Rect.y < won.Rect.y, "the newest toast sits above the older one");
            // Toast headers carry an icon, the category and an elapsed run time starting "[00:0",
            // and the footer names the stage and the initiator.
            Assert.NotNull(ScreenLog.Find("🎰 Roulette  •  [00:0"));
            Assert.NotNull(ScreenLog.Find("📦 Reward  •  [00:0"));
            Assert.NotNull(ScreenLog.Find("| Stage 1 | Player1]"));

            // 5.5 seconds later the chest toast has left the screen, yet the journal opened below
            // still lists both lines.
            host.Execute("wait 5.5");
            host.Execute("screen");
            Assert.Equal(0, OnScreen("Player1 opened Equipment Chest"));

            host.Execute("key J");
            host.Execute("screen");
            Assert.NotNull(ScreenLog.Find("Run Event Journal"));
            Assert.NotNull(ScreenLog.Find("All (2)"));
            Assert.NotNull(ScreenLog.Find("Roulette (1)"));
            Assert.NotNull(ScreenLog.Find("Rewards (1)"));
            Assert.Equal(1, OnScreen("Player1 won"));
            Assert.Equal(1, OnScreen("Player1 opened Equipment Chest"));
        }

        [Fact]
        public void BroadcastLinesAreSortedByCategoryColourAndInitiator()
        {
            using var host = StartQuietRun();
            // Chaos lines are recognised by the "[Roulette | FORTUNE]" or "[Roulette | CALAMITY]"
            // tag. The second argument names the initiator.
            ServerEvents.Broadcast("<color=#4ADE80>[Roulette | FORTUNE] <b>Lucky Find</b>: +1 spin</color>", "Player1");
            ServerEvents.Broadcast("<color=#F87171>[Roulette | CALAMITY] <b>Gambling Tax</b>: Spin cost increased by +10%!</color>", "Player1");
            ServerEvents.Broadcast(Localization.FormatToken("ITEMROULETTE_CASINO_ITEM_LOST", 7, 12, "Player1", "Pebble"));
            ServerEvents.Broadcast(Localization.FormatToken("ITEMROULETTE_ROULETTE_CHANCE_DOLL", "Player1", "Pebble", "Spring", "Uncommon", 5f));
            // A line carrying the bracketed "[ItemRoulette:...]" tag is sorted as a reward, and
            // the tag is stripped from the archived message.
            ServerEvents.Broadcast("<color=#8CE6FF>[ItemRoulette:FreeRoll:All:2] Player1 — Sale Star (x2): granted +2 free roulette spins for this stage!</color>");
            // A plain line broadcast with no initiator lands in General and is credited to Server.
            ServerEvents.Broadcast("The stage trembles.");

            var archive = NotificationManager.GetArchiveSnapshot();
            Assert.Equal(new[]
            {
                NotificationCategory.Chaos, NotificationCategory.Chaos, NotificationCategory.Casino,
                NotificationCategory.Roulette, NotificationCategory.Reward, NotificationCategory.General
            }, archive.Select(e => e.Category));
            Assert.True(archive[0].AccentColor.g > archive[0].AccentColor.r, "fortune is green");
            Assert.True(archive[1].AccentColor.r > archive[1].AccentColor.g, "calamity is red");
            Assert.DoesNotContain("[ItemRoulette:", archive[4].Message);
            Assert.Equal(new[] { "Player1", "Player1", "Player1", "Player1", "Player1", "Server" }, archive.Select(e => e.Initiator));
        }

        [Fact]
        public void IdenticalLineWithinASecondIsShownOnce()
        {
            using var host = StartQuietRun();
            ServerEvents.Broadcast("The stage trembles.");
            // The repeat, 0.5 s after the first, falls inside the one-second window and is dropped
            // from both screen and archive. The third line, 1.1 s after the first, is kept.
            host.Execute("wait 0.5");
            ServerEvents.Broadcast("The stage trembles.");
            host.Execute("screen");
            Assert.Equal(1, OnScreen("The stage trembles."));
            Assert.Single(NotificationManager.GetArchiveSnapshot());

            host.Execute("wait 0.6");
            ServerEvents.Broadcast("The stage trembles.");
            host.Execute("screen");
            Assert.Equal(2, OnScreen("The stage trembles."));
            Assert.Equal(2, NotificationManager.GetArchiveSnapshot().Count);
        }

        [Fact]
        public void AtMostFourToastsShowTheOldestFadingOut()
        {
            using var host = StartQuietRun();
            // All five lines arrive at once and are on screen 0.2 s later. By 0.5 s the oldest has
            // faded out, leaving the four-toast limit, while the archive keeps all five.
            for (int n = 1; n <= 5; n++) ServerEvents.Broadcast($"Event number {n}");
            host.Execute("wait 0.2");
            host.Execute("screen");
            Assert.Equal(5, OnScreen("Event number"));

            host.Execute("wait 0.3");
            host.Execute("screen");
            Assert.Equal(4, OnScreen("Event number"));
            Assert.Equal(0, OnScreen("Event number 1"));
            // Each remaining toast's footer shows stage 1 and Server, since these broadcasts name
            // no initiator.
            Assert.Equal(4, OnScreen("| Stage 1 | Server]"));
            Assert.Equal(5, NotificationManager.GetArchiveSnapshot().Count);

            // By now the last four toasts are about 5.5 s old, and all have faded.
            host.Execute("wait 5");
            host.Execute("screen");
            Assert.Equal(0, OnScreen("Event number"));
        }

        [Fact]
        public void JournalTabsFilterClearEmptiesItAndEscapeOrJCloseIt()
        {
            using var host = StartQuietRun();
            ServerEvents.Broadcast("<color=#F87171>[Roulette | CALAMITY] <b>Gambling Tax</b>: Spin cost increased by +10%!</color>", "Player1");
            ServerEvents.Broadcast(Localization.FormatToken("ITEMROULETTE_CASINO_ITEM_LOST", 7, 12, "Player1", "Pebble"));
            // Both toasts have faded after six seconds, so the text checks below can only match
            // the journal.
            host.Execute("wait 6");

            host.Execute("key J");
            host.Execute("screen");
            Assert.NotNull(ScreenLog.Find("All (2)"));
            Assert.NotNull(ScreenLog.Find("Casino (1)"));
            Assert.NotNull(ScreenLog.Find("Chaos (1)"));
            Assert.NotNull(ScreenLog.Find("Gambling Tax"));

            // Clicking a tab filters the list to that category, and a tab with no entries shows a
            // placeholder line.
            host.Execute("click Casino (1)");
            host.Execute("screen");
            Assert.NotNull(ScreenLog.Find("item bet lost"));
            Assert.Null(ScreenLog.Find("Gambling Tax"));

            host.Execute("click Rewards (0)");
            host.Execute("screen");
            Assert.NotNull(ScreenLog.Find("No events recorded yet."));

            // Clear empties the archive itself, not just the journal view, so the All count drops
            // to 0.
            host.Execute("click Clear");
            host.Execute("screen");
            Assert.NotNull(ScreenLog.Find("All (0)"));
            Assert.Empty(NotificationManager.GetArchiveSnapshot());

            // Escape closes the journal, and J toggles it open and closed.
            host.Execute("key Escape");
            host.Execute("screen");
            Assert.Null(ScreenLog.Find("Run Event Journal"));
            host.Execute("key J");
            host.Execute("screen");
            Assert.NotNull(ScreenLog.Find("Run Event Journal"));
            host.Execute("key J");
            host.Execute("screen");
            Assert.Null(ScreenLog.Find("Run Event Journal"));
        }

        [Fact]
        public void AJoinedClientGetsTheHostsLineAsItsOwnToast()
        {
            // A session before this one leaves its client behind, as leaving a lobby does.
            using (var earlier = TestSupport.StartRun()) { }

            using var remote = new RemoteHost();
            // The remote host spawns a chest, gives player 1 gold and opens the chest as that
            // player. The client then receives the host's broadcast line.
            remote.Send("spawn equipmentbarrel", "money 1 100", "open equipmentbarrel 1");
            TestSupport.StepUntil(() => NotificationManager.GetArchiveSnapshot().Count > 0);

            var entry = Assert.Single(NotificationManager.GetArchiveSnapshot());
            // The client's archived entry keeps the host's message text, category and initiator as
            // they were sent.
            Assert.Equal("<color=#FF9520>Player1 opened Equipment Chest!! Awarded 1 free equipment spins.</color>", entry.Message);
            Assert.Equal(NotificationCategory.Reward, entry.Category);
            Assert.Equal("Player1", entry.Initiator);
            remote.Client.Execute("screen");
            Assert.NotNull(ScreenLog.Find("📦 Reward  •  [00:0"));
        }
    }
}
