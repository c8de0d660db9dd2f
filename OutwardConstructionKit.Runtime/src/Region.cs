using System.IO;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace OutwardConstructionKit.Runtime
{
    // One region pack: an AssetBundle holding a scene and files beside it, plus the data and
    // placement code that turn that scene into a playable area. Everything a scene needs that an
    // ordinary area has is copied or built here, because the game never registers the scene.
    internal class Region
    {
        public AssetBundle Bundle { get; private set; }
        public string Id { get; private set; }
        public string DisplayName { get; private set; }
        public string SceneName { get; private set; }
        public int AreaId { get; private set; }
        public RegionManifest Manifest { get; private set; }
        /// <summary>
        /// The region's ID joined to a hash of the manifest text, so any edit to the manifest gives
        /// a different signature.
        /// </summary>
        public string Signature { get; private set; }

        // How the door finds this region. Kept per instance so regions don't share one setting.
        public ConfigEntry<string> DoorScene;
        public ConfigEntry<string> DoorPosition;
        public ConfigEntry<float> DoorRotationY;
        public ConfigEntry<int> ReturnSpawnIndex;

        /// <summary>
        /// Filled in by LoadAll in file-name order. When two packs clash, the one earlier in that
        /// order is kept.
        /// </summary>
        public static readonly List<Region> All = new List<Region>();

        private const string MANIFEST_SUFFIX = ".refs.txt";
        private const string SPLASH_SOURCE_SCENE = "Monsoon";

        // The door lives in a scene the game loads, so the player can place it anywhere. Their
        // placement lives in BepInEx/config, which stays put while the mod is updated. The
        // manifest's spot is only a fallback for a player who placed no door.
        private bool PlayerPlacedDoor { get { return !string.IsNullOrEmpty(DoorScene.Value); } }
        /// <summary>
        /// An empty DoorScene means the player placed no door, so all three entrance values fall
        /// back to the manifest together.
        /// </summary>
        public string EntranceScene { get { return PlayerPlacedDoor ? DoorScene.Value : Manifest.doorScene; } }
        public string EntrancePosition { get { return PlayerPlacedDoor ? DoorPosition.Value : Manifest.doorPosition; } }
        public float EntranceRotationY { get { return PlayerPlacedDoor ? DoorRotationY.Value : Manifest.doorRotationY; } }

        // The installed region whose scene has this name, or null.
        public static Region ForScene(string sceneName)
        {
            // Load refuses duplicate scene names, so at most one region matches.
            return All.FirstOrDefault(r => r.SceneName == sceneName);
        }

        // Scenes whose props the installed regions borrow.
        public static IEnumerable<string> AllDonorScenes()
        {
            // Distinct keeps a scene borrowed by several regions from showing up more than once.
            return All.SelectMany(r => r.Manifest.DonorScenes(AssetCache.Has)).Distinct();
        }

        // Whether the scene the region takes its environment from is one of the game's scenes.
        public bool CanLoad
        {
            get
            {
                // An empty or missing donor name means the region can't load. Build-settings paths
                // are compared by bare file name.
                return !string.IsNullOrEmpty(Manifest.environmentDonor)
                    && Enumerable.Range(0, SceneManager.sceneCountInBuildSettings)
                        .Any(i => Path.GetFileNameWithoutExtension(SceneUtility.GetScenePathByBuildIndex(i)) == Manifest.environmentDonor);
            }
        }

        public static void LoadAll(ConfigFile config)
        {
            // Searches every subfolder of the plugins folder, so a pack can sit in its own folder.
            var files = Directory.GetFiles(Paths.PluginPath, "*" + MANIFEST_SUFFIX, SearchOption.AllDirectories);
            // Sorting makes the outcome of an ID, scene or area-number clash the same on every
            // run.
            foreach (var path in files.OrderBy(f => Path.GetFileName(f)))
            {
                try
                {
                    // The bundle is the manifest path without its suffix, e.g. "Foo.refs.txt"
                    // pairs with "Foo".
                    var region = Load(path.Substring(0, path.Length - MANIFEST_SUFFIX.Length), config);
                    if (region != null)
                    {
                        All.Add(region);
                    }
                }
                catch (System.Exception e)
                {
                    KitPlugin.Log.LogError("Couldn't load the region at " + path + ": " + e);
                }
            }

            KitPlugin.Log.LogMessage(string.Format("{0} regions installed: {1}",
                All.Count, string.Join(", ", All.Select(r => r.Id).ToArray())));

            // Covers both the packs that returned null and the ones that threw.
            if (files.Length > All.Count)
            {
                PlayerNotice.Add(string.Format("{0} region mods couldn't load.", files.Length - All.Count));
            }

            // A region whose environment scene isn't among the game's scenes is reported to the
            // player instead of being let in.
            foreach (var region in All.Where(r => !r.CanLoad))
            {
                PlayerNotice.Add("'" + region.DisplayName + "' needs a scene the game doesn't have, "
                    + "so it's closed until it's updated.");
            }
        }

        private static Region Load(string bundlePath, ConfigFile config)
        {
            if (!File.Exists(bundlePath))
            {
                KitPlugin.Log.LogError("Region manifest has no bundle beside it: " + bundlePath);
                return null;
            }

            var manifest = RegionManifest.Load(bundlePath + MANIFEST_SUFFIX);
            if (manifest == null)
            {
                return null;
            }

            // Every id has to be unique. Without one, the file name is used.
            var id = string.IsNullOrEmpty(manifest.regionId) ? Path.GetFileName(bundlePath) : manifest.regionId;
            // The first pack with a given ID keeps it, and later ones are dropped.
            if (All.Any(r => r.Id == id))
            {
                KitPlugin.Log.LogError("Two regions use the ID '" + id + "', so " + bundlePath + " is left out.");
                return null;
            }

            var bundle = AssetBundle.LoadFromFile(bundlePath);
            if (bundle == null)
            {
                KitPlugin.Log.LogError("Couldn't load " + bundlePath + ". It must be built with Unity 2020.3.26, "
                    + "and two bundles can't share a build name.");
                return null;
            }

            // The bundle's only scene.
            var scenePaths = bundle.GetAllScenePaths();
            var sceneName = scenePaths.Length > 0 ? Path.GetFileNameWithoutExtension(scenePaths[0]) : null;
            if (sceneName == null || All.Any(r => r.SceneName == sceneName))
            {
                KitPlugin.Log.LogError(bundlePath + " has no scene, or its scene name '" + sceneName
                    + "' is already in use, so it's left out.");
                // The region is dropped, so its bundle and everything loaded from it are released.
                bundle.Unload(true);
                return null;
            }

            var areaId = AreaIdFor(id);
            if (All.Any(r => r.AreaId == areaId))
            {
                KitPlugin.Log.LogError("Region '" + id + "' can't get a unique area number, so it's left out. "
                    + "Changing its ID fixes this.");
                bundle.Unload(true);
                return null;
            }

            var section = "Region " + id;
            return new Region
            {
                Id = id,
                Signature = id + "=" + Hash(File.ReadAllText(bundlePath + MANIFEST_SUFFIX)),
                DisplayName = string.IsNullOrEmpty(manifest.displayName) ? id : manifest.displayName,
                SceneName = sceneName,
                AreaId = areaId,
                Manifest = manifest,
                Bundle = bundle,
                DoorScene = config.Bind<string>(section, "DoorScene", "",
                    "Scene the door to this region lives in. Filled in when you place the door."),
                DoorPosition = config.Bind<string>(section, "DoorPosition", "",
                    "World position of the door (x,y,z). Filled in when you place the door."),
                DoorRotationY = config.Bind<float>(section, "DoorRotationY", 0f,
                    "Which way the door faces (degrees around the vertical axis)."),
                ReturnSpawnIndex = config.Bind<int>(section, "ReturnSpawnIndex", -1,
                    "Spawn index added beside the door for the way back. Filled in automatically."),
            };
        }

        // Stable per region, in a range no shipped area uses. It keys the saves and the overworld
        // connections, so it must never depend on how many regions are installed.
        internal static int AreaIdFor(string id)
        {
            // The result is always 100000 to 999999. For example, a hash of 1234567 gives 1234567
            // % 900000 = 334567, which becomes area 434567.
            return 100000 + (int)(Hash(id) % 900000u);
        }

        // The built-in string hash isn't stable between runs, so this one is.
        internal static uint Hash(string text)
        {
            // This is 32-bit FNV-1a. Each UTF-16 char is folded in, and the multiply wraps around
            // because the code isn't checked.
            uint hash = 2166136261;
            foreach (var c in text)
            {
                hash = (hash ^ c) * 16777619;
            }
            return hash;
        }

        // Makes the game treat the scene as one of its own areas: it's saved by name, shows its own
        // map, and gets its name banner.
        //
        // The splash and map pictures are copied from a regular area.
        public void Register(AreaManager manager)
        {
            // Both the array and the dictionary below get the area, so this check keeps a second
            // call from adding it twice.
            if (manager.Areas.Any(a => a != null && a.ID == AreaId))
            {
                return;   // already registered, e.g. after a reload
            }

            var area = new Area
            {
                ID = AreaId,
                SceneName = SceneName,
                DefaultName = DisplayName,
                // There is no shipped name to borrow.
                NameLocKey = "",
                DescriptionLocKey = "",
            };

            var template = manager.Areas.FirstOrDefault(a => a != null && a.SceneName == SPLASH_SOURCE_SCENE);
            if (template != null)
            {
                foreach (var field in new[] { "m_splashScreenPath", "m_mapScreenPath" })
                {
                    var fd = AccessTools.Field(typeof(Area), field);
                    // These fields are private, so they're copied by reflection.
                    fd.SetValue(area, fd.GetValue(template));
                }
                area.MapResourcesName = template.MapResourcesName;
            }

            // Areas is an array, so it's replaced by a longer copy.
            manager.Areas = manager.Areas.Concat(new[] { area }).ToArray();

            // The manager also holds areas in a private dictionary by ID. Its two-argument Add is
            // found by reflection, because the dictionary's type isn't named here.
            var dictionary = AccessTools.Field(typeof(AreaManager), "m_areas").GetValue(manager);
            dictionary.GetType().GetMethods()
                .First(m => m.Name == "Add" && m.GetParameters().Length == 2)
                .Invoke(dictionary, new object[] { AreaId, area });

            AreaManager.ActiveScenes = AreaManager.ActiveScenes.Concat(new[] { SceneName }).ToArray();

            KitPlugin.Detail(string.Format("Registered region '{0}': scene {1}, area {2}.", Id, SceneName, AreaId));
        }

        // Everything needed to make the freshly-loaded scene play like an ordinary area.
        public void PrepareScene(Scene scene)
        {
            // The shaders have to change before the props appear.
            ShaderSwap.Apply(scene, this);

            var placed = PropDonor.Place(scene, this);
            if (placed < Manifest.props.Count)
            {
                PlayerNotice.Add(string.Format(
                    "'{0}' is missing {1} of its props, perhaps after a game update.",
                    DisplayName, Manifest.props.Count - placed));
            }

            GroundDonor.Apply(scene, this);

            // NameToLayer returns -1 when the layer doesn't exist. In that case the colliders keep
            // their own layers.
            var groundLayer = LayerMask.NameToLayer("LargeEnvironment");
            foreach (var root in scene.GetRootGameObjects())
            {
                if (groundLayer >= 0)
                {
                    // true includes inactive children, so colliders that are switched on later are
                    // moved as well.
                    foreach (var collider in root.GetComponentsInChildren<Collider>(true))
                    {
                        collider.gameObject.layer = groundLayer;
                    }
                }

                if (root.name == "SpawnPointManager")
                {
                    // The spawn points are this object's children; the game's manager is added
                    // here and given them.
                    var spm = root.AddComponent<SpawnPointManager>();
                    var spawns = new Transform[root.transform.childCount];
                    for (int i = 0; i < spawns.Length; i++)
                    {
                        spawns[i] = root.transform.GetChild(i);
                    }
                    spm.SpawnPoints = spawns;
                    // Spawning reads the static Instance, so the new manager replaces whatever was
                    // there.
                    SpawnPointManager.Instance = spm;
                }
            }

            WaterDonor.Place(scene, this);

            // Enemies are placed under these managers, so the managers must exist first.
            var aiManagers = AddAIManagers(scene);
            EnvironmentDonor.Place(scene, Manifest.environmentDonor);
            EnemyDonor.Place(scene, this, aiManagers);

            foreach (var missing in SceneProbe.MissingRequired())
            {
                KitPlugin.Log.LogWarning("Region scene has no " + missing + ".");
            }

            // Reporting only.
            if (KitPlugin.Instance.SelfCheck.Value)
            {
                KitPlugin.Instance.StartCoroutine(RegionChecks.Run(this, scene, placed));
            }
        }

        // Makes enemies work here. They need their manager in the scene and their squads placed
        // somewhere, along with an empty AI preset list.
        private static Transform AddAIManagers(Scene scene)
        {
            var structure = new GameObject("AISquadManagerStructure");
            // Built while inactive, so the components don't wake until the children and
            // PresetSetups are in place.
            structure.SetActive(false);
            SceneManager.MoveGameObjectToScene(structure, scene);
            foreach (var name in new[] { "SquadReserve", "SquadSpawnPoints", "DeadAiContainer" })
            {
                // false keeps each child's local transform at its defaults.
                new GameObject(name).transform.SetParent(structure.transform, false);
            }
            structure.AddComponent<AISquadManager>();
            structure.AddComponent<AISceneManager>().PresetSetups = new List<AIPresetSetup>();
            structure.SetActive(true);
            return structure.transform;
        }
    }
}
