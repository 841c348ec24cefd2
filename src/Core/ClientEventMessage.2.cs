/*
 * Carries one small event as five fields over the UNET message system; Deserialize must read the
 * fields in exactly the order Serialize writes them, so the two methods change together.
 */
using UnityEngine.Networking;

namespace ItemRoulette.Core
{
    public class ClientEventMessage : MessageBase
    {
        public byte kind;
        public int count;
        public float value;
        public uint subjectNetId;
        public byte flags;

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(kind);
            // Packed encoding uses fewer bytes for small values, while a negative count, cast to
            // uint, takes the longest form.
            writer.WritePackedUInt32((uint)count);
            writer.Write(value);
            writer.WritePackedUInt32(subjectNetId);
            writer.Write(flags);
        }

        public override void Deserialize(NetworkReader reader)
        {
            kind = reader.ReadByte();
            count = (int)reader.ReadPackedUInt32();
            value = reader.ReadSingle();
            subjectNetId = reader.ReadPackedUInt32();
            flags = reader.ReadByte();
        }
    }
}
