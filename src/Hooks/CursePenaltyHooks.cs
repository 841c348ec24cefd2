/*
 * Keeps a per-player max-health curse in step with a stack count that RouletteManager stores per
 * master, on the server only. ApplyCursePenaltyServer adds a stack and turns the total into a
 * PermanentCurse buff count with CalculateCurseBuffs. It sets that count on the living body and
 * broadcasts a message. OnBodyStartGlobal sets the same count on every body that starts after
 * Init, so the penalty returns after respawn.
 */
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using ItemRoulette.Core;
using ItemRoulette.Configuration;
using ItemRoulette.Compat;

namespace ItemRoulette.Hooks
{
    public static class CursePenaltyHooks
    {
        private static bool _initialized = false;
        /// <summary>
        /// The flag turns repeated Init calls into no-ops, so the handler is attached at most once;
        /// Cleanup clears it so Init can attach again.
        /// </summary>
        public static void Init()
        {
            if (_initialized) return;
            CharacterBody.onBodyStartGlobal += OnBodyStartGlobal;
            _initialized = true;
        }

        public static void Cleanup()
        {
            if (!_initialized) return;
            CharacterBody.onBodyStartGlobal -= OnBodyStartGlobal;
            _initialized = false;
        }

        /// <summary>
        /// Takes stacks times the configured percent, clamps it to the configured cap and then to
        /// 95, and uses it as a fraction. With percent 10, cap 50 and 3 stacks, 30% gives 0.3 / 0.7
        /// × 100 = 42.86, rounded to 43. The 95 clamp keeps 1 − R above zero, and at 95% the result
        /// is 1900. Zero or negative stacks give 0.
        /// </summary>
        public static int CalculateCurseBuffs(int stacks)
        {
            if (stacks <= 0) return 0;
            float percent = ModConfig.VoidDeclineMaxHealthPenaltyPercent.Value;
            float cap = ModConfig.VoidDeclineMaxHealthPenaltyCap.Value;
            float totalReductionPercent = Mathf.Clamp(Mathf.Clamp(stacks * percent, 0f, cap), 0f, 95f) / 100f;
            // To yield target reduction R, solve for B: B = R / (1 - R) * 100.
            return Mathf.RoundToInt((totalReductionPercent / (1f - totalReductionPercent)) * 100f);
        }

        /// <summary>
        /// SetBuffCount writes an absolute count, so running this again for the same body does not
        /// add to the penalty. Client instances and bodies without a master are skipped.
        /// </summary>
        private static void OnBodyStartGlobal(CharacterBody body)
        {
            if (!NetworkServer.active || body == null || body.master == null)
                return;

            int stacks = RouletteManager.Instance.GetVoidCurseStacks(body.master);
            if (stacks > 0 && RoR2Content.Buffs.PermanentCurse != null)
            {
                int desiredBuffs = CalculateCurseBuffs(stacks);
                body.SetBuffCount(RoR2Content.Buffs.PermanentCurse.buffIndex, desiredBuffs);
                Debug.Log($"[ItemRoulette] Re-applied {desiredBuffs} PermanentCurse buffs on body spawn for {PlayerUtil.GetMasterDisplayName(body.master)} (stacks={stacks})");
            }
        }

        public static void ApplyCursePenaltyServer(RoR2.CharacterMaster master, string itemName, bool isLunar = false)
        {
            if (master == null || !NetworkServer.active) return;

            // The stack is recorded even when the player has no body; OnBodyStartGlobal applies
            // the buff when the next body starts.
            RouletteManager.Instance.AddVoidCurseStack(master);
            int stacks = RouletteManager.Instance.GetVoidCurseStacks(master);
            // This is the percent shown to players: stacks times the configured percent, clamped
            // to 0 through the cap.
            float percent = Mathf.Clamp(stacks * ModConfig.VoidDeclineMaxHealthPenaltyPercent.Value, 0f, ModConfig.VoidDeclineMaxHealthPenaltyCap.Value);
            int desiredBuffs = CalculateCurseBuffs(stacks);

            var body = master.GetBody();
            if (body != null && RoR2Content.Buffs.PermanentCurse != null)
            {
                body.SetBuffCount(RoR2Content.Buffs.PermanentCurse.buffIndex, desiredBuffs);
            }

            Debug.Log($"[ItemRoulette] ApplyCursePenaltyServer: player={PlayerUtil.GetMasterDisplayName(master)}, stacks={stacks}, penalty={percent:0}%, desiredBuffs={desiredBuffs}, newMaxHealth={(body != null ? body.maxHealth : -1f)}");

            string playerName = PlayerUtil.GetMasterDisplayName(master);
            string colorHex = isLunar ? "#55A5FF" : "#FF5555";
            string msg = Localization.Format(
                "<color=" + colorHex + ">[ItemRoulette] {0} жертвует плотью ради очищения ({1}): -{2:0}% макс. ХП до конца этапа!</color>",
                "<color=" + colorHex + ">[ItemRoulette] {0} sacrifices flesh for cleansing ({1}): -{2:0}% max HP until stage end!</color>",
                playerName, itemName, percent);

            ServerEvents.Broadcast(msg, null);
        }

        public static void ApplyVoidHealthPenaltyServer(RoR2.CharacterMaster master, string itemName)
        {
            ApplyCursePenaltyServer(master, itemName);
        }
    }
}
