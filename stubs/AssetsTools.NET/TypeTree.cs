// Replacement for AssetsTools.NET's type tree classes, written from the callers: a type of a serialized file with its
// flattened field nodes, their string buffer and Unity's common string table (offsets with the top bit set).
using System.Collections.Generic;
using System.Text;

namespace AssetsTools.NET
{
    public struct Hash128
    {
        public byte[] data;

        public Hash128(byte[] data) { this.data = data; }
    }

    public class TypeTreeType
    {
        public int TypeId { get; set; }
        public bool IsStrippedType { get; set; }
        public ushort ScriptTypeIndex { get; set; } = 0xffff;
        public Hash128 ScriptIdHash { get; set; }
        public Hash128 TypeHash { get; set; }
        public List<TypeTreeNode> Nodes { get; set; } = new List<TypeTreeNode>();
        public byte[] StringBufferBytes { get; set; } = new byte[0];
        public int[] TypeDependencies { get; set; } = new int[0];
    }

    public class TypeTreeNode
    {
        public ushort Version { get; set; }
        public byte Level { get; set; }
        public byte TypeFlags { get; set; }
        public uint TypeStrOffset { get; set; }
        public uint NameStrOffset { get; set; }
        public int ByteSize { get; set; }
        public uint Index { get; set; }
        public uint MetaFlags { get; set; }
        public ulong RefTypeHash { get; set; }

        public string GetTypeString(byte[] stringBuffer) { return CommonStrings.Resolve(TypeStrOffset, stringBuffer); }
        public string GetNameString(byte[] stringBuffer) { return CommonStrings.Resolve(NameStrOffset, stringBuffer); }
    }

    // Unity's built-in string table, shared by all type trees; an offset with 0x80000000 set points into it.
    internal static class CommonStrings
    {
        public const uint FLAG = 0x80000000;

        private static readonly string[] s_strings =
        {
            "AABB", "AnimationClip", "AnimationCurve", "AnimationState", "Array", "Base", "BitField", "bitset", "bool",
            "char", "ColorRGBA", "Component", "data", "deque", "double", "dynamic_array", "FastPropertyName", "first",
            "float", "Font", "GameObject", "Generic Mono", "GradientNEW", "GUID", "GUIStyle", "int", "list", "long long",
            "map", "Matrix4x4f", "MdFour", "MonoBehaviour", "MonoScript", "m_ByteSize", "m_Curve",
            "m_EditorClassIdentifier", "m_EditorHideFlags", "m_Enabled", "m_ExtensionPtr", "m_GameObject", "m_Index",
            "m_IsArray", "m_IsStatic", "m_MetaFlag", "m_Name", "m_ObjectHideFlags", "m_PrefabInternal",
            "m_PrefabParentObject", "m_Script", "m_StaticEditorFlags", "m_Type", "m_Version", "Object", "pair",
            "PPtr<Component>", "PPtr<GameObject>", "PPtr<Material>", "PPtr<MonoBehaviour>", "PPtr<MonoScript>",
            "PPtr<Object>", "PPtr<Prefab>", "PPtr<Sprite>", "PPtr<TextAsset>", "PPtr<Texture>", "PPtr<Texture2D>",
            "PPtr<Transform>", "Prefab", "Quaternionf", "Rectf", "RectInt", "RectOffset", "second", "set", "short", "size",
            "SInt16", "SInt32", "SInt64", "SInt8", "staticvector", "string", "TextAsset", "TextMesh", "Texture",
            "Texture2D", "Transform", "TypelessData", "UInt16", "UInt32", "UInt64", "UInt8", "unsigned int",
            "unsigned long long", "unsigned short", "vector", "Vector2f", "Vector3f", "Vector4f",
            "m_ScriptingClassIdentifier", "Gradient", "Type*", "int2_storage", "int3_storage", "BoundsInt",
            "m_CorrespondingSourceObject", "m_PrefabInstance", "m_PrefabAsset", "FileSize", "Hash128",
        };

        private static readonly Dictionary<uint, string> s_byOffset = new Dictionary<uint, string>();
        private static readonly Dictionary<string, uint> s_byText = new Dictionary<string, uint>();

        static CommonStrings()
        {
            // Offsets are the strings' positions in the table, each followed by a zero byte.
            uint offset = 0;
            foreach (string text in s_strings)
            {
                s_byOffset[offset] = text;
                s_byText[text] = offset | FLAG;
                offset += (uint)Encoding.UTF8.GetByteCount(text) + 1;
            }
        }

        public static bool TryFind(string text, out uint offset) { return s_byText.TryGetValue(text, out offset); }

        public static string Resolve(uint offset, byte[] buffer)
        {
            if ((offset & FLAG) != 0)
            {
                string common;
                return s_byOffset.TryGetValue(offset & ~FLAG, out common) ? common : "";
            }
            if (offset >= buffer.Length) return "";
            int end = (int)offset;
            while (end < buffer.Length && buffer[end] != 0) end++;
            return Encoding.UTF8.GetString(buffer, (int)offset, end - (int)offset);
        }
    }
}
