// The start: does BepInEx's and the game's part, and no more. It lays out a stand-in install in the
// folder given, adds the kit's plugin as BepInEx's chainloader would, boots the stand-in game to its
// menu and runs frames, taking console lines in place of a person at the keyboard.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using OutwardConstructionKit.Runtime;
using UnityEngine;

namespace OutwardConstructionKit.Example
{
    public static class Program
    {
        private const string AUTOTEST_FILE = "OCK_AutoTest.txt";
        // The longest an autotest may run on after the input has ended, in game seconds.
        private const float AUTOTEST_LIMIT = 3600f;

        private static bool s_autoTest;

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: OutwardConstructionKit.Example <install folder>");
                return 2;
            }
            Start(args[0]);
            Run(Console.In);
            return 0;
        }

        /// <summary>
        /// The install, BepInEx's paths and the sample pack, then the plugin and the game's boot.
        /// </summary>
        public static void Start(string folder)
        {
            string root = Path.GetFullPath(folder);
            Application.dataPath = GameHost.Install(root);
            Paths.GameRootPath = root;
            Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            Paths.PluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
            Directory.CreateDirectory(Paths.ConfigPath);
            SamplePack.Make(Path.Combine(Paths.PluginPath, "Grove"));

            // Read before the plugin wakes, since the kit deletes the request as it starts.
            s_autoTest = File.Exists(Path.Combine(Paths.BepInExRootPath, AUTOTEST_FILE));
            // BepInEx's chainloader puts every plugin on one object that outlives scene loads,
            // before the game's first scene.
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent<KitPlugin>();
            GameHost.Boot();
        }

        public static void Run(TextReader input)
        {
            string line;
            while (!Host.QuitRequested && (line = input.ReadLine()) != null) Do(line.Trim());
            for (float left = AUTOTEST_LIMIT; s_autoTest && !Host.QuitRequested && left > 0f; left -= Host.FrameTime)
                Host.Step();
        }

        /// <summary>
        /// One line of what the person does.
        /// </summary>
        public static void Do(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            if (words[0] == "continue") GameHost.Continue();
            else if (words[0] == "use")
            {
                if (!GameHost.UseNearest()) Console.WriteLine("Nothing to use nearby.");
            }
            else if (words[0] == "wait" && words.Length == 2 && float.TryParse(words[1],
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float seconds))
                Host.RunFor(seconds);
            else if (words[0] == "quit") Application.Quit();
            else if (TryParseKeys(words[0], out KeyCode[] keys))
            {
                // Held for one frame, as a quick press is.
                Host.Press(keys);
                Host.Step();
            }
            else Console.WriteLine("Unknown line: " + line);
        }

        private static bool TryParseKeys(string text, out KeyCode[] keys)
        {
            keys = text.Split('+').Select(k => Enum.TryParse(k, true, out KeyCode key) ? key : KeyCode.None).ToArray();
            return keys.All(k => k != KeyCode.None);
        }
    }
}
