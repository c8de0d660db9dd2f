// Replacement for AssetsTools.NET.MonoCecil's MonoCecilTempGenerator, written from the callers: describes a script's
// serialized fields by Unity's rules, read from the game's managed assemblies with Mono.Cecil.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace AssetsTools.NET.Extra
{
    public class MonoCecilTempGenerator
    {
        // Unity stops following nested serializable classes past this depth.
        private const int MAX_DEPTH = 10;

        private static readonly HashSet<string> s_stopAt = new HashSet<string>
        {
            "UnityEngine.MonoBehaviour", "UnityEngine.ScriptableObject", "UnityEngine.Behaviour", "UnityEngine.Component",
            "UnityEngine.Object", "System.Object", "System.ValueType", "System.Enum",
        };

        private static readonly Dictionary<string, string> s_primitives = new Dictionary<string, string>
        {
            { "System.Boolean", "bool" }, { "System.Byte", "UInt8" }, { "System.SByte", "SInt8" }, { "System.Char", "UInt16" },
            { "System.Int16", "SInt16" }, { "System.UInt16", "UInt16" }, { "System.Int32", "int" },
            { "System.UInt32", "unsigned int" }, { "System.Int64", "SInt64" }, { "System.UInt64", "UInt64" },
            { "System.Single", "float" }, { "System.Double", "double" },
        };

        private readonly string m_folder;
        private readonly DefaultAssemblyResolver m_resolver = new DefaultAssemblyResolver();
        private readonly Dictionary<string, AssemblyDefinition> m_assemblies = new Dictionary<string, AssemblyDefinition>();

        public MonoCecilTempGenerator(string managedPath)
        {
            m_folder = managedPath;
            m_resolver.AddSearchDirectory(managedPath);
        }

        // baseField's children followed by the class's serialized fields; null when the class can't be found.
        public AssetTypeTemplateField GetTemplateField(AssetTypeTemplateField baseField, string assemblyName,
            string nameSpace, string className, UnityVersion unityVersion)
        {
            AssemblyDefinition assembly = Load(assemblyName);
            TypeDefinition type = assembly?.MainModule.GetType(nameSpace ?? "", className);
            if (type == null) return null;
            var root = new AssetTypeTemplateField
            {
                Name = baseField.Name, Type = baseField.Type, ValueType = baseField.ValueType, IsArray = baseField.IsArray,
                IsAligned = baseField.IsAligned, HasValue = baseField.HasValue, Version = baseField.Version,
                Children = new List<AssetTypeTemplateField>(baseField.Children),
            };
            root.Children.AddRange(FieldsOf(type, 0));
            return root;
        }

        private AssemblyDefinition Load(string fileName)
        {
            AssemblyDefinition assembly;
            if (m_assemblies.TryGetValue(fileName, out assembly)) return assembly;
            string path = Path.Combine(m_folder, fileName);
            if (File.Exists(path))
                assembly = AssemblyDefinition.ReadAssembly(path, new ReaderParameters { AssemblyResolver = m_resolver, InMemory = true });
            return m_assemblies[fileName] = assembly;
        }

        private static TypeDefinition Resolve(TypeReference type)
        {
            try
            {
                return type.Resolve();
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Base classes' fields first, up to the engine's own classes.
        private List<AssetTypeTemplateField> FieldsOf(TypeDefinition type, int depth)
        {
            var fields = new List<AssetTypeTemplateField>();
            if (type.BaseType != null && !s_stopAt.Contains(type.BaseType.FullName))
            {
                TypeDefinition baseType = Resolve(type.BaseType);
                if (baseType != null) fields.AddRange(FieldsOf(baseType, depth));
            }
            foreach (FieldDefinition f in type.Fields)
            {
                if (f.IsStatic || f.IsLiteral || f.IsInitOnly || f.IsNotSerialized) continue;
                if (!f.IsPublic && !f.CustomAttributes.Any(a => a.AttributeType.FullName == "UnityEngine.SerializeField")) continue;
                AssetTypeTemplateField field = FieldFor(f.Name, f.FieldType, depth, false);
                if (field != null) fields.Add(field);
            }
            return fields;
        }

        private AssetTypeTemplateField FieldFor(string name, TypeReference type, int depth, bool element)
        {
            if (depth > MAX_DEPTH || type.IsGenericParameter) return null;
            if (type.IsArray)
            {
                var array = (ArrayType)type;
                return element || array.Rank != 1 ? null : Vector(name, array.ElementType, depth);
            }
            var generic = type as GenericInstanceType;
            if (generic != null)
            {
                bool isList = generic.ElementType.FullName == "System.Collections.Generic.List`1";
                return element || !isList ? null : Vector(name, generic.GenericArguments[0], depth);
            }
            string simple;
            if (s_primitives.TryGetValue(type.FullName, out simple))
            {
                // Script fields narrower than four bytes are each aligned; array elements are packed.
                var field = Value(name, simple);
                field.IsAligned = !element && AssetTypeTemplateField.SizeOf(field.ValueType) < 4;
                return field;
            }
            if (type.FullName == "System.String") return String(name);
            AssetTypeTemplateField engine = EngineStruct(name, type.FullName);
            if (engine != null || type.Namespace.StartsWith("System")) return engine;

            TypeDefinition def = Resolve(type);
            if (def == null || def.IsInterface || def.HasGenericParameters) return null;
            if (def.IsEnum) return Value(name, "int");
            if (IsEngineObject(def))
                return Struct(name, "PPtr<$" + def.Name + ">", Value("m_FileID", "int"), Value("m_PathID", "SInt64"));
            if (!def.IsSerializable || def.IsAbstract) return null;
            var nested = Struct(name, def.Name);
            nested.Children.AddRange(FieldsOf(def, depth + 1));
            return nested;
        }

        private static bool IsEngineObject(TypeDefinition type)
        {
            for (TypeDefinition t = type; t != null; t = t.BaseType == null || t.BaseType.Namespace == "System" ? null : Resolve(t.BaseType))
                if (t.FullName == "UnityEngine.Object") return true;
            return false;
        }

        private AssetTypeTemplateField Vector(string name, TypeReference elementType, int depth)
        {
            AssetTypeTemplateField data = FieldFor("data", elementType, depth, true);
            if (data == null) return null;
            var vector = Struct(name, "vector", ArrayOf(data, data.ValueType != AssetValueType.None));
            vector.IsAligned = AssetTypeTemplateField.SizeOf(data.ValueType) == 1;
            return vector;
        }

        private static AssetTypeTemplateField EngineStruct(string name, string fullName)
        {
            switch (fullName)
            {
                case "UnityEngine.Vector2": return Floats(name, "Vector2", "x", "y");
                case "UnityEngine.Vector3": return Floats(name, "Vector3", "x", "y", "z");
                case "UnityEngine.Vector4": return Floats(name, "Vector4", "x", "y", "z", "w");
                case "UnityEngine.Quaternion": return Floats(name, "Quaternion", "x", "y", "z", "w");
                case "UnityEngine.Color": return Floats(name, "Color", "r", "g", "b", "a");
                case "UnityEngine.Rect": return Floats(name, "Rect", "x", "y", "width", "height");
                case "UnityEngine.Color32": return Struct(name, "Color32", Value("rgba", "unsigned int"));
                case "UnityEngine.LayerMask": return Struct(name, "LayerMask", Value("m_Bits", "unsigned int"));
                case "UnityEngine.Bounds":
                    return Struct(name, "Bounds", Floats("m_Center", "Vector3", "x", "y", "z"), Floats("m_Extent", "Vector3", "x", "y", "z"));
                case "UnityEngine.AnimationCurve":
                    var key = Floats("data", "Keyframe", "time", "value", "inSlope", "outSlope");
                    key.Version = 3;
                    key.Children.Add(Value("weightedMode", "int"));
                    key.Children.Add(Value("inWeight", "float"));
                    key.Children.Add(Value("outWeight", "float"));
                    var curve = Struct(name, "AnimationCurve", Struct("m_Curve", "vector", ArrayOf(key, true)), Value("m_PreInfinity", "int"),
                        Value("m_PostInfinity", "int"), Value("m_RotationOrder", "int"));
                    curve.Version = 2;
                    return curve;
                // Any other engine type gets no fixed layout and falls through to the general
                // rules below, where it is usually dropped unless it is marked serializable. The
                // library's generator has built-in layouts for more engine types, such as Gradient
                // and GUIStyle.
                default: return null;
            }
        }

        private static AssetTypeTemplateField Value(string name, string type)
        {
            AssetValueType valueType = AssetTypeTemplateField.ValueTypeOf(type, 0);
            return new AssetTypeTemplateField { Name = name, Type = type, ValueType = valueType, HasValue = true };
        }

        private static AssetTypeTemplateField String(string name)
        {
            var field = Struct(name, "string", ArrayOf(Value("data", "char"), true));
            field.ValueType = AssetValueType.String;
            field.HasValue = field.IsAligned = true;
            return field;
        }

        private static AssetTypeTemplateField ArrayOf(AssetTypeTemplateField data, bool aligned)
        {
            var array = Struct("Array", "Array", Value("size", "int"), data);
            array.IsArray = true;
            array.ValueType = AssetValueType.Array;
            array.IsAligned = aligned;
            return array;
        }

        private static AssetTypeTemplateField Struct(string name, string type, params AssetTypeTemplateField[] children)
        {
            return new AssetTypeTemplateField { Name = name, Type = type, Children = children.ToList() };
        }

        private static AssetTypeTemplateField Floats(string name, string type, params string[] names)
        {
            return Struct(name, type, names.Select(n => Value(n, "float")).ToArray());
        }
    }
}
