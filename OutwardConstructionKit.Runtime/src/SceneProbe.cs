using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OutwardConstructionKit.Runtime
{
    /// <summary>
    /// Records what the active scene actually contains, the managers a region needs, and what every DontDestroyOnLoad
    /// object looks like, to probes/&lt;scene&gt;.txt in the plugin's folder.
    ///
    /// This is a diagnostic, and only a diagnostic.
    /// </summary>
    internal static class SceneProbe
    {
        private const int MAX_DEPTH = 2;

        /// <summary>
        /// The names of the managers a region can't be played without that currently have no instance.
        /// </summary>
        public static IEnumerable<string> MissingRequired()
        {
            // Only managers whose static Instance field is null, or whose type lacks that field,
            // are named.
            return s_requiredInScene.Where(t => GetInstance(t) == null).Select(t => t.Name);
        }

        // Reflection rather than each manager's own static `Instance`, so a member missing from this build's game
        // assembly reads as absent, and the rest of the managers list is still checked.
        private static Component GetInstance(System.Type type)
        {
            // Only a field named Instance is looked up. A manager exposing Instance as a property
            // reads as missing, and so does a value that isn't a Component.
            FieldInfo field = type.GetField("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            return field != null ? field.GetValue(null) as Component : null;
        }

        /// <summary>The ones left behind, for the check's line to say what's actually wrong.</summary>
        public static IEnumerable<string> MissingManagers()
        {
            return s_managers.Where(t => GetInstance(t) == null).Select(t => t.Name);
        }

        public static void Run(string pluginDir)
        {
            Scene scene = SceneManager.GetActiveScene();
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Scene: " + scene.name + " (build index " + scene.buildIndex + ")");

            sb.AppendLine().AppendLine("== Managers ==");
            foreach (System.Type type in s_managers)
            {
                Component manager = GetInstance(type);
                sb.AppendLine(type.Name + ": " + (manager == null ? "MISSING" : "in scene '" + manager.gameObject.scene.name + "' at " + PathOf(manager.transform)));
            }

            if (SpawnPointManager.Instance != null && SpawnPointManager.Instance.SpawnPoints != null)
                sb.AppendLine().AppendLine("Spawn points: " + SpawnPointManager.Instance.SpawnPoints.Length);

            sb.AppendLine().AppendLine("== Areas ==");
            if (AreaManager.Instance != null)
                foreach (Area a in AreaManager.Instance.Areas.Where(a => a != null))
                    sb.AppendLine(a.ID + " " + a.SceneName + " '" + a.DefaultName + "'");

            sb.AppendLine().AppendLine("== Scene objects ==");
            foreach (GameObject root in scene.GetRootGameObjects())
                Dump(root.transform, 0, sb);

            // DontDestroyOnLoad objects live in a scene of their own, reached through a marker object put there.
            sb.AppendLine().AppendLine("== DontDestroyOnLoad objects ==");
            // There is no direct handle to the DontDestroyOnLoad scene. Moving a fresh object into
            // it and reading that object's scene is what reaches it.
            GameObject marker = new GameObject("OCK_Probe");
            Object.DontDestroyOnLoad(marker);
            Scene persistent = marker.scene;
            foreach (GameObject root in persistent.GetRootGameObjects())
                if (root != marker)
                    Dump(root.transform, MAX_DEPTH, sb);
            // Destroy is deferred to the end of the frame, so the marker lives briefly after this.
            Object.Destroy(marker);

            string dir = System.IO.Path.Combine(pluginDir, "probes");
            Directory.CreateDirectory(dir);

            string file = System.IO.Path.Combine(dir, scene.name + ".txt");
            // One file per scene name, overwritten on each run.
            File.WriteAllText(file, sb.ToString());
            KitPlugin.Log.LogMessage("Scene probe written for " + scene.name + ". Missing managers: " +
                                     string.Join(", ", MissingManagers().ToArray()));
        }

        private static void Dump(Transform t, int depth, StringBuilder sb)
        {
            // Null components, such as those left by missing scripts, are skipped rather than
            // named.
            string components = string.Join(", ", t.GetComponents<Component>()
                .Where(c => c != null && !(c is Transform))
                .Select(c => c.GetType().Name).ToArray());

            // Indented two spaces per level.
            sb.Append(new string(' ', depth * 2)).Append(t.name)
              .Append(t.gameObject.activeSelf ? "" : " (off)");
            if (components.Length > 0) sb.Append("  [").Append(components).Append(']');
            sb.AppendLine();

            // With MAX_DEPTH at 2, scene roots print with their children and grandchildren, three
            // levels in all.
            if (depth >= MAX_DEPTH) return;
            foreach (Transform child in t) Dump(child, depth + 1, sb);
        }

        private static string PathOf(Transform t)
        {
            // Recurses up to the root. For example, a manager on "B" under "A" gives "A/B".
            return t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
        }

        // The managers the probe reports on.
        private static readonly System.Type[] s_managers = new System.Type[]
        {
            typeof(SpawnPointManager), typeof(SceneInteractionManager), typeof(DefeatScenariosManager),
            typeof(EnvironmentConditions), typeof(NetworkEnvironment), typeof(WeatherManager),
            typeof(QuestEventManager), typeof(AISceneManager), typeof(AISquadManager),
            typeof(SceneWind), typeof(TerrainManager), typeof(EnvironmentInteractionsManager),
        };

        private static readonly System.Type[] s_requiredInScene = new System.Type[]
        {
            typeof(SpawnPointManager), typeof(EnvironmentConditions), typeof(AISquadManager), typeof(AISceneManager),
        };
    }
}
