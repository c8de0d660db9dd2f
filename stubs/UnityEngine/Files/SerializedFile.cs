// Stand-in for Unity's file loading: one serialized file (a level, a .assets file or a bundle entry) read through
// AssetsTools, each of its objects made into an engine object once, pointers followed into the files it names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using AssetsTools.NET;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // Where an object lives in the files: the name other files give that file, and its path id there.
    internal sealed class Origin
    {
        internal string File;
        internal long PathId;
    }

    internal sealed class SerializedFile
    {
        // The data folder's .assets files, loaded once and shared (again when rewritten).
        static readonly Dictionary<string, SerializedFile> s_shared = new Dictionary<string, SerializedFile>();
        static readonly Dictionary<string, Type> s_scripts = new Dictionary<string, Type>();
        // Objects that live in a data folder file, so the editor points at them there instead of copying them.
        internal static readonly ConditionalWeakTable<Object, Origin> s_origins = new ConditionalWeakTable<Object, Origin>();

        internal readonly AssetsFile File = new AssetsFile();
        internal readonly Dictionary<long, Object> Loaded = new Dictionary<long, Object>();
        readonly Dictionary<int, AssetTypeTemplateField> m_templates = new Dictionary<int, AssetTypeTemplateField>();
        readonly string m_name, m_folder;
        readonly AssetBundle m_bundle;
        readonly bool m_scene;
        bool m_shared;
        DateTime m_stamp;

        internal SerializedFile(byte[] bytes, string name, string folder, AssetBundle bundle, bool scene)
        {
            File.Read(new AssetsFileReader(new MemoryStream(bytes)));
            m_name = name;
            m_folder = folder;
            m_bundle = bundle;
            m_scene = scene;
        }

        internal static SerializedFile Shared(string path)
        {
            string full = Path.GetFullPath(path);
            if (!System.IO.File.Exists(full)) return null;
            DateTime stamp = System.IO.File.GetLastWriteTimeUtc(full);
            SerializedFile file;
            if (s_shared.TryGetValue(full, out file) && file.m_stamp == stamp) return file;
            file = new SerializedFile(System.IO.File.ReadAllBytes(full), Path.GetFileName(full), Path.GetDirectoryName(full), null, false);
            file.m_shared = true;
            file.m_stamp = stamp;
            return s_shared[full] = file;
        }

        internal AssetTypeValueField Value(AssetFileInfo info)
        {
            AssetTypeTemplateField template;
            if (!m_templates.TryGetValue(info.TypeIdOrIndex, out template))
            {
                TypeTreeType type = File.Metadata.TypeTreeTypes[info.TypeIdOrIndex];
                if (type.Nodes.Count > 0)
                {
                    template = new AssetTypeTemplateField();
                    template.FromTypeTree(type);
                }
                else
                {
                    // A file without type trees is read by the engine's own layout.
                    template = ClassSchema.ById(info.TypeId)?.Fields;
                }
                m_templates[info.TypeIdOrIndex] = template;
            }
            return template?.MakeValue(File.Reader, info.GetAbsoluteByteOffset(File));
        }

        internal Object Resolve(int fileId, long pathId)
        {
            if (fileId == 0) return Get(pathId);
            SerializedFile file = External(fileId);
            return file?.Get(pathId);
        }

        // An external: an entry of this bundle or of another loaded one ("archive:/CAB-.../name" or a plain name),
        // else a file of the data folder.
        SerializedFile External(int fileId)
        {
            List<AssetsFileExternal> externals = File.Metadata.Externals;
            if (fileId < 1 || fileId > externals.Count) return null;
            string name = Path.GetFileName(externals[fileId - 1].PathName);
            // Only the file name of an external's path is kept. A pointer into Unity's built-in
            // resource files, such as unity default resources or unity_builtin_extra, is therefore
            // looked for at the top of the data folder, while a Unity player keeps those files in
            // the data folder's Resources folder.
            return m_bundle?.Entry(name) ?? AssetBundle.FindEntry(name) ?? Shared(Path.Combine(Application.dataPath ?? "", name));
        }

        internal Object Get(long pathId)
        {
            Object known;
            if (Loaded.TryGetValue(pathId, out known) && (known != null || m_scene)) return known;
            AssetFileInfo info = pathId == 0 ? null : File.Metadata.GetAssetInfo(pathId);
            AssetTypeValueField value = info == null ? null : Value(info);
            if (value == null) return null;
            if (info.TypeId == 1) return MakeGameObject(pathId, value);
            AssetTypeValueField owner = value["m_GameObject"];
            if (owner != null)
            {
                // Components are made with their GameObject.
                Get(owner["m_PathID"].AsLong);
                return Loaded.TryGetValue(pathId, out known) ? known : null;
            }
            ClassSchema schema = ClassSchema.ById(info.TypeId);
            // An object whose class the schema lacks, such as an AudioClip or an AnimationClip,
            // loads as null here, where Unity makes an object for every class it serializes.
            if (schema?.Type == null) return null;
            var o = (Object)Object.NewInstance(schema.Type);
            Loaded[pathId] = o;
            if (m_shared) s_origins.AddOrUpdate(o, new Origin { File = m_name, PathId = pathId });
            Fill(o, schema, value);
            return o;
        }

        GameObject MakeGameObject(long pathId, AssetTypeValueField value)
        {
            GameObject go;
            // Outside a scene file, GameObjects are prefab assets: in no scene, never awake.
            using (m_scene ? null : Object.AssetScope()) go = new GameObject(value["m_Name"].AsString);
            Loaded[pathId] = go;
            go.layer = (int)value["m_Layer"].AsUInt;
            var made = new List<KeyValuePair<Component, AssetTypeValueField>>();
            foreach (AssetTypeValueField pair in value["m_Component.Array"].Children)
            {
                long id = pair["component.m_PathID"].AsLong;
                AssetFileInfo info = File.Metadata.GetAssetInfo(id);
                AssetTypeValueField fields = info == null ? null : Value(info);
                if (fields == null) continue;
                Type type = info.TypeId == ClassSchema.MONO_BEHAVIOUR ? ScriptType(fields["m_Script"]) : ClassSchema.ById(info.TypeId)?.Type;
                if (type == null)
                {
                    Debug.LogWarning("The referenced script or class " + info.TypeId + " on '" + go.name + "' is missing!");
                    continue;
                }
                // A component a [RequireComponent] has already added is taken rather than added twice.
                Component c = go.GetComponents<Component>().FirstOrDefault(x => x.GetType() == type && !made.Any(m => m.Key == x))
                    ?? go.AddComponent(type);
                Loaded[id] = c;
                made.Add(new KeyValuePair<Component, AssetTypeValueField>(c, fields));
            }
            foreach (KeyValuePair<Component, AssetTypeValueField> m in made) Fill(m.Key, ClassSchema.For(m.Key.GetType()), m.Value);
            if (!value["m_IsActive"].AsBool) go.SetActive(false);
            return go;
        }

        Type ScriptType(AssetTypeValueField pointer)
        {
            int fileId = pointer["m_FileID"].AsInt;
            SerializedFile file = fileId == 0 ? this : External(fileId);
            AssetFileInfo info = file?.File.Metadata.GetAssetInfo(pointer["m_PathID"].AsLong);
            AssetTypeValueField script = info == null ? null : file.Value(info);
            if (script == null) return null;
            string assembly = Path.GetFileNameWithoutExtension(script["m_AssemblyName"].AsString);
            string ns = script["m_Namespace"].AsString, cls = script["m_ClassName"].AsString;
            string fullName = ns.Length > 0 ? ns + "." + cls : cls;
            Type type;
            if (s_scripts.TryGetValue(assembly + "|" + fullName, out type)) return type;
            // The assembly the script names first, then any loaded one.
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies().OrderBy(a => a.GetName().Name == assembly ? 0 : 1))
            {
                type = a.IsDynamic ? null : a.GetType(fullName);
                if (type != null && typeof(MonoBehaviour).IsAssignableFrom(type)) return s_scripts[assembly + "|" + fullName] = type;
            }
            return null;
        }

        void Fill(Object o, ClassSchema schema, AssetTypeValueField value)
        {
            Func<int, long, Object> resolve = Resolve;
            foreach (KeyValuePair<string, string> pair in schema.Members)
            {
                AssetTypeValueField field = value[pair.Key];
                Member m = Member.Find(o.GetType(), pair.Value);
                if (field != null && m != null) m.Set(o, SerializedValues.Get(field, m.Type, resolve));
            }
            switch (schema.Id)
            {
                case 4:
                    // Children in the order the file lists them; the father attaches its children.
                    var t = (Transform)o;
                    foreach (AssetTypeValueField child in value["m_Children.Array"].Children)
                    {
                        var ct = SerializedValues.Get(child, typeof(Transform), resolve) as Transform;
                        if (ct != null && ct.parent != t) ct.SetParent(t, false);
                    }
                    break;
                case 21:
                    var material = (Material)o;
                    foreach (AssetTypeValueField e in value["m_SavedProperties.m_TexEnvs.Array"].Children)
                        material.SetTexture(e["first"].AsString, (Texture)SerializedValues.Get(e["second.m_Texture"], typeof(Texture), resolve));
                    // m_Floats and the scale and offset of each texture are read but never
                    // applied, so a loaded material keeps none of them, where Unity restores them.
                    foreach (AssetTypeValueField e in value["m_SavedProperties.m_Colors.Array"].Children)
                        material.SetColor(e["first"].AsString, (Color)SerializedValues.Get(e["second"], typeof(Color), resolve));
                    break;
                case 28:
                    ((Texture2D)o).LoadRawTextureData(value["image data"].AsByteArray);
                    break;
                case 43:
                    string stream = value["m_StreamData.path"].AsString;
                    byte[] data = string.IsNullOrEmpty(stream) ? value["m_VertexData.m_DataSize"].AsByteArray
                        : ReadStream(stream, (long)value["m_StreamData.offset"].AsULong, (int)value["m_StreamData.size"].AsUInt);
                    MeshData.Decode((Mesh)o, data, value["m_IndexBuffer.Array"].AsByteArray);
                    break;
                case ClassSchema.MONO_BEHAVIOUR:
                    // The script's own fields follow the base's, by name.
                    int baseCount = schema.Fields.Children.Count;
                    foreach (AssetTypeValueField field in value.Children.Skip(baseCount))
                    {
                        Member m = Member.Find(o.GetType(), field.TemplateField.Name);
                        if (m != null) m.Set(o, SerializedValues.Get(field, m.Type, resolve));
                    }
                    break;
            }
        }

        // Streamed mesh data: a resource entry of the same bundle, or a file beside this one.
        byte[] ReadStream(string path, long offset, int size)
        {
            string name = Path.GetFileName(path);
            byte[] all = m_bundle != null ? m_bundle.EntryBytes(name) : System.IO.File.ReadAllBytes(Path.Combine(m_folder, name));
            var data = new byte[size];
            System.Array.Copy(all, offset, data, 0, size);
            return data;
        }

        // A scene's objects, its roots in the order the file lists them (pointers may have made some early).
        internal void LoadScene()
        {
            foreach (AssetFileInfo info in File.AssetInfos.Where(i => i.TypeId == 1).ToList()) Get(info.PathId);
            SceneData scene = SceneManager.s_filling;
            if (scene == null) return;
            var order = new Dictionary<Object, long>(ReferenceEqualityComparer.Instance);
            foreach (KeyValuePair<long, Object> pair in Loaded) order[pair.Value] = pair.Key;
            List<GameObject> roots = scene.roots.OrderBy(r => order.TryGetValue(r, out long id) ? id : long.MaxValue).ToList();
            scene.roots.Clear();
            scene.roots.AddRange(roots);
        }
    }

    // The vertex bytes of a mesh, in the stand-in's own layout: four counts (vertices, normals, tangents, uv), then
    // their floats; triangles are 32-bit indices.
    internal static class MeshData
    {
        internal static byte[] Encode(Mesh mesh)
        {
            var stream = new MemoryStream();
            using (var w = new BinaryWriter(stream))
            {
                Vector3[] v = mesh.vertices ?? new Vector3[0], n = mesh.normals ?? new Vector3[0];
                Vector4[] t = mesh.tangents ?? new Vector4[0];
                Vector2[] uv = mesh.uv ?? new Vector2[0];
                foreach (int count in new[] { v.Length, n.Length, t.Length, uv.Length }) w.Write(count);
                foreach (Vector3 p in v.Concat(n)) { w.Write(p.x); w.Write(p.y); w.Write(p.z); }
                foreach (Vector4 p in t) { w.Write(p.x); w.Write(p.y); w.Write(p.z); w.Write(p.w); }
                foreach (Vector2 p in uv) { w.Write(p.x); w.Write(p.y); }
            }
            return stream.ToArray();
        }

        internal static byte[] Indices(Mesh mesh)
        {
            int[] triangles = mesh.triangles ?? new int[0];
            var bytes = new byte[triangles.Length * 4];
            Buffer.BlockCopy(triangles, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        internal static void Decode(Mesh mesh, byte[] data, byte[] indices)
        {
            var triangles = new int[(indices ?? new byte[0]).Length / 4];
            if (triangles.Length > 0) Buffer.BlockCopy(indices, 0, triangles, 0, triangles.Length * 4);
            mesh.triangles = triangles;
            if (data == null || data.Length < 16) return;
            using (var r = new BinaryReader(new MemoryStream(data)))
            {
                int[] counts = { r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32() };
                Func<Vector3> v3 = () => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                mesh.vertices = Enumerable.Range(0, counts[0]).Select(_ => v3()).ToArray();
                mesh.normals = Enumerable.Range(0, counts[1]).Select(_ => v3()).ToArray();
                mesh.tangents = Enumerable.Range(0, counts[2]).Select(_ => new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle())).ToArray();
                mesh.uv = Enumerable.Range(0, counts[3]).Select(_ => new Vector2(r.ReadSingle(), r.ReadSingle())).ToArray();
            }
        }
    }
}
