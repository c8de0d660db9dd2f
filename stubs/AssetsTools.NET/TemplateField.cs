// Replacement for AssetsTools.NET's AssetTypeTemplateField, written from the callers: a type's field layout, made
// from a type tree and turned back into one (MakeTypeTree), and the reader that makes values from a layout.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AssetsTools.NET
{
    public enum AssetValueType
    {
        None, Bool, Int8, UInt8, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, String, Array, ByteArray
    }

    // Stands for the real library's managed reference registry, which the callers never use.
    public class RefTypeManager { }

    public class AssetTypeTemplateField
    {
        private const uint ALIGN_FLAG = 0x4000;

        public string Name { get; set; } = "";
        public string Type { get; set; } = "";
        public AssetValueType ValueType { get; set; }
        public bool IsArray { get; set; }
        public bool IsAligned { get; set; }
        public bool HasValue { get; set; }
        public ushort Version { get; set; } = 1;
        public List<AssetTypeTemplateField> Children { get; set; } = new List<AssetTypeTemplateField>();

        // Engine value classes in script layouts become Unity's built-in structs in type trees.
        private static readonly Dictionary<string, string> s_builtIn = new Dictionary<string, string>
        {
            { "Vector2", "Vector2f" }, { "Vector3", "Vector3f" }, { "Vector4", "Vector4f" }, { "Quaternion", "Quaternionf" },
            { "Color", "ColorRGBA" }, { "Color32", "ColorRGBA" }, { "Rect", "Rectf" }, { "Bounds", "AABB" },
            { "LayerMask", "BitField" },
        };

        public void FromTypeTree(TypeTreeType type)
        {
            int index = 0;
            Fill(this, type, ref index);
        }

        private static void Fill(AssetTypeTemplateField field, TypeTreeType type, ref int index)
        {
            TypeTreeNode node = type.Nodes[index++];
            field.Name = node.GetNameString(type.StringBufferBytes);
            field.Type = node.GetTypeString(type.StringBufferBytes);
            field.IsArray = (node.TypeFlags & 1) != 0;
            field.IsAligned = (node.MetaFlags & ALIGN_FLAG) != 0;
            field.Version = node.Version;
            field.Children = new List<AssetTypeTemplateField>();
            while (index < type.Nodes.Count && type.Nodes[index].Level > node.Level)
            {
                var child = new AssetTypeTemplateField();
                Fill(child, type, ref index);
                field.Children.Add(child);
            }
            field.ValueType = field.IsArray ? AssetValueType.Array : ValueTypeOf(field.Type, field.Children.Count);
            field.HasValue = field.ValueType != AssetValueType.None;
        }

        internal static AssetValueType ValueTypeOf(string type, int childCount)
        {
            if (type == "string") return AssetValueType.String;
            if (type == "TypelessData") return AssetValueType.ByteArray;
            if (childCount > 0) return AssetValueType.None;
            switch (type)
            {
                case "bool": return AssetValueType.Bool;
                case "SInt8": return AssetValueType.Int8;
                case "UInt8": case "char": return AssetValueType.UInt8;
                case "SInt16": case "short": return AssetValueType.Int16;
                case "UInt16": case "unsigned short": return AssetValueType.UInt16;
                case "int": case "SInt32": case "Type*": return AssetValueType.Int32;
                case "unsigned int": case "UInt32": return AssetValueType.UInt32;
                case "SInt64": case "long long": return AssetValueType.Int64;
                case "UInt64": case "unsigned long long": case "FileSize": return AssetValueType.UInt64;
                case "float": return AssetValueType.Float;
                case "double": return AssetValueType.Double;
                default: return AssetValueType.None;
            }
        }

        internal static int SizeOf(AssetValueType type)
        {
            switch (type)
            {
                case AssetValueType.Bool: case AssetValueType.Int8: case AssetValueType.UInt8: return 1;
                case AssetValueType.Int16: case AssetValueType.UInt16: return 2;
                case AssetValueType.Int32: case AssetValueType.UInt32: case AssetValueType.Float: return 4;
                case AssetValueType.Int64: case AssetValueType.UInt64: case AssetValueType.Double: return 8;
                default: return -1;
            }
        }

        // The value type, from the type name when a hand-made template leaves it out.
        internal AssetValueType Kind
        {
            get { return IsArray ? AssetValueType.Array : ValueType != AssetValueType.None ? ValueType : ValueTypeOf(Type, Children.Count); }
        }

        // An array of bytes is held whole as a byte[] rather than one field per element.
        internal bool IsByteArray
        {
            get { return IsArray && Children.Count == 2 && Children[1].Children.Count == 0 && Children[1].Kind == AssetValueType.UInt8; }
        }

        public TypeTreeType MakeTypeTree(int typeId, ushort scriptTypeIndex)
        {
            var type = new TypeTreeType { TypeId = typeId, ScriptTypeIndex = scriptTypeIndex };
            var strings = new MemoryStream();
            var local = new Dictionary<string, uint>();
            Flatten(this, 0, type.Nodes, strings, local);
            type.StringBufferBytes = strings.ToArray();
            return type;
        }

        private static int Flatten(AssetTypeTemplateField field, byte level, List<TypeTreeNode> nodes,
            MemoryStream strings, Dictionary<string, uint> local)
        {
            string typeName;
            if (!s_builtIn.TryGetValue(field.Type, out typeName)) typeName = field.Type;
            var node = new TypeTreeNode
            {
                Version = field.Version, Level = level, TypeFlags = (byte)(field.IsArray ? 1 : 0),
                TypeStrOffset = AddString(typeName, strings, local), NameStrOffset = AddString(field.Name, strings, local),
                Index = (uint)nodes.Count, MetaFlags = field.IsAligned ? ALIGN_FLAG : 0,
            };
            nodes.Add(node);
            int size = SizeOf(field.Kind);
            // Structs sum their children while those are all fixed; strings, arrays and byte data vary.
            bool isStruct = field.Kind == AssetValueType.None;
            if (isStruct) size = 0;
            foreach (AssetTypeTemplateField child in field.Children)
            {
                int childSize = Flatten(child, (byte)(level + 1), nodes, strings, local);
                if (isStruct) size = size < 0 || childSize < 0 ? -1 : size + childSize;
            }
            node.ByteSize = size;
            return size;
        }

        private static uint AddString(string text, MemoryStream strings, Dictionary<string, uint> local)
        {
            uint offset;
            if (CommonStrings.TryFind(text, out offset) || local.TryGetValue(text, out offset)) return offset;
            offset = (uint)strings.Position;
            local[text] = offset;
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            strings.Write(bytes, 0, bytes.Length);
            strings.WriteByte(0);
            return offset;
        }

        /// <summary>
        /// This stub ignores refMan, unlike AssetsTools.NET, which uses it to read managed
        /// reference registries; here such a field is read like any other struct, child by child
        /// from its template.
        /// </summary>
        public AssetTypeValueField MakeValue(AssetsFileReader reader, long position, RefTypeManager refMan = null)
        {
            reader.Position = position;
            return ReadValue(this, reader, position);
        }

        private static AssetTypeValueField ReadValue(AssetTypeTemplateField t, AssetsFileReader r, long start)
        {
            var v = new AssetTypeValueField { TemplateField = t };
            AssetValueType kind = t.Kind;
            if (t.IsArray)
            {
                int count = r.ReadInt32();
                if (t.IsByteArray) v.Value = r.ReadBytes(count);
                else for (int i = 0; i < count; i++) v.Children.Add(ReadValue(t.Children[1], r, start));
            }
            else if (kind == AssetValueType.String || kind == AssetValueType.ByteArray)
            {
                v.Value = r.ReadBytes(r.ReadInt32());
                // Strings always end aligned; byte data when it or its array says so.
                if (kind == AssetValueType.String || (t.Children.Count > 0 && t.Children[0].IsAligned)) r.Align(start);
            }
            else if (kind != AssetValueType.None)
            {
                v.Value = ReadPrimitive(kind, r);
            }
            else
            {
                foreach (AssetTypeTemplateField child in t.Children) v.Children.Add(ReadValue(child, r, start));
            }
            if (t.IsAligned) r.Align(start);
            return v;
        }

        private static object ReadPrimitive(AssetValueType type, AssetsFileReader r)
        {
            switch (type)
            {
                case AssetValueType.Bool: return r.ReadBoolean();
                case AssetValueType.Int8: return r.ReadSByte();
                case AssetValueType.UInt8: return r.ReadByte();
                case AssetValueType.Int16: return r.ReadInt16();
                case AssetValueType.UInt16: return r.ReadUInt16();
                case AssetValueType.Int32: return r.ReadInt32();
                case AssetValueType.UInt32: return r.ReadUInt32();
                case AssetValueType.Int64: return r.ReadInt64();
                case AssetValueType.UInt64: return r.ReadUInt64();
                case AssetValueType.Float: return r.ReadSingle();
                default: return r.ReadDouble();
            }
        }
    }
}
