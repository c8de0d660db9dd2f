// Stand-in for Unity's serializer: engine values to and from the fields of a serialized object, by Unity's rules
// (pointers for engine objects, arrays and lists, enums as ints, nested [Serializable] classes, engine structs),
// matched to members by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using AssetsTools.NET;
using AssetsTools.NET.Extra;

namespace UnityEngine
{
    internal static class SerializedValues
    {
        internal static bool IsPointer(AssetTypeTemplateField t)
        {
            return t.Type.StartsWith("PPtr<");
        }

        // The Array a vector (or any wrapper) holds, or the field itself when it is one.
        static AssetTypeValueField ArrayOf(AssetTypeValueField f)
        {
            if (f.TemplateField.IsArray) return f;
            return f.TemplateField.Children.Count == 1 && f.TemplateField.Children[0].IsArray && f.Children.Count == 1 ? f.Children[0] : null;
        }

        internal static void SetPointer(AssetTypeValueField f, AssetPPtr p)
        {
            f["m_FileID"].AsInt = p.FileId;
            f["m_PathID"].AsLong = p.PathId;
        }

        internal static void Put(AssetTypeValueField f, object v, Func<Object, AssetPPtr> pointer)
        {
            AssetTypeTemplateField t = f.TemplateField;
            if (IsPointer(t))
            {
                SetPointer(f, pointer(v as Object));
                return;
            }
            if (v == null) return;
            switch (t.ValueType)
            {
                case AssetValueType.String: f.AsString = v.ToString(); return;
                case AssetValueType.ByteArray: f.AsByteArray = (byte[])v; return;
                case AssetValueType.Bool: f.AsBool = Convert.ToBoolean(v); return;
                case AssetValueType.Float:
                case AssetValueType.Double: f.AsDouble = Convert.ToDouble(v); return;
                case AssetValueType.None:
                case AssetValueType.Array: break;
                default: f.AsLong = v is ulong ? unchecked((long)(ulong)v) : Convert.ToInt64(v); return;
            }
            AssetTypeValueField array = ArrayOf(f);
            if (array != null)
            {
                IList list = v as IList;
                if (list == null) return;
                if (array.TemplateField.IsByteArray)
                {
                    var bytes = new byte[list.Count];
                    for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(list[i]);
                    array.AsByteArray = bytes;
                    return;
                }
                array.Children.Clear();
                foreach (object item in list)
                {
                    AssetTypeValueField element = ValueBuilder.DefaultValueFieldFromArrayTemplate(array);
                    Put(element, item, pointer);
                    array.Children.Add(element);
                }
                return;
            }
            foreach (AssetTypeValueField child in f.Children)
            {
                Member m = Member.Find(v.GetType(), child.TemplateField.Name);
                if (m != null) Put(child, m.Get(v), pointer);
            }
        }

        internal static object Get(AssetTypeValueField f, Type t, Func<int, long, Object> resolve)
        {
            AssetTypeTemplateField tf = f.TemplateField;
            if (IsPointer(tf))
            {
                Object o = resolve(f["m_FileID"].AsInt, f["m_PathID"].AsLong);
                return o != null && t.IsInstanceOfType(o) ? o : null;
            }
            if (t == typeof(string)) return f.AsString;
            if (t.IsEnum) return Enum.ToObject(t, f.AsLong);
            if (t.IsPrimitive) return Primitive(f, t);
            if (tf.ValueType == AssetValueType.ByteArray) return f.AsByteArray;
            AssetTypeValueField array = ArrayOf(f);
            if (array != null)
            {
                if (t == typeof(byte[]) && array.TemplateField.IsByteArray) return array.AsByteArray;
                bool isArray = t.IsArray;
                Type element = isArray ? t.GetElementType() : t.IsGenericType ? t.GetGenericArguments()[0] : null;
                if (element == null) return null;
                var items = new List<object>();
                if (array.TemplateField.IsByteArray) foreach (byte b in array.AsByteArray) items.Add(Convert.ChangeType(b, element));
                else foreach (AssetTypeValueField c in array.Children) items.Add(Get(c, element, resolve));
                IList list = isArray ? (IList)System.Array.CreateInstance(element, items.Count) : (IList)Activator.CreateInstance(t);
                for (int i = 0; i < items.Count; i++)
                {
                    if (isArray) list[i] = items[i];
                    else list.Add(items[i]);
                }
                return list;
            }
            object value = Activator.CreateInstance(t, true);
            foreach (AssetTypeValueField child in f.Children)
            {
                Member m = Member.Find(t, child.TemplateField.Name);
                if (m != null) m.Set(value, Get(child, m.Type, resolve));
            }
            return value;
        }

        static object Primitive(AssetTypeValueField f, Type t)
        {
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Boolean: return f.AsBool;
                case TypeCode.Single: return f.AsFloat;
                case TypeCode.Double: return f.AsDouble;
                case TypeCode.Byte: return f.AsByte;
                case TypeCode.SByte: return f.AsSByte;
                case TypeCode.Int16: return f.AsShort;
                case TypeCode.UInt16: return f.AsUShort;
                case TypeCode.Char: return (char)f.AsUShort;
                case TypeCode.UInt32: return f.AsUInt;
                case TypeCode.Int64: return f.AsLong;
                case TypeCode.UInt64: return f.AsULong;
                // Unity stores "none" indices (a lightmap's) as 0xFFFF and reads them back as -1.
                default: return f.TemplateField.ValueType == AssetValueType.UInt16 ? (int)f.AsShort : f.AsInt;
            }
        }
    }

    // A field or property found by its serialized name, at any access level, through base classes.
    internal sealed class Member
    {
        static readonly Dictionary<string, string> s_aliases = new Dictionary<string, string>
        {
            { "m_Extent", "extents" }, { "m_Bits", "value" },
        };
        static readonly Dictionary<KeyValuePair<Type, string>, Member> s_cache = new Dictionary<KeyValuePair<Type, string>, Member>();

        FieldInfo m_field;
        PropertyInfo m_property;

        internal Type Type { get { return m_field != null ? m_field.FieldType : m_property.PropertyType; } }

        internal object Get(object o)
        {
            return m_field != null ? m_field.GetValue(o) : m_property.GetValue(o);
        }

        internal void Set(object o, object value)
        {
            if (m_field != null) m_field.SetValue(o, value);
            else if (m_property.GetSetMethod(true) != null) m_property.SetValue(o, value);
        }

        /// <summary>
        /// Unity's serializer matches script data to fields only, but this lookup also takes a
        /// property without index parameters when a class in the chain has no field of that name.
        /// It then tries the alias table, and it caches both found and missing (null) results.
        /// </summary>
        internal static Member Find(Type type, string name)
        {
            var key = new KeyValuePair<Type, string>(type, name);
            Member m;
            if (s_cache.TryGetValue(key, out m)) return m;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && m == null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, flags);
                PropertyInfo property = field == null ? t.GetProperty(name, flags) : null;
                if (field != null || (property != null && property.GetIndexParameters().Length == 0))
                    m = new Member { m_field = field, m_property = property };
            }
            string alias;
            if (m == null && s_aliases.TryGetValue(name, out alias)) m = Find(type, alias);
            return s_cache[key] = m;
        }
    }
}
