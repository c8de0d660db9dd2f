/*
 * Sets up the plugin's settings, installs its game patches and links installed regions to the
 * scenes that act as their entrances. When a scene loads, it prepares that scene, adds a return
 * spawn point for each region entered from it, and flags that doors need building. A coroutine
 * polls every half second and builds the doors only once the level loader reports that all loading
 * is done. Two hotkeys choose a region and place its door in front of the player, saving the spot
 * to the config. MissingRegionGuard keeps a file mapping region scenes to their entrances, and
 * uses it to redirect saves whose region is no longer installed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OutwardConstructionKit.Runtime
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class KitPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake, so every patch installed there is grouped
        /// under it.
        /// </summary>
        public const string GUID = "drabevio.outwardconstructionkit";
        public const string NAME = "Outward Construction Kit";
        public const string VERSION = "0.3.1";

        /// <summary>
        /// Both are set at the start of Awake; static helpers such as Detail read them, and Detail
        /// logs nothing while Instance is still null.
        /// </summary>
        internal static KitPlugin Instance;
        internal static ManualLogSource Log;

        internal ConfigEntry<KeyboardShortcut> PlaceDoorKey;
        internal ConfigEntry<KeyboardShortcut> NextRegionKey;
        internal ConfigEntry<bool> ProbeScenes;
        internal ConfigEntry<bool> MemoryReport;
        internal ConfigEntry<bool> SelfCheck;
        internal ConfigEntry<bool> UseCache;
        internal ConfigEntry<bool> VerboseLog;

        /// <summary>
        /// Holds one entrance door per region, so a rebuilt door replaces the old one; return doors
        /// are not tracked here.
        /// </summary>
        private readonly Dictionary<Region, GameObject> m_doors = new Dictionary<Region, GameObject>();
        /// <summary>
        /// Index into Region.All, wrapped with a modulo on every read, so it stays in range if the
        /// number of regions changes.
        /// </summary>
        private int m_selected;
        /// <summary>
        /// Set by every scene load and cleared by the polling coroutine, so several scene loads
        /// before the next poll lead to a single door build.
        /// </summary>
        private bool m_buildPending;

        // Chatter that is only useful while diagnosing something.
        internal static void Detail(string message)
        {
            // Either flag turns this logging on.
            if (Instance != null && (Instance.VerboseLog.Value || Instance.SelfCheck.Value))
            {
                Log.LogMessage(message);
            }
        }

        /// <summary>
        /// Region.LoadAll runs first because Remember and RegisterAll both walk Region.All. The
        /// AreaManager and SceneExtractor patches sit outside any try block, so if either throws,
        /// the rest of Awake does not run.
        /// </summary>
        internal void Awake()
        {
            Instance = this;
            Log = Logger;

            PlaceDoorKey = Config.Bind("Doors", "PlaceDoorKey",
                new KeyboardShortcut(KeyCode.F10, KeyCode.LeftControl),
                "Press this in game to put the selected region's door in front of you (and save the spot).");
            NextRegionKey = Config.Bind("Doors", "NextRegionKey",
                new KeyboardShortcut(KeyCode.F8, KeyCode.LeftControl),
                "Press this in game to choose which region the place-door key applies to.");
            ProbeScenes = Config.Bind("Dev", "ProbeScenes", false,
                "Write what each loaded scene contains to a probes folder beside the plugin.");
            MemoryReport = Config.Bind("Dev", "MemoryReport", false,
                "Behind the first loading screen, log what's holding on to the assets kept from donor " +
                "scenes. Adds many seconds.");
            SelfCheck = Config.Bind("Dev", "SelfCheck", false,
                "After entering a region, log [CHECK] lines saying whether its props, enemies, ground, " +
                "water and doors came out right.");
            VerboseLog = Config.Bind("Dev", "VerboseLog", false,
                "Log routine detail too, such as every prop and door placed. SelfCheck turns this on as well.");
            UseCache = Config.Bind("Dev", "UseCache", true,
                "Load props and enemies from a cache built from your game files, instead of loading the " +
                "scenes they came from.");

            Region.LoadAll(Config);
            // A failed cache build is logged rather than rethrown, so patching and the coroutines
            // below are still set up.
            try { AssetCache.BuildMissing(); }
            catch (Exception e)
            {
                Logger.LogError("Couldn't build the asset cache, so regions will use donor scenes: " + e);
            }

            var harmony = new Harmony(GUID);
            // Registers every region each time an AreaManager wakes.
            harmony.PatchAll(typeof(AreaManagerAwakePatch));
            SceneExtractor.Patch(harmony);
            // Each optional feature is wrapped in its own try block, so one failing to patch
            // leaves the others working.
            try
            {
                // Remember fills the entrance table before the patches that read it are installed.
                MissingRegionGuard.Remember();
                MissingRegionGuard.Patch(harmony);
            }
            catch (Exception e)
            {
                Logger.LogError("Couldn't set up the guard for saves left in removed regions: " + e);
            }
            try { DeathReturn.Patch(harmony); }
            catch (Exception e)
            {
                Logger.LogError("Couldn't set up returning from a defeat in a region: " + e);
            }
            try { CoopGuard.Patch(harmony); }
            catch (Exception e)
            {
                Logger.LogError("Couldn't set up checking that co-op players have the same regions: " + e);
            }
            try { RegionItems.Patch(harmony); }
            catch (Exception e)
            {
                Logger.LogError("Couldn't set up placing items in regions: " + e);
            }

            // Covers the case where an area manager already exists (e.g. hot reload).
            if (AreaManager.Instance != null) RegisterAll(AreaManager.Instance);

            StartCoroutine(ItemCatalog.WriteWhenLoaded());
            SceneManager.sceneLoaded += OnSceneLoaded;
            StartCoroutine(BuildWhenLoaded());
            if (AutoTest.Begin(this)) Logger.LogMessage("[AUTOTEST] Started, from a request file.");
            Logger.LogMessage(NAME + " " + VERSION + " loaded. " + NextRegionKey.Value +
                " chooses a region, and " + PlaceDoorKey.Value + " places its door.");
        }

        internal static void RegisterAll(AreaManager manager)
        {
            foreach (Region region in Region.All) region.Register(manager);
        }

        internal void Update()
        {
            // Both shortcuts are checked every frame, and each acts only on the frame it is
            // pressed.
            if (PlaceDoorKey.Value.IsDown()) PlaceDoorInFrontOfPlayer();
            if (NextRegionKey.Value.IsDown()) SelectNextRegion();
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Returning here also leaves m_buildPending unset, so scenes loaded by extraction
            // never get doors.
            if (SceneExtractor.IsExtracting) return; // extraction run loads scenes on purpose
            Detail("Scene " + scene.name + " loaded, process memory " +
                (SceneExtractor.PrivateMemory() / (1024 * 1024)) + " MB.");
            try
            {
                DeathReturn.OnSceneLoaded(scene.name);
                // A region scene prepares itself; entering any other scene releases the cached
                // assets instead.
                Region region = Region.ForScene(scene.name);
                if (region != null) region.PrepareScene(scene);
                else AssetCache.ReleaseAll();
                // One scene can be the entrance to several regions.
                foreach (Region other in Region.All)
                {
                    // Adds a return spawn for every region whose entrance is this scene, except
                    // the region this scene itself belongs to.
                    if (other.EntranceScene == scene.name && other != region)
                        AddReturnSpawn(other, scene);
                }
            }
            catch (Exception e)
            {
                Logger.LogError("Scene setup failed in " + scene.name + ": " + e);
            }
            // Set even when setup threw, so doors are still attempted for the scene.
            m_buildPending = true;
        }

        private IEnumerator BuildWhenLoaded()
        {
            // The same wait object is reused, so the loop checks twice a second.
            var wait = new WaitForSeconds(0.5f);
            while (true)
            {
                yield return wait;
                // Waits until a scene has loaded and the network level loader exists and reports
                // that all loading is finished.
                if (!m_buildPending || NetworkLevelLoader.Instance == null) continue;
                if (!NetworkLevelLoader.Instance.IsOverallLoadingDone) continue;
                // Cleared before the work runs, so a build that throws is not retried every half
                // second; the next scene load sets the flag again.
                m_buildPending = false;
                try
                {
                    if (ProbeScenes.Value) SceneProbe.Run(Path.GetDirectoryName(Info.Location));
                    BuildDoors();
                    // Clears the redirect flag once the level is ready, so the spawn override in
                    // LoadPositionPatch only affects the load that was redirected.
                    MissingRegionGuard.OnLevelReady();
                    PlayerNotice.ShowPending();
                }
                catch (Exception e)
                {
                    Logger.LogError("Failed to build doors: " + e);
                }
            }
        }

        private void BuildDoors()
        {
            if (AreaManager.Instance == null) return;
            // Within the active scene, a region gets a return door if this is its own scene,
            // otherwise an entrance door if this is its entrance scene.
            string current = SceneManager.GetActiveScene().name;
            foreach (Region region in Region.All)
            {
                if (region.SceneName == current) BuildReturnDoor(region);
                else if (region.EntranceScene == current) BuildDoor(region);
            }
        }

        private void BuildDoor(Region region)
        {
            // Leaves quietly when no position is stored or the stored text doesn't parse.
            if (!TryParseVector(region.EntrancePosition, out Vector3 position)) return;
            // A door with nothing to look like would mark the wrong place and hide what is there.
            if (!region.CanLoad || !EnvironmentDonor.IsReady(region.Manifest.environmentDonor))
            {
                Logger.LogError("Region '" + region.Id + "' couldn't borrow its environment from '" +
                    region.Manifest.environmentDonor + "', so its door is left out.");
                return;
            }
            // BuildDoor runs on every level build and every placement, so any earlier door for
            // this region is destroyed first.
            if (m_doors.TryGetValue(region, out GameObject existing) && existing != null) Destroy(existing);
            // Passes 0 in the argument where return doors pass their spawn index.
            m_doors[region] = KitDoor.Build("OCK_Door_" + region.Id, position,
                Quaternion.Euler(0, region.EntranceRotationY, 0), region.AreaId, 0, DoorModelOf(region));
            Detail("Door to '" + region.DisplayName + "' (area " + region.AreaId + ") placed at " + position + ".");
        }

        private static RegionManifest.PropReference DoorModelOf(Region region)
        {
            // The region's own item when it has one. Older bundles don't, and keep doors as they were.
            return region.Manifest.doorModel ?? RegionManifest.DefaultDoorModel;
        }

        /// <summary>
        /// The return door leads to the entrance scene at ReturnSpawnIndex, the spawn point that
        /// AddReturnSpawn appended there. A negative index means that spawn point was never wired
        /// up.
        /// </summary>
        private void BuildReturnDoor(Region region)
        {
            Area entrance = AreaManager.Instance.GetAreaFromSceneName(region.EntranceScene);
            var manager = SpawnPointManager.Instance;
            if (entrance == null || region.ReturnSpawnIndex.Value < 0 || manager == null ||
                manager.SpawnPoints == null || manager.SpawnPoints.Length == 0)
            {
                Logger.LogWarning("Can't build the return door in '" + region.Id +
                    "': its door hasn't been placed, or this scene has no spawn points.");
                return;
            }

            // A region can mark its own returns.
            if (region.Manifest.returnDoors.Count > 0)
            {
                foreach (RegionManifest.ReturnDoor door in region.Manifest.returnDoors)
                {
                    KitDoor.Build("OCK_ReturnDoor", door.position, Quaternion.Euler(0, door.rotationY, 0),
                        entrance.ID, region.ReturnSpawnIndex.Value, DoorModelOf(region));
                    Detail("Return door to '" + entrance.SceneName + "' placed at " + door.position +
                        ", as the region asks.");
                }
                return;
            }

            // Otherwise the door is placed relative to the first spawn point in this scene.
            Transform spawnPoint = manager.SpawnPoints[0];
            Vector3 toward = spawnPoint.forward;
            toward.y = 0f;
            // The spawn point's forward is flattened to the ground plane. If it points almost
            // straight up or down (horizontal length under 0.1), world forward is used instead;
            // for example, a forward of (0,1,0) flattens to zero and becomes (0,0,1).
            toward = toward.sqrMagnitude < 0.01f ? Vector3.forward : toward.normalized;

            // The door goes 2.5 units ahead of the spawn point. The downward ray starts 2 units
            // above that spot and reaches 4 units below it; with no hit, the door keeps the spawn
            // point's height.
            Vector3 position = spawnPoint.position + toward * 2.5f;
            if (Physics.Raycast(position + Vector3.up * 2f, Vector3.down,
                out RaycastHit hit, 6f, Global.FullEnvironmentMask, QueryTriggerInteraction.Ignore))
            {
                position.y = hit.point.y;
            }
            // Facing -toward turns the door back toward the spawn point.
            KitDoor.Build("OCK_ReturnDoor", position, Quaternion.LookRotation(-toward), entrance.ID,
                region.ReturnSpawnIndex.Value, DoorModelOf(region));
            Detail("Return door to '" + entrance.SceneName + "' placed at " + position + ".");
        }

        /// <summary>
        /// Appends a spawn point to this scene's manager just beyond the region's door, and stores
        /// its index in ReturnSpawnIndex for BuildReturnDoor to use.
        /// </summary>
        private void AddReturnSpawn(Region region, Scene scene)
        {
            if (!TryParseVector(region.EntrancePosition, out Vector3 doorPosition)) return;
            var manager = SpawnPointManager.Instance;
            if (manager == null)
            {
                Logger.LogWarning("No SpawnPointManager in " + scene.name + " yet; the return door can't be wired up.");
                return;
            }

            // With an EntranceRotationY of 90, the spawn point lands 1.5 units along +x from the
            // door.
            Quaternion rotation = Quaternion.Euler(0, region.EntranceRotationY, 0);
            var spawn = new GameObject("OCK_ReturnSpawn_" + region.Id);
            // New objects go into the active scene, so this ties the spawn point to the scene
            // being set up instead.
            SceneManager.MoveGameObjectToScene(spawn, scene);
            // Ahead of the far side of the door, so the player doesn't arrive standing in it.
            spawn.transform.position = doorPosition + rotation * Vector3.forward * 1.5f;
            spawn.transform.rotation = rotation;

            // A null array counts as empty. The new spawn point goes last, so its index equals the
            // old length; with 3 existing spawn points it gets index 3.
            Transform[] existing = manager.SpawnPoints ?? new Transform[0];
            var spawns = new Transform[existing.Length + 1];
            existing.CopyTo(spawns, 0);
            spawns[existing.Length] = spawn.transform;
            manager.SpawnPoints = spawns;

            // The config is written only when the index changes, not on every load.
            if (region.ReturnSpawnIndex.Value != existing.Length)
            {
                region.ReturnSpawnIndex.Value = existing.Length;
                Config.Save();
            }
        }

        /// <summary>
        /// Null when no regions are installed.
        /// </summary>
        private Region SelectedRegion
        {
            get
            {
                if (Region.All.Count == 0) return null;
                return Region.All[m_selected % Region.All.Count];
            }
        }

        private void SelectNextRegion()
        {
            if (Region.All.Count == 0) return;
            // Wraps around: with 3 regions, selection moves from 2 to 0.
            m_selected = (m_selected + 1) % Region.All.Count;
            Notify("Next door leads to: " + SelectedRegion.DisplayName);
        }

        /// <summary>
        /// Does nothing when there is no local character or no character UI.
        /// </summary>
        private static void Notify(string message)
        {
            Character local = CharacterManager.Instance != null
                ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
            if (local != null && local.CharacterUI != null)
            {
                local.CharacterUI.ShowInfoNotification(message);
            }
        }

        /// <summary>
        /// Casts a ray 4 units straight ahead from 1.2 units above the player's feet. It stands the
        /// door against whatever it hits, or 2 units ahead of the player when nothing is hit, then
        /// saves the spot, wires the return spawn and builds the door.
        /// </summary>
        private void PlaceDoorInFrontOfPlayer()
        {
            Region region = SelectedRegion;
            if (region == null)
            {
                Logger.LogWarning("No regions are installed.");
                return;
            }

            Character player = CharacterManager.Instance != null
                ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
            if (player == null)
            {
                Logger.LogWarning("No local character yet; load into the game first.");
                return;
            }
            // Refused whenever any other networked player is present.
            if (PhotonNetwork.otherPlayers.Length > 0)
            {
                Notify("Doors can only be placed when playing alone.");
                return;
            }

            Scene scene = SceneManager.GetActiveScene();
            // A region's door can't be placed inside the region's own scene, since it would lead
            // to the scene it stands in.
            if (scene.name == region.SceneName)
            {
                Notify(region.DisplayName + "'s door can't go inside " + region.DisplayName + ".");
                return;
            }

            Vector3 origin = player.transform.position + Vector3.up * 1.2f;
            Vector3 direction = player.transform.forward;
            // Flattened so the ray, and therefore the door, stay level.
            direction.y = 0f;
            direction.Normalize();

            Vector3 position;
            float yaw;
            if (Physics.Raycast(origin, direction, out RaycastHit hit, 4f, Global.FullEnvironmentMask,
                QueryTriggerInteraction.Ignore))
            {
                // Stand it on whatever is being looked at, just off the surface, facing back
                // at the player the way a door is meant to.
                Vector3 normal = hit.normal;
                normal.y = 0f;
                // Floors and ceilings have almost no horizontal normal, so the door then faces
                // straight back along the view direction.
                if (normal.sqrMagnitude < 0.01f) normal = -direction;
                normal.Normalize();

                // Uses the player's height rather than the hit height, set 0.15 units out from the
                // surface. For example, hitting a wall at x=10 with normal (-1,0,0) puts the door
                // at x=9.85.
                position = new Vector3(hit.point.x, player.transform.position.y, hit.point.z)
                    + normal * 0.15f;
                // The yaw follows the surface normal, so the door faces away from the wall toward
                // the player's side.
                yaw = Quaternion.LookRotation(normal).eulerAngles.y;
            }
            else
            {
                position = player.transform.position + direction * 2f;
                yaw = Quaternion.LookRotation(-direction).eulerAngles.y;
            }

            // The spot is stored in the region's config entries and saved immediately, so the
            // placement survives a restart.
            region.DoorScene.Value = scene.name;
            region.DoorPosition.Value = FormatVector(position);
            region.DoorRotationY.Value = yaw;
            Config.Save();

            // Wires the return spawn in this scene and then builds the door, which replaces any
            // door built earlier for this region.
            AddReturnSpawn(region, scene);
            BuildDoor(region);
            Notify("Door to " + region.DisplayName + " placed.");
        }

        /// <summary>
        /// Expects exactly three comma-separated numbers in the invariant culture; for example,
        /// "1.5, 0,-2" gives (1.5, 0, -2). Empty text, a different number of parts or an unparsable
        /// number all return false with v set to zero.
        /// </summary>
        internal static bool TryParseVector(string s, out Vector3 v)
        {
            v = Vector3.zero;
            if (string.IsNullOrEmpty(s)) return false;
            string[] parts = s.Split(',');
            if (parts.Length != 3) return false;
            var c = System.Globalization.CultureInfo.InvariantCulture;
            if (!float.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Float, c, out float x)) return false;
            if (!float.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float, c, out float y)) return false;
            if (!float.TryParse(parts[2].Trim(), System.Globalization.NumberStyles.Float, c, out float z)) return false;
            v = new Vector3(x, y, z);
            return true;
        }

        /// <summary>
        /// Writes up to three decimals using the invariant culture, so TryParseVector can read the
        /// result back. For example, (1.23456, 0, -2) becomes "1.235,0,-2".
        /// </summary>
        internal static string FormatVector(Vector3 v)
        {
            var c = System.Globalization.CultureInfo.InvariantCulture;
            return v.x.ToString("0.###", c) + "," + v.y.ToString("0.###", c) + "," + v.z.ToString("0.###", c);
        }
    }

    [HarmonyPatch(typeof(AreaManager), "Awake")]
    internal static class AreaManagerAwakePatch
    {
        /// <summary>
        /// Runs after every AreaManager Awake, so regions are registered with each new manager.
        /// </summary>
        internal static void Postfix(AreaManager __instance)
        {
            KitPlugin.RegisterAll(__instance);
        }
    }

    /// <summary>
    /// Saves left in a region that isn't installed any more would still try to load their old
    /// area. This redirects them at load time, from the paths that pick the save they're loaded
    /// out of, without rewriting it: the redirect takes effect when the save is saved again.
    /// </summary>
    internal static class MissingRegionGuard
    {
        /// <summary>
        /// Only scenes with this prefix are treated as region scenes that may have gone missing.
        /// </summary>
        private const string SCENE_PREFIX = "OCK_";
        private const string FILE = "OCK_RegionEntrances.txt";
        private const string FALLBACK_SCENE = "CierzoNewTerrain";
        private const float ARRIVAL_HEIGHT = 0.5f;

        /// <summary>
        /// Maps each region scene to its entrance scene. It is loaded from the file and merged with
        /// the regions installed now.
        /// </summary>
        private static readonly Dictionary<string, string> s_entrances = new Dictionary<string, string>();
        /// <summary>
        /// Set when a save has been redirected, read by LoadPositionPatch and cleared by
        /// OnLevelReady.
        /// </summary>
        private static bool s_arrivingElsewhere;

        public static void OnLevelReady()
        {
            s_arrivingElsewhere = false;
        }

        public static void Patch(Harmony harmony)
        {
            harmony.PatchAll(typeof(ChooseInstancePatch));
            harmony.PatchAll(typeof(CharacterClickedPatch));
            harmony.PatchAll(typeof(LoadPositionPatch));
        }

        /// <summary>
        /// Recorded while the regions still exist, so that retiring one later doesn't strand saves in it.
        /// </summary>
        public static void Remember()
        {
            // Each line has the form "scene|entrance", and lines that don't split into exactly two
            // parts are skipped. File entries are read first so that the installed regions
            // override them, while entries for removed regions are kept.
            if (File.Exists(FilePath))
            {
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    string[] parts = line.Split('|');
                    if (parts.Length == 2) s_entrances[parts[0]] = parts[1];
                }
            }
            foreach (Region region in Region.All.Where(r => !string.IsNullOrEmpty(r.EntranceScene)))
                s_entrances[region.SceneName] = region.EntranceScene;
            // The file is rewritten on every startup with the merged table.
            File.WriteAllLines(FilePath, s_entrances.Select(e => e.Key + "|" + e.Value).ToArray());
        }

        private static string FilePath => Path.Combine(Paths.BepInExRootPath, FILE);

        /// <summary>
        /// Where a save belongs once its own scene no longer exists: the region's recorded entrance
        /// if that is still there, otherwise Cierzo. Null for a scene that still exists.
        /// </summary>
        internal static string Replacement(string scene, IEnumerable<string> installed,
            IDictionary<string, string> entrances)
        {
            // Returns null for an empty scene name, a scene without the prefix, or an installed
            // scene. If OCK_A's recorded entrance is a scene without the prefix, that scene is
            // returned. If the recorded entrance is OCK_B and OCK_B is installed, OCK_B is
            // returned. If OCK_B is not installed, or nothing was recorded for OCK_A, the fallback
            // scene is returned.
            if (string.IsNullOrEmpty(scene) || !scene.StartsWith(SCENE_PREFIX) ||
                installed.Contains(scene)) return null;
            string door = entrances.TryGetValue(scene, out string recorded) ? recorded : null;
            return door != null && !installed.Contains(door) && door.StartsWith(SCENE_PREFIX)
                ? FALLBACK_SCENE : door ?? FALLBACK_SCENE;
        }

        private static void Check(SaveInstance instance)
        {
            // Saves without character or player data are left alone.
            if (instance == null || instance.CharSave == null || instance.CharSave.PSave == null) return;
            var save = instance.CharSave.PSave;
            // Only regions that can load count as installed, so a region that is present but can't
            // load is treated as missing.
            string replacement = Replacement(save.AreaName,
                Region.All.Where(r => r.CanLoad).Select(r => r.SceneName), s_entrances);
            if (replacement == null) return;
            KitPlugin.Log.LogWarning("'" + save.Name + "' was saved in " + save.AreaName +
                ", which isn't installed any more, so they'll arrive in " + replacement + ".");
            // Only the in-memory save is changed, and the flag is raised for LoadPositionPatch.
            save.AreaName = replacement;
            s_arrivingElsewhere = true;
        }

        [HarmonyPatch(typeof(Character), "CheckLoadPosition")]
        private static class LoadPositionPatch
        {
            /// <summary>
            /// Returning false skips the game's own CheckLoadPosition. That only happens for the
            /// local player of a redirected save when the scene has spawn points, and it places
            /// them 0.5 units above the first one.
            /// </summary>
            private static bool Prefix(Character __instance)
            {
                if (!s_arrivingElsewhere || !__instance.IsLocalPlayer) return true;
                var manager = SpawnPointManager.Instance;
                if (manager == null || manager.SpawnPoints == null || manager.SpawnPoints.Length == 0) return true;
                __instance.transform.position = manager.SpawnPoints[0].position + Vector3.up * ARRIVAL_HEIGHT;
                __instance.transform.forward = manager.SpawnPoints[0].forward;
                KitPlugin.Log.LogMessage("Started '" + __instance.Name + "' at " + __instance.transform.position +
                    ", this scene's first spawn point.");
                return false;
            }
        }

        [HarmonyPatch(typeof(CharacterSaveInstanceHolder), "ChooseCharacterSaveInstance")]
        private static class ChooseInstancePatch
        {
            /// <summary>
            /// Checks the save instance just chosen.
            /// </summary>
            private static void Postfix(CharacterSaveInstanceHolder __instance)
            {
                Check(__instance.CurrentSaveInstance);
            }
        }

        [HarmonyPatch(typeof(CharacterSelectionPanel), "OnCharacterClicked",
            new Type[] { typeof(CharacterSaveInstanceHolder) })]
        private static class CharacterClickedPatch
        {
            // Checks the most recent save before the click is handled, so the area is corrected on
            // this path as well.
            private static void Prefix(CharacterSaveInstanceHolder _character)
            {
                if (_character != null) Check(_character.MostRecentInstance);
            }
        }
    }
}
