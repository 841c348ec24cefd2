/*
 * Defines the roulette data model: pockets with number, color, label and chaos fields; single bets
 * as type, target and amount; and the felt that holds the bets for one spin. CasinoFeltBets keeps
 * one amount per number, column, dozen and even-money area. It totals those amounts, counts active
 * areas, prices the lunar-coin cost from the count of numbers bet, and turns the felt into a flat
 * list of CasinoBet values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RoR2;
using ItemRoulette.Configuration;

namespace ItemRoulette.Core
{
    /// <summary>
    /// One wheel pocket. The chaos fields default to None, so a plain pocket needs only a number
    /// and a color.
    /// </summary>
    public struct RoulettePocket
    {
        public int Number;
        public RouletteColor Color;
        public string Label;
        public ChaosPolarity ChaosPolarity;
        public ChaosEventType ChaosEvent;

        public RoulettePocket(int number, RouletteColor color, ChaosPolarity polarity = ChaosPolarity.None, ChaosEventType chaosEvent = ChaosEventType.None)
        {
            Number = number;
            Color = color;
            // The label is always the decimal number, for example "0" or "17". It is never given
            // separately.
            Label = number.ToString();
            ChaosPolarity = polarity;
            ChaosEvent = chaosEvent;
        }
    }

    /// <summary>
    /// One placed bet. TargetNumber matters only for StraightNumber. GetAllActiveBets fills it with
    /// 0 for every outside bet, so the Type tells a bet on zero from an outside bet.
    /// </summary>
    [Serializable]
    public struct CasinoBet
    {
        public CasinoBetType Type;
        public int TargetNumber;
        public int Amount;

        public CasinoBet(CasinoBetType type, int targetNumber, int amount)
        {
            Type = type;
            TargetNumber = targetNumber;
            Amount = amount;
        }
    }

    public class CasinoFeltBets
    {
        /// <summary>
        /// Indexed directly by pocket number 0..36, so NumberBets[0] is the stake on zero. Every
        /// loop here walks 0..36 inclusive to match the 37 slots.
        /// </summary>
        public int[] NumberBets = new int[37];
        /// <summary>
        /// Slot 0, 1 and 2 map to Column1, Column2 and Column3 in GetAllActiveBets.
        /// </summary>
        public int[] ColumnBets = new int[3];
        /// <summary>
        /// Slot 0, 1 and 2 map to the dozens 1-12, 13-24 and 25-36.
        /// </summary>
        public int[] DozenBets = new int[3];
        public int BetLow1_18;
        public int BetHigh19_36;
        public int BetEven;
        public int BetOdd;
        public int BetRed;
        public int BetBlack;

        /// <summary>
        /// Zeroes the arrays in place instead of replacing them, so any code holding a reference to
        /// an array sees the cleared values.
        /// </summary>
        public void Clear()
        {
            Array.Clear(NumberBets, 0, NumberBets.Length);
            Array.Clear(ColumnBets, 0, ColumnBets.Length);
            Array.Clear(DozenBets, 0, DozenBets.Length);
            BetLow1_18 = 0;
            BetHigh19_36 = 0;
            BetEven = 0;
            BetOdd = 0;
            BetRed = 0;
            BetBlack = 0;
        }

        /// <summary>
        /// Sums the raw stake amounts across every area of the felt. Each area adds what it holds,
        /// with no filtering of values.
        /// </summary>
        public int GetTotalMoneyBet()
        {
            int total = 0;
            for (int i = 0; i <= 36; i++) total += NumberBets[i];
            for (int i = 0; i < 3; i++) total += ColumnBets[i];
            for (int i = 0; i < 3; i++) total += DozenBets[i];
            total += BetLow1_18;
            total += BetHigh19_36;
            total += BetEven;
            total += BetOdd;
            total += BetRed;
            total += BetBlack;
            return total;
        }

        /// <summary>
        /// Only strictly positive stakes count as placed, here and in every counting method below.
        /// </summary>
        public bool HasAnyOutsideBet()
        {
            for (int i = 0; i < 3; i++) if (ColumnBets[i] > 0) return true;
            for (int i = 0; i < 3; i++) if (DozenBets[i] > 0) return true;
            return BetLow1_18 > 0 || BetHigh19_36 > 0 || BetEven > 0 || BetOdd > 0 || BetRed > 0 || BetBlack > 0;
        }

        public bool HasAnyNumberBet()
        {
            for (int i = 0; i <= 36; i++) if (NumberBets[i] > 0) return true;
            return false;
        }

        public int GetNumberBetsCount()
        {
            int count = 0;
            for (int i = 0; i <= 36; i++) if (NumberBets[i] > 0) count++;
            return count;
        }

        /// <summary>
        /// Counts distinct areas with a stake, not the money on them, so the result ranges from 0
        /// to 49 (37 numbers, 3 columns, 3 dozens, 6 even-money areas).
        /// </summary>
        public int GetActiveBetSectorsCount()
        {
            int count = 0;
            for (int i = 0; i <= 36; i++) if (NumberBets[i] > 0) count++;
            for (int i = 0; i < 3; i++) if (ColumnBets[i] > 0) count++;
            for (int i = 0; i < 3; i++) if (DozenBets[i] > 0) count++;
            if (BetLow1_18 > 0) count++;
            if (BetHigh19_36 > 0) count++;
            if (BetEven > 0) count++;
            if (BetOdd > 0) count++;
            if (BetRed > 0) count++;
            if (BetBlack > 0) count++;
            return count;
        }

        /// <summary>
        /// The cost depends only on how many distinct numbers carry a stake. Outside bets and stake
        /// sizes do not change it, so 5 chips on one number costs the same as 1.
        /// </summary>
        public int GetRequiredLunarCoins()
        {
            return CasinoRouletteHelper.CalculateMultiBetLunarCost(GetNumberBetsCount());
        }

        /// <summary>
        /// Builds the list in a fixed order: numbers ascending, then columns, dozens, low, high,
        /// even, odd, red, black. Any consumer that relies on list order depends on this sequence.
        /// </summary>
        public List<CasinoBet> GetAllActiveBets()
        {
            List<CasinoBet> activeBets = new List<CasinoBet>();
            for (int i = 0; i <= 36; i++)
            {
                if (NumberBets[i] > 0)
                {
                    activeBets.Add(new CasinoBet(CasinoBetType.StraightNumber, i, NumberBets[i]));
                }
            }
            if (ColumnBets[0] > 0) activeBets.Add(new CasinoBet(CasinoBetType.Column1, 0, ColumnBets[0]));
            if (ColumnBets[1] > 0) activeBets.Add(new CasinoBet(CasinoBetType.Column2, 0, ColumnBets[1]));
            if (ColumnBets[2] > 0) activeBets.Add(new CasinoBet(CasinoBetType.Column3, 0, ColumnBets[2]));

            if (DozenBets[0] > 0) activeBets.Add(new CasinoBet(CasinoBetType.Dozen1_12, 0, DozenBets[0]));
            if (DozenBets[1] > 0) activeBets.Add(new CasinoBet(CasinoBetType.Dozen13_24, 0, DozenBets[1]));
            if (DozenBets[2] > 0) activeBets.Add(new CasinoBet(CasinoBetType.Dozen25_36, 0, DozenBets[2]));

            if (BetLow1_18 > 0) activeBets.Add(new CasinoBet(CasinoBetType.Low1_18, 0, BetLow1_18));
            if (BetHigh19_36 > 0) activeBets.Add(new CasinoBet(CasinoBetType.High19_36, 0, BetHigh19_36));
            if (BetEven > 0) activeBets.Add(new CasinoBet(CasinoBetType.Even, 0, BetEven));
            if (BetOdd > 0) activeBets.Add(new CasinoBet(CasinoBetType.Odd, 0, BetOdd));
            if (BetRed > 0) activeBets.Add(new CasinoBet(CasinoBetType.Red, 0, BetRed));
            if (BetBlack > 0) activeBets.Add(new CasinoBet(CasinoBetType.Black, 0, BetBlack));

            return activeBets;
        }
    }
}
