// Replacement for AssetsTools.NET's AssetTypeValueField, written from the callers: a value read through a template,
// reached by dotted path, read and set through As* and written back with Unity's 4-byte alignment.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace AssetsTools.NET
{
    public class AssetTypeValueField
    {
        public AssetTypeTemplateField TemplateField { get; set; }
        // Struct members, or an array's elements; empty for values and byte data.
        public List<AssetTypeValueField> Children { get; set; } = new List<AssetTypeValueField>();
        // A primitive boxed as its own type, or byte[] for strings and byte data.
        public object Value { get; set; }

        /// <summary>
        /// A missing name anywhere on the path gives null in this stub, unlike AssetsTools.NET,
        /// which gives its dummy field instead of null.
        /// </summary>
        public AssetTypeValueField this[string path]
        {
            get
            {
                AssetTypeValueField field = this;
                foreach (string name in path.Split('.'))
                {
                    field = field.Children.Find(c => c.TemplateField.Name == name);
                    if (field == null) return null;
                }
                return field;
            }
        }

        public bool AsBool { get { return Convert.ToBoolean(Value); } set { Set(value); } }
        public sbyte AsSByte { get { return unchecked((sbyte)Long()); } set { Set(value); } }
        public byte AsByte { get { return unchecked((byte)Long()); } set { Set(value); } }
        public short AsShort { get { return unchecked((short)Long()); } set { Set(value); } }
        public ushort AsUShort { get { return unchecked((ushort)Long()); } set { Set(value); } }
        public int AsInt { get { return unchecked((int)Long()); } set { Set(value); } }
        public uint AsUInt { get { return unchecked((uint)Long()); } set { Set(value); } }
        public long AsLong { get { return Long(); } set { Set(value); } }
        public ulong AsULong { get { return unchecked((ulong)Long()); } set { Set(value); } }
        public float AsFloat { get { return Convert.ToSingle(Value, CultureInfo.InvariantCulture); } set { Set(value); } }
        public double AsDouble { get { return Convert.ToDouble(Value, CultureInfo.InvariantCulture); } set { Set(value); } }

        public string AsString
        {
            get
            {
                byte[] bytes = Value as byte[];
                return bytes != null ? Encoding.UTF8.GetString(bytes) : Convert.ToString(Value, CultureInfo.InvariantCulture);
            }
            set { Value = Encoding.UTF8.GetBytes(value ?? ""); }
        }

        public byte[] AsByteArray { get { return Value as byte[]; } set { Value = value; } }

        private long Long() { return ToLong(Value); }

        private static long ToLong(object value)
        {
            if (value is ulong) return unchecked((long)(ulong)value);
            if (value is float || value is double) return (long)Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        // Stores the value as the template's own type, so writing gives the right width.
        private void Set(object value) { Value = Coerce(TemplateField.Kind, value); }

        private static object Coerce(AssetValueType type, object value)
        {
            switch (type)
            {
                case AssetValueType.Bool: return Convert.ToBoolean(value);
                case AssetValueType.Int8: return unchecked((sbyte)ToLong(value));
                case AssetValueType.UInt8: return unchecked((byte)ToLong(value));
                case AssetValueType.Int16: return unchecked((short)ToLong(value));
                case AssetValueType.UInt16: return unchecked((ushort)ToLong(value));
                case AssetValueType.Int32: return unchecked((int)ToLong(value));
                case AssetValueType.UInt32: return unchecked((uint)ToLong(value));
                case AssetValueType.Int64: return ToLong(value);
                case AssetValueType.UInt64: return unchecked((ulong)ToLong(value));
                case AssetValueType.Float: return Convert.ToSingle(value, CultureInfo.InvariantCulture);
                case AssetValueType.Double: return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                default: return value;
            }
        }

        public byte[] WriteToByteArray()
        {
            var stream = new MemoryStream();
            using (var writer = new AssetsFileWriter(stream)) Write(writer, 0);
            return stream.ToArray();
        }

        public void Write(AssetsFileWriter w, long start)
        {
            AssetTypeTemplateField t = TemplateField;
            byte[] bytes = Value as byte[];
            AssetValueType kind = t.Kind;
            if (t.IsArray)
            {
                if (t.IsByteArray)
                {
                    bytes = bytes ?? new byte[0];
                    w.Write(bytes.Length);
                    w.Write(bytes);
                }
                else
                {
                    w.Write(Children.Count);
                    foreach (AssetTypeValueField child in Children) child.Write(w, start);
                }
            }
            else if (kind == AssetValueType.String || kind == AssetValueType.ByteArray)
            {
                bytes = bytes ?? new byte[0];
                w.Write(bytes.Length);
                w.Write(bytes);
                if (kind == AssetValueType.String || (t.Children.Count > 0 && t.Children[0].IsAligned)) w.Align(start);
            }
            else if (kind != AssetValueType.None)
            {
                WritePrimitive(w, kind, Value ?? 0);
            }
            else
            {
                foreach (AssetTypeValueField child in Children) child.Write(w, start);
            }
            if (t.IsAligned) w.Align(start);
        }

        private static void WritePrimitive(AssetsFileWriter w, AssetValueType type, object value)
        {
            switch (Coerce(type, value))
            {
                case bool v: w.Write(v); break;
                case sbyte v: w.Write(v); break;
                case byte v: w.Write(v); break;
                case short v: w.Write(v); break;
                case ushort v: w.Write(v); break;
                case int v: w.Write(v); break;
                case uint v: w.Write(v); break;
                case long v: w.Write(v); break;
                case ulong v: w.Write(v); break;
                case float v: w.Write(v); break;
                case double v: w.Write(v); break;
            }
        }
    }
}
