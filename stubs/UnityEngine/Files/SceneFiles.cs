// Stand-in for Unity's scene file loading: the build settings in the data folder's globalgamemanagers, build scene N
// in levelN beside it, and the scenes of loaded asset bundles (their BuildPlayer-<Scene> entries).
using System;
using System.IO;
using System.Linq;
using AssetsTools.NET;

namespace UnityEngine
{
    internal static class SceneFiles
    {
        static SerializedFile s_settingsFile;
        static string[] s_scenePaths = new string[0];

        // Scene paths in build order, from the BuildSettings object; read again when the file changes.
        internal static string[] BuildScenePaths()
        {
            SerializedFile file = SerializedFile.Shared(Path.Combine(Application.dataPath ?? "", "globalgamemanagers"));
            if (file == null) return new string[0];
            if (file == s_settingsFile) return s_scenePaths;
            AssetFileInfo info = file.File.AssetInfos.FirstOrDefault(i => i.TypeId == ClassSchema.BUILD_SETTINGS);
            s_scenePaths = info == null ? new string[0] : file.Value(info)["scenes.Array"].Children.Select(c => c.AsString).ToArray();
            s_settingsFile = file;
            return s_scenePaths;
        }

        internal static bool Names(string scenePath, string nameOrPath)
        {
            return scenePath == nameOrPath || Path.GetFileNameWithoutExtension(scenePath) == nameOrPath;
        }

        internal static string FindScenePath(string nameOrPath)
        {
            return BuildScenePaths().FirstOrDefault(p => Names(p, nameOrPath)) ?? AssetBundle.FindScene(nameOrPath);
        }

        internal static void Populate(string scenePath)
        {
            int index = Array.IndexOf(BuildScenePaths(), scenePath);
            string level = Path.Combine(Application.dataPath ?? "", "level" + index);
            SerializedFile file = index < 0 ? AssetBundle.SceneFile(scenePath)
                : new SerializedFile(File.ReadAllBytes(level), "level" + index, Application.dataPath, null, true);
            if (file == null) throw new FileNotFoundException("No file holds the scene " + scenePath);
            file.LoadScene();
        }
    }
}
