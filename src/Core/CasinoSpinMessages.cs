/*
 * Defines the network messages for one casino spin: a request carrying a money bet, a life-bet
 * flag, an item stake and parallel arrays of extra bets; a result reporting the winning pocket,
 * chaos outcome, payouts and the player's updated money; and a claim request holding only a
 * transaction id. PendingCasinoAward is a plain record of one spin's outcome. All four types carry
 * a txId string. Each Deserialize has to read fields in exactly the order its Serialize writes
 * them, because the stream holds no field tags or lengths besides the extra-bet count.
 */
using UnityEngine.Networking;
using RoR2;
using RoR2.Networking;

namespace ItemRoulette.Core
{
    public class CasinoSpinRequestMessage : MessageBase
    {
        public string txId = "";
        public bool isLifeBet;
        public int moneyBetAmount;
        public byte betType;
        public int targetNumber;
        public int itemIndex;
        public int itemTargetNumber;
        public byte[] extraBetTypes = System.Array.Empty<byte>();
        public int[] extraTargetNumbers = System.Array.Empty<int>();
        public int[] extraBetAmounts = System.Array.Empty<int>();

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(txId);
            writer.Write(isLifeBet);
            // Negative amounts and numbers are clamped to 0 before packing, so they cannot
            // round-trip. Small values take fewer bytes as packed integers.
            writer.WritePackedUInt32((uint)System.Math.Max(0, moneyBetAmount));
            writer.Write(betType);
            writer.WritePackedUInt32((uint)System.Math.Max(0, targetNumber));
            // itemIndex is written as a full Int32 instead of a packed value, so negative indices
            // survive the round trip.
            writer.Write(itemIndex);
            writer.WritePackedUInt32((uint)System.Math.Max(0, itemTargetNumber));
            // The count comes from extraBetTypes alone, while the other two arrays are indexed by
            // the same i. Both must be at least as long as extraBetTypes, or the loop throws.
            int count = extraBetTypes != null ? extraBetTypes.Length : 0;
            writer.WritePackedUInt32((uint)count);
            for (int i = 0; i < count; i++)
            {
                writer.Write(extraBetTypes[i]);
                writer.WritePackedUInt32((uint)System.Math.Max(0, extraTargetNumbers[i]));
                writer.WritePackedUInt32((uint)System.Math.Max(0, extraBetAmounts[i]));
            }
        }

        public override void Deserialize(NetworkReader reader)
        {
            txId = reader.ReadString();
            isLifeBet = reader.ReadBoolean();
            // Packed values are cast back to int. Because Serialize only writes non-negative ints,
            // valid values come back unchanged.
            moneyBetAmount = (int)reader.ReadPackedUInt32();
            betType = reader.ReadByte();
            targetNumber = (int)reader.ReadPackedUInt32();
            itemIndex = reader.ReadInt32();
            itemTargetNumber = (int)reader.ReadPackedUInt32();
            int count = (int)reader.ReadPackedUInt32();
            if (count > 0)
            {
                // Each extra bet occupies at least three bytes (type byte plus two packed values).
                long remaining = (long)reader.Length - reader.Position;
                // This check runs before any array is allocated, so a count larger than the
                // remaining bytes is rejected without creating large arrays.
                if ((long)count * 3L > remaining)
                {
                    throw new System.IndexOutOfRangeException("Extra bet count exceeds message size");
                }
                extraBetTypes = new byte[count];
                extraTargetNumbers = new int[count];
                extraBetAmounts = new int[count];
                for (int i = 0; i < count; i++)
                {
                    extraBetTypes[i] = reader.ReadByte();
                    extraTargetNumbers[i] = (int)reader.ReadPackedUInt32();
                    extraBetAmounts[i] = (int)reader.ReadPackedUInt32();
                }
            }
            else
            {
                // A zero count resets the arrays to empty, so a reused message keeps no earlier
                // bets and the fields are never null.
                extraBetTypes = System.Array.Empty<byte>();
                extraTargetNumbers = System.Array.Empty<int>();
                extraBetAmounts = System.Array.Empty<int>();
            }
        }
    }

    public class CasinoSpinResultMessage : MessageBase
    {
        public string txId = "";
        public bool success;
        public byte rejectReason;
        public int winningNumber;
        public byte winningColor;
        public byte chaosEvent;
        public byte chaosPolarity;
        public uint totalPayout;
        public bool wonMoney;
        public bool isLifeBet;
        public bool lifeBetSurvived;
        public uint lifeBetJackpot;
        public int duplicatedItemIndex;
        public byte duplicatedItemQuality;
        public uint updatedPlayerMoney;

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(txId);
            writer.Write(success);
            writer.Write(rejectReason);
            // A negative winning number would be sent as 0. The colour, chaos and reject codes
            // travel as single raw bytes.
            writer.WritePackedUInt32((uint)System.Math.Max(0, winningNumber));
            writer.Write(winningColor);
            writer.Write(chaosEvent);
            writer.Write(chaosPolarity);
            writer.WritePackedUInt32(totalPayout);
            writer.Write(wonMoney);
            writer.Write(isLifeBet);
            writer.Write(lifeBetSurvived);
            writer.WritePackedUInt32(lifeBetJackpot);
            // This index is written as a full Int32, like itemIndex in the request, so negative
            // values are preserved.
            writer.Write(duplicatedItemIndex);
            writer.Write(duplicatedItemQuality);
            writer.WritePackedUInt32(updatedPlayerMoney);
        }

        public override void Deserialize(NetworkReader reader)
        {
            txId = reader.ReadString();
            success = reader.ReadBoolean();
            rejectReason = reader.ReadByte();
            winningNumber = (int)reader.ReadPackedUInt32();
            winningColor = reader.ReadByte();
            chaosEvent = reader.ReadByte();
            chaosPolarity = reader.ReadByte();
            totalPayout = reader.ReadPackedUInt32();
            wonMoney = reader.ReadBoolean();
            isLifeBet = reader.ReadBoolean();
            lifeBetSurvived = reader.ReadBoolean();
            lifeBetJackpot = reader.ReadPackedUInt32();
            duplicatedItemIndex = reader.ReadInt32();
            duplicatedItemQuality = reader.ReadByte();
            updatedPlayerMoney = reader.ReadPackedUInt32();
        }
    }

    /// <summary>
    /// Carries only the txId of the spin whose award is being claimed.
    /// </summary>
    public class CasinoClaimAwardRequestMessage : MessageBase
    {
        public string txId = "";

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(txId);
        }

        public override void Deserialize(NetworkReader reader)
        {
            txId = reader.ReadString();
        }
    }

    /// <summary>
    /// Records one spin's outcome, the bet that produced it and the item changes it calls for,
    /// under its txId.
    /// </summary>
    public class PendingCasinoAward
    {
        public string txId = "";
        public int winningNum;
        public RouletteColor winningCol;
        public uint totalPayout;
        /// <summary>
        /// chosenItem starts as ItemIndex.None, and itemTargetNumber starts at 0.
        /// </summary>
        public ItemIndex chosenItem = ItemIndex.None;
        public int itemTargetNumber = 0;
        public bool duplicateItem, removeItem;
        public byte duplicatedItemQuality;
        public bool isLifeBet, lifeSurvived;
        public uint lifeJackpot;
        public CasinoBetType betType;
        public int targetNumber;
        public ChaosEventType chaosEvt;
        public int totalBet;
        public float timestamp;
    }
}
