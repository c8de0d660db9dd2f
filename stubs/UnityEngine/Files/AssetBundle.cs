// Stand-in for Unity's AssetBundle: an uncompressed UnityFS bundle read through AssetsTools, its AssetBundle record
// giving the scenes it holds and what its container paths name (a prefab of its own, or an object in a file of the
// data folder that a pointer bundle points at).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AssetsTools.NET;
using AssetsTools.NET.Extra;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();

        AssetBundleFile m_file;
        readonly Dictionary<string, SerializedFile> m_entries = new Dictionary<string, SerializedFile>();
        SerializedFile m_recordFile;
        AssetTypeValueField m_record;
        string m_folder;

        AssetBundle()
        {
        }

        public static AssetBundle LoadFromFile(string path)
        {
            AssetBundleFile file;
            try
            {
                file = new AssetsManager().LoadBundleFile(path).file;
            }
            catch (Exception)
            {
                Debug.LogError("Unable to read header from archive file: " + path);
                return null;
            }
            List<string> names = file.BlockAndDirInfo.DirectoryInfos.Select(d => d.Name).ToList();
            if (s_loaded.Any(b => b.m_file.BlockAndDirInfo.DirectoryInfos.Any(d => names.Contains(d.Name))))
            {
                Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            var bundle = new AssetBundle { m_file = file, m_folder = Path.GetDirectoryName(Path.GetFullPath(path)) };
            foreach (AssetBundleDirectoryInfo d in file.BlockAndDirInfo.DirectoryInfos.Where(d => (d.Flags & AssetBundleDirectoryInfo.SERIALIZED_FILE) != 0))
            {
                SerializedFile entry = bundle.Entry(d.Name);
                AssetFileInfo info = entry.File.AssetInfos.FirstOrDefault(i => i.TypeId == ClassSchema.ASSET_BUNDLE);
                if (info == null) continue;
                bundle.m_recordFile = entry;
                bundle.m_record = entry.Value(info);
                bundle.name = bundle.m_record["m_Name"].AsString;
                break;
            }
            s_loaded.Add(bundle);
            return bundle;
        }

        // A serialized entry other files point at, read once.
        internal SerializedFile Entry(string name)
        {
            SerializedFile file;
            if (m_entries.TryGetValue(name, out file)) return file;
            AssetBundleDirectoryInfo d = m_file.BlockAndDirInfo.DirectoryInfos.FirstOrDefault(e => e.Name == name && (e.Flags & AssetBundleDirectoryInfo.SERIALIZED_FILE) != 0);
            if (d == null) return null;
            return m_entries[name] = new SerializedFile(m_file.GetEntryBytes(d), name, m_folder, this, false);
        }

        internal byte[] EntryBytes(string name)
        {
            AssetBundleDirectoryInfo d = m_file.BlockAndDirInfo.DirectoryInfos.FirstOrDefault(e => e.Name == name);
            return d == null ? new byte[0] : m_file.GetEntryBytes(d);
        }

        internal static SerializedFile FindEntry(string name)
        {
            return s_loaded.Select(b => b.Entry(name)).FirstOrDefault(f => f != null);
        }

        IEnumerable<AssetTypeValueField> Container
        {
            get { return m_record == null ? Enumerable.Empty<AssetTypeValueField>() : m_record["m_Container.Array"].Children; }
        }

        public string[] GetAllScenePaths()
        {
            if (m_record == null || !m_record["m_IsStreamedSceneAssetBundle"].AsBool) return new string[0];
            return Container.Select(c => c["first"].AsString).ToArray();
        }

        internal static string FindScene(string nameOrPath)
        {
            return s_loaded.SelectMany(b => b.GetAllScenePaths()).FirstOrDefault(p => SceneFiles.Names(p, nameOrPath));
        }

        // A fresh copy of a scene's level entry: each load makes its objects anew.
        internal static SerializedFile SceneFile(string scenePath)
        {
            AssetBundle bundle = s_loaded.FirstOrDefault(b => b.GetAllScenePaths().Contains(scenePath));
            string name = "BuildPlayer-" + Path.GetFileNameWithoutExtension(scenePath);
            AssetBundleDirectoryInfo d = bundle?.m_file.BlockAndDirInfo.DirectoryInfos.FirstOrDefault(e => e.Name == name);
            return d == null ? null : new SerializedFile(bundle.m_file.GetEntryBytes(d), name, bundle.m_folder, bundle, true);
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            return LoadAsset(name, typeof(T)) as T;
        }

        public Object LoadAsset(string name, Type type)
        {
            // Only a full container path matches here, with case ignored. Unity also accepts the
            // asset's bare file name, so a name such as "Player" finds nothing in this stub where
            // Unity would find it.
            AssetTypeValueField entry = Container.FirstOrDefault(c => string.Equals(c["first"].AsString, name, StringComparison.OrdinalIgnoreCase));
            if (entry == null) return null;
            Object o = m_recordFile.Resolve(entry["second.asset.m_FileID"].AsInt, entry["second.asset.m_PathID"].AsLong);
            return type.IsInstanceOfType(o) ? o : null;
        }

        // The bundle's scenes can no longer be loaded; with true, what was loaded out of it is destroyed too.
        public void Unload(bool unloadAllLoadedObjects)
        {
            s_loaded.Remove(this);
            if (unloadAllLoadedObjects)
            {
                foreach (Object o in m_entries.Values.SelectMany(f => f.Loaded.Values).ToList())
                {
                    if (!(o is Component)) DestroyImmediate(o);
                }
            }
            m_entries.Clear();
            DestroyImmediate(this);
        }
    }
}
