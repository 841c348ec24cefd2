/*
 * Checks the text the mod adds to descriptions and subtitles against its configuration.
 * Language.GetString resolves a token here to the token itself. With the mod's hint added, the
 * text is the token, a blank line and the hint. With the feature or all additions off, it is the
 * bare token again. The last test creates allied and hostile characters through chaos events and
 * reads their subtitles, including one that changes when the stun ends.
 */
using System.Linq;
using RoR2;
using Xunit;

namespace ItemRoulette.Tests
{
    public class DescriptionTests
    {
        private static string Describe(string token) => Language.GetString(token);

        /// <summary>
        /// Single throws when no body or more than one body matches, so the test fails if the
        /// companion is missing or duplicated.
        /// </summary>
        private static CharacterBody Character(string bodyName, TeamIndex team) =>
            CharacterBody.readOnlyInstancesList.Single(b => !b.isPlayerControlled && b.name.StartsWith(bodyName) && b.GetComponent<TeamComponent>().teamIndex == team);

        [Fact]
        public void LongstandingSolitudeDescriptionCarriesTheConfiguredSpins()
        {
            using var host = TestSupport.StartRun();
            // The configured 3 must appear inside the appended level-up hint.
            host.Execute("option LongstandingSolitudeFreeRollsBase 3");

            string desc = Describe("ITEM_ONLEVELUPFREEUNLOCK_DESC");
            Assert.StartsWith("ITEM_ONLEVELUPFREEUNLOCK_DESC\n\n", desc);
            Assert.Contains("On level up, grants <color=#FFFFFF>3</color> free roulette spin", desc);

            // With description additions off, the hint is dropped and only the token is left.
            host.Execute("option EnableItemDescriptionAdditions false");
            Assert.Equal("ITEM_ONLEVELUPFREEUNLOCK_DESC", Describe("ITEM_ONLEVELUPFREEUNLOCK_DESC"));
        }

        [Fact]
        public void HintsFollowTheMechanicsTheyDescribe()
        {
            using var host = TestSupport.StartRun();
            // The 7 set for CloverBonusPerItem shows up as +7% in the clover's hint.
            host.Execute("option CloverBonusPerItem 7");
            Assert.Contains("positive Chaos events (Fortune) by <color=#4ADE80>+7%</color>", Describe("ITEM_CLOVER_DESC"));
            Assert.Contains("on teleporter charged", Describe("ITEM_LOWERPRICEDCHESTS_DESC"));

            // With chaos off, the clover and LUNARBADLUCK hints disappear. With the sale star
            // rework off, the sale star hint names the per-stage free spins and carries the
            // configured 2.
            host.Execute("option EnableChaosSystem false");
            host.Execute("option EnableSaleStarRework false");
            host.Execute("option FreeRollsPerSaleStar 2");
            Assert.Equal("ITEM_CLOVER_DESC", Describe("ITEM_CLOVER_DESC"));
            Assert.Equal("ITEM_LUNARBADLUCK_DESC", Describe("ITEM_LUNARBADLUCK_DESC"));
            Assert.Contains("At the start of each stage, grants <color=#FFFFFF>+2</color> free roulette spin", Describe("ITEM_LOWERPRICEDCHESTS_DESC"));
        }

        [Fact]
        public void ChaosCompanionsAndDronesShowTheirSubtitles()
        {
            using var host = TestSupport.StartRun();
            // A 2-second stun gives hostile drones a "(Rebooting...)" subtitle; waiting 2.5
            // seconds, past the stun, leaves plain "Hostile Drone".
            host.Execute("option HostileDroneStunDuration 2");
            host.Execute("chaos FriendlyClone");
            host.Execute("chaos AlliedDroneSquad");
            host.Execute("chaos HostileDroneSquad");

            Assert.Equal("Player1's Companion", Character("CommandoBody", TeamIndex.Player).GetSubtitle());
            // Allied drones are told apart from the companion clone by leaving out bodies named
            // CommandoBody.
            var allies = CharacterBody.readOnlyInstancesList.Where(b => !b.isPlayerControlled && !b.name.StartsWith("CommandoBody") && b.GetComponent<TeamComponent>().teamIndex == TeamIndex.Player).ToList();
            Assert.NotEmpty(allies);
            Assert.All(allies, d => Assert.Equal("Player1's Drone", d.GetSubtitle()));
            var hostile = CharacterBody.readOnlyInstancesList.Where(b => b.GetComponent<TeamComponent>().teamIndex == TeamIndex.Monster).ToList();
            Assert.NotEmpty(hostile);
            Assert.All(hostile, d => Assert.Equal("Hostile Drone (Rebooting...)", d.GetSubtitle()));

            host.Execute("wait 2.5");
            Assert.All(hostile, d => Assert.Equal("Hostile Drone", d.GetSubtitle()));
        }
    }
}
