// Replacement for AssetsTools.NET's AssetBundleFile, written from the callers: reads and writes uncompressed UnityFS
// bundles (big-endian header, blocks and directory info, then the entries' data), entries replaced by files or bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AssetsTools.NET
{
    public class AssetBundleDirectoryInfo
    {
        public const uint SERIALIZED_FILE = 4;

        public long Offset { get; set; }
        public long DecompressedSize { get; set; }
        public uint Flags { get; set; }
        public string Name { get; set; }

        internal AssetsFile NewFile { get; private set; }
        internal byte[] NewBytes { get; private set; }

        public static AssetBundleDirectoryInfo Create(string name, bool isSerializedFile)
        {
            return new AssetBundleDirectoryInfo { Name = name, Flags = isSerializedFile ? SERIALIZED_FILE : 0, NewBytes = new byte[0] };
        }

        // The file is written when the bundle is, so later edits to it still count.
        public void SetNewData(AssetsFile file) { NewFile = file; NewBytes = null; }
        public void SetNewData(byte[] data) { NewBytes = data; NewFile = null; }
    }

    public class AssetBundleBlockAndDirInfo
    {
        public List<AssetBundleDirectoryInfo> DirectoryInfos { get; set; } = new List<AssetBundleDirectoryInfo>();
    }

    public class AssetBundleFile
    {
        private const uint BLOCKS_AND_DIRECTORY_COMBINED = 0x40;
        private const uint BLOCK_INFO_PADDING = 0x200;
        private const int BLOCK_SIZE = 0x20000;

        private long m_dataStart;

        public string Signature { get; set; } = "UnityFS";
        public uint Version { get; set; } = 6;
        public string GenerationVersion { get; set; } = "5.x.x";
        public string EngineVersion { get; set; } = "2020.3.26f1";
        public AssetBundleBlockAndDirInfo BlockAndDirInfo { get; set; } = new AssetBundleBlockAndDirInfo();
        public AssetsFileReader Reader { get; private set; }

        public void Read(AssetsFileReader reader)
        {
            Reader = reader;
            reader.BigEndian = true;
            Signature = reader.ReadNullTerminated();
            if (Signature != "UnityFS") throw new InvalidDataException("Not a UnityFS bundle.");
            Version = reader.ReadUInt32();
            GenerationVersion = reader.ReadNullTerminated();
            EngineVersion = reader.ReadNullTerminated();
            reader.ReadInt64();
            int compressedInfoSize = reader.ReadInt32();
            int infoSize = reader.ReadInt32();
            uint flags = reader.ReadUInt32();
            // Compressed bundles and block info stored at the end throw here; AssetsTools.NET
            // reads compressed bundles and can unpack them.
            if ((flags & 0x3f) != 0 || (flags & 0x80) != 0 || compressedInfoSize != infoSize)
                throw new InvalidDataException("Only uncompressed bundles with their block info first are supported.");
            if (Version >= 7) reader.Align(0, 16);

            reader.ReadBytes(16);
            int blocks = reader.ReadInt32();
            for (int i = 0; i < blocks; i++)
            {
                reader.ReadUInt32();
                reader.ReadUInt32();
                if ((reader.ReadUInt16() & 0x3f) != 0) throw new InvalidDataException("Compressed blocks are not supported.");
            }
            var dirs = new AssetBundleBlockAndDirInfo();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var d = new AssetBundleDirectoryInfo { Offset = reader.ReadInt64(), DecompressedSize = reader.ReadInt64() };
                d.Flags = reader.ReadUInt32();
                d.Name = reader.ReadNullTerminated();
                dirs.DirectoryInfos.Add(d);
            }
            BlockAndDirInfo = dirs;
            if ((flags & BLOCK_INFO_PADDING) != 0) reader.Align(0, 16);
            m_dataStart = reader.Position;
            reader.BigEndian = false;
        }

        // The entry's bytes as they will be written: its replacement, or what was read.
        public byte[] GetEntryBytes(AssetBundleDirectoryInfo entry)
        {
            if (entry.NewFile != null)
            {
                var stream = new MemoryStream();
                using (var writer = new AssetsFileWriter(stream)) entry.NewFile.Write(writer);
                return stream.ToArray();
            }
            if (entry.NewBytes != null) return entry.NewBytes;
            Reader.Position = m_dataStart + entry.Offset;
            return Reader.ReadBytes((int)entry.DecompressedSize);
        }

        public void Write(AssetsFileWriter writer, long filePos = 0)
        {
            List<AssetBundleDirectoryInfo> dirs = BlockAndDirInfo.DirectoryInfos;
            List<byte[]> data = dirs.Select(GetEntryBytes).ToList();
            long total = data.Sum(d => (long)d.Length);

            var info = new MemoryStream();
            using (var w = new AssetsFileWriter(info) { BigEndian = true })
            {
                w.Write(new byte[16]);
                int blocks = (int)((total + BLOCK_SIZE - 1) / BLOCK_SIZE);
                w.Write(blocks);
                for (long left = total; left > 0; left -= BLOCK_SIZE)
                {
                    uint size = (uint)Math.Min(left, BLOCK_SIZE);
                    w.Write(size);
                    w.Write(size);
                    w.Write((ushort)0);
                }
                w.Write(dirs.Count);
                long offset = 0;
                for (int i = 0; i < dirs.Count; i++)
                {
                    w.Write(offset);
                    w.Write((long)data[i].Length);
                    w.Write(dirs[i].Flags);
                    w.WriteNullTerminated(dirs[i].Name);
                    offset += data[i].Length;
                }
            }

            long start = writer.Position;
            bool bigEndian = writer.BigEndian;
            writer.BigEndian = true;
            writer.WriteNullTerminated(Signature);
            writer.Write(Version);
            writer.WriteNullTerminated(GenerationVersion);
            writer.WriteNullTerminated(EngineVersion);
            long sizePos = writer.Position;
            writer.Write(0L);
            writer.Write((uint)info.Length);
            writer.Write((uint)info.Length);
            writer.Write(BLOCKS_AND_DIRECTORY_COMBINED | (Version >= 7 ? BLOCK_INFO_PADDING : 0));
            if (Version >= 7) writer.Align(start, 16);
            writer.Write(info.ToArray());
            if (Version >= 7) writer.Align(start, 16);
            foreach (byte[] d in data) writer.Write(d);
            long end = writer.Position;
            writer.Position = sizePos;
            writer.Write(end - start);
            writer.Position = end;
            writer.BigEndian = bigEndian;
        }
    }
}
