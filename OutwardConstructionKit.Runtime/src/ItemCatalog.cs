using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace OutwardConstructionKit.Runtime
{
    /// <summary>
    /// The game's items, listed where the Unity kit reads them: one per line,
    /// "id | type | prefab name | display name". The kit can't reference the game's
    /// types, but it can read a text file.
    /// </summary>
    internal static class ItemCatalog
    {
        private const string FILE_NAME = "OCK_Items.txt";

        internal static string Line(int id, string type, string prefabName, string displayName)
        {
            return string.Format("{0} | {1} | {2} | {3}",
                id, Clean(type), Clean(prefabName), Clean(displayName));
        }

        private static string Clean(string text)
        {
            return (text ?? "").Replace('|', '/').Replace('\n', ' ').Replace('\r', ' ').Trim();
        }

        public static IEnumerator WriteWhenLoaded()
        {
            // Polled each real-time second, so a paused time scale doesn't stall it.
            while (ResourcesPrefabManager.Instance == null
                || !ResourcesPrefabManager.Instance.Loaded
                || LocalizationManager.Instance == null
                || !LocalizationManager.Instance.Loaded)
            {
                yield return new WaitForSecondsRealtime(1f);
            }
            try
            {
                Write();
            }
            catch (Exception error)
            {
                KitPlugin.Log.LogError("Couldn't write the list of items for the Unity kit: " + error);
            }
        }

        private static void Write()
        {
            // ITEM_PREFABS is a private static field, so it is read by reflection.
            var prefabs = (Dictionary<string, Item>)AccessTools.Field(
                typeof(ResourcesPrefabManager), "ITEM_PREFABS").GetValue(null);

            var lines = prefabs.Values
                .Where(Spawnable)
                .OrderBy(i => i.ItemID)
                .Select(i => Line(i.ItemID, i.GetType().Name, i.name, i.Name))
                .ToList();
            // Inserted after sorting, so the header stays first; the count below leaves it out.
            lines.Insert(0, "# The game's items, written by the Construction Kit. "
                + "Don't edit: it's replaced each time the game starts.");

            // Overwrites the file every time it is written.
            File.WriteAllLines(Path.Combine(Paths.BepInExRootPath, FILE_NAME), lines.ToArray());
            KitPlugin.Log.LogMessage(string.Format("Listed {0} items for the Unity kit.", lines.Count - 1));
        }

        /// <summary>
        /// The ITEM_PREFABS registry holds everything the resources manager loaded, skills
        /// and quests among them. Only pickable items are listed, leaving out equipment
        /// bound to one player type.
        /// </summary>
        private static bool Spawnable(Item item)
        {
            if (item == null || item is Skill || item is Quest || !item.IsPickable)
            {
                return false;
            }
            var equipment = item as Equipment;
            // Equipment whose required player type is Human is left out; all other items pass.
            return equipment == null || equipment.RequiredPType != PlayerSystem.PlayerTypes.Human;
        }
    }
}
