using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace OutwardConstructionKit.Runtime
{
    /// <summary>
    /// Settles a finished region and checks what a modder can't easily see go
    /// wrong in it: it holds, it stands on solid ground that's textured well
    /// enough to walk on, water makes the splash it looks like, and something
    /// or someone lives here when the map says it does.
    ///
    /// These run while the player is already standing in the region, so it
    /// waits out the world loading before measuring anything.
    /// </summary>
    internal static class RegionChecks
    {
        private const float SETTLE_SECONDS = 8f;

        private const float GROUND_SEARCH_DISTANCE = 5f;

        private const int MAX_LISTED = 10;

        /// <summary>
        /// A player below this height is taken to have left the region.
        /// </summary>
        private const float PARKED_BELOW_HEIGHT = -1000f;

        /// <param name="scene">The region's own scene, whose root objects the checks read.</param>
        public static IEnumerator Run(Region region, Scene scene, int propsPlaced)
        {
            // Polls once per frame until the loader exists and reports overall loading done. A
            // missing loader keeps this coroutine waiting.
            while (NetworkLevelLoader.Instance == null || !NetworkLevelLoader.Instance.IsOverallLoadingDone)
                yield return null;

            // A fixed wait after loading ends, so spawned enemies, props and water have time to
            // reach their resting state before anything is measured.
            yield return new WaitForSeconds(SETTLE_SECONDS);

            Character player = CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;

            // The player may have left the region while it settled.
            if (!scene.isLoaded || (player != null && player.transform.position.y < PARKED_BELOW_HEIGHT))
            {
                // Counts as neither pass nor fail, so no summary line follows.
                KitPlugin.Log.LogMessage($"[CHECK] {region.Id}: skipped, because the player left within {SETTLE_SECONDS} seconds.");
                yield break;
            }

            // Passes are logged as plain messages, failures as errors.
            int passed = 0;
            int failed = 0;
            // The lambda updates the local counters directly, so the summary below counts every
            // check made through it, including the one for an exception.
            System.Action<string, bool, string> check = (name, ok, detail) =>
            {
                if (ok) passed++; else failed++;

                string result = "[CHECK] " + (ok ? "PASS" : "FAIL") + " " + region.Id + ": " + name + ". " + detail;
                if (ok)
                    KitPlugin.Log.LogMessage(result);
                else
                    KitPlugin.Log.LogError(result);
            };

            // The checks share one try, so a throw in any of them skips every check after it. The
            // order therefore decides which checks still run when an earlier one throws.
            try
            {
                GameObject[] roots = scene.GetRootGameObjects();

                CheckBasics(region, propsPlaced, check);
                CheckPlayerFooting(check);
                CheckEnemies(region, roots, check);
                RegionItems.AddChecks(region, check);
                CheckGround(region, roots, check);
                CheckWater(region, roots, check);
                CheckReturnDoors(region, roots, check);
                CheckShaders(roots, check);
            }
            catch (System.Exception exception)
            {
                // The exception is counted as one failure, so the summary's totals still add up.
                check("the checks themselves", false, exception.ToString());
            }

            // A summary line, so it's plain that the checking ran.
            KitPlugin.Log.LogMessage($"[CHECK] {region.Id}: {passed} passed, {failed} failed.");
        }

        // ------------------------------------------------------------------
        // The basics: a region with no spawn points or no environment can't be
        // played in, so each of these keeps that from going unnoticed.
        // ------------------------------------------------------------------
        private static void CheckBasics(Region region, int propsPlaced, System.Action<string, bool, string> check)
        {
            SpawnPointManager points = SpawnPointManager.Instance;
            // A missing manager or a null array counts as zero spawn points, which fails.
            int spawns = points != null && points.SpawnPoints != null ? points.SpawnPoints.Length : 0;
            check("has spawn points", spawns > 0, spawns + " found");

            check("has an environment", EnvironmentConditions.Instance != null, "from " + region.Manifest.environmentDonor);
            check("has a main camera", Global.MainCamera != null, "");

            // Only the counts are compared, not which props were placed.
            check("placed every referenced prop", propsPlaced == region.Manifest.props.Count,
                $"{propsPlaced} of {region.Manifest.props.Count}");
        }

        // ------------------------------------------------------------------
        // The player has to be standing on something below them.
        // ------------------------------------------------------------------
        private static void CheckPlayerFooting(System.Action<string, bool, string> check)
        {
            // With no local player, nothing is logged, neither a pass nor a fail.
            Character player = CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
            if (player == null)
                return;

            // The ray starts one unit above the player's position and reaches 5 units down, so it
            // finds ground from 1 above the feet to 4 below. A player sunk slightly into the
            // ground still registers. Trigger colliders are ignored.
            bool onSomething = Physics.Raycast(player.transform.position + Vector3.up, Vector3.down, GROUND_SEARCH_DISTANCE,
                Global.FullEnvironmentMask, QueryTriggerInteraction.Ignore);

            check("player is standing on something", onSomething, "at " + player.transform.position.ToString());
        }

        // ------------------------------------------------------------------
        // The manifest says which enemies this region should have, so it's
        // checked against what is actually in it.
        // ------------------------------------------------------------------
        private static void CheckEnemies(Region region, GameObject[] roots, System.Action<string, bool, string> check)
        {
            if (region.Manifest.enemies.Count == 0)
                return;

            // Inactive objects are included, and so are dead enemies. Any Character with a
            // CharacterAI counts, so the count must match the manifest exactly: extra enemies fail
            // as much as missing ones.
            System.Collections.Generic.List<Character> enemies = roots
                .SelectMany(r => r.GetComponentsInChildren<Character>(true))
                .Where(c => c.GetComponent<CharacterAI>() != null)
                .ToList();

            check("placed every enemy", enemies.Count == region.Manifest.enemies.Count,
                $"{enemies.Count} of {region.Manifest.enemies.Count}");

            AISquadManager squads = AISquadManager.Instance;
            // Either component above zero passes. A missing squad manager fails.
            check("enemies have a wake distance",
                squads != null && (squads.AIEnableDistances.x > 0f || squads.AIEnableDistances.y > 0f),
                squads != null ? squads.AIEnableDistances.ToString() : "no squad manager");

            int dead = enemies.Count(e => e.IsDead);
            if (dead > 0)
                KitPlugin.Log.LogMessage($"[CHECK] {region.Id}: {dead} enemies are already dead, so their movement can't be checked.");

            // An enemy's agent only has to be on once the enemy is close to the player.
            foreach (Character enemy in enemies.Where(e => !e.IsDead))
            {
                CharacterAI ai = enemy.GetComponent<CharacterAI>();
                NavMeshAgent agent = enemy.GetComponent<NavMeshAgent>();

                // An enemy that isn't close to the player passes whatever state its agent is in.
                check("'" + enemy.name + "' can move",
                    !ai.CloseToPlayer || (agent != null && agent.enabled && agent.isOnNavMesh),
                    $"close to player {ai.CloseToPlayer}, agent {(agent != null && agent.enabled ? "on" : "off")}, on NavMesh {agent != null && agent.isOnNavMesh}, at {enemy.transform.position}");
            }
        }

        // ------------------------------------------------------------------
        // Terrain a player walks on, with all its textures and a collider on
        // the walkable layer.
        // ------------------------------------------------------------------
        private static void CheckGround(Region region, GameObject[] roots, System.Action<string, bool, string> check)
        {
            if (region.Manifest.groundLayers.Count == 0)
                return;

            System.Collections.Generic.List<Terrain> terrains = roots
                .SelectMany(r => r.GetComponentsInChildren<Terrain>(true)).ToList();
            check("has its terrain", terrains.Count > 0, terrains.Count + " found");

            // If the layer name doesn't exist, this is -1, no collider can match it, and every
            // terrain fails the walkable check.
            int walkable = LayerMask.NameToLayer("LargeEnvironment");
            foreach (Terrain terrain in terrains)
            {
                // Checked on the terrain data's layers.
                string[] blank = terrain.terrainData.terrainLayers
                    .Where(l => l == null || l.diffuseTexture == null)
                    .Select(l => l == null ? "(missing)" : l.name)
                    .ToArray();
                // Null entries in the layer array are listed as "(missing)" rather than skipped.
                check("terrain '" + terrain.name + "' has all its textures", blank.Length == 0,
                    blank.Length == 0 ? "" : "blank: " + string.Join(", ", blank));

                TerrainCollider collider = terrain.GetComponent<TerrainCollider>();
                check("terrain '" + terrain.name + "' can be walked on",
                    collider != null && collider.enabled && collider.gameObject.layer == walkable,
                    collider != null ? "layer " + LayerMask.LayerToName(collider.gameObject.layer) : "no collider");
            }
        }

        // ------------------------------------------------------------------
        // Water the manifest asks for: placed, splashing underfoot, drinkable,
        // and of the type asked for.
        // ------------------------------------------------------------------
        private static void CheckWater(Region region, GameObject[] roots, System.Action<string, bool, string> check)
        {
            if (region.Manifest.water.Count == 0)
                return;

            System.Collections.Generic.List<WaterRender> placed = roots
                .SelectMany(r => r.GetComponentsInChildren<WaterRender>(true)).ToList();
            check("placed all its water", placed.Count == region.Manifest.water.Count,
                $"{placed.Count} of {region.Manifest.water.Count}");

            foreach (WaterRender water in placed)
            {
                // The layer is tested as a bit in the mask. For example, layer 4 gives 1 << 4 =
                // 16, and that bit must be set in WaterMask. Only enabled colliders on the water's
                // own object count.
                bool splashes = water.GetComponents<Collider>().Any(c => c.enabled) &&
                                (Global.WaterMask & (1 << water.gameObject.layer)) != 0;
                check($"water at {water.transform.position} splashes underfoot", splashes,
                    "layer " + LayerMask.LayerToName(water.gameObject.layer));
            }

            // Inactive sources count too, and the total must equal the manifest's water count
            // exactly.
            int drinkable = roots.SelectMany(r => r.GetComponentsInChildren<WaterSource>(true)).Count();
            check("every water can be drunk from", drinkable == region.Manifest.water.Count,
                $"{drinkable} of {region.Manifest.water.Count}");

            // Each water type the manifest asks for has to be among the region's water sources.
            foreach (RegionManifest.WaterReference asked in region.Manifest.water
                         .Where(w => !string.IsNullOrEmpty(w.waterType)))
            {
                // This result is the same on every pass of the loop, since it doesn't depend on
                // the entry asked for. Types compare as enum names, ignoring case and the manifest's '#'.
                string[] got = roots.SelectMany(r => r.GetComponentsInChildren<IWaterSource>(true))
                    .Select(w => w.WaterType.ToString()).Distinct().ToArray();
                check("water asking to be " + asked.waterType + " is", got.Any(t => t.Equals(asked.waterType.TrimStart('#'), System.StringComparison.OrdinalIgnoreCase)),
                    string.Join(", ", got));
            }
        }

        // ------------------------------------------------------------------
        // A material whose shader is missing or unsupported draws nothing in the shader's place.
        // Name the material, because the renderer's name alone hides what's at fault.
        // ------------------------------------------------------------------
        private static void CheckShaders(GameObject[] roots, System.Action<string, bool, string> check)
        {
            // A set, so identical renderer and material lines are reported once.
            System.Collections.Generic.HashSet<string> broken = new System.Collections.Generic.HashSet<string>();

            foreach (Renderer renderer in roots.SelectMany(r => r.GetComponentsInChildren<Renderer>(true)))
            {
                foreach (Material material in renderer.sharedMaterials.Where(m => m != null))
                {
                    // Null material slots are skipped. The error shader's name catches materials
                    // whose shader failed to load but still reads as supported.
                    if (material.shader == null || !material.shader.isSupported || material.shader.name == "Hidden/InternalErrorShader")
                        broken.Add($"{renderer.name} ({material.name}: {(material.shader != null ? material.shader.name : "no shader")})");
                }
            }

            // Every broken material decides the result, but at most MAX_LISTED of them are named,
            // to keep the line readable.
            check("every material has a working shader", broken.Count == 0,
                string.Join(", ", broken.Take(MAX_LISTED).ToArray()));
        }

        // ------------------------------------------------------------------
        // A region needs a door leading back out.
        // ------------------------------------------------------------------
        private static void CheckReturnDoors(Region region, GameObject[] roots, System.Action<string, bool, string> check)
        {
            // No return spawn was set up for this region.
            if (region.ReturnSpawnIndex.Value < 0)
            {
                check("has a way back", false, "its entrance door hasn't been placed");
                return;
            }

            // At least one door is expected, even when the manifest lists none.
            int expected = Mathf.Max(1, region.Manifest.returnDoors.Count);
            // Only root objects of the region's own scene with exactly this name count, so a door
            // nested under another object isn't found.
            int placed = roots.Count(r => r.name == "OCK_ReturnDoor");
            check("has a way back", placed == expected, $"{placed} of {expected} return doors");
        }
    }
}
