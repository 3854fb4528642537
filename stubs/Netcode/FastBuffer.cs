// Stand-ins for Unity Netcode's FastBufferWriter and FastBufferReader and for Unity.Collections'
// Allocator, written for this project. The game passes the buffers by value and keeps writing
// and reading, so copies share one buffer and one position.
using System;
using System.IO;
using System.Text;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp,
    }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public struct FastBufferWriter : IDisposable
    {
        readonly MemoryStream stream;
        readonly int maxSize;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            stream = new MemoryStream(Math.Max(0, size));
            this.maxSize = maxSize < 0 ? size : maxSize;
        }

        public int Length => (int)stream.Length;

        public byte[] ToArray() => stream.ToArray();

        void Write(byte[] bytes)
        {
            if (stream.Length + bytes.Length > maxSize) throw new OverflowException("Writing past the end of the buffer");
            stream.Write(bytes, 0, bytes.Length);
        }

        public void WriteValueSafe(byte value) => Write(new[] { value });
        public void WriteValueSafe(sbyte value) => Write(new[] { (byte)value });
        public void WriteValueSafe(bool value) => Write(new[] { value ? (byte)1 : (byte)0 });
        public void WriteValueSafe(ushort value) => Write(BitConverter.GetBytes(value));
        public void WriteValueSafe(int value) => Write(BitConverter.GetBytes(value));
        public void WriteValueSafe(float value) => Write(BitConverter.GetBytes(value));

        /// <summary>A length, then the characters: one byte each, or UTF-16.</summary>
        public void WriteValueSafe(string value, bool oneByteChars = false)
        {
            value ??= string.Empty;
            WriteValueSafe(value.Length);
            Write(oneByteChars ? Encoding.Latin1.GetBytes(value) : Encoding.Unicode.GetBytes(value));
        }

        /// <summary>
        /// Does nothing here, so the writer keeps working after Dispose, unlike Netcode's, which
        /// frees its buffer.
        /// </summary>
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        readonly Cursor cursor;

        /// <summary>The position lives in a shared object, so copies of the reader read on together.</summary>
        sealed class Cursor
        {
            public byte[] data;
            public int position;
        }

        public FastBufferReader(byte[] data, Allocator allocator)
        {
            cursor = new Cursor { data = data ?? Array.Empty<byte>() };
        }

        public int Length => cursor.data.Length;
        public int Position => cursor.position;

        byte[] Take(int count)
        {
            if (cursor.position + count > cursor.data.Length) throw new OverflowException("Reading past the end of the buffer");
            var bytes = new byte[count];
            Array.Copy(cursor.data, cursor.position, bytes, 0, count);
            cursor.position += count;
            return bytes;
        }

        public void ReadValueSafe(out byte value) => value = Take(1)[0];
        public void ReadValueSafe(out sbyte value) => value = (sbyte)Take(1)[0];
        public void ReadValueSafe(out bool value) => value = Take(1)[0] != 0;
        public void ReadValueSafe(out ushort value) => value = BitConverter.ToUInt16(Take(2), 0);
        public void ReadValueSafe(out int value) => value = BitConverter.ToInt32(Take(4), 0);
        public void ReadValueSafe(out float value) => value = BitConverter.ToSingle(Take(4), 0);

        public void ReadValueSafe(out string value, bool oneByteChars = false)
        {
            ReadValueSafe(out int length);
            value = oneByteChars ? Encoding.Latin1.GetString(Take(length)) : Encoding.Unicode.GetString(Take(length * 2));
        }

        /// <summary>
        /// Empty here too, unlike Netcode's reader, which releases the memory it copied the data
        /// into.
        /// </summary>
        public void Dispose() { }
    }
}
