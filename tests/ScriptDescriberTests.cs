/*
 * Tests the extractor's arithmetic in two parts. The first part checks that `Placement.Then` puts
 * a child placement inside its parent. The child is scaled, then rotated, then offset, and the
 * result is the same however a chain is grouped. The second part has `ScriptDescriber.Describe`
 * turn a hand-built script layout into a flat type tree. It checks each node's Unity type name,
 * name, level, size, flags and version against expected strings, and checks which strings land in
 * the common table and which in the type's own buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AssetsTools.NET;
using OutwardConstructionKit.Extractor;
using Xunit;

namespace OutwardConstructionKit.Tests
{
    // The extractor's own arithmetic: how placements combine, and how script layouts become type trees.
    [Collection("Game")]
    public class ScriptDescriberTests
    {
        /// <summary>
        /// Cosine and sine of 45 degrees, so a quaternion of (0, s_half, 0, s_half) is a quarter
        /// turn about y.
        /// </summary>
        private static readonly float s_half = (float)Math.Sqrt(0.5);

        /// <summary>
        /// Compares ten components in the fixed order position xyz, rotation xyzw, scale xyz,
        /// within 1e-4, and reports the index of the first one that is off.
        /// </summary>
        private static void Near(float[] expected, Placement p)
        {
            var got = new[] { p.PX, p.PY, p.PZ, p.RX, p.RY, p.RZ, p.RW, p.SX, p.SY, p.SZ };
            for (int i = 0; i < got.Length; i++) Assert.True(Math.Abs(expected[i] - got[i]) < 1e-4f, $"component {i}: {got[i]}, expected {expected[i]}");
        }

        [Fact]
        public void PlacementsCombineParentFirstScalingBeforeTurning()
        {
            // Turned 90 degrees about y (Unity's left-handed sense: +x goes to -z), scaled (2, 1, 3), at (10, 0, 0).
            var parent = new Placement { PX = 10, RY = s_half, RW = s_half, SX = 2, SY = 1, SZ = 3 };
            // Child at (1, 0, 1): scaled by the parent's (2, 1, 3) it is (2, 0, 3), turned it is
            // (3, 0, -2), and moved to (13, 0, -2); scales multiply to (8, 5, 18).
            var child = new Placement { PX = 1, PZ = 1, RW = 1, SX = 4, SY = 5, SZ = 6 };
            Near(new[] { 13f, 0, -2, 0, s_half, 0, s_half, 8, 5, 18 }, parent.Then(child));
            // Identity on either side must leave the parent unchanged.
            Near(new[] { 10f, 0, 0, 0, s_half, 0, s_half, 2, 1, 3 }, parent.Then(Placement.Identity));
            Near(new[] { 10f, 0, 0, 0, s_half, 0, s_half, 2, 1, 3 }, Placement.Identity.Then(parent));

            // Rotations that don't commute: a chain gives the same world placement however it is grouped.
            var tilt = new Placement { PY = 2, PZ = 1, RX = s_half, RW = s_half, SX = 1, SY = 1, SZ = 1 };
            var leaf = new Placement { PX = 1, PY = 1, RZ = s_half, RW = s_half, SX = 1, SY = 1, SZ = 1 };
            var turn = new Placement { PX = 10, RY = s_half, RW = s_half, SX = 1, SY = 1, SZ = 1 };
            // Grouping the chain both ways checks associativity with all scales at 1, so only
            // position and rotation can differ.
            Placement a = turn.Then(tilt).Then(leaf), b = turn.Then(tilt.Then(leaf));
            Near(new[] { b.PX, b.PY, b.PZ, b.RX, b.RY, b.RZ, b.RW, 1, 1, 1 }, a);
            // (0, 2, 1) turned about y is (1, 2, 0); the leaf's (1, 1, 0) tilted about x is (1, 0, 1), then turned
            // (1, 0, -1); the three quarter turns y, x, z make one about x.
            Near(new[] { 12f, 2, -1, s_half, 0, 0, s_half, 1, 1, 1 }, a);
        }

        /// <summary>
        /// Builds a template field; HasValue is set exactly when the value type is not None, so
        /// structs and vectors count as having no value of their own.
        /// </summary>
        private static AssetTypeTemplateField F(string name, string type, AssetValueType value, bool aligned,
            params AssetTypeTemplateField[] children)
        {
            return new AssetTypeTemplateField
            {
                Name = name, Type = type, ValueType = value, IsAligned = aligned,
                HasValue = value != AssetValueType.None, Children = children.ToList()
            };
        }

        /// <summary>
        /// Mirrors Unity's array shape: an int "size" child followed by the element template.
        /// </summary>
        private static AssetTypeTemplateField Array(AssetTypeTemplateField element)
        {
            return new AssetTypeTemplateField
            {
                Name = "Array", Type = "Array", IsArray = true, ValueType = AssetValueType.Array,
                Children = new List<AssetTypeTemplateField> { F("size", "int", AssetValueType.Int32, false), element }
            };
        }

        /// <summary>
        /// Three float children x, y, z, as in a Vector3.
        /// </summary>
        private static AssetTypeTemplateField[] Xyz()
        {
            return new[] { "x", "y", "z" }.Select(n => F(n, "float", AssetValueType.Float, false)).ToArray();
        }

        [Fact]
        public void DescriptionsGiveUnitySizesAlignmentAndSharedStrings()
        {
            const AssetValueType none = AssetValueType.None;
            // Covers scalars of each size, nested structs, an aligned string, vectors of ints,
            // bytes and structs, and an aligned struct element.
            AssetTypeTemplateField script = F("Base", "MonoBehaviour", none, false,
                F("m_Enabled", "UInt8", AssetValueType.UInt8, true),
                F("m_Speed", "float", AssetValueType.Float, false),
                F("m_Count", "UInt16", AssetValueType.UInt16, false),
                F("m_Big", "double", AssetValueType.Double, false),
                F("m_Box", "Bounds", none, false, F("m_Center", "Vector3", none, false, Xyz()), F("m_Extent", "Vector3", none, false, Xyz())),
                F("m_Mask", "LayerMask", none, false, F("m_Bits", "unsigned int", AssetValueType.UInt32, false)),
                F("m_Label", "string", AssetValueType.String, true, Array(F("data", "char", AssetValueType.UInt8, false))),
                F("m_Ids", "vector", none, false, Array(F("data", "int", AssetValueType.Int32, false))),
                F("m_Bytes", "vector", none, false, Array(F("data", "UInt8", AssetValueType.UInt8, false))),
                F("m_Points", "vector", none, false, Array(F("data", "Vector3", none, false, Xyz()))),
                F("m_Marks", "vector", none, false, Array(F("data", "Mark", none, true, F("on", "bool", AssetValueType.Bool, false)))));

            // What the game's own types already name from Unity's common table.
            TypeTreeType known = F("Base", "MonoBehaviour", none, false,
                F("m_Enabled", "UInt8", AssetValueType.UInt8, true),
                F("m_Name", "string", AssetValueType.String, true, Array(F("data", "char", AssetValueType.UInt8, false))))
                .MakeTypeTree(114, 0);
            // Maps each string the known tree uses to its offset, so the check below can require
            // the described tree to reuse the same offset.
            var common = new Dictionary<string, uint>();
            foreach (TypeTreeNode n in known.Nodes)
            {
                common[n.GetTypeString(known.StringBufferBytes)] = n.TypeStrOffset;
                common[n.GetNameString(known.StringBufferBytes)] = n.NameStrOffset;
            }
            // Every known string must carry the high bit, which marks an offset into the common
            // table rather than the local buffer.
            Assert.All(common.Values, o => Assert.True((o & 0x80000000) != 0));

            var described = new TypeTreeType { TypeId = 114 };
            // The expected list shows the renames Bounds to AABB, Vector3 to Vector3f and
            // LayerMask to BitField at version 2. It also shows 0x8000 on the root, 0x4000 on
            // aligned nodes and -1 for variable sizes.
            new ScriptDescriber(new[] { known }).Describe(script, described);

            // type|name|level|size|flags|version, in the order Unity lists the nodes.
            var expected = new[]
            {
                "MonoBehaviour|Base|0|-1|8000|1", "UInt8|m_Enabled|1|1|4000|1", "float|m_Speed|1|4|0|1", "UInt16|m_Count|1|2|0|1",
                "double|m_Big|1|8|0|1", "AABB|m_Box|1|24|0|1", "Vector3f|m_Center|2|12|0|1",
                "float|x|3|4|0|1", "float|y|3|4|0|1", "float|z|3|4|0|1", "Vector3f|m_Extent|2|12|0|1",
                "float|x|3|4|0|1", "float|y|3|4|0|1", "float|z|3|4|0|1",
                "BitField|m_Mask|1|4|0|2", "unsigned int|m_Bits|2|4|0|1",
                "string|m_Label|1|-1|4000|1", "Array|Array|2|-1|4000|1", "int|size|3|4|0|1", "char|data|3|1|0|1",
                "vector|m_Ids|1|-1|0|1", "Array|Array|2|-1|4000|1", "int|size|3|4|0|1", "int|data|3|4|0|1",
                "vector|m_Bytes|1|-1|4000|1", "Array|Array|2|-1|4000|1", "int|size|3|4|0|1", "UInt8|data|3|1|0|1",
                "vector|m_Points|1|-1|0|1", "Array|Array|2|-1|0|1", "int|size|3|4|0|1", "Vector3f|data|3|12|0|1",
                "float|x|4|4|0|1", "float|y|4|4|0|1", "float|z|4|4|0|1",
                // An array of a struct marked aligned follows the struct's flag.
                "vector|m_Marks|1|-1|0|1", "Array|Array|2|-1|4000|1", "int|size|3|4|0|1", "Mark|data|3|1|4000|1", "bool|on|4|1|0|1",
            };
            byte[] buffer = described.StringBufferBytes;
            // Returns the expected text only when the offset points to it. Otherwise it returns
            // the offset in hex, so a failing Assert.Equal shows where the string went wrong.
            string Text(uint offset, string text)
            {
                // A string the known types hold comes from the common table, at their offset;
                // any other sits in this type's own buffer, ending in a zero byte.
                if (common.TryGetValue(text, out uint shared)) return offset == shared ? text : "offset " + offset.ToString("x");
                // A common-table offset for a string not in the map, or one past the buffer,
                // cannot be read locally.
                if ((offset & 0x80000000) != 0 || offset >= buffer.Length) return "offset " + offset.ToString("x");
                // Local strings run to the next zero byte; a missing terminator shows as
                // "unended".
                int end = System.Array.IndexOf(buffer, (byte)0, (int)offset);
                return end < 0 ? "unended" : Encoding.UTF8.GetString(buffer, (int)offset, end - (int)offset);
            }
            // Pairs nodes with expected entries by index; a surplus node is compared with "?" and
            // so fails visibly.
            var got = described.Nodes.Select((n, i) =>
            {
                string[] want = (i < expected.Length ? expected[i] : "?|?").Split('|');
                return string.Join("|", Text(n.TypeStrOffset, want[0]), Text(n.NameStrOffset, want[1]), n.Level, n.ByteSize,
                    n.MetaFlags.ToString("x"), n.Version);
            }).ToArray();
            Assert.Equal(expected, got);
            // Indexes must run 0, 1, 2, … in node order.
            Assert.Equal(Enumerable.Range(0, expected.Length).Select(i => (uint)i), described.Nodes.Select(n => n.Index));
            // TypeFlags is 1 on Array nodes and 0 on every other node.
            Assert.Equal(expected.Select(e => e.StartsWith("Array|") ? (byte)1 : (byte)0), described.Nodes.Select(n => n.TypeFlags));

            // Each local string once; the shared ones not at all.
            string[] local = Encoding.UTF8.GetString(buffer).TrimEnd('\0').Split('\0');
            // The list equals its distinct form only if no string repeats, so x, y, z and size
            // must each be stored once although many nodes use them.
            Assert.Equal(local.Distinct(), local);
            Assert.Contains("m_Speed", local);
            Assert.DoesNotContain("m_Enabled", local);
            // "Array" came into the common map through m_Name's array, so it must be referenced
            // there and not copied locally.
            Assert.DoesNotContain("Array", local);
        }
    }
}
