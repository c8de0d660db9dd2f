using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OutwardConstructionKit.Runtime
{
    // What a region borrows for its weather, its wind, its sky and the light
    // it stands in: the environment objects a scene holds at its root.
    //
    // Each part is cloned away before the donor scene is emptied, so a region
    // can be given any scene's weather without keeping that scene loaded.
    internal static class EnvironmentDonor
    {
        /// <summary>
        /// The root object under which a scene's environment sits.
        /// </summary>
        public const string ENVIRONMENT = "Environment";

        // The children of Environment that are kept in a template; all others
        // are dropped, except seasons.
        public static readonly string[] KeepChildren =
            { "WindZone", "WorldItems", "Sky Dome Custom", "WeatherEvents" };

        private const string MAIN_CAMERA = "Main Camera";

        // The manifest writes the environment root as "#environment"; the
        // scene holds it as "Environment".
        private static string NameOf(string part) => part == RegionManifest.ENVIRONMENT_KEY ? ENVIRONMENT : part;

        // Templates cloned from each donor scene, one per part found.
        private static readonly Dictionary<string, List<GameObject>> s_templates = new Dictionary<string, List<GameObject>>();

        /// <summary>
        /// This is true only when every part of the donor is in the cache. Harvest then skips the
        /// donor entirely.
        /// </summary>
        private static bool AllCached(string donor) =>
            RegionManifest.EnvironmentParts.All(part => AssetCache.Has(donor, part));

        /// <summary>True when the donor's parts are at hand, whether from the
        /// game's assets or from templates already cloned.</summary>
        public static bool IsReady(string donor) =>
            donor != null &&
            (AllCached(donor) || s_templates.TryGetValue(donor, out var list) &&
                                 list.Count == RegionManifest.EnvironmentParts.Length);

        private static GameObject s_holder;

        private static GameObject Holder()
        {
            if (s_holder == null)
            {
                s_holder = new GameObject("OCK_EnvironmentDonor");
                s_holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_holder);
            }
            return s_holder;
        }

        /// <summary>
        /// Keeps a clone of each part of a scene's environment, so a region
        /// can borrow it after that scene is gone.
        /// </summary>
        public static void Harvest(Scene scene)
        {
            if (AllCached(scene.name))
                return;

            var templates = new List<GameObject>();
            // An earlier entry for this scene is replaced, not added to, and its templates go with it.
            if (s_templates.TryGetValue(scene.name, out var earlier))
                earlier.ForEach(UnityEngine.Object.Destroy);
            s_templates[scene.name] = templates;
            foreach (string part in RegionManifest.EnvironmentParts)
            {
                string name = NameOf(part);
                // Only root objects are searched, and the first one whose name matches is used.
                GameObject original = scene.GetRootGameObjects().FirstOrDefault(root => root.name == name);
                if (original == null)
                {
                    KitPlugin.Log.LogWarning($"{scene.name} has no '{name}' to borrow.");
                    continue;
                }
                templates.Add(MakeTemplate(original, name));
            }
        }

        private static GameObject MakeTemplate(GameObject original, string name)
        {
            var template = UnityEngine.Object.Instantiate(original, Holder().transform);
            template.name = name;
            template.SetActive(true);
            if (name == ENVIRONMENT)
                StripEnvironment(template);
            return template;
        }

        /// <summary>
        /// Drops, from an environment template, every child that isn't kept
        /// or a season, after moving the seasons directly under it, and then
        /// its terrain data.
        /// </summary>
        private static void StripEnvironment(GameObject environment)
        {
            EnvironmentConditions conditions = environment.GetComponent<EnvironmentConditions>();
            // Seasons are brought directly under the root first, so the pass below keeps them even
            // when they sat under a child that gets dropped.
            if (conditions.Seasons != null)
            {
                foreach (Season season in conditions.Seasons)
                {
                    if (season != null && season.gameObject != environment)
                        season.transform.SetParent(environment.transform, false);
                }
            }

            // The loop goes backwards because DestroyImmediate changes the child indices as it
            // runs.
            for (int i = environment.transform.childCount - 1; i >= 0; i--)
            {
                Transform child = environment.transform.GetChild(i);
                if (Array.IndexOf(KeepChildren, child.name) < 0 && child.GetComponent<Season>() == null)
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
            }

            LargeTerrainData originalTerrain = environment.GetComponent<LargeTerrainData>();
            if (originalTerrain != null)
                UnityEngine.Object.DestroyImmediate(originalTerrain);
        }

        /// <summary>
        /// Puts a clone of each donor part into <paramref name="scene"/>, from
        /// the game's own asset when it's cached, else from the templates
        /// harvested earlier.
        /// </summary>
        public static void Place(Scene scene, string donor)
        {
            foreach (string part in RegionManifest.EnvironmentParts)
            {
                string name = NameOf(part);
                GameObject cached = AssetCache.Load(donor, part);
                GameObject template = cached != null
                    ? MakeTemplate(cached, name)
                    : (s_templates.TryGetValue(donor, out var list) ? list.Find(t => t.name == name) : null);
                if (template == null)
                    continue;

                // A copy is instantiated even from a cache-made template. That template sits under
                // the inactive holder, and the copy placed in the scene is what stays.
                var placed = UnityEngine.Object.Instantiate(template);
                placed.name = name;
                SceneManager.MoveGameObjectToScene(placed, scene);

                // A template made from the cache is only needed for this one.
                if (cached != null)
                    UnityEngine.Object.Destroy(template);

                // The placed camera becomes the game's main camera.
                if (name == MAIN_CAMERA)
                    Global.MainCamera = placed.GetComponent<Camera>();
            }
        }
    }
}
