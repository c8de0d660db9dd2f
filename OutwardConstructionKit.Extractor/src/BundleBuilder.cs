/*
 * Builds standalone asset bundles out of pieces of game level files, starting each time from a
 * bundle template stored in the assembly's manifest resources. The constructor reads the template
 * once to take one type description per class id, adding a WindZone description of its own; each
 * build then reopens a fresh copy of the template, removes its objects, fills in metadata and
 * records, and hands it to Write. Level files are indexed once by LevelFor and cached, as are
 * other .assets files opened through ScriptFileFor and script field descriptions keyed by
 * namespace and class. Hierarchy builds find a root transform, gather its objects and pointers
 * with Gather, and copy their bytes through BytesFor, which rewrites the root's placement, hung
 * children and streamed meshes. The field m_onlyChildren is set by BuildFrom and MissingClasses
 * before gathering and read again while bytes are written, so it carries state through one build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AssetsTools.NET;
using AssetsTools.NET.Extra;

namespace OutwardConstructionKit.Extractor
{
    /// <summary>
    /// Remakes a piece of a game level as a bundle of its own, starting from the bundle
    /// template carried in this assembly. Bytes are copied as they are where possible;
    /// scripts get descriptions that are checked against the stored data first.
    /// </summary>
    public class BundleBuilder
    {
        /// <summary>
        /// Name of the embedded template resource, also passed as the bundle's name when the
        /// template is loaded.
        /// </summary>
        private const string TEMPLATE_RESOURCE = "ock_template";
        /// <summary>
        /// Container path written into the bundle record by hierarchy builds; pointer builds use
        /// POINTER_PATH instead.
        /// </summary>
        public const string PREFAB_PATH = "assets/ock/extracted.prefab";
        public const string POINTER_PATH = "assets/ock/extracted.pointer";

        /// <summary>
        /// Class ids compared against each record's TypeId and used as keys into m_types.
        /// </summary>
        private const int GAME_OBJECT = 1;
        private const int TRANSFORM = 4;
        private const int TEXTURE = 28;
        private const int SHADER = 48;
        private const int WIND_ZONE = 182;
        private const int MESH = 43;
        private const int SCRIPT = 114;
        private const int MESH_FILTER = 33;
        private const int ASSET_BUNDLE = 142;
        private const int CHARACTER_CONTROLLER = 143;
        private const int LOD_GROUP = 205;
        /// <summary>
        /// Path id given to the bundle record in every output. Copied objects keep their level path
        /// ids, so BuildFrom refuses a hierarchy that already holds this id.
        /// </summary>
        private const long BUNDLE_RECORD_ID = 1L;

        private readonly string m_gameData;
        private readonly byte[] m_template;
        /// <summary>
        /// One type tree per class id, the first the template lists for that id, plus the WindZone
        /// one made in the constructor. It serves both to read values in Read and as the
        /// description written into outputs; for scripts it holds only the base script description.
        /// </summary>
        private readonly Dictionary<int, TypeTreeType> m_types;
        private readonly ScriptDescriber m_describer;
        private readonly MonoCecilTempGenerator m_scriptReader;
        /// <summary>
        /// Shared manager that keeps level and other .assets files open for the caches. Template
        /// opens use a manager of their own, so each build works on a freshly parsed copy.
        /// </summary>
        private readonly AssetsManager m_manager = new AssetsManager();

        /// <summary>
        /// Level indexes keyed by the level file name exactly as callers pass it.
        /// </summary>
        private readonly Dictionary<string, LevelIndex> m_levels = new Dictionary<string, LevelIndex>();

        /// <summary>
        /// Opened .assets files by file name, and script field descriptions by namespace plus class
        /// name.
        /// </summary>
        private readonly Dictionary<string, AssetsFile> m_scriptFiles = new Dictionary<string, AssetsFile>();
        private readonly Dictionary<string, AssetTypeTemplateField> m_scriptFields = new Dictionary<string, AssetTypeTemplateField>();

        public BundleBuilder(string gameData)
        {
            m_gameData = gameData;
            // GetManifestResourceStream returns null when the resource is absent, in which case
            // CopyTo throws.
            using (Stream resource = typeof(BundleBuilder).Assembly.GetManifestResourceStream(TEMPLATE_RESOURCE))
            using (MemoryStream buffer = new MemoryStream())
            {
                resource.CopyTo(buffer);
                m_template = buffer.ToArray();
            }

            // Opened only for its type trees; the bundle and directory entry are thrown away.
            AssetsFile templateFile = OpenTemplate(out _, out _);
            // Where the template lists several types with the same class id, only the first is
            // kept.
            m_types = templateFile.Metadata.TypeTreeTypes
                .GroupBy(t => t.TypeId)
                .ToDictionary(g => g.Key, g => g.First());
            m_describer = new ScriptDescriber(m_types.Values);
            // Script assemblies are read from the Managed folder under the game data folder.
            m_scriptReader = new MonoCecilTempGenerator(Path.Combine(gameData, "Managed"));

            // Needs m_describer, so it must come after it is created.
            DescribeWindZone();
        }

        /// <summary>
        /// The template has no description for WindZone, so one is made from the script
        /// base's object and enabled fields plus the wind zone's own values.
        /// </summary>
        private void DescribeWindZone()
        {
            // The WindZone layout starts as a copy of the template's script description, cut down
            // to two fields.
            AssetTypeTemplateField script = new AssetTypeTemplateField();
            script.FromTypeTree(m_types[SCRIPT]);
            script.Type = "WindZone";
            // The kept children stay in their original order; the order of Children sets the byte
            // layout that Read will follow.
            script.Children = script.Children
                .Where(c => c.Name == "m_GameObject" || c.Name == "m_Enabled").ToList();
            // The mode and the five floats are appended after the two base fields, in this order.
            script.Children.Add(SimpleField("m_Mode", "int", AssetValueType.Int32));
            foreach (string name in new[] { "m_Radius", "m_WindMain", "m_WindTurbulence",
                "m_WindPulseMagnitude", "m_WindPulseFrequency" })
                script.Children.Add(SimpleField(name, "float", AssetValueType.Float));

            TypeTreeType wanted = new TypeTreeType { TypeId = WIND_ZONE, ScriptTypeIndex = 0xffff,
                TypeDependencies = new int[0] };
            // Describe fills the new type from the field layout; only after this is WindZone
            // listed in m_types, so Gather and BuildFrom stop treating it as undescribed.
            m_describer.Describe(script, wanted);
            m_types[WIND_ZONE] = wanted;
        }

        /// <summary>
        /// A leaf field read as a single primitive value; the empty child list is there so
        /// recursive walks find no children rather than null.
        /// </summary>
        private static AssetTypeTemplateField SimpleField(string name, string type, AssetValueType valueType)
        {
            return new AssetTypeTemplateField
            {
                Name = name, Type = type, ValueType = valueType, HasValue = true,
                Children = new List<AssetTypeTemplateField>()
            };
        }

        /// <summary>
        /// Each call parses m_template anew through a new manager and stream, so edits made to one
        /// build's output never reach another build.
        /// </summary>
        private AssetsFile OpenTemplate(out BundleFileInstance bundle, out AssetBundleDirectoryInfo entry)
        {
            AssetsManager manager = new AssetsManager();
            bundle = manager.LoadBundleFile(new MemoryStream(m_template), TEMPLATE_RESOURCE);
            // The serialized file is the first directory entry that is neither a .resS nor a
            // .resource data file; First throws if there is none.
            entry = bundle.file.BlockAndDirInfo.DirectoryInfos.First(d => !d.Name.EndsWith(".resS") && !d.Name.EndsWith(".resource"));
            return manager.LoadAssetsFileFromBundle(bundle, entry.Name, false).file;
        }

        /// <summary>
        /// Reads a record with the description kept in m_types for its class id rather than the
        /// file's own type tree. An id missing from m_types throws KeyNotFoundException, and script
        /// records are read with only their base fields.
        /// </summary>
        private AssetTypeValueField Read(AssetFileInfo info, AssetsFile file)
        {
            AssetTypeTemplateField template = new AssetTypeTemplateField();
            template.FromTypeTree(m_types[info.TypeId]);
            return template.MakeValue(file.Reader, info.GetAbsoluteByteOffset(file), null);
        }

        /// <summary>
        /// What a level needs to be navigated: each transform's name, what it holds and
        /// what holds it. Read once per level, then the path can be walked any number of
        /// times.
        /// </summary>
        private class LevelIndex
        {
            /// <summary>
            /// Game object names keyed by game object path id; the other maps are keyed by
            /// transform path id. FatherOf holds 0 for roots, and ChildrenOf keeps each transform's
            /// children in stored order.
            /// </summary>
            public AssetsFile File;
            public Dictionary<long, AssetFileInfo> ById;
            public Dictionary<long, string> Names = new Dictionary<long, string>();
            public Dictionary<long, long> GameObjectOf = new Dictionary<long, long>();
            public Dictionary<long, long> FatherOf = new Dictionary<long, long>();
            public Dictionary<long, List<long>> ChildrenOf = new Dictionary<long, List<long>>();
            /// <summary>
            /// Roots in the order the file lists them, which FindTransform and FirstInSceneOrder
            /// rely on for ties.
            /// </summary>
            public List<long> RootTransforms = new List<long>();
            /// <summary>
            /// Script class names keyed by script type index, filled lazily by ClassOf.
            /// </summary>
            public Dictionary<ushort, string> ScriptClasses = new Dictionary<ushort, string>();
        }

        private LevelIndex LevelFor(string levelFile)
        {
            // Cached per file name string, so two spellings of the same path load the level twice.
            if (m_levels.TryGetValue(levelFile, out LevelIndex cached)) return cached;

            AssetsFile file = m_manager.LoadAssetsFile(Path.Combine(m_gameData, levelFile), false).file;
            // ToDictionary throws if two records share a path id.
            LevelIndex level = new LevelIndex { File = file, ById = file.AssetInfos.ToDictionary(i => i.PathId) };

            foreach (AssetFileInfo info in file.AssetInfos.Where(i => i.TypeId == GAME_OBJECT))
                level.Names[info.PathId] = Read(info, file)["m_Name"].AsString;

            foreach (AssetFileInfo info in file.AssetInfos.Where(i => i.TypeId == TRANSFORM))
            {
                AssetTypeValueField value = Read(info, file);
                // Only the path id of the father pointer is taken; its file id is ignored.
                long father = value["m_Father.m_PathID"].AsLong;
                level.GameObjectOf[info.PathId] = value["m_GameObject.m_PathID"].AsLong;
                level.FatherOf[info.PathId] = father;
                level.ChildrenOf[info.PathId] = value["m_Children.Array"].Children
                    .Select(c => c["m_PathID"].AsLong).ToList();
                // A father id of 0 marks a root transform.
                if (father == 0) level.RootTransforms.Add(info.PathId);
            }

            m_levels[levelFile] = level;
            return level;
        }

        /// <summary>
        /// Walks a '/'-separated path from the level's roots down, taking the first match by name
        /// at each step, so among same-named siblings the first stored one wins. For "A/B" it finds
        /// the first root named A, then its first child named B, and returns 0 as soon as a step
        /// finds nothing. Names that contain '/' can't be reached.
        /// </summary>
        private static long FindTransform(LevelIndex level, string path)
        {
            string[] parts = path.Split('/');
            long transform = level.RootTransforms.FirstOrDefault(t => NameOf(level, t) == parts[0]);
            for (int i = 1; i < parts.Length && transform != 0; i++)
                transform = level.ChildrenOf[transform].FirstOrDefault(c => NameOf(level, c) == parts[i]);
            return transform;
        }

        /// <summary>
        /// An unnamed game object gives "", so an empty path part matches it. A transform missing
        /// from GameObjectOf throws.
        /// </summary>
        private static string NameOf(LevelIndex level, long transform) =>
            level.Names.TryGetValue(level.GameObjectOf[transform], out string name) ? name : "";

        /// <summary>
        /// hierarchyPath names the root and is also used in error messages further down.
        /// </summary>
        public BuildReport Build(string levelFile, string hierarchyPath, string outputFile)
        {
            LevelIndex level = LevelFor(levelFile);
            long root = FindTransform(level, hierarchyPath);
            if (root == 0)
                throw new InvalidDataException($"'{hierarchyPath}' isn't in {levelFile}. The game may have changed.");

            return BuildFrom(level, root, hierarchyPath, outputFile);
        }

        /// <summary>
        /// Builds from a transform that holds a script of the given class: with largest,
        /// the one with the greatest local scale among those that hold a mesh filter,
        /// otherwise the first in scene order.
        /// </summary>
        public BuildReport BuildScriptHolder(string levelFile, string scriptClass, bool largest, string outputFile)
        {
            LevelIndex level = LevelFor(levelFile);
            // Every script record of the class is mapped to the transform of its game object;
            // scripts whose game object has no transform are dropped. A game object holding two
            // such scripts appears twice.
            List<long> candidates = level.File.AssetInfos.Where(i => i.TypeId == SCRIPT && ClassOf(level, i) == scriptClass)
                .Select(i => TransformOfScript(level, i)).Where(t => t != 0).ToList();
            if (candidates.Count == 0)
                throw new InvalidDataException($"{levelFile} has nothing holding a {scriptClass}.");

            // OrderByDescending is stable, so ties keep script file order, and transforms without
            // a mesh filter score 0. With scales 2, 0 (no filter) and 5, the one scaled 5 is
            // picked.
            long root = largest ? candidates.OrderByDescending(ScaleOf(level)).First()
                                : FirstInSceneOrder(level, candidates);
            // The class name takes the place of the hierarchy path in error messages.
            return BuildFrom(level, root, scriptClass, outputFile);
        }

        /// <summary>
        /// Depth-first pre-order search from each root in file order. A matching transform is
        /// returned without looking below it, and 0 comes back when no candidate is reachable from
        /// any root.
        /// </summary>
        private static long FirstInSceneOrder(LevelIndex level, List<long> candidates)
        {
            HashSet<long> wanted = new HashSet<long>(candidates);
            Func<long, long> search = null;
            search = t =>
            {
                if (wanted.Contains(t)) return t;
                foreach (long child in level.ChildrenOf[t])
                {
                    long found = search(child);
                    if (found != 0) return found;
                }
                return 0;
            };
            return level.RootTransforms.Select(search).FirstOrDefault(t => t != 0);
        }

        /// <summary>
        /// Returns a scoring function for ranking; each call reads the transform and its game
        /// object again. Only the local x scale counts.
        /// </summary>
        private Func<long, float> ScaleOf(LevelIndex level) => t =>
        {
            AssetTypeValueField transform = Read(level.ById[t], level.File);
            AssetTypeValueField go = Read(level.ById[level.GameObjectOf[t]], level.File);
            bool has = go["m_Component.Array"].Children
                .Any(c => level.ById[c["component.m_PathID"].AsLong].TypeId == MESH_FILTER);
            return has ? transform["m_LocalScale.x"].AsFloat : 0;
        };

        /// <summary>
        /// Linear scan over all transforms for the first one whose game object matches, so the cost
        /// of each call grows with the level's size; 0 when the game object has no transform.
        /// </summary>
        private long TransformOfScript(LevelIndex level, AssetFileInfo script)
        {
            long go = Read(script, level.File)["m_GameObject.m_PathID"].AsLong;
            foreach (KeyValuePair<long, long> pair in level.GameObjectOf)
                if (pair.Value == go) return pair.Key;
            return 0;
        }

        private string ClassOf(LevelIndex level, AssetFileInfo script)
        {
            // TypeIdOrIndex is used as an index into the level's type trees, and that type's
            // ScriptTypeIndex selects the script pointer.
            ushort descriptionIndex = level.File.Metadata.TypeTreeTypes[script.TypeIdOrIndex].ScriptTypeIndex;
            if (level.ScriptClasses.TryGetValue(descriptionIndex, out string cached)) return cached;

            AssetPPtr pointer = level.File.Metadata.ScriptTypes[descriptionIndex];
            // The pointer's FileId counts externals from 1, hence the -1; a FileId of 0 would
            // index -1 and throw.
            string fileName = level.File.Metadata.Externals[pointer.FileId - 1].PathName;
            AssetsFile assets = ScriptFileFor(fileName);
            AssetFileInfo monoScript = assets.AssetInfos.First(i => i.PathId == pointer.PathId);
            // The class name comes from the script asset in the other file; the namespace isn't
            // part of the result, so same-named classes in different namespaces compare equal.
            string result = Read(monoScript, assets)["m_ClassName"].AsString;
            level.ScriptClasses[descriptionIndex] = result;
            return result;
        }

        /// <summary>
        /// Opens an .assets file from the game data folder once and keeps it for later calls;
        /// texture and shader searches use it as well as script lookups.
        /// </summary>
        private AssetsFile ScriptFileFor(string fileName)
        {
            if (!m_scriptFiles.TryGetValue(fileName, out AssetsFile file))
                m_scriptFiles[fileName] = file = m_manager.LoadAssetsFile(Path.Combine(m_gameData, fileName), false).file;
            return file;
        }

        /// <summary>
        /// Builds a bundle that points at a texture found by name in the game's .assets
        /// files, the level's own references first.
        /// </summary>
        public BuildReport BuildTexturePointer(string levelFile, string textureName, string outputFile)
        {
            // The level's own .assets externals come first, in their stored order; ToList copies
            // the list, so adding to it leaves the level's metadata unchanged.
            List<AssetsFileExternal> externals = LevelFor(levelFile).File.Metadata.Externals
                .Where(e => e.PathName.EndsWith(".assets")).ToList();

            // The remaining .assets files in the folder follow, sorted by full path, skipping
            // names already listed.
            foreach (string path in Directory.GetFiles(m_gameData, "*.assets").OrderBy(p => p))
            {
                if (externals.Any(c => c.PathName == Path.GetFileName(path))) continue;
                externals.Add(new AssetsFileExternal
                {
                    PathName = Path.GetFileName(path), OriginalPathName = Path.GetFileName(path),
                    VirtualAssetPathName = "", Type = AssetsFileExternalType.Normal
                });
            }

            AssetsFileExternal match = null;
            long pathId = 0;
            foreach (AssetsFileExternal external in externals)
            {
                // globalgamemanagers.assets is never searched, and listed files that don't exist
                // in the folder are passed over.
                if (external.PathName == "globalgamemanagers.assets") continue;
                if (!File.Exists(Path.Combine(m_gameData, external.PathName))) continue;
                AssetsFile file = ScriptFileFor(external.PathName);
                foreach (AssetFileInfo info in file.AssetInfos.Where(i => i.TypeId == TEXTURE))
                {
                    // Texture records are read raw here rather than through Read, so their layout
                    // doesn't need to be in m_types.
                    file.Reader.Position = info.GetAbsoluteByteOffset(file);
                    // The name is read straight from the start of the texture's data: a length,
                    // then UTF-8 bytes. Comparing byte lengths first skips reading most names.
                    int nameLength = file.Reader.ReadInt32();
                    if (nameLength != System.Text.Encoding.UTF8.GetByteCount(textureName)) continue;
                    if (System.Text.Encoding.UTF8.GetString(file.Reader.ReadBytes(nameLength)) != textureName) continue;
                    match = external;
                    pathId = info.PathId;
                    // The first match wins; the outer break stops the search once the inner loop
                    // has found one.
                    break;
                }
                if (match != null) break;
            }

            if (match == null)
                throw new InvalidDataException($"No texture called {textureName} in the game's files.");

            // The matching file is given as the pointer's only external.
            return BuildPointer(match, pathId, outputFile);
        }

        public BuildReport BuildShaderPointer(string shaderName, string outputFile)
        {
            // Every .assets file in the folder is searched, in name order.
            foreach (string path in Directory.GetFiles(m_gameData, "*.assets").OrderBy(p => p))
            {
                string fileName = Path.GetFileName(path);
                // Each shader is read in full through m_types[SHADER], and its name comes from the
                // parsed form.
                AssetsFile file = ScriptFileFor(fileName);
                foreach (AssetFileInfo info in file.AssetInfos.Where(i => i.TypeId == SHADER))
                {
                    AssetTypeValueField shader = Read(info, file);
                    if (shader["m_ParsedForm.m_Name"].AsString != shaderName) continue;
                    AssetsFileExternal external = new AssetsFileExternal
                    {
                        PathName = fileName, OriginalPathName = fileName, VirtualAssetPathName = "",
                        Type = AssetsFileExternalType.Normal
                    };
                    // The first shader with that name in path order is used, with a fresh external
                    // naming its file.
                    return BuildPointer(external, info.PathId, outputFile);
                }
            }
            throw new InvalidDataException($"No shader called {shaderName} in the game's files.");
        }

        private BuildReport BuildPointer(AssetsFileExternal external, long pathId, string outputFile)
        {
            AssetsFile output = OpenTemplate(out BundleFileInstance bundle, out AssetBundleDirectoryInfo entry);

            // The template's bundle record is read before its objects are removed below, since its
            // values give the record's shape.
            AssetFileInfo record = output.AssetInfos.First(i => i.TypeId == ASSET_BUNDLE);
            AssetTypeValueField value = Read(record, output);

            string name = Path.GetFileName(outputFile);
            value["m_Name"].AsString = name;
            value["m_AssetBundleName"].AsString = name;
            AssetTypeValueField preload = value["m_PreloadTable.Array"];
            preload.Children.Clear();
            // A new entry shaped like the array's element is made, since the table was just
            // cleared.
            AssetTypeValueField preloadEntry = ValueBuilder.DefaultValueFieldFromArrayTemplate(preload);
            // File id 1 is the first external. The externals are set below to the target file alone,
            // so this points into it.
            preloadEntry["m_FileID"].AsInt = 1;
            preloadEntry["m_PathID"].AsLong = pathId;
            preload.Children.Add(preloadEntry);
            AssetTypeValueField container = value["m_Container.Array"];
            // The template's first container entry is reused as a shape, so the template must hold
            // at least one.
            AssetTypeValueField containerEntry = container.Children[0];
            container.Children.Clear();
            containerEntry["first"].AsString = POINTER_PATH;
            // The container covers the single preload entry: index 0, size 1.
            containerEntry["second.preloadIndex"].AsInt = 0;
            containerEntry["second.preloadSize"].AsInt = 1;
            containerEntry["second.asset.m_FileID"].AsInt = 1;
            containerEntry["second.asset.m_PathID"].AsLong = pathId;
            container.Children.Add(containerEntry);

            // Serialized now, while still detached from the output file whose records are cleared
            // next.
            byte[] bytes = value.WriteToByteArray();

            foreach (AssetFileInfo old in output.AssetInfos.ToList())
                output.Metadata.RemoveAssetInfo(old);
            output.Metadata.Externals = new List<AssetsFileExternal> { external };
            output.Metadata.ScriptTypes = new List<AssetPPtr>();
            // With one type in the list, the record's type index is 0.
            output.Metadata.TypeTreeTypes = new List<TypeTreeType> { m_types[ASSET_BUNDLE] };

            AssetFileInfo info = new AssetFileInfo { PathId = BUNDLE_RECORD_ID, TypeIdOrIndex = 0, OldTypeId = ASSET_BUNDLE,
                ScriptTypeIndex = 0xffff, TypeId = ASSET_BUNDLE };
            info.SetNewData(bytes);
            output.Metadata.AddAssetInfo(info);

            // The bundle record is the only object written.
            return Write(bundle, entry, output, outputFile, new BuildReport { Objects = 1 });
        }

        private static BuildReport Write(BundleFileInstance bundle, AssetBundleDirectoryInfo entry,
            AssetsFile output, string outputFile, BuildReport report)
        {
            // The directory entry's name follows the output file's name.
            entry.Name = "CAB-ock-" + Path.GetFileName(outputFile);
            entry.SetNewData(output);
            // Writing goes to a .tmp file first and replaces the output only once it is complete,
            // so a failed write leaves any earlier output in place.
            string temp = outputFile + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputFile)));
            using (AssetsFileWriter writer = new AssetsFileWriter(temp))
                bundle.file.Write(writer);
            if (File.Exists(outputFile)) File.Delete(outputFile);
            File.Move(temp, outputFile);
            // The byte count is the size of the finished file on disk.
            report.Bytes = new FileInfo(outputFile).Length;
            return report;
        }

        /// <summary>
        /// Keeps only the named children of a root, plus each transform holding a script
        /// of class keepHolding that isn't the root itself or already under a kept child.
        /// </summary>
        public BuildReport BuildPruned(string levelFile, string rootName, string[] keepChildren, string keepHolding, string outputFile)
        {
            LevelIndex level = LevelFor(levelFile);
            long root = FindTransform(level, rootName);
            if (root == 0)
                throw new InvalidDataException($"'{rootName}' isn't in {levelFile}. The game may have changed.");

            // Direct children of the root whose names are listed are kept; names matching no child
            // are ignored.
            HashSet<long> children = new HashSet<long>(level.ChildrenOf[root]
                .Where(c => keepChildren.Contains(NameOf(level, c))));
            foreach (AssetFileInfo script in level.File.AssetInfos.Where(i => i.TypeId == SCRIPT && ClassOf(level, i) == keepHolding))
            {
                long owner = TransformOfScript(level, script);
                // Walks from the owner itself up to the root, stopping early once the owner or an
                // ancestor is already kept; the root's own script needs nothing more.
                bool keepsOwner = owner == root;
                for (long above = owner; above != 0 && above != root && !keepsOwner; above = level.FatherOf[above])
                    keepsOwner = children.Contains(above);
                // An owner not yet covered is kept as an extra child, to be hung from the root by
                // BytesFor.
                if (owner != 0 && !keepsOwner) children.Add(owner);
            }
            // An owner listed before a kept owner above it comes along with that one, so it isn't
            // hung from the root as well.
            Func<long, bool> underKept = c =>
            {
                for (long above = level.FatherOf[c]; above != 0 && above != root; above = level.FatherOf[above])
                    if (children.Contains(above)) return true;
                return false;
            };
            // Taken into a list first, since the set can't change while it is being enumerated. If
            // holder X is listed before its ancestor Y, both are added in the loop and X is
            // removed here.
            children.ExceptWith(children.Where(underKept).ToList());

            // The root name serves as the hierarchy path in error messages.
            return BuildFrom(level, root, rootName, outputFile, children);
        }

        private BuildReport BuildFrom(LevelIndex level, long root, string hierarchyPath, string outputFile, HashSet<long> onlyChildren = null)
        {
            // Stays set after this call; Gather, BytesFor and RootTransformBytes all read it
            // during this build.
            m_onlyChildren = onlyChildren;
            HashSet<long> keep = Gather(level, root);

            // Class ids with no description are gathered and reported in ascending order before
            // anything is written.
            string unknown = string.Join(", ", keep.Select(k => level.ById[k].TypeId)
                .Distinct().Where(t => !m_types.ContainsKey(t)).OrderBy(t => t));
            if (unknown.Length > 0)
                throw new NotSupportedException($"'{hierarchyPath}' uses classes the template can't describe yet: {unknown}.");

            AssetsFile output = OpenTemplate(out BundleFileInstance bundle, out AssetBundleDirectoryInfo entry);
            // Built from the template before its records are removed; the prefab's main object is
            // the root's game object.
            byte[] record = MakeBundleRecord(output, keep, level.GameObjectOf[root], Path.GetFileName(outputFile));

            foreach (AssetFileInfo old in output.AssetInfos.ToList())
                output.Metadata.RemoveAssetInfo(old);
            AssetsFileMetadata meta = output.Metadata;
            // Externals and script types are taken from the level as they are, so file ids and
            // script indexes inside the copied bytes still resolve.
            meta.Externals = level.File.Metadata.Externals;
            meta.ScriptTypes = level.File.Metadata.ScriptTypes;
            meta.TypeTreeEnabled = true;

            List<TypeTreeType> types = new List<TypeTreeType>();
            Dictionary<int, int> typeIndex = new Dictionary<int, int>();
            BuildReport report = new BuildReport();

            // New type indexes follow ascending old index, and typeIndex maps each old index to
            // its new position.
            foreach (int oldIndex in keep.Select(k => level.ById[k].TypeIdOrIndex).Distinct().OrderBy(i => i))
            {
                TypeTreeType source = level.File.Metadata.TypeTreeTypes[oldIndex];
                // Hashes and the script index come from the level's type, while the nodes and
                // strings come from the description in m_types.
                TypeTreeType strings = m_types[source.TypeId];
                typeIndex[oldIndex] = types.Count;

                TypeTreeType type = new TypeTreeType
                {
                    TypeId = source.TypeId, IsStrippedType = source.IsStrippedType,
                    ScriptTypeIndex = source.ScriptTypeIndex, ScriptIdHash = source.ScriptIdHash,
                    TypeHash = source.TypeHash, StringBufferBytes = strings.StringBufferBytes,
                    Nodes = strings.Nodes, TypeDependencies = new int[0]
                };
                types.Add(type);

                // Each kept script type is checked against every kept object of that type before
                // it is described.
                if (source.TypeId == SCRIPT) CheckAndDescribeScript(level, keep, oldIndex, source, type, report);
            }
            // The bundle's own type goes last, which is why the record's type index is types.Count
            // - 1.
            types.Add(m_types[ASSET_BUNDLE]);
            meta.TypeTreeTypes = types;

            if (keep.Contains(BUNDLE_RECORD_ID))
                throw new NotSupportedException($"'{hierarchyPath}' holds object {BUNDLE_RECORD_ID}, which a bundle needs for itself.");

            AssetFileInfo bundleInfo = new AssetFileInfo { PathId = BUNDLE_RECORD_ID, TypeIdOrIndex = types.Count - 1, OldTypeId = ASSET_BUNDLE,
                ScriptTypeIndex = 0xffff, TypeId = ASSET_BUNDLE };
            bundleInfo.SetNewData(record);
            meta.AddAssetInfo(bundleInfo);

            // Objects are added in ascending id order, the same order as the preload table made by
            // MakeBundleRecord.
            foreach (long id in keep.OrderBy(i => i))
            {
                AssetFileInfo info = level.ById[id];
                byte[] bytes = BytesFor(level, info, root, report);
                // Only the type index is remapped; the path id and other record fields stay as in
                // the level.
                AssetFileInfo copy = new AssetFileInfo { PathId = id, TypeIdOrIndex = typeIndex[info.TypeIdOrIndex],
                    OldTypeId = info.OldTypeId, ScriptTypeIndex = info.ScriptTypeIndex, Stripped = info.Stripped,
                    TypeId = info.TypeId };
                copy.SetNewData(bytes);
                meta.AddAssetInfo(copy);
                report.Objects++;
            }

            return Write(bundle, entry, output, outputFile, report);
        }

        /// <summary>
        /// Which classes the given hierarchy holds that this builder can't describe
        /// yet, empty when it can describe them all. For reporting, without writing.
        /// </summary>
        public string[] MissingClasses(string levelFile, string hierarchyPath)
        {
            LevelIndex level = LevelFor(levelFile);
            long root = FindTransform(level, hierarchyPath);
            // "not found" is returned as the single entry when the path can't be found.
            if (root == 0) return new[] { "not found" };
            // Cleared so that a previous pruned build doesn't limit this walk to its children.
            m_onlyChildren = null;
            HashSet<long> keep = Gather(level, root);
            // Entries read like "class 43", unlike the bare numbers in BuildFrom's message.
            return keep.Select(k => level.ById[k].TypeId)
                .Distinct().Where(t => !m_types.ContainsKey(t))
                .Select(t => "class " + t).ToArray();
        }

        /// <summary>
        /// Restricts which of the root's children the walk goes down into; null means
        /// all of them.
        /// </summary>
        private HashSet<long> m_onlyChildren;

        /// <summary>
        /// Everything the hierarchy needs within itself: its own objects and, through
        /// pointers followed the whole way, everything they in turn point at.
        /// </summary>
        private HashSet<long> Gather(LevelIndex level, long root)
        {
            // keep holds every id ever queued, and enqueue skips 0 and anything already seen, so
            // each object is visited at most once.
            HashSet<long> keep = new HashSet<long>();
            Queue<long> queue = new Queue<long>();
            Action<long> enqueue = id => { if (id != 0 && keep.Add(id)) queue.Enqueue(id); };

            Action<long> addHierarchy = null;
            // Recursion depth follows hierarchy depth: each transform adds itself, its game object
            // and every component of that game object.
            addHierarchy = t =>
            {
                enqueue(t);
                long go = level.GameObjectOf[t];
                enqueue(go);
                foreach (AssetTypeValueField c in Read(level.ById[go], level.File)["m_Component.Array"].Children)
                    enqueue(c["component.m_PathID"].AsLong);
                // At the root alone, m_onlyChildren replaces the stored children when it is set.
                foreach (long child in (t == root && m_onlyChildren != null ? (IEnumerable<long>)m_onlyChildren : level.ChildrenOf[t])) addHierarchy(child);
            };
            addHierarchy(root);

            while (queue.Count > 0)
            {
                AssetFileInfo info = level.ById[queue.Dequeue()];

                // The pointers held by scripts and meshes aren't followed.
                if (info.TypeId == SCRIPT) continue;
                if (info.TypeId == MESH) continue;
                // Records without a description in m_types can't be read, so their pointers aren't
                // followed either; BuildFrom reports them.
                if (!m_types.ContainsKey(info.TypeId)) continue;

                VisitPointers(Read(info, level.File), pointer =>
                {
                    // Only pointers into the level itself with a known path id are followed, and
                    // never to game objects, transforms or scripts, so other parts of the scene
                    // aren't pulled in through references.
                    if (pointer["m_FileID"].AsInt != 0) return;
                    if (!level.ById.TryGetValue(pointer["m_PathID"].AsLong, out AssetFileInfo target)) return;
                    if (target.TypeId == GAME_OBJECT || target.TypeId == TRANSFORM || target.TypeId == SCRIPT) return;
                    enqueue(target.PathId);
                });
            }
            return keep;
        }

        /// <summary>
        /// Depth-first over the field tree; a pointer field is handed over without looking inside
        /// it, and leaves with null children end the descent.
        /// </summary>
        private static void VisitPointers(AssetTypeValueField field, Action<AssetTypeValueField> onPointer)
        {
            if (field.TemplateField.Type.StartsWith("PPtr<"))
            {
                onPointer(field);
                return;
            }
            if (field.Children != null)
                foreach (AssetTypeValueField child in field.Children) VisitPointers(child, onPointer);
        }

        private byte[] MakeBundleRecord(AssetsFile template, HashSet<long> keep, long mainObject, string name)
        {
            AssetFileInfo record = template.AssetInfos.First(i => i.TypeId == ASSET_BUNDLE);
            AssetTypeValueField value = Read(record, template);
            value["m_Name"].AsString = name;
            value["m_AssetBundleName"].AsString = name;

            AssetTypeValueField preload = value["m_PreloadTable.Array"];
            preload.Children.Clear();
            // The preload table lists every kept id with file id 0, in ascending order. The bundle
            // record itself isn't in keep.
            foreach (long id in keep.OrderBy(i => i))
            {
                AssetTypeValueField entry = ValueBuilder.DefaultValueFieldFromArrayTemplate(preload);
                entry["m_FileID"].AsInt = 0;
                entry["m_PathID"].AsLong = id;
                preload.Children.Add(entry);
            }

            AssetTypeValueField container = value["m_Container.Array"];
            AssetTypeValueField containerEntry = container.Children[0];
            container.Children.Clear();
            containerEntry["first"].AsString = PREFAB_PATH;
            containerEntry["second.preloadIndex"].AsInt = 0;
            // One container entry spans the whole table: for keep {5, 9, 12} the table is [5, 9,
            // 12], the index 0 and the size 3.
            containerEntry["second.preloadSize"].AsInt = keep.Count;
            containerEntry["second.asset.m_FileID"].AsInt = 0;
            containerEntry["second.asset.m_PathID"].AsLong = mainObject;
            container.Children.Add(containerEntry);

            return value.WriteToByteArray();
        }

        /// <summary>
        /// Checks that the script's description rebuilds every kept script of this type
        /// to exactly its stored length, then writes that description into the new type.
        /// </summary>
        private void CheckAndDescribeScript(LevelIndex level, HashSet<long> keep, int oldIndex, TypeTreeType source, TypeTreeType type, BuildReport report)
        {
            AssetTypeTemplateField fields = ScriptFields(level, source);
            // Only kept objects whose type index is this one are checked.
            foreach (AssetFileInfo info in keep.Select(k => level.ById[k]).Where(i => i.TypeIdOrIndex == oldIndex))
            {
                // Each object is read with the full script description from its stored offset and
                // written back; only the resulting length is compared with the stored size.
                int built = fields.MakeValue(level.File.Reader, info.GetAbsoluteByteOffset(level.File)).WriteToByteArray().Length;
                if (built != info.ByteSize)
                    throw new NotSupportedException(
                        $"A script's description gives {built} bytes where the game has {info.ByteSize}, so its data can't be trusted.");
                report.Scripts++;
            }
            // Describe runs once all kept objects of the type have passed.
            m_describer.Describe(fields, type);
        }

        private AssetTypeTemplateField ScriptFields(LevelIndex level, TypeTreeType source)
        {
            // The pointer lookup here is the same one ClassOf uses.
            AssetPPtr pointer = level.File.Metadata.ScriptTypes[source.ScriptTypeIndex];
            string fileName = level.File.Metadata.Externals[pointer.FileId - 1].PathName;
            AssetsFile assets = ScriptFileFor(fileName);
            AssetFileInfo monoScript = assets.AssetInfos.First(i => i.PathId == pointer.PathId);
            AssetTypeValueField script = Read(monoScript, assets);
            string ns = script["m_Namespace"].AsString;
            string cls = script["m_ClassName"].AsString;
            string key = ns + "." + cls;
            // The script asset is read on every call, but a description already made for this
            // namespace and class is reused.
            if (m_scriptFields.TryGetValue(key, out AssetTypeTemplateField known)) return known;

            string assembly = script["m_AssemblyName"].AsString;
            // The assembly name is given a .dll ending when it lacks one before being looked up in
            // the Managed folder.
            if (!assembly.EndsWith(".dll")) assembly += ".dll";
            AssetTypeTemplateField baseField = new AssetTypeTemplateField();
            baseField.FromTypeTree(m_types[SCRIPT]);
            // The base script fields are passed in with the level's engine version, and the
            // generator returns the full field layout for the class.
            known = m_scriptReader.GetTemplateField(baseField, assembly, ns, cls, new UnityVersion(level.File.Metadata.UnityVersion));
            if (known == null) throw new NotSupportedException($"No description for script {key}");
            m_scriptFields[key] = known;
            return known;
        }

        private byte[] BytesFor(LevelIndex level, AssetFileInfo info, long root, BuildReport report)
        {
            AssetsFile file = level.File;

            // The root transform is handled apart, in RootTransformBytes.
            if (info.PathId == root)
                return RootTransformBytes(level, info);

            // A kept child that isn't directly under the root is hung from the root, where it
            // was: its placement becomes the product of those between the root and it.
            if (info.TypeId == TRANSFORM && m_onlyChildren != null && m_onlyChildren.Contains(info.PathId) && level.FatherOf[info.PathId] != root)
            {
                Placement local = Placement.Identity;
                // Walking up from the kept transform to the root, each ancestor's placement is put
                // in front of what has been gathered so far. For root/A/B/C with C kept, the
                // result is A.Then(B.Then(C)); the root itself is left out.
                for (long above = info.PathId; above != root; above = level.FatherOf[above])
                {
                    AssetTypeValueField v = Read(level.ById[above], file);
                    local = new Placement
                    {
                        PX = v["m_LocalPosition.x"].AsFloat, PY = v["m_LocalPosition.y"].AsFloat, PZ = v["m_LocalPosition.z"].AsFloat,
                        RX = v["m_LocalRotation.x"].AsFloat, RY = v["m_LocalRotation.y"].AsFloat, RZ = v["m_LocalRotation.z"].AsFloat, RW = v["m_LocalRotation.w"].AsFloat,
                        SX = v["m_LocalScale.x"].AsFloat, SY = v["m_LocalScale.y"].AsFloat, SZ = v["m_LocalScale.z"].AsFloat
                    }.Then(local);
                }
                AssetTypeValueField t = Read(info, file);
                // The father pointer now names the root; its file id is left as it was.
                t["m_Father.m_PathID"].AsLong = root;
                t["m_LocalPosition.x"].AsFloat = local.PX; t["m_LocalPosition.y"].AsFloat = local.PY; t["m_LocalPosition.z"].AsFloat = local.PZ;
                t["m_LocalRotation.x"].AsFloat = local.RX; t["m_LocalRotation.y"].AsFloat = local.RY; t["m_LocalRotation.z"].AsFloat = local.RZ; t["m_LocalRotation.w"].AsFloat = local.RW;
                t["m_LocalScale.x"].AsFloat = local.SX; t["m_LocalScale.y"].AsFloat = local.SY; t["m_LocalScale.z"].AsFloat = local.SZ;
                return t.WriteToByteArray();
            }

            if (info.TypeId == MESH)
            {
                // A mesh whose data sits in a separate resource file gets those bytes
                // carried in instead, and the outside reference is cleared.
                AssetTypeValueField mesh = Read(info, file);
                string streamPath = mesh["m_StreamData.path"].AsString;
                if (!string.IsNullOrEmpty(streamPath))
                {
                    // The streamed data's size and offset are read from the mesh itself, and the
                    // resource file is looked up by file name alone in the game data folder.
                    byte[] data = new byte[(int)mesh["m_StreamData.size"].AsUInt];
                    using (FileStream stream = File.OpenRead(Path.Combine(m_gameData, Path.GetFileName(streamPath))))
                    {
                        stream.Position = (long)mesh["m_StreamData.offset"].AsULong;
                        // Read may return fewer bytes than asked for, so it is repeated until the
                        // buffer is full.
                        for (int read = 0; read < data.Length;)
                            read += stream.Read(data, read, data.Length - read);
                    }
                    // The bytes go into the vertex data and the stream fields are zeroed, so the
                    // mesh no longer refers to an outside file.
                    mesh["m_VertexData.m_DataSize"].AsByteArray = data;
                    mesh["m_StreamData.path"].AsString = "";
                    mesh["m_StreamData.offset"].AsULong = 0;
                    mesh["m_StreamData.size"].AsUInt = 0;
                    report.MeshBytes += data.Length;
                    return mesh.WriteToByteArray();
                }
            }

            // Every other case, including meshes with no stream path, copies the stored bytes
            // unchanged.
            file.Reader.Position = info.GetAbsoluteByteOffset(file);
            return file.Reader.ReadBytes((int)info.ByteSize);
        }

        /// <summary>
        /// The prefab sits in the world the way the instance of it did, so the root is
        /// written with the product of its own whole ancestry's transforms and no father.
        /// </summary>
        private byte[] RootTransformBytes(LevelIndex level, AssetFileInfo info)
        {
            Placement world = Placement.Identity;
            List<long> path = new List<long>();
            // Insert at 0 orders the path from the top root down to this transform.
            for (long t = info.PathId; t != 0; t = level.FatherOf[t]) path.Insert(0, t);
            foreach (long t in path)
            {
                AssetTypeValueField v = Read(level.ById[t], level.File);
                // Placements are applied top down: for root R over A over B, the result is
                // Identity.Then(R).Then(A).Then(B).
                world = world.Then(new Placement
                {
                    PX = v["m_LocalPosition.x"].AsFloat, PY = v["m_LocalPosition.y"].AsFloat, PZ = v["m_LocalPosition.z"].AsFloat,
                    RX = v["m_LocalRotation.x"].AsFloat, RY = v["m_LocalRotation.y"].AsFloat, RZ = v["m_LocalRotation.z"].AsFloat, RW = v["m_LocalRotation.w"].AsFloat,
                    SX = v["m_LocalScale.x"].AsFloat, SY = v["m_LocalScale.y"].AsFloat, SZ = v["m_LocalScale.z"].AsFloat
                });
            }

            AssetTypeValueField value = Read(info, level.File);
            // Both parts of the father pointer are cleared, making this a root in the output.
            value["m_Father.m_FileID"].AsInt = 0;
            value["m_Father.m_PathID"].AsLong = 0;
            value["m_LocalPosition.x"].AsFloat = world.PX; value["m_LocalPosition.y"].AsFloat = world.PY; value["m_LocalPosition.z"].AsFloat = world.PZ;
            value["m_LocalRotation.x"].AsFloat = world.RX; value["m_LocalRotation.y"].AsFloat = world.RY; value["m_LocalRotation.z"].AsFloat = world.RZ; value["m_LocalRotation.w"].AsFloat = world.RW;
            value["m_LocalScale.x"].AsFloat = world.SX; value["m_LocalScale.y"].AsFloat = world.SY; value["m_LocalScale.z"].AsFloat = world.SZ;
            if (m_onlyChildren != null)
            {
                // Only the kept children are listed.
                AssetTypeValueField children = value["m_Children.Array"];
                children.Children.Clear();
                // The list follows the hash set's enumeration order; without m_onlyChildren the
                // stored children are written unchanged.
                foreach (long child in m_onlyChildren)
                {
                    AssetTypeValueField entry = ValueBuilder.DefaultValueFieldFromArrayTemplate(children);
                    entry["m_FileID"].AsInt = 0;
                    entry["m_PathID"].AsLong = child;
                    children.Children.Add(entry);
                }
            }
            return value.WriteToByteArray();
        }

        /// <summary>
        /// The paths below the level's roots whose object holds a LOD group, a mesh
        /// filter or a character controller. The walk doesn't go further down below a
        /// match.
        /// </summary>
        public List<string> CandidatePaths(string levelFile)
        {
            LevelIndex level = LevelFor(levelFile);
            List<string> found = new List<string>();

            Action<long, string> walk = null;
            walk = (t, parent) =>
            {
                // Paths join names with '/', the form FindTransform takes back, so same-named
                // siblings give paths that resolve to the first of them.
                string path = parent.Length == 0 ? NameOf(level, t) : parent + "/" + NameOf(level, t);

                // Class ids of every component the transform's game object holds; each component
                // id must be in the level.
                HashSet<int> held = new HashSet<int>(Read(level.ById[level.GameObjectOf[t]], level.File)["m_Component.Array"].Children
                    .Select(c => level.ById[c["component.m_PathID"].AsLong].TypeId));
                // Level roots never match, because their parent path is empty; a match is recorded
                // and its subtree isn't searched further.
                if (parent.Length > 0 && (held.Contains(LOD_GROUP) || held.Contains(MESH_FILTER) || held.Contains(CHARACTER_CONTROLLER)))
                {
                    found.Add(path);
                    return;
                }
                foreach (long child in level.ChildrenOf[t]) walk(child, path);
            };

            foreach (long root in level.RootTransforms) walk(root, "");
            return found;
        }
    }
}
