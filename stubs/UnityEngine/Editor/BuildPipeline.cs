// Stand-in for the Unity editor's build step (not Unity's API): writes scenes, prefabs and assets as serialized files
// (format 22, type trees) and uncompressed UnityFS bundles, laid out as the engine stand-in loads them and the game's
// own files are; scripts' data follows their MonoCecilTempGenerator description.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    public static class BuildPipeline
    {
        // Assets (and GameObject hierarchies) plus a MonoScript per script type; later files point at them here.
        public static void WriteAssetsFile(string path, IEnumerable<Object> assets, IEnumerable<Type> scripts = null)
        {
            var file = new FileBuilder(Path.GetFileName(path), null) { Remember = true };
            foreach (Object o in assets) file.Add(o);
            foreach (Type t in scripts ?? Enumerable.Empty<Type>()) file.AddScript(t);
            file.Flush();
            Save(path, file.File);
        }

        // A level: the hierarchies, with whatever assets they use that no earlier file holds.
        public static void WriteSceneFile(string path, IEnumerable<GameObject> roots, bool streamMeshes = false)
        {
            var file = new FileBuilder(Path.GetFileName(path), null);
            if (streamMeshes) file.Stream = new MemoryStream();
            foreach (GameObject root in roots) file.Add(root);
            file.Flush();
            Save(path, file.File);
            if (streamMeshes) File.WriteAllBytes(path + ".resS", file.Stream.ToArray());
        }

        // The scene as BuildPlayer-<Scene>, its assets and the bundle's record in BuildPlayer-<Scene>.sharedAssets.
        public static void WriteSceneBundle(string bundlePath, string sceneName, IEnumerable<GameObject> roots)
        {
            string level = "BuildPlayer-" + sceneName, shared = level + ".sharedAssets";
            string scenePath = "Assets/Scenes/" + sceneName + ".unity";
            var assets = new FileBuilder("archive:/" + level + "/" + shared, null);
            var scene = new FileBuilder("archive:/" + level + "/" + level, assets);
            foreach (GameObject root in roots) scene.Add(root);
            scene.Flush();
            AssetTypeValueField record = Record(Path.GetFileName(bundlePath));
            record["m_IsStreamedSceneAssetBundle"].AsBool = true;
            AddEntry(record["m_Container.Array"], scenePath, 0, 0, new AssetPPtr(0, 0));
            assets.AddRecord(1, ClassSchema.ASSET_BUNDLE, record);
            SaveBundle(bundlePath, scene, assets);
        }

        // A prefab bundle: the hierarchy and its assets in one file, the record (path id 1) naming it by containerPath.
        public static void WritePrefabBundle(string bundlePath, GameObject root, string containerPath)
        {
            string name = Path.GetFileName(bundlePath);
            string cab = "CAB-" + Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(name))).ToLowerInvariant();
            var file = new FileBuilder("archive:/" + cab + "/" + cab, null);
            long rootId = file.Add(root);
            file.Flush();
            AssetTypeValueField record = Record(name);
            List<long> ids = file.File.AssetInfos.Select(i => i.PathId).OrderBy(i => i).ToList();
            foreach (long id in ids) SerializedValues.SetPointer(FileBuilder.Pair(record["m_PreloadTable.Array"], null), new AssetPPtr(0, id));
            AddEntry(record["m_Container.Array"], containerPath, 0, ids.Count, new AssetPPtr(0, rootId));
            file.AddRecord(1, ClassSchema.ASSET_BUNDLE, record);
            SaveBundle(bundlePath, file);
        }

        public static void WriteBuildSettings(string globalGameManagersPath, IEnumerable<string> scenePaths)
        {
            var file = new FileBuilder("globalgamemanagers", null);
            AssetTypeValueField settings = ValueBuilder.DefaultValueFieldFromTemplate(ClassSchema.ById(ClassSchema.BUILD_SETTINGS).Fields);
            SerializedValues.Put(settings["scenes"], scenePaths.ToList(), null);
            // The version is a fixed string, where Unity writes the version of the editor doing
            // the build.
            settings["m_Version"].AsString = "2020.3.26f1";
            file.AddRecord(11, ClassSchema.BUILD_SETTINGS, settings);
            Save(globalGameManagersPath, file.File);
        }

        static AssetTypeValueField Record(string name)
        {
            AssetTypeValueField record = ValueBuilder.DefaultValueFieldFromTemplate(ClassSchema.ById(ClassSchema.ASSET_BUNDLE).Fields);
            record["m_Name"].AsString = name;
            record["m_AssetBundleName"].AsString = name;
            record["m_RuntimeCompatibility"].AsUInt = 1;
            return record;
        }

        static void AddEntry(AssetTypeValueField container, string path, int preloadIndex, int preloadSize, AssetPPtr asset)
        {
            AssetTypeValueField entry = FileBuilder.Pair(container, path);
            entry["second.preloadIndex"].AsInt = preloadIndex;
            entry["second.preloadSize"].AsInt = preloadSize;
            SerializedValues.SetPointer(entry["second.asset"], asset);
        }

        static void Save(string path, AssetsFile file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var writer = new AssetsFileWriter(path)) file.Write(writer);
        }

        // Each file is an entry named as the last part of its "archive:/..." name.
        static void SaveBundle(string path, params FileBuilder[] files)
        {
            var bundle = new AssetBundleFile();
            foreach (FileBuilder file in files)
            {
                AssetBundleDirectoryInfo info = AssetBundleDirectoryInfo.Create(Path.GetFileName(file.Name), true);
                info.SetNewData(file.File);
                bundle.BlockAndDirInfo.DirectoryInfos.Add(info);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var writer = new AssetsFileWriter(path)) bundle.Write(writer);
        }
    }

    // One serialized file being written: path ids from 2 in the order objects come (hierarchies depth first, then the
    // assets they use), a type tree per class and per script, externals for what other files hold.
    internal sealed class FileBuilder
    {
        static readonly Dictionary<Type, Origin> s_scriptOrigins = new Dictionary<Type, Origin>();
        static readonly Dictionary<string, MonoCecilTempGenerator> s_generators = new Dictionary<string, MonoCecilTempGenerator>();
        static readonly Dictionary<Type, AssetTypeTemplateField> s_scriptFields = new Dictionary<Type, AssetTypeTemplateField>();

        internal readonly AssetsFile File = new AssetsFile();
        // Where mesh vertex data goes when streamed (the level's .resS).
        internal MemoryStream Stream;
        // Whether later files point at what this one holds.
        internal bool Remember;
        internal readonly string Name;
        // The file that takes new assets and scripts instead of this one (a scene bundle's .sharedAssets).
        readonly FileBuilder m_assets;
        readonly Dictionary<object, long> m_ids = new Dictionary<object, long>(ReferenceEqualityComparer.Instance);
        readonly List<object> m_order = new List<object>();
        readonly Dictionary<object, int> m_types = new Dictionary<object, int>();
        long m_next = 2;

        internal FileBuilder(string name, FileBuilder assets)
        {
            Name = name;
            m_assets = assets;
        }

        // An object (a GameObject with its components and children) gets the next path id; a class the files can't
        // hold gets none.
        internal long Add(Object o)
        {
            long id;
            if (m_ids.TryGetValue(o, out id)) return id;
            if (ClassSchema.For(o.GetType()) == null) return 0;
            m_ids[o] = id = m_next++;
            m_order.Add(o);
            var go = o as GameObject;
            if (go != null)
            {
                foreach (Component c in go.GetComponents<Component>()) Add(c);
                foreach (Transform child in go.transform) Add(child.gameObject);
            }
            return id;
        }

        internal long AddScript(Type script)
        {
            long id;
            if (m_ids.TryGetValue(script, out id)) return id;
            m_ids[script] = id = m_next++;
            m_order.Add(script);
            return id;
        }

        int External(string name)
        {
            List<AssetsFileExternal> externals = File.Metadata.Externals;
            int index = externals.FindIndex(e => e.PathName == name);
            if (index >= 0) return index + 1;
            externals.Add(new AssetsFileExternal { PathName = name, OriginalPathName = name, VirtualAssetPathName = "", Type = AssetsFileExternalType.Normal });
            return externals.Count;
        }

        // Within the file, into the file an earlier write put it in, or a new asset of this file (or of its assets file).
        // Scene objects outside what is written give null, as Unity's cross-scene references do.
        AssetPPtr Pointer(Object o)
        {
            long id;
            Origin origin;
            if (o == null) return new AssetPPtr(0, 0);
            if (m_ids.TryGetValue(o, out id)) return new AssetPPtr(0, id);
            if (SerializedFile.s_origins.TryGetValue(o, out origin) && origin.File != Name) return new AssetPPtr(External(origin.File), origin.PathId);
            if (o is GameObject || o is Component || ClassSchema.For(o.GetType())?.Type == null) return new AssetPPtr(0, 0);
            if (m_assets != null) return new AssetPPtr(External(m_assets.Name), m_assets.Add(o));
            return new AssetPPtr(0, Add(o));
        }

        AssetPPtr ScriptPointer(Type script)
        {
            long id;
            Origin origin;
            if (m_ids.TryGetValue(script, out id)) return new AssetPPtr(0, id);
            if (s_scriptOrigins.TryGetValue(script, out origin) && origin.File != Name) return new AssetPPtr(External(origin.File), origin.PathId);
            if (m_assets != null) return new AssetPPtr(External(m_assets.Name), m_assets.AddScript(script));
            return new AssetPPtr(0, AddScript(script));
        }

        internal void Flush()
        {
            for (int i = 0; i < m_order.Count; i++) Write(m_order[i]);
            m_order.Clear();
            m_assets?.Flush();
        }

        internal void AddRecord(long id, int classId, AssetTypeValueField value, Type script = null)
        {
            int index = TypeIndex(classId, script, value.TemplateField);
            var info = new AssetFileInfo { PathId = id, TypeIdOrIndex = index, TypeId = classId, OldTypeId = (ushort)classId,
                ScriptTypeIndex = File.Metadata.TypeTreeTypes[index].ScriptTypeIndex };
            info.SetNewData(value.WriteToByteArray());
            File.Metadata.AddAssetInfo(info);
        }

        int TypeIndex(int classId, Type script, AssetTypeTemplateField template)
        {
            int index;
            object key = (object)script ?? classId;
            if (m_types.TryGetValue(key, out index)) return index;
            ushort scriptIndex = 0xffff;
            if (script != null)
            {
                scriptIndex = (ushort)File.Metadata.ScriptTypes.Count;
                File.Metadata.ScriptTypes.Add(ScriptPointer(script));
            }
            File.Metadata.TypeTreeTypes.Add(template.MakeTypeTree(classId, scriptIndex));
            return m_types[key] = File.Metadata.TypeTreeTypes.Count - 1;
        }

        void Write(object item)
        {
            long id = m_ids[item];
            var script = item as Type;
            AssetTypeValueField value;
            if (script != null)
            {
                value = ValueBuilder.DefaultValueFieldFromTemplate(ClassSchema.ById(ClassSchema.MONO_SCRIPT).Fields);
                value["m_Name"].AsString = script.Name;
                value["m_ClassName"].AsString = script.Name;
                value["m_Namespace"].AsString = script.Namespace ?? "";
                value["m_AssemblyName"].AsString = Path.GetFileName(script.Assembly.Location);
                AddRecord(id, ClassSchema.MONO_SCRIPT, value);
                if (Remember) s_scriptOrigins[script] = new Origin { File = Name, PathId = id };
                return;
            }
            var o = (Object)item;
            ClassSchema schema = ClassSchema.For(o.GetType());
            Type scriptType = o is MonoBehaviour ? o.GetType() : null;
            value = ValueBuilder.DefaultValueFieldFromTemplate(scriptType != null ? ScriptFields(scriptType) : schema.Fields);
            Fill(o, schema, value);
            AddRecord(id, schema.Id, value, scriptType);
            if (Remember) SerializedFile.s_origins.AddOrUpdate(o, new Origin { File = Name, PathId = id });
        }

        // The script's serialized fields as the game's extractor will describe them: the MonoBehaviour base, then
        // MonoCecilTempGenerator's reading of the script's own assembly.
        static AssetTypeTemplateField ScriptFields(Type script)
        {
            AssetTypeTemplateField fields;
            if (s_scriptFields.TryGetValue(script, out fields)) return fields;
            AssetTypeTemplateField bare = ClassSchema.ById(ClassSchema.MONO_BEHAVIOUR).Fields;
            string location = script.Assembly.Location;
            if (string.IsNullOrEmpty(location)) return s_scriptFields[script] = bare;
            string folder = Path.GetDirectoryName(location);
            MonoCecilTempGenerator generator;
            if (!s_generators.TryGetValue(folder, out generator)) s_generators[folder] = generator = new MonoCecilTempGenerator(folder);
            fields = generator.GetTemplateField(bare, Path.GetFileName(location), script.Namespace ?? "", script.Name, new UnityVersion("2020.3.26f1"));
            return s_scriptFields[script] = fields ?? bare;
        }

        void Fill(Object o, ClassSchema schema, AssetTypeValueField value)
        {
            Func<Object, AssetPPtr> pointer = Pointer;
            AssetTypeValueField owner = value["m_GameObject"];
            if (owner != null) SerializedValues.SetPointer(owner, Pointer(((Component)o).gameObject));
            foreach (KeyValuePair<string, string> pair in schema.Members)
            {
                AssetTypeValueField field = value[pair.Key];
                Member m = Member.Find(o.GetType(), pair.Value);
                if (field != null && m != null) SerializedValues.Put(field, m.Get(o), pointer);
            }
            switch (schema.Id)
            {
                case 1:
                    var go = (GameObject)o;
                    AssetTypeValueField list = value["m_Component.Array"];
                    foreach (Component c in go.GetComponents<Component>().Where(c => m_ids.ContainsKey(c)))
                        SerializedValues.SetPointer(Pair(list, null)["component"], Pointer(c));
                    value["m_IsActive"].AsBool = go.activeSelf;
                    break;
                case 4:
                    var t = (Transform)o;
                    SerializedValues.Put(value["m_Children"], t.Cast<Transform>().ToList(), pointer);
                    SerializedValues.SetPointer(value["m_Father"], Pointer(t.parent));
                    break;
                case 21:
                    var material = (Material)o;
                    // Only texture slots and colors are written, with each slot's scale fixed at
                    // 1,1 and its offset left at the template's default. Unity's saved properties
                    // also hold the material's floats and its own texture scale and offset.
                    AssetTypeValueField textures = value["m_SavedProperties.m_TexEnvs.Array"];
                    foreach (string name in material.GetTexturePropertyNames())
                    {
                        AssetTypeValueField e = Pair(textures, name);
                        SerializedValues.SetPointer(e["second.m_Texture"], Pointer(material.GetTexture(name)));
                        SerializedValues.Put(e["second.m_Scale"], new Vector2(1f, 1f), pointer);
                    }
                    foreach (KeyValuePair<string, Color> color in material.Colors)
                        SerializedValues.Put(Pair(value["m_SavedProperties.m_Colors.Array"], color.Key)["second"], color.Value, pointer);
                    break;
                case 28:
                    byte[] image = ((Texture2D)o).GetRawTextureData() ?? new byte[0];
                    value["image data"].AsByteArray = image;
                    value["m_CompleteImageSize"].AsInt = image.Length;
                    // Readability is always written as true, whatever the texture's own setting,
                    // where Unity writes the texture's actual readability.
                    value["m_IsReadable"].AsBool = true;
                    value["m_ImageCount"].AsInt = 1;
                    value["m_TextureDimension"].AsInt = 2;
                    break;
                case 43:
                    var mesh = (Mesh)o;
                    byte[] data = MeshData.Encode(mesh);
                    // The index format is a fixed value here, where Unity writes the mesh's own
                    // index format.
                    value["m_IndexFormat"].AsInt = 1;
                    value["m_IndexBuffer.Array"].AsByteArray = MeshData.Indices(mesh);
                    value["m_VertexData.m_VertexCount"].AsUInt = (uint)mesh.vertexCount;
                    if (Stream == null)
                    {
                        value["m_VertexData.m_DataSize"].AsByteArray = data;
                        break;
                    }
                    value["m_StreamData.offset"].AsULong = (ulong)Stream.Length;
                    value["m_StreamData.size"].AsUInt = (uint)data.Length;
                    value["m_StreamData.path"].AsString = Name + ".resS";
                    Stream.Write(data, 0, data.Length);
                    break;
                case ClassSchema.MONO_BEHAVIOUR:
                    SerializedValues.SetPointer(value["m_Script"], ScriptPointer(o.GetType()));
                    foreach (AssetTypeValueField field in value.Children.Skip(schema.Fields.Children.Count))
                    {
                        Member m = Member.Find(o.GetType(), field.TemplateField.Name);
                        if (m != null) SerializedValues.Put(field, m.Get(o), pointer);
                    }
                    break;
            }
        }

        // A new element of an array (a map's with its key).
        internal static AssetTypeValueField Pair(AssetTypeValueField array, string key)
        {
            AssetTypeValueField entry = ValueBuilder.DefaultValueFieldFromArrayTemplate(array);
            if (key != null) entry["first"].AsString = key;
            array.Children.Add(entry);
            return entry;
        }
    }
}
