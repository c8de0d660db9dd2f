using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using OutwardConstructionKit.Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace OutwardConstructionKit.Tests
{
    // The kit's statics live as long as the process, as in the game, so the game is booted once and
    // every test runs in this one collection.
    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }

    /// <summary>
    /// Boots the stand-in game with the plugin as the example does, with two more packs beside
    /// the sample: one without its bundle and a copy whose id is taken.
    /// </summary>
    public class GameFixture
    {
        public string Root { get; }
        public string DataPath { get; }
        private readonly StringBuilder m_log = new StringBuilder();

        public GameFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "ock-tests-" + Guid.NewGuid().ToString("N"));
            DataPath = GameHost.Install(Root);
            Application.dataPath = DataPath;
            string plugins = Path.Combine(Root, "BepInEx", "plugins");
            SamplePack.Make(Path.Combine(plugins, "Grove"));
            File.WriteAllText(Path.Combine(plugins, "Broken.refs.txt"), "region | broken | Broken" + Environment.NewLine);
            Directory.CreateDirectory(Path.Combine(plugins, "Twin"));
            File.Copy(Path.Combine(plugins, "Grove", "Grove"), Path.Combine(plugins, "Twin", "Twin"));
            File.Copy(Path.Combine(plugins, "Grove", "Grove.refs.txt"), Path.Combine(plugins, "Twin", "Twin.refs.txt"));
            Console.SetOut(new Tee(Console.Out, m_log));
            Program.Start(Root);
        }

        public string Log
        {
            get { lock (m_log) return m_log.ToString(); }
        }

        public int Count(string text)
        {
            string log = Log;
            int count = 0;
            for (int at = log.IndexOf(text, StringComparison.Ordinal); at >= 0; at = log.IndexOf(text, at + 1, StringComparison.Ordinal))
                count++;
            return count;
        }

        public Character Player => CharacterManager.Instance.GetFirstLocalCharacter();

        /// <summary>
        /// Runs until the scene is loaded and playing, past the loader's "press any key", and until
        /// the kit has built its doors.
        /// </summary>
        public void Arrive(string scene)
        {
            Assert.True(Host.RunUntil(() => SceneManager.GetActiveScene().name == scene
                && NetworkLevelLoader.Instance.IsOverallLoadingDone, 120f), "never arrived in " + scene);
            Press(KeyCode.Space);
            Host.RunFor(1.5f);
        }

        public void Press(params KeyCode[] keys)
        {
            Host.Press(keys);
            Host.Step();
        }

        public IEnumerable<Transform> InScene(string name)
        {
            return SceneManager.GetActiveScene().GetRootGameObjects()
                .SelectMany(r => r.GetComponentsInChildren<Transform>(true)).Where(t => t.name == name);
        }

        // Keeps what the game and the kit print, for the tests to read.
        private class Tee : TextWriter
        {
            private readonly TextWriter m_out;
            private readonly StringBuilder m_copy;

            public Tee(TextWriter output, StringBuilder copy)
            {
                m_out = output;
                m_copy = copy;
            }

            public override Encoding Encoding => m_out.Encoding;

            public override void Write(char value)
            {
                lock (m_copy) m_copy.Append(value);
                m_out.Write(value);
            }

            public override void Write(string value)
            {
                lock (m_copy) m_copy.Append(value);
                m_out.Write(value);
            }
        }
    }

    // The jobs run one after another in a game that goes on, so their tests run in name order.
    public class ByName : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            return testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
        }
    }
}
