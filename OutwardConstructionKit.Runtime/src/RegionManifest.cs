using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;

namespace OutwardConstructionKit.Runtime
{
    // What a saved region contains. The editor writes this file when you export, and the exporter reads it.
    // A line that can't be read is logged with its text.
    //
    // Format, one record per non-empty line, fields separated by '|':
    //
    //     environment | <donor scene>
    //     region      | <id> | <name shown on the "leaving" panel>
    //     door        | <scene> | <path> | <rotation y>
    //     doormodel   | <scene> | <path> | <rot x,y,z> | <scale>
    //     returndoor  | <pos x,y,z> | <rotation y>
    //     game        | <fingerprint of the game this was made against>
    //     shader      | <name> | <bundle base name>
    //     prop        | <scene> | <path> | <pos x,y,z> | <rotation y> | <check> | <scale>    // rotation may be "x,y,z"
    //     item        | <id> | <pos x,y,z> | <rotation y or x,y,z>
    //     enemy       | <scene> | <path> | <pos x,y,z> | <rotation y>
    //     ground      | <scene> | <layer> | <diffuse> | <normal or ->
    //     water       | <scene> | <pos x,y,z> | <size x,y,z> | <rotation y> | [#sea | #river | #basin]
    //
    // '#' lines are comments. Numbers are invariant-culture (dots for decimals, always).
    internal class RegionManifest
    {
        /// <summary>
        /// Used when the manifest has no doormodel line; its position offsets the model half a unit
        /// along x.
        /// </summary>
        public static readonly PropReference DefaultDoorModel = new PropReference
        {
            scene = "Monsoon",
            path = "InnInteractions/Interactions/Room2/mdl_env_buildingDoorInteractibleF",
            rotation = Vector3.zero,
            position = new Vector3(-0.5f, 0, 0),
        };

        // Environment children of a donor scene.
        public static readonly string[] EnvironmentParts = { "AudioManager", ENVIRONMENT_KEY, "Main Camera" };

        // Region fields.
        public string environmentDonor;
        public string regionId;
        public string displayName;
        public string gameFingerprint;
        /// <summary>
        /// Keyed by shader name; a repeated shader line replaces the earlier bundle name.
        /// </summary>
        public readonly Dictionary<string, string> embeddedShaders = new Dictionary<string, string>();
        // Where the door into the region is.
        public string doorScene;
        /// <summary>
        /// Kept as the raw text from the file, not parsed into a vector.
        /// </summary>
        public string doorPosition;
        public float doorRotationY;
        // The door's appearance.
        public PropReference doorModel;
        /// <summary>
        /// A manifest may hold several returndoor lines, each added in file order.
        /// </summary>
        public List<ReturnDoor> returnDoors = new List<ReturnDoor>();
        public List<EnemyReference> enemies = new List<EnemyReference>();
        public List<GroundLayer> groundLayers = new List<GroundLayer>();
        public List<WaterReference> water = new List<WaterReference>();
        public List<ItemReference> items = new List<ItemReference>();
        public List<PropReference> props = new List<PropReference>();

        /// <summary>
        /// Scale defaults to 1 so props read without a scale field keep their exported size.
        /// </summary>
        public class PropReference { public string scene, path, check; public Vector3 position, rotation; public float scale = 1f; }
        public class EnemyReference { public string scene, path; public Vector3 position; public float rotationY; }
        public class GroundLayer { public string scene, layer, diffuse, normal; }
        public class WaterReference { public string scene; public Vector3 position, size; public float rotationY; public string waterType; }
        public class ItemReference { public int id; public Vector3 position, rotation; }
        public class ReturnDoor { public Vector3 position; public float rotationY; }

        /// <summary>
        /// Cache keys begin with '#' so they are kept apart from scene object paths, which are
        /// cached under the same scene.
        /// </summary>
        public const string WATER_KEY = "#water";
        public const string WATER_SOURCE_KEY = "#watersource";
        public const string ENVIRONMENT_KEY = "#environment";
        private const string TEXTURE_KEY_PREFIX = "#texture:";

