/*
 * Supplies the roulette rules and prices used by the casino: colours and localized labels for
 * wheel numbers and bet types, the win test and payout multiplier for each bet, payout totals
 * across several bets, lunar costs for extra multi-bet numbers, and the price of a life bet.
 * CalculateMultiBetPayout builds on DoesBetWin, and the bet labels build on the colour helpers.
 * All members are static. SpinHistory is the only mutable state: a list of the ten most recent
 * results that RecordSpinResult and ClearSpinHistory change under a lock on the list, raising
 * OnSpinHistoryChanged after each change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RoR2;
using ItemRoulette.Configuration;

namespace ItemRoulette.Core
{
    public static class CasinoRouletteHelper
    {
        // Порядок чисел на классическом европейском колесе рулетки по часовой стрелке
        public static readonly int[] EuropeanWheelOrder = new int[]
        {
            0, 32, 15, 19, 4, 21, 2, 25, 17, 34, 6, 27, 13, 36, 11, 30, 8, 23, 10, 5, 24, 16, 33, 1, 20, 14, 31, 9, 22, 18, 29, 7, 28, 12, 35, 3, 26
        };

        /// <summary>
        /// Numbers treated as red. Zero is in neither this set nor BlackNumbers.
        /// </summary>
        public static readonly HashSet<int> RedNumbers = new HashSet<int>
        {
            1, 3, 5, 7, 9, 12, 14, 16, 18, 19, 21, 23, 25, 27, 30, 32, 34, 36
        };

        /// <summary>
        /// Holds the numbers from 1 to 36 that are not red. GetColorForNumber never reads this set
        /// and treats every non-red, non-zero number as black, so the two sets must stay
        /// complementary for the results to agree.
        /// </summary>
        public static readonly HashSet<int> BlackNumbers = new HashSet<int>
        {
            2, 4, 6, 8, 10, 11, 13, 15, 17, 20, 22, 24, 26, 28, 29, 31, 33, 35
        };

        public static RouletteColor GetColorForNumber(int number)
        {
            if (number == 0) return RouletteColor.Green;
            // Any non-zero number missing from RedNumbers comes back Black, including out-of-range
            // values such as 37 or -1.
            return RedNumbers.Contains(number) ? RouletteColor.Red : RouletteColor.Black;
        }

        public static Color GetDisplayColor(RouletteColor color)
        {
            switch (color)
            {
                case RouletteColor.Green: return new Color(0.18f, 0.8f, 0.44f, 1.0f);
                case RouletteColor.Red: return new Color(0.9f, 0.22f, 0.22f, 1.0f);
                case RouletteColor.Black: return new Color(0.18f, 0.2f, 0.25f, 1.0f);
                // Enum values other than the three colours fall back to gray.
                default: return Color.gray;
            }
        }

        public static string GetColorName(RouletteColor color)
        {
            switch (color)
            {
                case RouletteColor.Green: return Localization.Get("ЗЕЛЁНОЕ", "GREEN");
                case RouletteColor.Red: return Localization.Get("КРАСНОЕ", "RED");
                case RouletteColor.Black: return Localization.Get("ЧЁРНОЕ", "BLACK");
                // An unrecognised colour yields an empty label.
                default: return "";
            }
        }

        /// <summary>
        /// Only forwards to GetColorName, so the text follows whatever language Localization.Get
        /// selects.
        /// </summary>
        public static string GetColorNameRussian(RouletteColor color)
        {
            return GetColorName(color);
        }

        public static string GetBetTypeName(CasinoBetType type, int targetNumber = 0)
        {
            switch (type)
            {
                case CasinoBetType.Red: return Localization.Get("Красное (x2)", "Red (x2)");
                case CasinoBetType.Black: return Localization.Get("Чёрное (x2)", "Black (x2)");
                case CasinoBetType.Even: return Localization.Get("Чётное (x2)", "Even (x2)");
                case CasinoBetType.Odd: return Localization.Get("Нечётное (x2)", "Odd (x2)");
                case CasinoBetType.Low1_18: return Localization.Get("1-18 (x2)", "1-18 Low (x2)");
                case CasinoBetType.High19_36: return Localization.Get("19-36 (x2)", "19-36 High (x2)");
                case CasinoBetType.Dozen1_12: return Localization.Get("1-я Дюжина [1-12] (x3)", "1st Dozen [1-12] (x3)");
                case CasinoBetType.Dozen13_24: return Localization.Get("2-я Дюжина [13-24] (x3)", "2nd Dozen [13-24] (x3)");
                case CasinoBetType.Dozen25_36: return Localization.Get("3-я Дюжина [25-36] (x3)", "3rd Dozen [25-36] (x3)");
                case CasinoBetType.Column1: return Localization.Get("1-я Колонка (x3)", "1st Column (x3)");
                case CasinoBetType.Column2: return Localization.Get("2-я Колонка (x3)", "2nd Column (x3)");
                case CasinoBetType.Column3: return Localization.Get("3-я Колонка (x3)", "3rd Column (x3)");
                // Only a straight bet uses targetNumber; its colour is looked up and embedded, so
                // with the English strings 7 gives "Number 7 [RED] (x36)".
                case CasinoBetType.StraightNumber:
                    string colorStr = GetColorName(GetColorForNumber(targetNumber));
                    return Localization.Format("Число {0} [{1}] (x36)", "Number {0} [{1}] (x36)", targetNumber, colorStr);
                // CasinoBetType.None and any unlisted value are labelled "No Bet".
                default: return Localization.Get("Нет ставки", "No Bet");
            }
        }

        public static string GetBetTypeNameRussian(CasinoBetType type, int targetNumber = 0)
        {
            return GetBetTypeName(type, targetNumber);
        }

        /// <summary>
        /// payoutMultiplier is set by the bet type before the outcome is tested, so a losing Red
        /// bet still reports 2. Callers must check the return value before using the multiplier.
        /// </summary>
        public static bool DoesBetWin(CasinoBetType betType, int targetNumber, int rolledNumber, out int payoutMultiplier)
        {
            payoutMultiplier = 0;
            if (betType == CasinoBetType.None) return false;

            // Zero is handled first because 0 % 2 and 0 % 3 are both 0, and without this branch
            // Even and Column3 would win on 0. Only a straight bet on 0 wins here, at 36.
            if (rolledNumber == 0)
            {
                if (betType == CasinoBetType.StraightNumber && targetNumber == 0)
                {
                    payoutMultiplier = 36;
                    return true;
                }
                return false;
            }

            RouletteColor rolledColor = GetColorForNumber(rolledNumber);
            bool isEven = (rolledNumber % 2 == 0);

            switch (betType)
            {
                case CasinoBetType.Red: payoutMultiplier = 2; return rolledColor == RouletteColor.Red;
                case CasinoBetType.Black: payoutMultiplier = 2; return rolledColor == RouletteColor.Black;
                case CasinoBetType.Even: payoutMultiplier = 2; return isEven;
                case CasinoBetType.Odd: payoutMultiplier = 2; return !isEven;
                case CasinoBetType.Low1_18: payoutMultiplier = 2; return (rolledNumber >= 1 && rolledNumber <= 18);
                case CasinoBetType.High19_36: payoutMultiplier = 2; return (rolledNumber >= 19 && rolledNumber <= 36);
                case CasinoBetType.Dozen1_12: payoutMultiplier = 3; return (rolledNumber >= 1 && rolledNumber <= 12);
                case CasinoBetType.Dozen13_24: payoutMultiplier = 3; return (rolledNumber >= 13 && rolledNumber <= 24);
                case CasinoBetType.Dozen25_36: payoutMultiplier = 3; return (rolledNumber >= 25 && rolledNumber <= 36);
                // Columns are chosen by remainder: 1, 4 … 34 leave 1; 2, 5 … 35 leave 2; 3, 6 … 36
                // leave 0. For example, 17 % 3 == 2 wins Column2.
                case CasinoBetType.Column1: payoutMultiplier = 3; return (rolledNumber % 3 == 1);
                case CasinoBetType.Column2: payoutMultiplier = 3; return (rolledNumber % 3 == 2);
                case CasinoBetType.Column3: payoutMultiplier = 3; return (rolledNumber % 3 == 0);
                // A straight bet on 0 reaches this line only after a non-zero roll, so it returns
                // false.
                case CasinoBetType.StraightNumber: payoutMultiplier = 36; return rolledNumber == targetNumber;
                default: return false;
            }
        }

        /// <summary>
        /// Gives the lunar cost of covering numberCount numbers: 4 * (2^(n-1) - 1). Three numbers
        /// give additional = 2 and 4 * (4 - 1) = 12. Zero or one number is free.
        /// </summary>
        public static int CalculateMultiBetLunarCost(int numberCount)
        {
            if (numberCount <= 1) return 0;
            int additional = numberCount - 1;
            // At 30 numbers or more the result is int.MaxValue without shifting. Below that, the
            // arithmetic runs in long and is clamped before the cast back to int.
            if (additional >= 29) return int.MaxValue;
            return (int)Math.Min(4L * ((1L << additional) - 1L), int.MaxValue);
        }

        /// <summary>
        /// Gives the cost of adding one number to currentNumberCount: 4 * 2^(n-1). This equals
        /// CalculateMultiBetLunarCost(n + 1) minus CalculateMultiBetLunarCost(n); going from 2 to 3
        /// numbers costs 12 - 4 = 8.
        /// </summary>
        public static int GetNextCellLunarCost(int currentNumberCount)
        {
            if (currentNumberCount <= 0) return 0;
            int nextAdditional = currentNumberCount - 1;
            if (nextAdditional >= 29) return int.MaxValue;
            return (int)Math.Min(4L * (1L << nextAdditional), int.MaxValue);
        }

        public static uint CalculateMultiBetPayout(IEnumerable<CasinoBet> bets, int winningNumber)
        {
            if (bets == null) return 0;
            uint totalPayout = 0;
            foreach (var bet in bets)
            {
                // Bets with zero or negative amounts add nothing, even when they would win.
                if (bet.Amount <= 0) continue;

                if (DoesBetWin(bet.Type, bet.TargetNumber, winningNumber, out int mult))
                {
                    // Each winning bet adds its amount times its multiplier. With 10 on Red and 5
                    // on straight 7, a roll of 7 returns 10*2 + 5*36 = 200.
                    totalPayout += (uint)(bet.Amount * mult);
                }
            }
            return totalPayout;
        }

        public static event Action OnSpinHistoryChanged;

        /// <summary>
        /// Holds results newest-first, with at most ten entries.
        /// </summary>
        public static readonly List<RoulettePocket> SpinHistory = new List<RoulettePocket>();

        public static void RecordSpinResult(RoulettePocket pocket)
        {
            lock (SpinHistory)
            {
                // The new result goes to the front, so when an eleventh entry appears the oldest
                // one at the end is dropped.
                SpinHistory.Insert(0, pocket);
                if (SpinHistory.Count > 10)
                {
                    SpinHistory.RemoveAt(SpinHistory.Count - 1);
                }
            }
            // The event is raised after the lock is released. Handler exceptions are swallowed so
            // that a failing subscriber cannot interrupt recording.
            try { OnSpinHistoryChanged?.Invoke(); } catch { }
        }

        public static void ClearSpinHistory()
        {
            lock (SpinHistory)
            {
                SpinHistory.Clear();
            }
            try { OnSpinHistoryChanged?.Invoke(); } catch { }
        }

        /// <summary>
        /// Returns the life-bet price together with its two parts: a level-and-stage part and an
        /// inventory part, both scaled from the configured base cost.
        /// </summary>
        public static (uint total, uint levelCost, uint itemCost) CalculateLifeBetPrice(CharacterMaster master)
        {
            // A missing master gets a fixed price whose parts sum to the total.
            if (master == null) return (100, 50, 50);

            CharacterBody body = master.GetBody();
            // Character level is floored and kept at least 1. Without a body, level counts as 1.
            int lvl = body != null ? Mathf.Max(1, Mathf.FloorToInt(body.level)) : 1;
            // The stage count is cleared stages plus one, so the first stage counts as 1.
            int stage = Run.instance != null ? Mathf.Max(1, Run.instance.stageClearCount + 1) : 1;

            int baseCost = ModConfig.LifeBetLevelStageBaseCost != null ? ModConfig.LifeBetLevelStageBaseCost.Value : 25;
            // The difficulty-scaled cost never drops below the base cost. Without a run, the base
            // cost is used unchanged.
            uint scaledCost = (uint)(Run.instance != null ? Mathf.Max(baseCost, Run.instance.GetDifficultyScaledCost(baseCost)) : baseCost);

            // With level 5, stage 3 and scaledCost 25, levelCost = 5 * 3 * 25 = 375.
            uint levelCost = (uint)(lvl * stage * scaledCost);
            uint itemCost = 0;

            if (master.inventory != null)
            {
                var inv = master.inventory;
                foreach (ItemIndex idx in inv.itemAcquisitionOrder)
                {
                    int amt = inv.GetItemCountEffective(idx);
                    if (amt > 0)
                    {
                        ItemDef def = ItemCatalog.GetItemDef(idx);
                        // Items with no definition or marked hidden are left out of the price.
                        if (def == null || def.hidden) continue;

                        uint cost = scaledCost;
                        switch (def.tier)
                        {
                            case ItemTier.Tier1: cost = scaledCost; break;
                            case ItemTier.Tier2: cost = scaledCost * 2; break;
                            case ItemTier.Tier3: cost = scaledCost * 16; break;
                            case ItemTier.Boss: cost = scaledCost * 6; break;
                            case ItemTier.Lunar: cost = scaledCost * 4; break;
                            // The 1.5 factor is truncated: with scaledCost 25, 37.5 becomes 37.
                            case ItemTier.VoidTier1: cost = (uint)(scaledCost * 1.5f); break;
                            case ItemTier.VoidTier2: cost = scaledCost * 3; break;
                            case ItemTier.VoidTier3: cost = scaledCost * 20; break;
                            // Tiers not listed here are priced like Tier1.
                            default: cost = scaledCost; break;
                        }
                        // Each stack costs its tier price times its count. Two Tier1 items and one
                        // Tier3 item at 25 give 50 + 400 = 450.
                        itemCost += (uint)(cost * amt);
                    }
                }

                if (inv.currentEquipmentIndex != EquipmentIndex.None)
                {
                    // Any held equipment adds a flat twice the scaled cost.
                    itemCost += scaledCost * 2;
                }
            }

            uint total = levelCost + itemCost;
            if (total == 0) total = scaledCost;
            return (total, levelCost, itemCost);
        }
    }
}
