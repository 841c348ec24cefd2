/*
 * Shrinks a character's maximum health by a per-stack percentage of curse stacks that
 * RouletteManager tracks per master, and announces each new stack. Init subscribes a
 * RecalculateStats hook that runs the game's own calculation first and then scales the result.
 * ApplyCursePenaltyServer adds a stack and forces a recalculation so the hook sees the new count
 * at once. Both paths derive the penalty from the same two config values, so the percentage in
 * chat matches the cut applied.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Mathf = UnityEngine.Mathf;
using HarmonyLib;
using ItemRoulette;
using ItemRoulette.Core;
using ItemRoulette.Compat;
using ItemRoulette.Configuration;

namespace ItemRoulette.Hooks
{
    public static class CursePenaltyHooks
    {
        // Кэшированные быстрые обращения к приватным полям CharacterBody для производительности и отсутствия аллокаций (GC)
        private static readonly HarmonyLib.AccessTools.FieldRef<CharacterBody, float> _maxHealthRef =
            HarmonyLib.AccessTools.FieldRefAccess<CharacterBody, float>("<maxHealth>k__BackingField");
        /// <summary>
        /// Writing through these refs lets the hook overwrite the maxHealth and cursePenalty values
        /// that RecalculateStats has just produced.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<CharacterBody, float> _cursePenaltyRef =
            HarmonyLib.AccessTools.FieldRefAccess<CharacterBody, float>("<cursePenalty>k__BackingField");

        /// <summary>
        /// Guards Init and Cleanup so repeated calls neither add nor remove the hook twice.
        /// </summary>
        private static bool _initialized = false;

        public static void Init()
        {
            if (_initialized) return;
            On.RoR2.CharacterBody.RecalculateStats += CharacterBody_RecalculateStats;
            _initialized = true;
        }

        public static void Cleanup()
        {
            if (!_initialized) return;
            On.RoR2.CharacterBody.RecalculateStats -= CharacterBody_RecalculateStats;
            _initialized = false;
        }

        /// <summary>
        /// Apply cursing penalty (Void/Lunar) via tracking stack and recalculate stats immediately.
        /// </summary>
        public static void ApplyCursePenaltyServer(CharacterMaster master, string itemName, bool isLunar = false)
        {
            if (master == null) return;

            // The stack is added before the recalculation so the hook reads the incremented count;
            // with no body, nothing is recalculated here.
            RouletteManager.Instance.AddVoidCurseStack(master);
            master.GetBody()?.RecalculateStats();

            int newStackCount = RouletteManager.Instance.GetVoidCurseStacks(master);
            // Kept in percent for display: 3 stacks at 10 each with a cap of 25 shows 25.
            float lostPercent = Mathf.Clamp(newStackCount * ModConfig.VoidDeclineMaxHealthPenaltyPercent.Value, 0f, ModConfig.VoidDeclineMaxHealthPenaltyCap.Value);

            // Sends every client the master's new stack count, keyed by its network id.
            ServerEvents.SendToAll(new ClientEventMessage
            {
                kind = 12,
                subjectNetId = master.netId.Value,
                count = newStackCount
            });

            string playerName = PlayerUtil.GetMasterDisplayName(master);
            string colorHex = isLunar ? "#55A5FF" : "#FF5555";
            ServerEvents.Broadcast(Localization.Format(
                $"<color={colorHex}>[ItemRoulette] {{0}} жертвует плотью ради очищения ({{1}}): -{{2:0}}% макс. ХП до конца этапа!</color>",
                $"<color={colorHex}>[ItemRoulette] {{0}} sacrifices flesh for cleansing ({{1}}): -{{2:0}}% max HP until stage end!</color>",
                playerName, itemName, lostPercent), null);
        }

        /// <summary>
        /// Redirects to unified curse penalty implementation.
        /// </summary>
        public static void ApplyVoidHealthPenaltyServer(CharacterMaster master, string itemName)
        {
            ApplyCursePenaltyServer(master, itemName, isLunar: false);
        }

        private static void CharacterBody_RecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            // The original runs first so the penalty scales the finished max health instead of
            // being overwritten by it.
            orig.Invoke(self);

            if (self == null || self.master == null) return;

            int curseCount = RouletteManager.Instance.GetVoidCurseStacks(self.master);
            if (curseCount > 0)
            {
                float percentPerStack = ModConfig.VoidDeclineMaxHealthPenaltyPercent.Value;
                float cap = ModConfig.VoidDeclineMaxHealthPenaltyCap.Value;
                // Example: 3 stacks × 10 = 30, under a cap of 50, gives 0.30.
                float totalPenalty = Mathf.Clamp(curseCount * percentPerStack, 0f, cap) / 100f;

                // A penalty of 100% or more is skipped, which also keeps fraction above zero for
                // the division below.
                if (totalPenalty > 0f && totalPenalty < 1f)
                {
                    float fraction = 1f - totalPenalty;
                    float maxHealth = self.maxHealth;
                    float newMaxHealth = maxHealth * fraction;
                    if (newMaxHealth < 1f) newMaxHealth = 1f;

                    _maxHealthRef.Invoke(self) = newMaxHealth;
                    ref float multiplier = ref _cursePenaltyRef.Invoke(self);
                    // Adds totalPenalty / fraction, e.g. 0.30 / 0.70 ≈ 0.43, which equals 1 /
                    // fraction − 1.
                    multiplier += totalPenalty / fraction;

                    // Only the server trims current health down to the reduced maximum.
                    if (NetworkServer.active && self.healthComponent != null && self.healthComponent.health > self.maxHealth)
                    {
                        self.healthComponent.health = self.maxHealth;
                    }
                }
            }
        }
    }
}
