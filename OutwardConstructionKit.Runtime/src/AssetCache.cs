using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using OutwardConstructionKit.Extractor;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OutwardConstructionKit.Runtime
{
    /// <summary>
    /// A copy in a file of each asset a region borrows from the game's scenes, so using it later doesn't need the
    /// scene it came from. Loaded prefabs are remembered too, so a second use doesn't read the file again.
    /// 
    /// The files are built once, into a folder named for a fingerprint of the game's files and of the extractor's
    /// own code: a changed game or kit gets a fresh folder, and the old ones are removed. A file that failed to
    /// build is marked with a .failed file and isn't tried again.
    /// </summary>
    internal static class AssetCache
    {
        private const string FOLDER = "OCK_Cache";
        private const string FAILED_SUFFIX = ".failed";
        private const string SHADER_FOLDER = "#shaders";

        /// <summary>
        /// Scene name to the game's level file prefix, filled from the build settings in
        /// BuildMissing; a scene not in it can't be built from and is recorded as failed.
        /// </summary>
        private static readonly Dictionary<string, string> s_levelFiles = new Dictionary<string, string>();
        /// <summary>
        /// Every bundle opened so far, keyed by its file path; ReleaseAll is the only place they're
        /// unloaded.
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> s_open = new Dictionary<string, AssetBundle>();
        /// <summary>
        /// Prefabs keyed by file path, so the file name is hashed once per call but the bundle is
        /// read only once.
        /// </summary>
        private static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();

        /// <summary>
        /// Stays null while the cache is turned off, and every lookup then reports nothing cached.
        /// </summary>
        private static string s_root;

        /// The SHA-1 of "scene|path" as lowercase hex, in a folder per scene - so a building and a texture or shader
        /// with the same name can't land in each other's file.
        private static string FileFor(string scene, string path)
        {
            using (SHA1 sha = SHA1.Create())
            {
                // Hex of a 20-byte hash, so each key is 40 characters with no separators and is
                // usable as a file name on any platform.
                string key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(scene + "|" + path))).Replace("-", "").ToLowerInvariant();
                return Path.Combine(Path.Combine(s_root, scene), key);
            }
        }

        public static bool Has(string scene, string path)
        {
            return s_root != null && File.Exists(FileFor(scene, path));
        }

        /// <summary>
        /// Called once, early - before anything is read. Builds whatever's missing: what's already there is kept,
        /// and a file that went wrong once isn't tried again while its .failed marker is there.
        /// 
        /// A failure is logged as one warning.
        /// </summary>
        public static void BuildMissing()
        {
            if (!KitPlugin.Instance.UseCache.Value)
                return;

            // The root is set before the early returns below, so Has and Load work even when
            // nothing needs building.
            s_root = Path.Combine(Path.Combine(BepInEx.Paths.BepInExRootPath, FOLDER), CacheName());

            // The folder's name covers the game's files and the kit's own code, so any other folder is outdated:
            // the cache only ever has one folder.
            RemoveOutdated();

            // Scene names to the game's level files, by build index.
            for (int i = 0; i < SceneManager.sceneCountInBuildSettings; i++)
                s_levelFiles[Path.GetFileNameWithoutExtension(SceneUtility.GetScenePathByBuildIndex(i))] = "level" + i;

            // Every region's props, door model (the default when none is set), enemies,
            // environment parts when a donor is named, both water pieces per water entry and each
            // ground layer's textures, with duplicates across regions built once.
            var wanted = Region.All.SelectMany(r => r.Manifest.props.Select(p => new { scene = p.scene, path = p.path })
                .Concat(new[] { r.Manifest.doorModel ?? RegionManifest.DefaultDoorModel }.Select(d => new { scene = d.scene, path = d.path }))
                .Concat(r.Manifest.enemies.Select(e => new { scene = e.scene, path = e.path }))
                .Concat(RegionManifest.EnvironmentParts.Where(_ => !string.IsNullOrEmpty(r.Manifest.environmentDonor))
                    .Select(part => new { scene = r.Manifest.environmentDonor, path = part }))
                .Concat(r.Manifest.water.Select(w => new { scene = w.scene, path = RegionManifest.WATER_KEY }))
                .Concat(r.Manifest.water.Select(w => new { scene = w.scene, path = RegionManifest.WATER_SOURCE_KEY }))
                .Concat(r.Manifest.groundLayers.Select(g => new { scene = g.scene, path = RegionManifest.TextureKey(g.diffuse) }))
                .Concat(r.Manifest.groundLayers.Where(g => g.normal.Length > 0)
                    .Select(g => new { scene = g.scene, path = RegionManifest.TextureKey(g.normal) }))).Distinct()
                .Where(w => !File.Exists(FileFor(w.scene, w.path)) && !File.Exists(FileFor(w.scene, w.path) + FAILED_SUFFIX)).ToList();

            // With nothing to build the builder is never created and nothing is logged.
            if (wanted.Count == 0)
                return;

            var clock = Stopwatch.StartNew();
            int built = 0, failed = 0;
            long totalBytes = 0;

            // One builder for everything.
            var builder = new BundleBuilder(Application.dataPath);

            foreach (var want in wanted)
            {
                string file = FileFor(want.scene, want.path);
                try
                {
                    string prefix;
                    if (!s_levelFiles.TryGetValue(want.scene, out prefix))
                        throw new FileNotFoundException("No scene named " + want.scene);

                    // The names beginning with # are reserved keys for whole-scene pieces, not
                    // paths inside the scene.
                    if (want.path == RegionManifest.ENVIRONMENT_KEY)
                        totalBytes += builder.BuildPruned(prefix, EnvironmentDonor.ENVIRONMENT, EnvironmentDonor.KeepChildren, "Season", file).Bytes;
                    else if (want.path == RegionManifest.WATER_KEY)
                        totalBytes += builder.BuildScriptHolder(prefix, "WaterRender", largest: true, outputFile: file).Bytes;
                    else if (want.path == RegionManifest.WATER_SOURCE_KEY)
                        totalBytes += builder.BuildScriptHolder(prefix, "WaterSource", largest: false, outputFile: file).Bytes;
                    else if (RegionManifest.IsTextureKey(want.path, out string textureFile))
                        totalBytes += builder.BuildTexturePointer(prefix, textureFile, file).Bytes;
                    else
                        totalBytes += builder.Build(prefix, want.path, file).Bytes;
                    built++;
                }
                catch (Exception e)
                {
                    // One bad asset doesn't stop the rest; its marker keeps it from being retried
                    // until the folder is replaced.
                    failed++;
                    KitPlugin.Log.LogWarning("Couldn't cache '" + want.path + "' from " + want.scene + ", so it'll come from its donor scene: " + e.Message);
                    // The scene's folder may not exist yet if this is its first asset.
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    // The marker holds the full exception, so the cause can still be read later.
                    File.WriteAllText(file + FAILED_SUFFIX, e.ToString());
                }
            }

            KitPlugin.Log.LogMessage(string.Format("Asset cache: built {0} in {1} ms, {2} KB, and {3} couldn't be built. It's only built once per game version.",
                built, clock.ElapsedMilliseconds, totalBytes / 1024, failed));
        }

        /// <summary>The game's version and our own code's, together - so neither a patch nor an update goes unnoticed.</summary>
        private static string CacheName()
        {
            string game = RegionManifest.GameFingerprint();

            using (SHA1 sha = SHA1.Create())
            {
                string self = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(typeof(BundleBuilder).Assembly.Location))).Replace("-", "");
                // Twelve characters of each hash, joined, name the folder; a game fingerprint
                // shorter than twelve is used whole.
                return (game.Length > 12 ? game.Substring(0, 12) : game) + "-" + self.Substring(0, 12);
            }
        }

        /// <summary>
        /// Deletes anything under OCK_Cache that isn't what BuildMissing is about to use - whatever an earlier
        /// build left there. A folder that's still in use can't be removed, and can just wait for the next start.
        /// </summary>
        private static void RemoveOutdated()
        {
            string parent = Path.GetDirectoryName(s_root);
            if (!Directory.Exists(parent))
                return;

            // Compared as full paths, so only the folder for this build survives.
            foreach (string old in Directory.GetDirectories(parent).Where(f => f != s_root))
            {
                try
                {
                    // Recursive, since each old folder holds a subfolder per scene.
                    Directory.Delete(old, true);
                }
                catch (IOException e)
                {
                    KitPlugin.Log.LogWarning("Couldn't remove the outdated cache " + old + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// The cached copy, or null if there isn't one. The first use reads the bundle, later ones reuse the
        /// loaded prefab.
        /// </summary>
        public static GameObject Load(string scene, string path)
        {
            // The file is checked before the memory cache, so a deleted file means null even for
            // an earlier prefab.
            if (!Has(scene, path))
                return null;

            string file = FileFor(scene, path);

            if (s_prefabs.TryGetValue(file, out GameObject loaded))
                return loaded;

            AssetBundle bundle = AssetBundle.LoadFromFile(file);
            if (bundle == null)
            {
                // The failure isn't remembered, so the next call tries the file again.
                KitPlugin.Log.LogError("Unity refused the cached copy of '" + path + "'. Deleting the " + FOLDER + " folder rebuilds it.");
                return null;
            }

            // Every built bundle stores its prefab under this one fixed name.
            loaded = bundle.LoadAsset<GameObject>(BundleBuilder.PREFAB_PATH);
            // The bundle stays open: unloading it would take the prefab with it.
            s_open[file] = bundle;
            s_prefabs[file] = loaded;
            return loaded;
        }

        /// <summary>The cached texture, or null if there isn't one.</summary>
        public static Texture2D LoadTexture(string scene, string textureName)
        {
            string name = RegionManifest.TextureKey(textureName);
            if (!Has(scene, name))
                return null;

            return LoadPointer<Texture2D>(FileFor(scene, name), textureName);
        }

        /// <summary>
        /// The game's shader by that name, from a pointer bundle built on first request, or null if it couldn't be built.
        /// </summary>
        public static Shader LoadShader(string shaderName)
        {
            // Shaders can't be cached until BuildMissing has set the root.
            if (s_root == null)
                return null;

            string file = FileFor(SHADER_FOLDER, shaderName);

            if (File.Exists(file + FAILED_SUFFIX))
                return null;

            if (!File.Exists(file))
            {
                try
                {
                    // Built on demand, unlike the rest, with a new builder for each shader.
                    new BundleBuilder(Application.dataPath).BuildShaderPointer(shaderName, file);
                }
                catch (Exception e)
                {
                    KitPlugin.Log.LogWarning("Couldn't find shader '" + shaderName + "': " + e.Message);
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllText(file + FAILED_SUFFIX, e.ToString());
                    return null;
                }
            }

            return LoadPointer<Shader>(file, shaderName);
        }

        /// <summary>A pointer bundle's one pointer, with the bundle kept open like the prefabs' are.</summary>
        private static T LoadPointer<T>(string file, string name) where T : UnityEngine.Object
        {
            if (!s_open.TryGetValue(file, out AssetBundle bundle))
            {
                bundle = AssetBundle.LoadFromFile(file);
                if (bundle == null)
                {
                    KitPlugin.Log.LogError("Unity refused the cached pointer to '" + name + "'. Deleting the " + FOLDER + " folder rebuilds it.");
                    return null;
                }
                s_open[file] = bundle;
            }

            // Pointer bundles hold one asset under this fixed name, whatever its type.
            return bundle.LoadAsset<T>(BundleBuilder.POINTER_PATH);
        }

        /// <summary>
        /// Unloads every open bundle, together with the objects loaded out of it, and forgets them.
        /// </summary>
        public static void ReleaseAll()
        {
            foreach (AssetBundle bundle in s_open.Values)
            {
                // Unity's null check, for a bundle already unloaded elsewhere.
                if (bundle != null)
                    bundle.Unload(true);
            }

            s_open.Clear();
            // Both are cleared, or a prefab whose bundle is gone would be handed out again.
            s_prefabs.Clear();
        }
    }
}
