/*
 * Checks a hosted session in which the host's config turns the casino off. The client's spin must
 * be carried out through the host, and the host's setting must decide the client's effective
 * casino state even though the client's own config value stays on.
 */
using ItemRoulette.Configuration;
using Xunit;
using static ItemRoulette.Tests.TestSupport;

namespace ItemRoulette.Tests
{
    public class MultiplayerTests
    {
        [Fact]
        public void ClientSpinGoesThroughTheHostAndHostSettingsReachTheClient()
        {
            // The hosting process's config turns the casino off.
            using var remote = new RemoteHost("[06. Casino Roulette]\nEnableCasinoRoulette = false\n");
            var me = remote.Me;
            remote.Send("money 2 500");
            StepUntil(() => me.money == 500);

            Assert.True(ModConfig.EnableCasinoRoulette.Value);
            Assert.False(ModConfig.IsCasinoRouletteActive);

            StandIn.Input.Press(UnityEngine.KeyCode.B);
            StepUntil(() => me.inventory.itemAcquisitionOrder.Count > 0);
            Assert.True(me.money < 500u);
        }
    }
}
