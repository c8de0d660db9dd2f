using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OutwardConstructionKit.Runtime
{
    // Items a region places in its scene, and the save data that records which were placed.
    //
    // The record lives in the EnvironmentSave that every scene carries: a set of keys, one per
    // placement, so an item is only placed once.
    internal static class RegionItems
    {
        private const string UID_PREFIX = "ockitem";
        private const string RECORD_PREFIX = "ockitems:";
        private const char SEPARATOR = ',';

        /// <summary>
        /// Keys of the placements already made in the current save's scene.
        /// </summary>
        private static HashSet<string> s_placed = new HashSet<string>();

        // Set when a save's environment is applied, so items are only placed after one was read.
        private static bool s_environmentRead;

        /// <summary>
        /// Reset by each PlaceAll and read later by AddChecks.
        /// </summary>
        private static int s_unknown;

        public static void Patch(Harmony harmony)
        {
            harmony.PatchAll(typeof(ReadSavePatch));
            harmony.PatchAll(typeof(ApplySavePatch));
            harmony.PatchAll(typeof(StartReadingPatch));
            harmony.PatchAll(typeof(WriteSavePatch));
            harmony.PatchAll(typeof(PlacePatch));
            harmony.PatchAll(typeof(RemoveOldPatch));
        }

        // Associates a placement with the item. Keyed on position as well as the prefab, so two
        // copies of one item, or moving the map entry, are tracked separately.
        internal static string Key(string regionId, RegionManifest.ItemReference item)
        {
            // Invariant culture keeps '.' as the decimal mark on every machine. Positions are
            // rounded to three decimals, so spots closer than 0.001 share a key. The "x8" output
            // is eight hex digits, with no ',' or '-', so it fits in both the record and the uid.
            return Region.Hash(string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2:0.###},{3:0.###},{4:0.###}",
                regionId, item.id, item.position.x, item.position.y, item.position.z)).ToString("x8");
        }

        // The stored form is a prefix tag and comma-separated keys; anything else reads as empty.
        internal static HashSet<string> ReadRecord(string saved)
        {
            if (string.IsNullOrEmpty(saved) || !saved.StartsWith(RECORD_PREFIX))
            {
                return new HashSet<string>();
            }
            // RemoveEmptyEntries makes "ockitems:" on its own read as an empty set.
            return new HashSet<string>(saved.Substring(RECORD_PREFIX.Length).Split(new[] { SEPARATOR },
                System.StringSplitOptions.RemoveEmptyEntries));
        }

        internal static string WriteRecord(IEnumerable<string> placed)
        {
            // Ordinal sorting makes the stored text the same for the same set of keys.
            return RECORD_PREFIX + string.Join(SEPARATOR.ToString(), placed.OrderBy(k => k, System.StringComparer.Ordinal).ToArray());
        }

        // The placement a placed item came from, given its uid. Null for any other item.
        internal static string KeyOfUid(string uid)
        {
            if (string.IsNullOrEmpty(uid) || !uid.StartsWith(UID_PREFIX))
            {
                return null;
            }
            // The uid is prefix, key, '-', generated uid, and the key holds no '-'. An empty key
            // (sep equal to the prefix length) gives null.
            var sep = uid.IndexOf('-', UID_PREFIX.Length);
            return sep > UID_PREFIX.Length ? uid.Substring(UID_PREFIX.Length, sep - UID_PREFIX.Length) : null;
        }

        private static void PlaceAll(Region region)
        {
            // A line listed twice at one spot is one placement, so it's placed once.
            var placements = region.Manifest.items.GroupBy(i => Key(region.Id, i)).ToDictionary(g => g.Key, g => g.First());
            // Keys of placements the manifest no longer lists are dropped, so the record only
            // holds current ones.
            s_placed.IntersectWith(placements.Keys);

            s_unknown = 0;
            foreach (var pair in placements.Where(p => !s_placed.Contains(p.Key)))
            {
                var item = pair.Value;
                // Unknown items aren't recorded, so they're tried again on the next load.
                if (ResourcesPrefabManager.Instance.GetItemPrefab(item.id) == null)
                {
                    s_unknown++;
                    KitPlugin.Log.LogError(string.Format("'{0}' asks for item {1}, which isn't in this game, so it's left out.",
                        region.DisplayName, item.id));
                    continue;
                }

                var placed = ItemManager.Instance.GenerateItemNetwork(item.id);
                // The placement key is built into the uid, so KeyOfUid and RemoveOld can trace the
                // item back to it.
                placed.SetHolderUID(new UID(UID_PREFIX + pair.Key + "-" + (string)UID.Generate()));

                placed.transform.SetPositionAndRotation(item.position, Quaternion.Euler(item.rotation));
                placed.SetStuck(true);
                // Recorded only once the item exists and sits in place.
                s_placed.Add(pair.Key);
                KitPlugin.Detail(string.Format("Item {0} ({1}) placed at {2}.", item.id, placed.Name, item.position));
            }

            if (s_unknown > 0)
            {
                PlayerNotice.Add(string.Format("'{0}' is missing {1} of its items, perhaps after a game update.",
                    region.DisplayName, s_unknown));
            }
        }

        // Items from placements the region no longer lists go, while they still lie unowned in
        // the world.
        private static void RemoveOld(Region region)
        {
            var current = new HashSet<string>(region.Manifest.items.Select(i => Key(region.Id, i)));
            // The keys are copied because DestroyItem can change the collection being walked.
            foreach (var uid in ItemManager.Instance.WorldItems.Keys.ToArray())
            {
                var key = KeyOfUid(uid);
                var item = ItemManager.Instance.WorldItems[uid];
                // Items a character owns, or that aren't in the world, are left alone.
                if (key != null && !current.Contains(key) && item.IsInWorld && item.OwnerCharacter == null)
                {
                    ItemManager.Instance.DestroyItem(uid);
                }
            }
        }

        internal static List<Item> InWorld()
        {
            return ItemManager.Instance.WorldItems.Keys.Where(u => KeyOfUid(u) != null)
                .Select(u => ItemManager.Instance.WorldItems[u])
                .Where(i => i != null && i.IsInWorld && !i.IsBeingTaken).ToList();
        }

        internal static void AddChecks(Region region, System.Action<string, bool, string> check)
        {
            if (region.Manifest.items.Count == 0)
            {
                return;
            }

            var mine = InWorld();
            check("every item exists in this game", s_unknown == 0, string.Format("{0} unknown", s_unknown));
            check("no more items are lying here than it places", mine.Count <= region.Manifest.items.Count,
                string.Format("{0} lying here, of {1}", mine.Count, region.Manifest.items.Count));

            check("items lying here can be picked up", mine.All(i => i.IsPickable && i.IsWorldDetectable && i.HasInteractionTrigger),
                string.Join(", ", mine.Select(i => i.Name).ToArray()));
        }

        private static Region RegionHere()
        {
            return Region.ForScene(SceneManager.GetActiveScene().name);
        }

        // Carries the record across when the save is read.
        [HarmonyPatch(typeof(EnvironmentSave), "ProcessDeserialize")]
        private static class ReadSavePatch
        {
            private static void Postfix(EnvironmentSave __instance, object _elementSave)
            {
                // The deserialized copy carries the field, and the record rides in it, so it's
                // copied onto the live instance.
                __instance.DEPRECATED_MapSaveData = ((EnvironmentSave)_elementSave).DEPRECATED_MapSaveData;
            }
        }

        // Applying a save's environment starts a fresh record.
        [HarmonyPatch(typeof(SaveInstance), "ApplyEnvironment")]
        private static class StartReadingPatch
        {
            private static void Prefix()
            {
                // Clearing here keeps one scene's record from leaking into the next.
                s_placed.Clear();
                s_environmentRead = true;
            }
        }

        [HarmonyPatch(typeof(EnvironmentSave), "ApplyData")]
        private static class ApplySavePatch
        {
            private static void Postfix(EnvironmentSave __instance)
            {
                // The record rides in the field whether or not ApplyData applied the rest.
                s_placed = ReadRecord(__instance.DEPRECATED_MapSaveData);
            }
        }

        // Outside a region the field is cleared.
        [HarmonyPatch(typeof(EnvironmentSave), "PrepareSave")]
        private static class WriteSavePatch
        {
            private static void Postfix(EnvironmentSave __instance)
            {
                // Null outside a region, so other scenes' saves don't carry a record.
                __instance.DEPRECATED_MapSaveData = RegionHere() != null ? WriteRecord(s_placed) : null;
            }
        }

        // Places the region's items once a save's environment was read; only the host places them.
        [HarmonyPatch(typeof(NetworkLevelLoader), "MidLoadLevel")]
        private static class PlacePatch
        {
            private static void Postfix()
            {
                // The flag is used up on every load, so a load that read no save places nothing.
                var read = s_environmentRead;
                s_environmentRead = false;

                var region = RegionHere();
                // Only the host or a solo player places the items. Other clients skip this.
                if (!read || region == null || PhotonNetwork.isNonMasterClientInRoom)
                {
                    return;
                }
                try
                {
                    PlaceAll(region);
                }
                catch (System.Exception e)
                {
                    KitPlugin.Log.LogError(string.Format("Couldn't place the items in '{0}': {1}", region.DisplayName, e));
                }
            }
        }

        [HarmonyPatch(typeof(ItemManager), "DoneLoadingLevel")]
        private static class RemoveOldPatch
        {
            private static void Prefix()
            {
                var region = RegionHere();
                // Only the host or a solo player removes items. Other clients skip this.
                if (region == null || PhotonNetwork.isNonMasterClientInRoom)
                {
                    return;
                }
                try
                {
                    RemoveOld(region);
                }
                catch (System.Exception e)
                {
                    KitPlugin.Log.LogError(string.Format("Couldn't tidy up old items in '{0}': {1}", region.DisplayName, e));
                }
            }
        }
    }
}