        public static string TextureKey(string name) { return TEXTURE_KEY_PREFIX + name; }

        public static bool IsTextureKey(string key, out string name)
        {
            // The key is the prefix followed by the texture name, so a key of exactly the prefix
            // gives an empty name.
            var has = key.StartsWith(TEXTURE_KEY_PREFIX);
            name = has ? key.Substring(TEXTURE_KEY_PREFIX.Length) : null;
            return has;
        }

        // The scenes that the required props, enemies, ground and water come from- the environment donor first, then
        // each distinct one of props, enemies, ground and water, in that order.
        //
        // Whatever the isCached func reports as already cached is left out. Without isCached every scene is listed.
        // Empty names and duplicates are dropped while order is kept.
        public IEnumerable<string> DonorScenes(Func<string, string, bool> isCached = null)
        {
            // A null isCached is replaced by one that reports nothing cached, so every referenced
            // scene is listed.
            var cached = isCached ?? ((scene, path) => false);
            return new[] {
                    string.IsNullOrEmpty(environmentDonor) || EnvironmentParts.All(part => cached(environmentDonor, part)) ? new string[0] : new[] { environmentDonor }, // The whole set of pieces, per part.
                    props.Where(p => !cached(p.scene, p.path)).Select(p => p.scene),                                           // The props.
                    enemies.Where(e => !cached(e.scene, e.path)).Select(e => e.scene),                                         // The enemies.
                    groundLayers.Where(g => !cached(g.scene, TextureKey(g.diffuse)) || (g.normal.Length > 0 && !cached(g.scene, TextureKey(g.normal)))).Select(g => g.scene),  // The ground, per texture.
                    water.Where(w => !cached(w.scene, WATER_KEY) || !cached(w.scene, WATER_SOURCE_KEY)).Select(w => w.scene) // The water and its source.
                }.SelectMany(s => s).Where(s => !string.IsNullOrEmpty(s)).Distinct();
        }

        /// <summary>
        /// Returns null when the file is missing; callers must check before use.
        /// </summary>
        public static RegionManifest Load(string path)
        {
            if (!File.Exists(path))
            {
                KitPlugin.Log.LogError($"Region manifest not found: {path}");
                return null;
            }

            // Lines are parsed with invariant culture, so a manifest reads the same on any system
            // locale.
            var manifest = Parse(File.ReadAllLines(path));
            KitPlugin.Detail($"Manifest {Path.GetFileName(path)}: environment from '{manifest.environmentDonor}', {manifest.props.Count} props.");
            // A build mismatch only warns; the manifest is still returned and used.
            manifest.CheckGameBuild();
            return manifest;
        }

