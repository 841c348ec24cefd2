// Host part for the void, lunar and equipment decision: Status() adds the open decision a player's
// spin waits on and the max-HP curse that declines have put on the player.
using System.Collections.Generic;
using ItemRoulette.Configuration;
using ItemRoulette.Core;
using RoR2;

namespace ItemRoulette.Host
{
    public sealed partial class HostSession
    {
        private static IEnumerable<string> DecisionStatus(CharacterMaster m)
        {
            var st = RouletteManager.GetServerState(m);
            if (st.InVoidDecision && st.PendingVoidEntry != null)
                yield return $"  decision: {st.PendingVoidEntry.LocalizedName} ({st.PendingVoidEntry.TierLabel}), rerolls {st.VoidRerollsUsed}/{ModConfig.VoidRerollMaxPerItem.Value}";
            int curse = RouletteManager.Instance.GetVoidCurseStacks(m);
            if (curse > 0) yield return $"  curse: {curse} stack(s), max health {m.GetBody()?.maxHealth ?? 0f:0}";
        }
    }
}
