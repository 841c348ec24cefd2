/*
 * Runs each fortune and calamity event through Fire, the same call the server makes after a claim.
 * It then checks the event's effect on the player, other characters and the world, and that the
 * event's chat line was announced. Events run one after another on the same player, so each
 * expected value builds on those before it. Each of the first two tests ends with a stage change,
 * to show which effects last only for that stage. The last test covers the odds widget, how the
 * set of enabled events limits rolling, and an event carried by a real spin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ItemRoulette.Compat;
using ItemRoulette.Configuration;
using ItemRoulette.Core;
using RoR2;
using StandIn;
using Xunit;
using static ItemRoulette.Core.ChaosEventType;

namespace ItemRoulette.Tests
{
    public class ChaosTests : IDisposable
    {
        // ItemQualities (for ForgeAnomaly and VoidCorrosion) is detected once per process: each test starts fresh.
        public ChaosTests() => FreshProcess.Forget(typeof(QualityCompat));
        public void Dispose() => FreshProcess.Forget(typeof(QualityCompat));

        private static ItemIndex Item(string name) => ItemCatalog.FindItemIndex(name);

        /// <summary>
        /// Builds the roulette entry for a named item as if it had been won at the given tier.
        /// Events that act on the won item read it.
        /// </summary>
        private static RouletteItemEntry Won(string item, RouletteTierType tier) => ItemPoolHelper.CreateEntry(PickupCatalog.FindPickupIndex(Item(item)), tier);

        /// <summary>Runs the event as the server does after a claim, and checks that its line was announced.</summary>
        private static void Fire(CharacterMaster master, ChaosEventType type, RouletteItemEntry won, int cost = 25)
        {
            // Only chat lines added after this point are searched, so an earlier event's line
            // cannot pass for this one.
            int lines = GameRun.Chat.Count;
            ChaosEventManager.ExecuteEvent(master, type, won, cost);
            World.Step();
            var def = ChaosEventManager.GetDefinition(type);
            // The expected heading uses FORTUNE for good events and CALAMITY for all others,
            // followed by the event's title in bold.
            string head = $"[Roulette | {(def.Polarity == ChaosPolarity.Good ? "FORTUNE" : "CALAMITY")}] <b>{def.Title}</b>";
            Assert.True(GameRun.Chat.Skip(lines).Any(l => l.Contains(head)), $"{type} not announced");
        }

        /// <summary>Living characters of a team that no player controls.</summary>
        private static List<CharacterBody> Npcs(TeamIndex team) =>
            TeamComponent.GetTeamMembers(team).Select(t => t.body).Where(b => b != null && !b.isPlayerControlled && b.healthComponent.alive).ToList();

        [Fact]
        public void EveryFortuneEventAppliesItsEffect()
        {
            using var host = TestSupport.StartRun(2, "ItemQualities");
            var p = TestSupport.Player();
            var inv = p.inventory;
            var compass = Won("Compass", RouletteTierType.Uncommon);
            host.Execute("money 1 100");
            // Player 2 is the ally, and AllyMirror copies one of these two Lanterns.
            host.Execute("give 2 Lantern");
            // Ten beetles make KillEnemies30 countable: thirty percent of 10 is 3, leaving 7.
            for (int i = 0; i < 10; i++) GameRun.SpawnMonster("BeetleBody");

            Fire(p, DoubleItem, compass);
            // The won Compass itself is never granted, so DoubleItem's copy is the only one.
            Assert.Equal(1, inv.GetItemCountPermanent(Item("Compass")));
            Fire(p, TemporaryDuplicates, compass);
            Assert.Equal(10, inv.GetItemCountTemp(Item("Compass")));
            Fire(p, SpectralDuplicates, compass);
            Assert.Equal(5, inv.GetItemCountRented(Item("Compass")));
            // From 100 gold, the cashback on a cost of 25 leaves 200, which DoubleGold then turns
            // into 400.
            Fire(p, QualityCashback, compass, 25);
            Assert.Equal(200u, p.money);
            Fire(p, DoubleGold, compass);
            Assert.Equal(400u, p.money);
            Fire(p, NextStageFreeRolls, compass);
            Assert.Equal(3, TestSupport.State().PendingFreeRollsNextStage);
            Fire(p, KillEnemies30, compass);
            Assert.Equal(7, Npcs(TeamIndex.Monster).Count);
            Fire(p, AllyMirror, compass);
            Assert.Equal(1, inv.GetItemCountPermanent(Item("Lantern")));
            var health = p.GetBody().healthComponent;
            health.health = 20f;
            Fire(p, Heal50Percent, compass);
            Assert.Equal(75f, health.health, 2);

            Fire(p, FriendlyClone, compass);
            // The clone is the only living non-player character on the player team. It is owned by
            // the player, holds the same Compass count and carries one MinionLeash.
            var clone = Npcs(TeamIndex.Player).Single();
            Assert.Equal(p, clone.master.minionOwnership.ownerMaster);
            Assert.Equal(inv.GetItemCountEffective(Item("Compass")), clone.master.inventory.GetItemCountEffective(Item("Compass")));
            Assert.Equal(1, clone.master.inventory.GetItemCountEffective(RoR2Content.Items.MinionLeash.itemIndex));

            Fire(p, ElementalAspectDrop, compass);
            Assert.Contains(inv.currentEquipmentIndex, ChaosEventManager.GetAvailableEliteAspects());
            Fire(p, TierOddsBoost, compass);
            Assert.Equal(1.85f, RouletteManager.Instance.GetPlayerTierMultiplier(p), 3);
            Fire(p, AlliedDroneSquad, compass);
            // The clone is left out so that only the drones are checked.
            var drones = Npcs(TeamIndex.Player).Where(b => b != clone).ToList();
            Assert.NotEmpty(drones);
            Assert.All(drones, d => Assert.Contains("Drone", d.name));
            Assert.All(drones, d => Assert.Equal(p, d.master.minionOwnership.ownerMaster));
            // Permanent stacks are totalled before ForgeAnomaly. Afterwards one item has uncommon
            // quality and the total is unchanged, so the forge turns an item rather than adding
            // one.
            int items = inv.itemAcquisitionOrder.Sum(inv.GetItemCountPermanent);
            Fire(p, ForgeAnomaly, compass);
            Assert.Single(inv.itemAcquisitionOrder, i => QualityCompat.GetQualityTier(i) == QualityTierCompat.Uncommon);
            Assert.Equal(items, inv.itemAcquisitionOrder.Sum(inv.GetItemCountPermanent));

            // Spins promised for the next stage arrive; the stage's tier luck and spectral copies end.
            host.Execute("stage");
            Assert.Equal(3, TestSupport.State().FreeRollsAvailable);
            Assert.Equal(1f, RouletteManager.Instance.GetPlayerTierMultiplier(p));
            Assert.Equal(0, inv.GetItemCountRented(Item("Compass")));
        }

        [Fact]
        public void EveryCalamityEventAppliesItsEffect()
        {
            using var host = TestSupport.StartRun(2, "ItemQualities");
            ModConfig.HostileDroneStunDuration.Value = 2f;
            var p = TestSupport.Player();
            var inv = p.inventory;
            var crown = Won("Crown", RouletteTierType.Legendary);
            host.Execute("money 1 1000");
            host.Execute("give 1 Lantern 2");
            host.Execute("give 1 Syringe 4");
            host.Execute("give 1 PebbleRare");
            // The Lanterns, Syringes, PebbleRare and spectral Compasses give the item events
            // targets. The elite Lemurian and the plain beetle show that EnemyItemMimic picks only
            // elites.
            RouletteManager.Instance.GrantSpectralItems(p, Item("Compass"), 5);
            var elite = GameRun.SpawnMonster("LemurianBody");
            elite.GetBody().isElite = true;
            var beetle = GameRun.SpawnMonster("BeetleBody");

            Fire(p, LoseGold30, crown);
            // LoseGold30 takes thirty percent: 1000 becomes 700.
            Assert.Equal(700u, p.money);
            Fire(p, CostIncrease10, crown);
            // The price of the first roll now carries a 0.1 penalty.
            Assert.Equal(RoulettePricing.CalculateCost(0, 0.1f), RouletteManager.Instance.GetCurrentCost());
            Fire(p, TierDownSacrifice, crown);
            // TierDownSacrifice takes one of the two Lanterns and spares the spectral Compasses.
            Assert.Equal(1, inv.GetItemCountPermanent(Item("Lantern")));
            Assert.Equal(5, inv.GetItemCountRented(Item("Compass")));
            Fire(p, NextSpinFiftyFifty, crown);
            Assert.True(TestSupport.State().FiftyFiftyActive);
            Fire(p, HallowedCurse, crown);
            Assert.Contains(inv.itemAcquisitionOrder, i => ItemCatalog.GetItemDef(i).tier == Content.HexTier);

            var health = p.GetBody().healthComponent;
            Fire(p, DamageHp30, crown);
            // DamageHp30 leaves 77 health. ConvertHpToBarrier then keeps 1 health and moves the
            // other 76 into barrier.
            Assert.Equal(77f, health.health, 2);
            Fire(p, ConvertHpToBarrier, crown);
            Assert.Equal(1f, health.health);
            Assert.Equal(76f, health.barrier, 2);

            Fire(p, EnemyItemMimic, crown);
            var taken = elite.inventory.itemAcquisitionOrder;
            Assert.NotEmpty(taken);
            // Each item the elite received is half the player's effective count, but at least 1.
            // Four Syringes would give 2, and a single item gives 1 instead of 0.
            Assert.All(taken, i => Assert.Equal(System.Math.Max(1, inv.GetItemCountEffective(i) / 2), elite.inventory.GetItemCountEffective(i)));
            Assert.Empty(beetle.inventory.itemAcquisitionOrder);

            Fire(p, EvilClone, crown);
            // The evil clone is the monster whose body name starts with CommandoBody. It holds the
            // player's Syringe count and one InvadingDoppelganger.
            var evil = Npcs(TeamIndex.Monster).Single(b => b.name.StartsWith("CommandoBody"));
            Assert.Equal(inv.GetItemCountEffective(Item("Syringe")), evil.master.inventory.GetItemCountEffective(Item("Syringe")));
            Assert.Equal(1, evil.master.inventory.GetItemCountEffective(RoR2Content.Items.InvadingDoppelganger.itemIndex));

            Fire(p, RandomStageArtifact, crown);
            var artifact = ArtifactCatalog.GetArtifactDef(RouletteManager.Instance.StageTemporaryArtifacts.Single());
            Assert.True(RunArtifactManager.instance.IsArtifactEnabled(artifact));

            // Monsters are counted first so the waves can be shown to add some. After a second,
            // two waves have been logged.
            int monsters = Npcs(TeamIndex.Monster).Count;
            Fire(p, CombatShrineX2, crown);
            host.Execute("wait 1");
            Assert.Equal(2, GameRun.Events.Count(e => e.StartsWith("monster wave")));
            Assert.True(Npcs(TeamIndex.Monster).Count > monsters);

            Fire(p, LowGravityMoonX2, crown);
            // Gravity drops to -7.5, a quarter of the -30 it returns to when the stage ends.
            Assert.Equal(-7.5f, UnityEngine.Physics.gravity.y);
            Fire(p, TierOddsPenalty, crown);
            Assert.Equal(0.4f, RouletteManager.Instance.GetPlayerTierMultiplier(p), 3);
            Fire(p, VoidCorrosion, crown);
            // VoidCorrosion replaced the PebbleRare with a PebbleUncommon.
            Assert.Equal(0, inv.GetItemCountPermanent(Item("PebbleRare")));
            Assert.Equal(1, inv.GetItemCountPermanent(Item("PebbleUncommon")));

            // Hostile drones reboot for the stun time, then their AI turns on and targets the player.
            Fire(p, HostileDroneSquad, crown);
            // Hostile drones are the monsters whose master carries a HostileDroneController. This
            // first squad is kept so the second squad can be told apart from it.
            var drones = Npcs(TeamIndex.Monster).Where(b => b.master.GetComponent<HostileDroneController>() != null).ToList();
            Assert.NotEmpty(drones);
            var ais = drones.SelectMany(d => d.master.GetComponents<RoR2.CharacterAI.BaseAI>()).ToList();
            // Checked at once, the AI and the primary skill are both off. The 2.5-second wait
            // outlasts the 2-second stun set at the start of the test.
            Assert.All(ais, ai => Assert.False(ai.enabled));
            Assert.All(drones, d => Assert.False(d.skillLocator.primary.enabled));
            host.Execute("wait 2.5");
            Assert.All(ais, ai => Assert.True(ai.enabled));
            Assert.All(ais, ai => Assert.Equal(p.GetBody().gameObject, ai.currentEnemy.gameObject));
            Assert.All(drones, d => Assert.True(d.skillLocator.primary.enabled));
            // With no stun time they target the player at once.
            ModConfig.HostileDroneStunDuration.Value = 0f;
            Fire(p, HostileDroneSquad, crown);
            var unstunned = Npcs(TeamIndex.Monster).Where(b => b.master.GetComponent<HostileDroneController>() != null).Except(drones)
                .SelectMany(d => d.master.GetComponents<RoR2.CharacterAI.BaseAI>()).ToList();
            Assert.NotEmpty(unstunned);
            Assert.All(unstunned, ai => Assert.Equal(p.GetBody().gameObject, ai.currentEnemy.gameObject));

            // A mandatory lunar/void spin runs for the player and stops at the take-or-decline choice.
            int rolls = TestSupport.State().TotalRolls;
            // Counting rolls before the event shows that it runs exactly one spin.
            Fire(p, RandomLunarOrVoid, crown);
            host.Execute("wait 7");
            Assert.Equal(rolls + 1, TestSupport.State().TotalRolls);
            var pending = TestSupport.State().PendingVoidEntry;
            Assert.True(pending.IsLunarItem || pending.IsVoidItem);

            // The stage's artifact, gravity, tier luck, cost penalty and 50/50 end with it.
            host.Execute("stage");
            Assert.False(RunArtifactManager.instance.IsArtifactEnabled(artifact));
            Assert.Equal(-30f, UnityEngine.Physics.gravity.y);
            Assert.Equal(1f, RouletteManager.Instance.GetPlayerTierMultiplier(p));
            Assert.Equal(0f, TestSupport.State().ChaosCostPenaltyMultiplier);
            Assert.False(TestSupport.State().FiftyFiftyActive);
        }

        [Fact]
        public void OddsFollowCloverPurityAndLunarVoidItemsAndOnlyEnabledEventsRoll()
        {
            using var host = TestSupport.StartRun();
            var p = TestSupport.Player();
            // Builds the widget line for good, neutral and bad percentages. For example, Odds(10,
            // 80, 10) is the base line.
            string Odds(int good, int neutral, int bad) => $"● {good}% / {neutral}% / ● {bad}%";

            host.Execute("screen");
            Assert.NotNull(ScreenLog.Find(Odds(10, 80, 10)));
            host.Execute("give 1 Clover 2");
            host.Execute("screen");
            // Two Clovers add ten to the good odds, taken from neutral.
            Assert.NotNull(ScreenLog.Find(Odds(20, 70, 10)));
            // Purity adds to the bad odds and, being lunar, to both.
            host.Execute("give 1 LunarBadLuck 2");
            host.Execute("screen");
            // Two Purity move 20/70/10 to 30/40/30: ten more good and twenty more bad.
            Assert.NotNull(ScreenLog.Find(Odds(30, 40, 30)));
            // Lunar and void items add up to the cap; odds past 100% are scaled down.
            host.Execute("give 1 VoidPebble 10");
            host.Execute("screen");
            // Ten void pebbles push the total past 100%, so it is scaled down to 50/0/50.
            Assert.NotNull(ScreenLog.Find(Odds(50, 0, 50)));
            ModConfig.ShowChanceWidgetInUI.Value = false;
            host.Execute("screen");
            Assert.Null(ScreenLog.Find("% / "));

            // With every event off but one, the chances of the other side are nil and only that one rolls.
            foreach (var prop in typeof(ModConfig).GetProperties().Where(pr => pr.Name.StartsWith("AllowEvent")))
                ((BepInEx.Configuration.ConfigEntry<bool>)prop.GetValue(null)).Value = prop.Name == "AllowEventLoseGold30";
            var chances = ChaosEventManager.CalculateChances(p);
            // With only LoseGold30 allowed, the good odds are zero. A 50/50 spin makes a bad event
            // certain.
            Assert.Equal(0f, chances.GoodPercent);
            Assert.Equal(100f, ChaosEventManager.CalculateChances(p, fiftyFiftyActive: true).BadPercent);
            // A fixed seed makes the 200 rolls repeatable. Each roll has to be either no event or
            // LoseGold30.
            var rng = new Xoroshiro128Plus(7);
            for (int i = 0; i < 200; i++)
                Assert.Contains(ChaosEventManager.RollEvent(chances, rng), new[] { None, LoseGold30 });

            // A spin carries the event and the host runs it after the claim.
            ModConfig.BaseBadEventChance.Value = 100f;
            // With the equipment and void-corrupt choices off, the claim completes without
            // stopping at a decision, so the carried event runs.
            ModConfig.EnableEquipmentDropChoice.Value = false;
            ModConfig.EnableVoidCorruptChoice.Value = false;
            host.Execute("money 1 1000");
            int cost = RouletteManager.Instance.GetCurrentCost();
            host.Execute("key B");
            host.Execute("wait 8");
            Assert.Contains(GameRun.Chat, l => l.Contains("<b>Pickpocket</b>"));
            // Pickpocket takes thirty percent of the gold left after paying for the spin,
            // truncated. At a cost of 25, that is 975 - 292 = 683.
            Assert.Equal((uint)((1000 - cost) - (uint)((1000 - cost) * 0.3f)), p.money);
        }
    }
}