        internal static RegionManifest Parse(IEnumerable<string> lines)
        {
            var manifest = new RegionManifest();
            foreach (var raw in lines)
            {
                // Split always yields at least one field, so f[0] is safe even for an empty line;
                // an empty or '#' first field is skipped silently by the last branch.
                var f = raw.Split('|').Select(p => p.Trim()).ToArray();
                Vector3 pos, size, spin, position, rotation;
                float yaw, doorScale = 1f;
                int itemId;
                // Each record needs its exact field count and parseable numbers; a line failing
                // any test falls through to the error log at the end rather than being half-read.
                if (f[0] == "environment" && f.Length == 2) manifest.environmentDonor = f[1];
                else if (f[0] == "region" && f.Length == 3) { manifest.regionId = f[1]; manifest.displayName = f[2]; }
                else if (f[0] == "door" && f.Length == 4 && float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out yaw))
                { manifest.doorScene = f[1]; manifest.doorPosition = f[2]; manifest.doorRotationY = yaw; }
                else if (f[0] == "enemy" && f.Length == 5 && KitPlugin.TryParseVector(f[3], out pos) &&
                         float.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out yaw))
                    manifest.enemies.Add(new EnemyReference { scene = f[1], path = f[2], position = pos, rotationY = yaw });
                else if (f[0] == "returndoor" && f.Length == 3 && KitPlugin.TryParseVector(f[1], out pos) &&
                         float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out yaw))
                    manifest.returnDoors.Add(new ReturnDoor { position = pos, rotationY = yaw });
                else if (f[0] == "ground" && f.Length == 5) manifest.groundLayers.Add(new GroundLayer { scene = f[1], layer = f[2], diffuse = f[3], normal = f[4] == "-" ? "" : f[4] });
                else if (f[0] == "water" && (f.Length == 5 || f.Length == 6) && KitPlugin.TryParseVector(f[2], out pos) &&
                         KitPlugin.TryParseVector(f[3], out size) &&
                         float.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out yaw))
                    manifest.water.Add(new WaterReference { scene = f[1], position = pos, size = size, rotationY = yaw, waterType = f.Length == 6 ? f[5] : null });
                else if (f[0] == "doormodel" && f.Length == 5 && KitPlugin.TryParseVector(f[3], out spin) &&
                         float.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out doorScale) && doorScale > 0)
                    manifest.doorModel = new PropReference { scene = f[1], path = f[2], rotation = spin, scale = doorScale };
                else if (f[0] == "game" && f.Length == 2) manifest.gameFingerprint = f[1];
                else if (f[0] == "shader" && f.Length == 3) manifest.embeddedShaders[f[1]] = f[2];
                // The scale is missing from manifests exported before it was written.
                else if (f[0] == "prop" && f.Length >= 5 && KitPlugin.TryParseVector(f[3], out position) && TryParseRotation(f[4], out rotation) &&
                         (f.Length < 7 || (float.TryParse(f[6], NumberStyles.Float, CultureInfo.InvariantCulture, out doorScale) && doorScale > 0)))
                    manifest.props.Add(new PropReference { scene = f[1], path = f[2], position = position, rotation = rotation, check = f.Length > 5 ? f[5] : null, scale = f.Length > 6 ? doorScale : 1f });
                else if (f[0] == "item" && f.Length == 4 && int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out itemId) && itemId > 0 &&
                         KitPlugin.TryParseVector(f[2], out position) && TryParseRotation(f[3], out rotation))
                    manifest.items.Add(new ItemReference { id = itemId, position = position, rotation = rotation });
                else if (f[0].Length > 0 && !f[0].StartsWith("#")) KitPlugin.Log.LogError($"Can't read manifest line: {raw}");
            }
            // Missing records leave their fields null or their lists empty; no record is required.
            return manifest;
        }

        private void CheckGameBuild()
        {
            var current = GameFingerprint();
            // A missing or "unknown" fingerprint on either side skips the check, so manifests
            // without a game line and installs without globalgamemanagers never warn.
            if (string.IsNullOrEmpty(gameFingerprint) || gameFingerprint == "unknown" || current == "unknown") return;
            if (current != gameFingerprint)
                KitPlugin.Log.LogWarning("This region was made for a different build of the game. If props are missing or wrong, it needs re-exporting.");
        }

        // Identifies the game's data build: a change anywhere in it changes the value.
        public static string GameFingerprint()
        {
            // Hashing the whole file means any change to it, even unrelated, gives a new
            // fingerprint.
            var path = Path.Combine(Application.dataPath, "globalgamemanagers");
            // With no data file to hash, "unknown" is returned, which CheckGameBuild treats as
            // nothing to compare.
            if (!File.Exists(path)) return "unknown";
            using (var sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
        }

        private static bool TryParseRotation(string text, out Vector3 rotation)
        {
            // A three-part vector is tried first; only if that fails is the text read as a single
            // yaw, so "90" becomes (0, 90, 0).
            if (KitPlugin.TryParseVector(text, out rotation)) return true;
            // A rotation used to be one number; keep loading those.
            float yaw;
            // A value that is neither a vector nor a number rejects the whole prop or item line.
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out yaw)) return false;
            rotation = new Vector3(0, yaw, 0);
            return true;
        }
    }
}
