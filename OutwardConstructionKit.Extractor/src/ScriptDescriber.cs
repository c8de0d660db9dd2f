/*
 * Turns a template field tree into the flat node list and string buffer of a binary TypeTree, and
 * stores both in a given TypeTreeType. The constructor first collects every common-table string
 * offset found in the known types. Describe then walks the template depth-first through Flatten,
 * which numbers and flags each node and sums struct sizes. Flatten gets name offsets from
 * AddString, which uses a common offset if one exists and otherwise writes the text into the
 * per-call buffer. The common map is shared by all Describe calls, while buffers and local offsets
 * start fresh for each call.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using AssetsTools.NET;

namespace OutwardConstructionKit.Extractor
{
    // Writes TypeField trees as binary-format TypeTrees, so the game can parse instances of the
    // scripts' layouts.
    internal class ScriptDescriber
    {
        private const uint ALIGN_FLAG = 0x4000;
        private const uint ROOT_FLAG = 0x8000;
        // Marks an offset into the shared common string table; such strings are reused rather
        // than copied into each type's own string buffer.
        private const uint COMMON_STRING = 0x80000000;

        /// <summary>
        /// Filled only by the constructor and only read afterwards; when one text appears several
        /// times, the last offset seen wins.
        /// </summary>
        private readonly Dictionary<string, uint> m_commonStrings = new Dictionary<string, uint>();

        public ScriptDescriber(IEnumerable<TypeTreeType> knownTypes)
        {
            foreach (TypeTreeType type in knownTypes)
                foreach (TypeTreeNode node in type.Nodes)
                {
                    // Only offsets with the high bit set are collected, because other strings live
                    // in that type's own buffer and mean nothing elsewhere.
                    if ((node.TypeStrOffset & COMMON_STRING) != 0)
                        m_commonStrings[node.GetTypeString(type.StringBufferBytes)] = node.TypeStrOffset;
                    if ((node.NameStrOffset & COMMON_STRING) != 0)
                        m_commonStrings[node.GetNameString(type.StringBufferBytes)] = node.NameStrOffset;
                }
        }

        public void Describe(AssetTypeTemplateField fields, TypeTreeType type)
        {
            // A new list, buffer and local map for each call, so one type's local offsets never
            // end up in another type's buffer.
            var nodes = new List<TypeTreeNode>();
            var strings = new MemoryStream();
            var local = new Dictionary<string, uint>();
            Flatten(fields, 0, nodes, strings, local);
            type.StringBufferBytes = strings.ToArray();
            type.Nodes = nodes;
        }

        private int Flatten(AssetTypeTemplateField field, byte level,
            List<TypeTreeNode> nodes, MemoryStream strings, Dictionary<string, uint> local)
        {
            // Layout-type classes are serialized as built-in structs, with a version of their own.
            BuiltInType builtIn;
            // For example, "Vector3" becomes "Vector3f" at version 1 and "Color32" becomes
            // "ColorRGBA" at version 2, while unmapped types keep their name and get version 1.
            string typeName = s_builtIn.TryGetValue(field.Type, out builtIn) ? builtIn.Name : field.Type;

            var node = new TypeTreeNode
            {
                Version = s_builtIn.ContainsKey(field.Type) ? builtIn.Version : (ushort)1,
                Level = level,
                TypeFlags = (byte)(field.IsArray ? 1 : 0),
                TypeStrOffset = AddString(typeName, strings, local),
                NameStrOffset = AddString(field.Name, strings, local),
                Index = (uint)nodes.Count,
                MetaFlags = (IsAligned(field) ? ALIGN_FLAG : 0) | (level == 0 ? ROOT_FLAG : 0),
            };
            // The node is added before its children, so the list stays in preorder and each Index
            // matches the node's position in the list.
            nodes.Add(node);

            // Only primitive value types yield a size; everything else starts at -1.
            var size = SizeOf(field.ValueType);
            // Struct sizes are summed from their fields; strings and arrays are variable-length.
            bool isStruct = size < 0 && !field.IsArray && field.Type != "string"
                && field.Children.Count > 0;
            // Worked example: a struct holding a float and an int sums 0 + 4 + 4 = 8, but once any
            // child returns -1 the total stays -1.
            if (isStruct) size = 0;
            foreach (var child in field.Children)
            {
                var childSize = Flatten(child, (byte)(level + 1), nodes, strings, local);
                if (isStruct) size = size < 0 || childSize < 0 ? -1 : size + childSize;
            }

            // Arrays and strings are marked variable-length even when their children have fixed
            // sizes.
            node.ByteSize = field.IsArray || field.Type == "string" ? -1 : size;
            // The parent's Flatten call adds this returned size into its own struct total.
            return node.ByteSize;
        }

        private uint AddString(string text, MemoryStream strings, Dictionary<string, uint> local)
        {
            uint offset;
            // Common strings are checked first, so a text found in both maps gets the common
            // offset, high bit included.
            if (m_commonStrings.TryGetValue(text, out offset) || local.TryGetValue(text, out offset)) return offset;
            // The offset is the byte position in this buffer: "Base" lands at 0 and the next new
            // text lands at 5, which is four bytes plus the terminator.
            offset = (uint)strings.Position;
            local[text] = offset;
            var bytes = Encoding.UTF8.GetBytes(text);
            strings.Write(bytes, 0, bytes.Length);
            // Each entry is null-terminated, which is why the next offset skips one extra byte.
            strings.WriteByte(0);
            return offset;
        }

        private static int SizeOf(AssetValueType type)
        {
            switch (type)
            {
                case AssetValueType.Bool:
                case AssetValueType.Int8:
                case AssetValueType.UInt8:
                    return 1;
                case AssetValueType.Int16:
                case AssetValueType.UInt16:
                    return 2;
                case AssetValueType.Int32:
                case AssetValueType.UInt32:
                case AssetValueType.Float:
                    return 4;
                case AssetValueType.Int64:
                case AssetValueType.UInt64:
                case AssetValueType.Double:
                    return 8;
                default:
                    // Covers None, strings, arrays and any other non-primitive value type.
                    return -1;
            }
        }

        private static bool IsAligned(AssetTypeTemplateField field)
        {
            if (field.IsArray) // The size, then the elements.
            {
                // An array template holds its size at child 0 and its element at child 1, so it
                // needs at least two children.
                var element = field.Children[1];
                return element.Type == "string"
                    || element.Type == "Keyframe"
                    || element.ValueType != AssetValueType.None
                    || element.IsAligned;
            }
            // A vector of one-byte elements is aligned after its data.
            if (field.Type == "vector" && field.Children.Count == 1
                && field.Children[0].Children.Count == 2)
            {
                // The element type is read from the inner array's element node.
                string elementType = field.Children[0].Children[1].Type;
                return elementType == "UInt8" || elementType == "SInt8"
                    || elementType == "char" || elementType == "bool";
            }
            // Any other field keeps the alignment its template already carries.
            return field.IsAligned;
        }

        // The Unity built-in types that script serialization substitutes for its value classes,
        // with the versions its type trees give them.
        private struct BuiltInType
        {
            public string Name;
            public ushort Version;
            public BuiltInType(string name, ushort version) { Name = name; Version = version; }
        }

        /// <summary>
        /// Keys are script-side type names matched exactly; Flatten looks up each field type here
        /// to swap in the built-in name and version.
        /// </summary>
        private static readonly Dictionary<string, BuiltInType> s_builtIn = new Dictionary<string, BuiltInType>
        {
            { "Vector2", new BuiltInType("Vector2f", 1) },
            { "Vector3", new BuiltInType("Vector3f", 1) },
            { "Vector4", new BuiltInType("Vector4f", 1) },
            { "Quaternion", new BuiltInType("Quaternionf", 1) },
            { "Color", new BuiltInType("ColorRGBA", 1) },
            { "Color32", new BuiltInType("ColorRGBA", 2) },
            { "Rect", new BuiltInType("Rectf", 2) },
            { "Bounds", new BuiltInType("AABB", 1) },
            { "LayerMask", new BuiltInType("BitField", 2) },
            { "AnimationCurve", new BuiltInType("AnimationCurve", 2) },
            { "Keyframe", new BuiltInType("Keyframe", 3) },
            { "Gradient", new BuiltInType("Gradient", 2) },
        };
    }
}
