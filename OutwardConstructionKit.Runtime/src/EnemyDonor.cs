using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace OutwardConstructionKit.Runtime
{
    // Enemies are copied from the scene that first holds them, or from the
    // game's cached asset, and placed into a region as plain bodies.
    //
    // Instantiating the prefab directly keeps every part where it was saved,
    // along with whatever it carries.
    //
    // Each clone also needs a network identity distinct from the donor's, or
    // every enemy of a kind would answer to the first one of it, and its
    // views are handed to the server.
    internal static class EnemyDonor
    {
        // Each enemy in a region gets its own block of view IDs, so no two
        // enemies share a network identity.
        private const int VIEW_ID_BASE = 2110000000;
        /// <summary>
        /// Fifty IDs per enemy. Enemy 1 gets 2110000050 to 2110000099, and enemy 3 starts at
        /// 2110000150. A fifty-first view would fall into the next enemy's block, so PlaceOne
        /// throws instead.
        /// </summary>
        private const int VIEW_IDS_PER_ENEMY = 50;

        /// <summary>
        /// Slot has to stay between 0 and 49. The index counts from 1, so the IDs from VIEW_ID_BASE
        /// to VIEW_ID_BASE + 49 are never handed out by Place.
        /// </summary>
        internal static int ViewId(int enemyIndex, int slot) =>
            VIEW_ID_BASE + enemyIndex * VIEW_IDS_PER_ENEMY + slot;

        private static GameObject s_holder;
        /// <summary>
        /// Keyed by scene and path, so the same path in two donor scenes gives two templates. A key
        /// that is already present is never harvested again.
        /// </summary>
        private static readonly Dictionary<string, GameObject> s_templates = new Dictionary<string, GameObject>();
        private static readonly FieldInfo f_aiStates = AccessTools.Field(typeof(CharacterAI), "m_aiStates");
        private static readonly FieldInfo f_aiStatesRoot = AccessTools.Field(typeof(CharacterAI), "m_aiStatesRoot");

        /// <summary>
        /// The key is scene, a bar, then path. For example, "Town|Enemies/Wolf".
        /// </summary>
        private static string KeyFor(RegionManifest.EnemyReference reference) =>
            reference.scene + "|" + reference.path;

        // How far from a player the game wakes an enemy, read from the scene's
        // own AI squad managers. A region whose donors have none gets the
        // usual distances instead.
        private static Vector2 s_enableDistances = new Vector2(-1, -1);
        /// <summary>
        /// The first value is the wider of the two distances, the second the nearer.
        /// </summary>
        private static readonly Vector2 s_usualEnableDistances = new Vector2(150f, 50f);

        /// <summary>
        /// Stands up a live copy of every enemy any region places here, so the
        /// donor scene that's about to be emptied still has something to show.
        /// Has to be done while those enemies still exist.
        /// </summary>
        public static void Harvest(Scene scene)
        {
            // Only enemies that some region takes from this scene are looked at. The same
            // reference listed by several regions is cloned once, because of the key check below.
            foreach (RegionManifest.EnemyReference reference in Region.All
                         .SelectMany(r => r.Manifest.enemies)
                         .Where(e => e.scene == scene.name))
            {
                if (s_templates.ContainsKey(KeyFor(reference)))
                    continue;

                Transform source = PropDonor.Find(scene, reference.path);
                Character character = source != null ? source.GetComponent<Character>() : null;
                if (character == null)
                {
                    KitLog($"Enemy '{reference.path}' not found in {scene.name}, so it's left out of the region. The game may have changed since this region was exported.", isError: true);
                    continue;
                }

                // The holder is inactive and survives scene loads. Templates under it never wake,
                // even though each is set active itself.
                if (s_holder == null)
                {
                    s_holder = new GameObject("OCK_EnemyDonor");
                    s_holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(s_holder);
                }
                GameObject clone = UnityEngine.Object.Instantiate(source.gameObject, s_holder.transform);
                clone.name = source.name;
                clone.SetActive(true);
                // This has to come before RemoveDonorTies, while the clone's hierarchy still
                // mirrors the original child for child. RestoreAIStates finds objects by sibling
                // index.
                RestoreAIStates(character, clone);
                RemoveDonorTies(clone);
                s_templates[KeyFor(reference)] = clone;
                // This runs only after a clone is made. A scene whose enemies were all found
                // earlier, or none found at all, adds no distances.
                ReadEnableDistances(scene);
                KitLog($"Enemy '{source.name}' cloned from {scene.name}, from {PathOf(source)}.", isError: false);
            }
        }

        private static void ReadEnableDistances(Scene scene)
        {
            AISquadManager squads = scene.GetRootGameObjects()
                .SelectMany(r => r.GetComponentsInChildren<AISquadManager>(true))
                .FirstOrDefault();
            // Vector2.Max takes each component separately, so across several donor scenes the
            // widest distances win. The starting value of (-1, -1) loses to any real reading.
            if (squads != null)
                s_enableDistances = Vector2.Max(s_enableDistances, squads.AIEnableDistances);
        }

        private static string PathOf(Transform t) =>
            t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        /// <summary>
        /// Places a live copy of every enemy the region recorded, under
        /// <paramref name="parent"/>, where the manifest says they stood.
        /// </summary>
        public static void Place(Scene scene, Region region, Transform parent)
        {
            // Enemies are born under an inactive object in the region's own
            // scene, so they can be wired up before they wake.
            var waiting = new GameObject("OCK_EnemiesWaking");
            waiting.SetActive(false);
            SceneManager.MoveGameObjectToScene(waiting, scene);

            // Without distances read from a donor scene, the usual ones apply.
            var manager = parent.GetComponent<AISquadManager>();
            // A reading is used when either component is positive. The usual distances apply only
            // while nothing has been read.
            manager.AIEnableDistances =
                (s_enableDistances.x > 0 || s_enableDistances.y > 0) ? s_enableDistances : s_usualEnableDistances;
            if (region.Manifest.enemies.Count > 0)
                KitLog($"Enemies wake within {manager.AIEnableDistances} of a player.", isError: false);

            // The index rises even for references that are skipped. Every enemy therefore keeps
            // the same view IDs and UIDs whatever happens to the ones before it.
            var enemyIndex = 0;
            foreach (RegionManifest.EnemyReference reference in region.Manifest.enemies)
            {
                enemyIndex++;
                // The game's cached asset is preferred; the clone harvested
                // from the donor scene is used when there is none.
                GameObject cached = AssetCache.Load(reference.scene, reference.path);
                GameObject template = cached != null ? TemplateFromCache(cached) : null;
                // A reference found in neither the cache nor the harvest is skipped without a log
                // entry. Harvest has already logged it as missing.
                if (template == null && !s_templates.TryGetValue(KeyFor(reference), out template))
                    continue;
                try
                {
                    // A failure here is logged and placement moves on, so one bad enemy leaves the
                    // rest of the region in place.
                    PlaceOne(template, reference, region, enemyIndex, waiting.transform, parent);
                }
                catch (Exception ex)
                {
                    KitLog($"Couldn't place enemy '{template.name}': {ex}", isError: true);
                }

                // A template made from the cache is only needed for this one.
                if (cached != null)
                    UnityEngine.Object.Destroy(template);
            }

            // Every enemy has already been reparented out of this holder, so destroying it takes
            // none of them with it.
            UnityEngine.Object.Destroy(waiting);
        }

        // The cached asset is put through the same cleanup as a clone taken
        // from the donor scene.
        private static GameObject TemplateFromCache(GameObject cached)
        {
            if (s_holder == null)
            {
                s_holder = new GameObject("OCK_EnemyDonor");
                s_holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_holder);
            }
            GameObject clone = UnityEngine.Object.Instantiate(cached, s_holder.transform);
            clone.name = cached.name;
            clone.SetActive(true);
            RestoreAIStates(cached.GetComponent<Character>(), clone);
            RemoveDonorTies(clone);
            return clone;
        }

        private static void PlaceOne(GameObject template, RegionManifest.EnemyReference reference, Region region, int index,
            Transform waiting, Transform parent)
        {
            // Born under an inactive parent, so the rest can be wired up
            // before the character wakes.
            GameObject enemy = UnityEngine.Object.Instantiate(template, waiting);
            enemy.name = template.name + "_" + index;

            var character = enemy.GetComponent<Character>();
            string uidSuffix = "_ock_" + region.Id + "_" + index;
            // The UID is made from the region, the template name and the index. For example,
            // region "r1", template "Wolf" and index 2 give "r1_Wolf_ock_r1_2".
            character.SetUID(new UID(region.Id + "_" + template.name + uidSuffix));

            int slot = 0;
            foreach (PhotonView view in enemy.GetComponentsInChildren<PhotonView>(true))
            {
                // Views with ID 0 are left alone and do not use up a slot.
                if (view.viewID == 0)
                    continue;
                if (slot >= VIEW_IDS_PER_ENEMY)
                    throw new InvalidOperationException($"it has more than {VIEW_IDS_PER_ENEMY} network views");
                view.viewID = ViewId(index, slot++);
                // owner 0 is the server
                view.ownerId = 0;
            }

            // Every other UID holder with a UID of its own gets one unique to
            // this enemy, so copies of the same kind don't share them.
            foreach (MonoBehaviour m in enemy.GetComponentsInChildren<MonoBehaviour>(true))
                if (m is IUIDHolder holder && !(m is Character) && !holder.HolderUID.IsNull)
                    holder.SetHolderUID(new UID(holder.HolderUID.Value + uidSuffix));

            // The worldPositionStays argument is false, but the position and rotation are set in
            // world space just below anyway.
            enemy.transform.SetParent(parent, false);
            enemy.transform.position = reference.position;
            enemy.transform.rotation = Quaternion.Euler(0f, reference.rotationY, 0f);

            // A recorded position may sit a little off the floor; a sample
            // puts it on the NavMesh when one is close.
            bool onNavMesh = NavMesh.SamplePosition(reference.position, out NavMeshHit hit, 3f, NavMesh.AllAreas);
            if (onNavMesh)
                enemy.transform.position = hit.position;

            KitLog($"Enemy '{enemy.name}' placed at {enemy.transform.position}, on the NavMesh: {onNavMesh}.", isError: false);
        }

        /// <summary>
        /// Activates, in the clone, the AI root and AI states the original's
        /// character AI refers to.
        /// </summary>
        private static void RestoreAIStates(Character original, GameObject clone)
        {
            CharacterAI originalAI = original.GetComponent<CharacterAI>();
            if (originalAI == null)
                return;

            AIRoot root = f_aiStatesRoot.GetValue(originalAI) as AIRoot;
            if (root != null)
                SetCounterpartActive(original.transform, root.transform, clone.transform);

            AIState[] states = f_aiStates.GetValue(originalAI) as AIState[];
            if (states == null)
                return;

            foreach (AIState state in states)
                if (state != null)
                    SetCounterpartActive(original.transform, state.transform, clone.transform);
        }

        /// <summary>
        /// Activates, in the clone, the object that's <paramref name="target"/>
        /// in the original, by the path it has from there.
        /// </summary>
        private static void SetCounterpartActive(Transform originalRoot, Transform target, Transform cloneRoot)
        {
            List<int> path = new List<int>();
            // The walk goes up from the target and records sibling indices in reverse. A target
            // outside the original's hierarchy reaches null and nothing is changed.
            for (Transform t = target; t != originalRoot; t = t.parent)
            {
                if (t == null)
                    return;
                path.Add(t.GetSiblingIndex());
            }

            var current = cloneRoot;
            for (int i = path.Count - 1; i >= 0; i--)
            {
                // A clone that lacks a child at the same position is left as it is and no
                // exception is thrown.
                if (path[i] >= current.childCount)
                    return;
                current = current.GetChild(path[i]);
            }

            current.gameObject.SetActive(true);
        }

        /// <summary>
        /// Cuts the clone's ties to the donor scene: its AI disablers, its
        /// quest events on death and its squad membership.
        /// </summary>
        private static void RemoveDonorTies(GameObject clone)
        {
            var characterAI = clone.GetComponent<CharacterAI>();
            // Disablers are removed only when the AI instantiates its own. Otherwise the clone
            // keeps the ones it has.
            if (characterAI != null && characterAI.InstantiateCharAIDisable)
                foreach (CharAIDisable disabler in clone.GetComponents<CharAIDisable>())
                    UnityEngine.Object.DestroyImmediate(disabler);

            foreach (QuestEventOnDeath q in clone.GetComponentsInChildren<QuestEventOnDeath>(true))
                UnityEngine.Object.DestroyImmediate(q);
            foreach (AISquadMember s in clone.GetComponentsInChildren<AISquadMember>(true))
                UnityEngine.Object.DestroyImmediate(s);
        }

        private static void KitLog(string message, bool isError)
        {
            if (isError) KitPlugin.Log.LogError(message);
            else         KitPlugin.Detail(message);
        }
    }
}
