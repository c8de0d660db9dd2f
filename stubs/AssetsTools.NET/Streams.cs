// Replacement for AssetsTools.NET's AssetsFileReader/AssetsFileWriter, written from the callers (the extractor and the
// engine stand-in): binary streams with a switchable byte order, Unity's 4-byte alignment and null-terminated strings.
using System;
using System.IO;
using System.Text;

namespace AssetsTools.NET
{
    public class AssetsFileReader : BinaryReader
    {
        public AssetsFileReader(Stream stream) : base(stream, Encoding.UTF8, true) { }

        // Unity headers are big-endian; data follows the file's own flag.
        public bool BigEndian { get; set; }

        public long Position
        {
            get { return BaseStream.Position; }
            set { BaseStream.Position = value; }
        }

        private byte[] Ordered(int count)
        {
            byte[] bytes = ReadBytes(count);
            if (bytes.Length < count) throw new EndOfStreamException();
            if (BigEndian) Array.Reverse(bytes);
            return bytes;
        }

        public override short ReadInt16() { return BitConverter.ToInt16(Ordered(2), 0); }
        public override ushort ReadUInt16() { return BitConverter.ToUInt16(Ordered(2), 0); }
        public override int ReadInt32() { return BitConverter.ToInt32(Ordered(4), 0); }
        public override uint ReadUInt32() { return BitConverter.ToUInt32(Ordered(4), 0); }
        public override long ReadInt64() { return BitConverter.ToInt64(Ordered(8), 0); }
        public override ulong ReadUInt64() { return BitConverter.ToUInt64(Ordered(8), 0); }
        public override float ReadSingle() { return BitConverter.ToSingle(Ordered(4), 0); }
        public override double ReadDouble() { return BitConverter.ToDouble(Ordered(8), 0); }

        public void Align(long start = 0, int to = 4)
        {
            long rest = (Position - start) % to;
            if (rest != 0) Position += to - rest;
        }

        /// <summary>
        /// This stub stops quietly at the end of the stream and returns the bytes read so far,
        /// while AssetsTools.NET reads through BinaryReader, which throws EndOfStreamException when
        /// the stream runs out before a zero byte.
        /// </summary>
        public string ReadNullTerminated()
        {
            var bytes = new MemoryStream();
            int b;
            while ((b = BaseStream.ReadByte()) > 0) bytes.WriteByte((byte)b);
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }

    public class AssetsFileWriter : BinaryWriter
    {
        public AssetsFileWriter(Stream stream) : base(stream, Encoding.UTF8, true) { }
        public AssetsFileWriter(string path) : base(File.Create(path), Encoding.UTF8, false) { }

        public bool BigEndian { get; set; }

        public long Position
        {
            get { return BaseStream.Position; }
            set { BaseStream.Position = value; }
        }

        private void Ordered(byte[] bytes)
        {
            if (BigEndian) Array.Reverse(bytes);
            base.Write(bytes);
        }

        public override void Write(short value) { Ordered(BitConverter.GetBytes(value)); }
        public override void Write(ushort value) { Ordered(BitConverter.GetBytes(value)); }
        public override void Write(int value) { Ordered(BitConverter.GetBytes(value)); }
        public override void Write(uint value) { Ordered(BitConverter.GetBytes(value)); }
        public override void Write(long value) { Ordered(BitConverter.GetBytes(value)); }
        public override void Write(ulong value) { Ordered(BitConverter.GetBytes(value)); }
        public override void Write(float value) { Ordered(BitConverter.GetBytes(value)); }
        public override void Write(double value) { Ordered(BitConverter.GetBytes(value)); }

        public void Align(long start = 0, int to = 4)
        {
            while ((Position - start) % to != 0) base.Write((byte)0);
        }

        public void WriteNullTerminated(string text)
        {
            base.Write(Encoding.UTF8.GetBytes(text ?? ""));
            base.Write((byte)0);
        }
    }
}
