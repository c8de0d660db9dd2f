// Replacement for AssetsTools.NET's AssetsManager, written from the callers: loads serialized files from disk, from
// streams and from bundle entries, keeping each loaded file once per path. Dependencies are not followed.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AssetsTools.NET.Extra
{
    public class BundleFileInstance
    {
        public AssetBundleFile file;
        public string path;
        public string name;
    }

    public class AssetsFileInstance
    {
        public AssetsFile file;
        public string path;
        public string name;
    }

    public class UnityVersion
    {
        private readonly string m_text;

        public UnityVersion(string version) { m_text = version; }

        public override string ToString() { return m_text; }
    }

    public class AssetsManager
    {
        private readonly Dictionary<string, AssetsFileInstance> m_files = new Dictionary<string, AssetsFileInstance>();

        // Throws InvalidDataException when the stream holds no uncompressed UnityFS bundle.
        public BundleFileInstance LoadBundleFile(Stream stream, string path)
        {
            var bundle = new AssetBundleFile();
            bundle.Read(new AssetsFileReader(stream));
            return new BundleFileInstance { file = bundle, path = path, name = Path.GetFileName(path) };
        }

        /// <summary>
        /// Each call reads the whole file into memory and builds a new bundle instance. The
        /// library's manager instead returns the instance it already loaded from the same path, and
        /// bundles are not cached here at all.
        /// </summary>
        public BundleFileInstance LoadBundleFile(string path)
        {
            return LoadBundleFile(new MemoryStream(File.ReadAllBytes(path)), Path.GetFullPath(path));
        }

        public AssetsFileInstance LoadAssetsFileFromBundle(BundleFileInstance bundle, string name, bool loadDeps = false)
        {
            AssetBundleDirectoryInfo entry = bundle.file.BlockAndDirInfo.DirectoryInfos.FirstOrDefault(d => d.Name == name);
            string path = Path.Combine(bundle.path ?? "", name);
            return entry == null ? null : Cached(path) ?? Load(new MemoryStream(bundle.file.GetEntryBytes(entry)), path);
        }

        public AssetsFileInstance LoadAssetsFile(string path, bool loadDeps = false)
        {
            string full = Path.GetFullPath(path);
            return Cached(full) ?? Load(new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), full);
        }

        public AssetsFileInstance LoadAssetsFile(Stream stream, string path, bool loadDeps = false)
        {
            return Cached(path) ?? Load(stream, path);
        }

        private AssetsFileInstance Cached(string path)
        {
            AssetsFileInstance known;
            return m_files.TryGetValue(path, out known) ? known : null;
        }

        private AssetsFileInstance Load(Stream stream, string path)
        {
            var file = new AssetsFile();
            file.Read(new AssetsFileReader(stream));
            return m_files[path] = new AssetsFileInstance { file = file, path = path, name = Path.GetFileName(path) };
        }
    }
}
