// Replacement for AssetsTools.NET's serialized file classes, written from the callers: reads and writes a Unity
// serialized file (format 22 as Unity 2020.3 writes it; formats 17 to 21 read): header, metadata (types with or
// without type trees, object infos, script types, externals) and the objects' data, replaced, added or removed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AssetsTools.NET
{
    public enum AssetsFileExternalType
    {
        Normal = 0,
        Cached = 1,
        Serialized = 2,
        Meta = 3
    }

    public class AssetPPtr
    {
        public int FileId { get; set; }
        public long PathId { get; set; }

        public AssetPPtr() { }
        public AssetPPtr(int fileId, long pathId) { FileId = fileId; PathId = pathId; }
    }

    public class AssetsFileExternal
    {
        public string VirtualAssetPathName { get; set; } = "";
        public byte[] Guid { get; set; } = new byte[16];
        public AssetsFileExternalType Type { get; set; }
        public string PathName { get; set; } = "";
        public string OriginalPathName { get; set; } = "";
    }

    public class AssetsFileHeader
    {
        public uint Version { get; set; } = 22;
        public long DataOffset { get; set; }
        public byte Endianness { get; set; }
    }

    public class AssetFileInfo
    {
        public long PathId { get; set; }
        // Relative to the file's data offset.
        public long ByteOffset { get; set; }
        public uint ByteSize { get; set; }
        // The index into the file's type list (format 16 and later).
        public int TypeIdOrIndex { get; set; }
        public int TypeId { get; set; }
        public ushort OldTypeId { get; set; }
        public ushort ScriptTypeIndex { get; set; } = 0xffff;
        public byte Stripped { get; set; }

        internal byte[] NewData { get; private set; }

        public long GetAbsoluteByteOffset(AssetsFile file) { return file.Header.DataOffset + ByteOffset; }

        public void SetNewData(byte[] data)
        {
            NewData = data;
            ByteSize = (uint)data.Length;
        }
    }

    public class AssetsFileMetadata
    {
        public string UnityVersion { get; set; } = "2020.3.26f1";
        public uint TargetPlatform { get; set; } = 19;
        public bool TypeTreeEnabled { get; set; } = true;
        public List<TypeTreeType> TypeTreeTypes { get; set; } = new List<TypeTreeType>();
        public List<AssetFileInfo> AssetInfos { get; set; } = new List<AssetFileInfo>();
        public List<AssetPPtr> ScriptTypes { get; set; } = new List<AssetPPtr>();
        public List<AssetsFileExternal> Externals { get; set; } = new List<AssetsFileExternal>();
        public string UserInformation { get; set; } = "";

        public void AddAssetInfo(AssetFileInfo info) { AssetInfos.Add(info); }
        public bool RemoveAssetInfo(AssetFileInfo info) { return AssetInfos.Remove(info); }
        public AssetFileInfo GetAssetInfo(long pathId) { return AssetInfos.FirstOrDefault(i => i.PathId == pathId); }
    }

    public class AssetsFile
    {
        private const int HEADER_SIZE = 48;

        public AssetsFileHeader Header { get; private set; } = new AssetsFileHeader();
        public AssetsFileMetadata Metadata { get; private set; } = new AssetsFileMetadata();
        public AssetsFileReader Reader { get; private set; }
        public List<AssetFileInfo> AssetInfos { get { return Metadata.AssetInfos; } }

        public void Read(AssetsFileReader reader)
        {
            Reader = reader;
            reader.Position = 0;
            reader.BigEndian = true;
            var h = new AssetsFileHeader();
            reader.ReadBytes(8); // metadata and file size, repeated in 64 bits from format 22
            h.Version = reader.ReadUInt32();
            h.DataOffset = reader.ReadUInt32();
            h.Endianness = reader.ReadByte();
            reader.ReadBytes(3);
            if (h.Version >= 22)
            {
                // The format-22 metadata size and file size are read past and not kept. The
                // library's AssetsFileHeader stores them as MetadataSize and FileSize, but this
                // header keeps only the version, data offset and endianness.
                reader.ReadBytes(12);
                h.DataOffset = reader.ReadInt64();
                reader.ReadInt64();
            }
            Header = h;
            reader.BigEndian = h.Endianness != 0;

            var m = new AssetsFileMetadata();
            uint version = h.Version;
            m.UnityVersion = reader.ReadNullTerminated();
            m.TargetPlatform = reader.ReadUInt32();
            m.TypeTreeEnabled = reader.ReadBoolean();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++) m.TypeTreeTypes.Add(ReadType(reader, version, m.TypeTreeEnabled));

            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                reader.Align();
                var info = new AssetFileInfo { PathId = reader.ReadInt64() };
                info.ByteOffset = version >= 22 ? reader.ReadInt64() : reader.ReadUInt32();
                info.ByteSize = reader.ReadUInt32();
                info.TypeIdOrIndex = reader.ReadInt32();
                TypeTreeType type = m.TypeTreeTypes[info.TypeIdOrIndex];
                info.TypeId = type.TypeId;
                info.OldTypeId = (ushort)type.TypeId;
                info.ScriptTypeIndex = type.ScriptTypeIndex;
                info.Stripped = (byte)(type.IsStrippedType ? 1 : 0);
                m.AssetInfos.Add(info);
            }

            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                int fileId = reader.ReadInt32();
                reader.Align();
                m.ScriptTypes.Add(new AssetPPtr(fileId, reader.ReadInt64()));
            }

            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var e = new AssetsFileExternal { VirtualAssetPathName = reader.ReadNullTerminated(), Guid = reader.ReadBytes(16) };
                e.Type = (AssetsFileExternalType)reader.ReadInt32();
                e.PathName = e.OriginalPathName = reader.ReadNullTerminated();
                m.Externals.Add(e);
            }

            // Managed reference types are not used by the callers; past them the user information is skipped.
            if (version < 20 || reader.ReadInt32() == 0) m.UserInformation = reader.ReadNullTerminated();
            Metadata = m;
        }

        private static TypeTreeType ReadType(AssetsFileReader reader, uint version, bool withTree)
        {
            var t = new TypeTreeType { TypeId = reader.ReadInt32(), IsStrippedType = reader.ReadBoolean() };
            t.ScriptTypeIndex = (ushort)reader.ReadInt16();
            if (t.TypeId == 114) t.ScriptIdHash = new Hash128(reader.ReadBytes(16));
            t.TypeHash = new Hash128(reader.ReadBytes(16));
            if (!withTree) return t;

            int nodeCount = reader.ReadInt32();
            int stringSize = reader.ReadInt32();
            for (int i = 0; i < nodeCount; i++)
            {
                var n = new TypeTreeNode { Version = reader.ReadUInt16(), Level = reader.ReadByte(), TypeFlags = reader.ReadByte() };
                n.TypeStrOffset = reader.ReadUInt32();
                n.NameStrOffset = reader.ReadUInt32();
                n.ByteSize = reader.ReadInt32();
                n.Index = reader.ReadUInt32();
                n.MetaFlags = reader.ReadUInt32();
                if (version >= 19) n.RefTypeHash = reader.ReadUInt64();
                t.Nodes.Add(n);
            }
            t.StringBufferBytes = reader.ReadBytes(stringSize);
            if (version >= 21)
            {
                t.TypeDependencies = new int[reader.ReadInt32()];
                for (int i = 0; i < t.TypeDependencies.Length; i++) t.TypeDependencies[i] = reader.ReadInt32();
            }
            return t;
        }

        // Writes the file in format 22, little-endian; filePos is accepted for the real library's signature, offsets
        // are relative to where the writer stands.
        public void Write(AssetsFileWriter writer, long filePos = 0)
        {
            var m = Metadata;
            List<AssetFileInfo> infos = m.AssetInfos.OrderBy(i => i.PathId).ToList();
            var data = new List<byte[]>();
            var offsets = new List<long>();
            long end = 0;
            foreach (AssetFileInfo info in infos)
            {
                byte[] bytes = info.NewData ?? OriginalBytes(info);
                end = (end + 7) & ~7L; // Unity starts each object on 8 bytes.
                offsets.Add(end);
                data.Add(bytes);
                end += bytes.Length;
            }

            var meta = new MemoryStream();
            using (var w = new AssetsFileWriter(meta))
            {
                w.WriteNullTerminated(m.UnityVersion);
                w.Write(m.TargetPlatform);
                w.Write(m.TypeTreeEnabled);
                w.Write(m.TypeTreeTypes.Count);
                foreach (TypeTreeType t in m.TypeTreeTypes) WriteType(w, t, m.TypeTreeEnabled);
                w.Write(infos.Count);
                for (int i = 0; i < infos.Count; i++)
                {
                    w.Align();
                    w.Write(infos[i].PathId);
                    w.Write(offsets[i]);
                    w.Write((uint)data[i].Length);
                    w.Write(infos[i].TypeIdOrIndex);
                }
                w.Write(m.ScriptTypes.Count);
                foreach (AssetPPtr s in m.ScriptTypes)
                {
                    w.Write(s.FileId);
                    w.Align();
                    w.Write(s.PathId);
                }
                w.Write(m.Externals.Count);
                foreach (AssetsFileExternal e in m.Externals)
                {
                    w.WriteNullTerminated(e.VirtualAssetPathName);
                    w.Write(e.Guid ?? new byte[16]);
                    w.Write((int)e.Type);
                    w.WriteNullTerminated(e.PathName);
                }
                w.Write(0); // no managed reference types
                w.WriteNullTerminated(m.UserInformation);
            }

            long start = writer.Position;
            long dataOffset = (HEADER_SIZE + meta.Length + 15) & ~15L;
            bool bigEndian = writer.BigEndian;
            writer.BigEndian = true;
            writer.Write(0u);
            writer.Write(0u);
            writer.Write(22u);
            writer.Write(0u);
            writer.Write(new byte[4]);
            writer.Write((uint)meta.Length);
            writer.Write(dataOffset + end);
            writer.Write(dataOffset);
            writer.Write(0L);
            writer.BigEndian = bigEndian;
            writer.Write(meta.ToArray());
            for (int i = 0; i < data.Count; i++)
            {
                while (writer.Position - start < dataOffset + offsets[i]) writer.Write((byte)0);
                writer.Write(data[i]);
            }
        }

        private byte[] OriginalBytes(AssetFileInfo info)
        {
            if (Reader == null) throw new InvalidOperationException("Object " + info.PathId + " has no data.");
            Reader.Position = info.GetAbsoluteByteOffset(this);
            return Reader.ReadBytes((int)info.ByteSize);
        }

        private static void WriteType(AssetsFileWriter w, TypeTreeType t, bool withTree)
        {
            w.Write(t.TypeId);
            w.Write(t.IsStrippedType);
            w.Write((short)t.ScriptTypeIndex);
            if (t.TypeId == 114) w.Write(t.ScriptIdHash.data ?? new byte[16]);
            w.Write(t.TypeHash.data ?? new byte[16]);
            if (!withTree) return;

            byte[] strings = t.StringBufferBytes ?? new byte[0];
            w.Write(t.Nodes.Count);
            w.Write(strings.Length);
            foreach (TypeTreeNode n in t.Nodes)
            {
                w.Write(n.Version);
                w.Write(n.Level);
                w.Write(n.TypeFlags);
                w.Write(n.TypeStrOffset);
                w.Write(n.NameStrOffset);
                w.Write(n.ByteSize);
                w.Write(n.Index);
                w.Write(n.MetaFlags);
                w.Write(n.RefTypeHash);
            }
            w.Write(strings);
            int[] deps = t.TypeDependencies ?? new int[0];
            w.Write(deps.Length);
            foreach (int d in deps) w.Write(d);
        }
    }
}
