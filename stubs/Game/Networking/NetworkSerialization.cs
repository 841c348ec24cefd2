// Stand-in for Unity's UNET message serialization (MessageBase, NetworkWriter, NetworkReader):
// a plain little-endian byte format of its own, so messages really travel as bytes.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.Networking
{
    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public class NetworkWriter
    {
        private readonly List<byte> _bytes = new List<byte>();

        public int Position => _bytes.Count;
        public int Length => _bytes.Count;
        public byte[] ToArray() => _bytes.ToArray();
        public byte[] AsArray() => _bytes.ToArray();

        private void Raw(byte[] b) => _bytes.AddRange(BitConverter.IsLittleEndian ? b : Reverse(b));
        internal static byte[] Reverse(byte[] b) { Array.Reverse(b); return b; }

        public void Write(byte value) => _bytes.Add(value);
        public void Write(bool value) => _bytes.Add(value ? (byte)1 : (byte)0);
        public void Write(short value) => Raw(BitConverter.GetBytes(value));
        public void Write(int value) => Raw(BitConverter.GetBytes(value));
        public void Write(uint value) => Raw(BitConverter.GetBytes(value));
        public void Write(float value) => Raw(BitConverter.GetBytes(value));

        // null goes as the empty string, as in UNET.
        public void Write(string value)
        {
            var b = Encoding.UTF8.GetBytes(value ?? "");
            // The length goes as a packed uint, unlike UNET, which writes a two-byte length before
            // the UTF-8 bytes.
            WritePackedUInt32((uint)b.Length);
            _bytes.AddRange(b);
        }

        // 7 bits a byte, high bit = more follows.
        public void WritePackedUInt32(uint value)
        {
            // Low seven-bit groups come first, unlike UNET's packed format, which fits 0 to 240 in
            // one byte and starts longer values with a byte of 241 or more.
            do
            {
                byte b = (byte)(value & 0x7F);
                value >>= 7;
                _bytes.Add(value != 0 ? (byte)(b | 0x80) : b);
            } while (value != 0);
        }
    }

    public class NetworkReader
    {
        private readonly byte[] _buffer;
        private int _pos;

        public NetworkReader(byte[] buffer) { _buffer = buffer ?? Array.Empty<byte>(); }

        public int Length => _buffer.Length;
        public uint Position => (uint)_pos;

        private byte[] Take(int n)
        {
            if (_pos + n > _buffer.Length) throw new IndexOutOfRangeException($"NetworkReader: read of {n} bytes past the end ({_pos}/{_buffer.Length})");
            var b = new byte[n];
            Array.Copy(_buffer, _pos, b, 0, n);
            _pos += n;
            return BitConverter.IsLittleEndian ? b : NetworkWriter.Reverse(b);
        }

        public byte ReadByte() => Take(1)[0];
        public bool ReadBoolean() => ReadByte() != 0;
        public short ReadInt16() => BitConverter.ToInt16(Take(2), 0);
        public int ReadInt32() => BitConverter.ToInt32(Take(4), 0);
        public uint ReadUInt32() => BitConverter.ToUInt32(Take(4), 0);
        public float ReadSingle() => BitConverter.ToSingle(Take(4), 0);

        public string ReadString()
        {
            int n = (int)ReadPackedUInt32();
            if (_pos + n > _buffer.Length) throw new IndexOutOfRangeException("NetworkReader: string past the end");
            var s = Encoding.UTF8.GetString(_buffer, _pos, n);
            _pos += n;
            return s;
        }

        public uint ReadPackedUInt32()
        {
            uint value = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = ReadByte();
                value |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0 || shift >= 28) return value;
            }
        }
    }
}
