/*
 * Plays one session through the shared fixture game, one test per job, and relies on the order
 * ByName gives: tests sort ordinally by name from S00 to S19, and each starts where the one before
 * left the game, scene, player and settings. Most steps press keys or use the nearest door, wait
 * through Arrive or Host.RunUntil, then check the log, the scene or the config file. S05, S07 and
 * S19 instead start the example in a separate dotnet process through RunExample and read its
 * console output, with S05 and S07 sharing one run through a Lazy. AssetCache's private state is
 * read by reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using OutwardConstructionKit.Extractor;
using OutwardConstructionKit.Runtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace OutwardConstructionKit.Tests
{
    /// <summary>
    /// One test a job, played through the example's start as a person or the game would, in the
    /// order a session goes: load, enter the game, place the door, go through it, and so on.
    /// </summary>
    [Collection("Game")]
    [TestCaseOrderer("OutwardConstructionKit.Tests.ByName", "OutwardConstructionKit.Tests")]
    public class JobTests
    {
        private readonly GameFixture m_game;

        public JobTests(GameFixture game)
        {
            m_game = game;
        }

        /// <summary>
        /// Single fails unless exactly one loaded region has the id grove.
        /// </summary>
        private Region Grove => Region.All.Single(r => r.Id == "grove");

        private string BepInExFile(string name) => Path.Combine(m_game.Root, "BepInEx", name);

        // Beside the plugin, as the kit writes them.
        private static string Probes => Path.Combine(Path.GetDirectoryName(typeof(KitPlugin).Assembly.Location), "probes");

        private static T LoadFrom<T>(string file, string path) where T : UnityEngine.Object
        {
            return AssetBundle.LoadFromFile(file).LoadAsset<T>(path);
        }

        [Fact]
        public void S00_Job8_ExtractorRemakesPiecesOfTheLevelsAsBundles()
        {
            var builder = new BundleBuilder(m_game.DataPath);
            Func<string, string> file = name => Path.Combine(m_game.Root, "extracted", name);

            // Rock, built from level3, comes back as a parentless prefab that keeps its level
            // position (5, 0, 5).
            builder.Build("level3", "Props/Rock", file("rock"));
            GameObject rock = LoadFrom<GameObject>(file("rock"), BundleBuilder.PREFAB_PATH);
            Assert.Equal("Rock", rock.name);
            Assert.Null(rock.transform.parent);
            Assert.Equal(new Vector3(5f, 0f, 5f), rock.transform.position);
            // Barrel's reported mesh size and the loaded mesh both have to be non-empty.
            Assert.True(builder.Build("level3", "Props/Barrel", file("barrel")).MeshBytes > 0);
            Assert.True(LoadFrom<GameObject>(file("barrel"), BundleBuilder.PREFAB_PATH).GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);

            builder.BuildScriptHolder("level3", "WaterRender", true, file("water"));
            Assert.NotNull(LoadFrom<GameObject>(file("water"), BundleBuilder.PREFAB_PATH).GetComponent<WaterRender>());
            builder.BuildScriptHolder("level3", "WaterSource", false, file("source"));
            Assert.NotNull(LoadFrom<GameObject>(file("source"), BundleBuilder.PREFAB_PATH).GetComponent<WaterSource>());

            builder.BuildPruned("level3", "Environment", EnvironmentDonor.KeepChildren, "Season", file("environment"));
            string[] kept = LoadFrom<GameObject>(file("environment"), BundleBuilder.PREFAB_PATH).transform
                .Cast<Transform>().Select(t => t.name).ToArray();
            // The pruned Environment has Summer and WindZone directly under it and no
            // TerrainChunks.
            Assert.Contains("Summer", kept);
            Assert.Contains("WindZone", kept);
            Assert.DoesNotContain("TerrainChunks", kept);
            // A holder further down hangs from the root where it stood: the bandit's AI root, 20 m along z.
            builder.BuildPruned("level3", "Enemies", new string[0], "AIRoot", file("airoot"));
            Assert.Equal(new Vector3(0f, 0f, 20f), LoadFrom<GameObject>(file("airoot"), BundleBuilder.PREFAB_PATH).transform.Find("AIRoot").localPosition);

            // Pointer bundles give an asset under POINTER_PATH that carries the name of the game's
            // texture or shader.
            builder.BuildTexturePointer("level3", "tex_ground_sand_d", file("texture"));
            Assert.Equal("tex_ground_sand_d", LoadFrom<Texture2D>(file("texture"), BundleBuilder.POINTER_PATH).name);
            builder.BuildShaderPointer("Custom/Water/CustomWater", file("shader"));
            Assert.Equal("Custom/Water/CustomWater", LoadFrom<Shader>(file("shader"), BundleBuilder.POINTER_PATH).name);
            // A bare file name is written in the working folder.
            builder.BuildShaderPointer("Custom/Water/CustomWater", "ock_bare_pointer");
            // Deleted at once, so nothing stays in the working folder.
            File.Delete("ock_bare_pointer");

            Assert.Empty(builder.MissingClasses("level3", "Enemies/Bandit"));
            // Assert.Superset takes the expected subset first: the candidate paths must include
            // these three, among them the default door model's path.
            Assert.Superset(new System.Collections.Generic.HashSet<string> { "Props/Rock", "Enemies/Bandit", RegionManifest.DefaultDoorModel.path },
                new System.Collections.Generic.HashSet<string>(builder.CandidatePaths("level3")));
        }

        [Fact]
        public void S01_Job1_LoadInstallsPacksAndRefusesBrokenOnes()
        {
            // The fixture's Broken pack, which has no bundle, and Twin, a copy of Grove with the
            // same id, are both refused, leaving grove alone.
            Assert.Equal(new[] { "grove" }, Region.All.Select(r => r.Id));
            Assert.Contains("Region manifest has no bundle beside it", m_game.Log);
            Assert.Contains("Two regions use the ID 'grove'", m_game.Log);
            Assert.Contains("OCK_Grove|CierzoNewTerrain", File.ReadAllText(BepInExFile("OCK_RegionEntrances.txt")));
            // The region's scene is registered with the area manager under the region's AreaId.
            Assert.Equal(Grove.AreaId, AreaManager.Instance.GetAreaFromSceneName("OCK_Grove").ID);
            Assert.Contains("Outward Construction Kit 0.3.1 loaded.", m_game.Log);
        }

        [Fact]
        public void S02_Job7_CacheIsBuiltOnceFromTheGameFiles()
        {
            // The cache was built at start into a single folder.
            string[] folders = Directory.GetDirectories(BepInExFile("OCK_Cache"));
            Assert.Single(folders);
            Assert.True(AssetCache.Has("Monsoon", "Props/Rock") && AssetCache.Has("Monsoon", "#water"));
            Directory.CreateDirectory(BepInExFile("OCK_Cache/outdated"));
            // Counting log lines before and after shows BuildMissing builds nothing when every
            // piece is present, while it still removes the extra folder.
            int builds = m_game.Count("Asset cache: built");
            AssetCache.BuildMissing();
            Assert.Equal(builds, m_game.Count("Asset cache: built"));
            Assert.False(Directory.Exists(BepInExFile("OCK_Cache/outdated")));
        }

        [Fact]
        public void S03_Job12_ItemCatalogListsPickableItems()
        {
            // The catalog file appears some time after start, so the test polls for up to 30 s.
            Assert.True(Host.RunUntil(() => File.Exists(BepInExFile("OCK_Items.txt")), 30f));
            string[] lines = File.ReadAllLines(BepInExFile("OCK_Items.txt"));
            Assert.StartsWith("#", lines[0]);
            Assert.Contains(lines, l => l.StartsWith("4100010"));
            Assert.Contains(lines, l => l.StartsWith("2000010"));
            // These ids must not be listed; line starts are compared, so a longer id beginning
            // with one of them would match too.
            Assert.DoesNotContain(lines, l => l.StartsWith("8100010") || l.StartsWith("7000010") || l.StartsWith("2000020"));
        }

        [Fact]
        public void S04_Job14_SaveInRemovedRegionArrivesAtFirstSpawnPoint()
        {
            // Job 10's probes and job 9's checks come with the level loads from here on.
            KitPlugin.Instance.ProbeScenes.Value = true;
            if (Directory.Exists(Probes)) Directory.Delete(Probes, true);
            KitPlugin.Instance.SelfCheck.Value = true;
            PlayerSaveData save = SaveManager.Instance.CharacterSaves.First().MostRecentInstance.CharSave.PSave;
            // The most recent save is edited to name OCK_Retired, which no loaded pack provides.
            save.AreaName = "OCK_Retired";
            save.Position = new Vector3(40f, 0f, 40f);
            GameHost.Continue();
            m_game.Arrive("CierzoNewTerrain");
            // Instead of the saved spot, the player stands at the first spawn point raised by half
            // a metre.
            Assert.Equal(SpawnPointManager.Instance.SpawnPoints[0].position + Vector3.up * 0.5f, m_game.Player.transform.position);
            Assert.Contains("was saved in OCK_Retired", m_game.Log);
        }

        [Fact]
        public void S06_Job10_ProbesAreWrittenForEachLevel()
        {
            Assert.True(File.Exists(Path.Combine(Probes, "CierzoNewTerrain.txt")));
        }

        [Fact]
        public void S08_Job18_ContentProblemsAreShownOnce()
        {
            // Both refused packs are reported in one notification, exactly once, although several
            // levels have loaded since.
            Assert.Equal(1, m_game.Count("[Notification] Construction Kit: 2 region mods couldn't load."));
        }

        [Fact]
        public void S09_Job2_NextRegionKeyNamesTheRegion()
        {
            // Ctrl+F8 names the region the next placed door leads to.
            m_game.Press(KeyCode.LeftControl, KeyCode.F8);
            Assert.Contains("[Notification] Next door leads to: The Grove", m_game.Log);
        }

        [Fact]
        public void S10_Job3_PlaceDoorKeySavesTheSpotAndBuildsTheDoor()
        {
            int spawns = SpawnPointManager.Instance.SpawnPoints.Length;
            m_game.Press(KeyCode.LeftControl, KeyCode.F10);
            Assert.Equal("CierzoNewTerrain", Grove.DoorScene.Value);
            // The spot is stored as "x,y,z" text in the region's config entries and saved to the
            // plugin's cfg file.
            Assert.Equal("0,0.5,3.6", Grove.DoorPosition.Value);
            Assert.Equal(180f, Grove.DoorRotationY.Value, 3);
            string config = File.ReadAllText(Path.Combine(m_game.Root, "BepInEx", "config", KitPlugin.GUID + ".cfg"));
            Assert.Contains("DoorPosition = 0,0.5,3.6", config);
            // Placing the door adds one spawn point to the entrance scene.
            Assert.Equal(spawns + 1, SpawnPointManager.Instance.SpawnPoints.Length);
            var door = GameObject.Find("OCK_Door_grove");
            Assert.Equal(new Vector3(0f, 0.5f, 3.6f), door.transform.position);
            Assert.Equal(180f, door.transform.rotation.eulerAngles.y, 2);
            // The door's switch leads to the area registered for the region.
            Assert.Equal(Grove.AreaId, (int)door.GetComponentInChildren<InteractionSwitchArea>().Area);
            Assert.Contains("[Notification] Door to The Grove placed.", m_game.Log);
        }

        [Fact]
        public void S11_Job4_DoorLeadsIntoTheRegion()
        {
            // UseNearest must report success; Arrive then waits until OCK_Grove is loaded and
            // playing.
            Assert.True(GameHost.UseNearest());
            m_game.Arrive("OCK_Grove");
            Assert.NotNull(GameObject.Find("OCK_ReturnDoor"));
        }

        [Fact]
        public void S12_Job6_RegionIsFilledFromTheDonors()
        {
            Transform rock = m_game.InScene("Rock").Single();
            // Rock stands at (4, 0, 5) turned 45°, not at the (5, 0, 5) it has in the donor level,
            // so the region's own placement replaces the donor's.
            Assert.Equal(new Vector3(4f, 0f, 5f), rock.position);
            Assert.Equal(45f, rock.rotation.eulerAngles.y, 2);
            Transform barrel = m_game.InScene("Barrel").Single();
            Assert.Equal(1.5f, barrel.localScale.x, 3);
            // The Euler angles are compared through ToString, so only the printed digits have to
            // match.
            Assert.Equal(new Vector3(10f, 20f, 30f).ToString(), barrel.rotation.eulerAngles.ToString());

            TerrainLayer layer = m_game.InScene("Terrain").Single().GetComponent<Terrain>().terrainData.terrainLayers[0];
            Assert.Equal("tex_ground_sand_d", layer.diffuseTexture.name);
            Assert.Equal(LayerMask.NameToLayer("LargeEnvironment"), m_game.InScene("Floor").Single().gameObject.layer);
            // Two spawn points exist while the player is in the region.
            Assert.Equal(2, SpawnPointManager.Instance.SpawnPoints.Length);

            WaterRender water = UnityEngine.Object.FindObjectsOfType<WaterRender>().Single(w => w.gameObject.scene.name == "OCK_Grove");
            Assert.Equal(new Vector3(10f, -0.3f, 10f), water.transform.position);
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<WaterSource>(), s => s.WaterType == WaterType.River);
            Assert.NotNull(AISquadManager.Instance);
            Assert.NotEmpty(m_game.InScene("AudioManager"));
            Assert.NotEmpty(m_game.InScene("Main Camera"));
            // The environment conditions in use belong to the region's scene.
            Assert.Equal("OCK_Grove", EnvironmentConditions.Instance.gameObject.scene.name);

            Character bandit = UnityEngine.Object.FindObjectsOfType<Character>().Single(c => c.gameObject.scene.name == "OCK_Grove" && !c.IsLocalPlayer);
            Assert.Equal(new Vector3(0f, 0f, 15f), bandit.transform.position);
            // The bandit's UID differs from the donor's MonsoonBandit01, so the placed copy
            // doesn't share the donor's identity.
            Assert.NotEqual("MonsoonBandit01", bandit.GetComponent<IUIDHolder>().HolderUID.Value);
            Assert.True(bandit.transform.Find("AIRoot/AIState_Combat").gameObject.activeInHierarchy);
            Assert.Equal("Custom/Water/CustomWater",
                m_game.InScene("Pond").Single().GetComponent<Renderer>().sharedMaterial.shader.name);
        }

        [Fact]
        public void S13_Job9_SelfCheckReportsTheRegion()
        {
            Assert.True(Host.RunUntil(() => m_game.Log.Contains("[CHECK] grove: "), 60f));
            // Nineteen checks pass and exactly one fails, the check that every listed item exists
            // in this game.
            Assert.Contains("[CHECK] grove: 19 passed, 1 failed.", m_game.Log);
            Assert.Contains("[CHECK] FAIL grove: every item exists in this game. 1 unknown", m_game.Log);
        }

        [Fact]
        public void S14_Job7_CacheIsUsedInRegionsAndReleasedOutside()
        {
            // s_open holds the cache bundles that are open; inside the region more than two must
            // be.
            int inRegion = OpenCacheBundles().Count;
            Assert.True(GameHost.UseNearest());
            m_game.Arrive("CierzoNewTerrain");
            // Only the door's model is open again in the entrance scene.
            Assert.True(inRegion > 2);
            // Back in the entrance scene, all but the door model's bundle are released.
            Assert.Single(OpenCacheBundles());
        }

        private static System.Collections.IDictionary OpenCacheBundles()
        {
            // s_open is private and static, so it is read by name through reflection.
            return (System.Collections.IDictionary)typeof(AssetCache)
                .GetField("s_open", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        }

        [Fact]
        public void S15_Job13_RegionItemsArePlacedOnceAndOldOnesRemoved()
        {
            Func<int> waterskins = () => ItemManager.Instance.WorldItems.Values
                .Count(i => i != null && i.ItemID == 4100010 && i.gameObject.scene.name == "OCK_Grove");
            Assert.Contains("asks for item 4999999, which isn't in this game", m_game.Log);
            Assert.True(GameHost.UseNearest());
            m_game.Arrive("OCK_Grove");
            // The region was already entered in S11, yet the item exists once.
            Assert.Equal(1, waterskins());

            // The item's line leaves the manifest: its item goes on the next visit.
            var line = Grove.Manifest.items.Single(i => i.id == 4100010);
            Grove.Manifest.items.Remove(line);
            Assert.True(GameHost.UseNearest());
            m_game.Arrive("CierzoNewTerrain");
            Assert.True(GameHost.UseNearest());
            m_game.Arrive("OCK_Grove");
            // The line is put back before the assertion, so later tests see the full manifest even
            // if the count is wrong.
            Grove.Manifest.items.Add(line);
            Assert.Equal(0, waterskins());
        }

        [Fact]
        public void S16_Job3_PlaceDoorKeyIsRefusedInsideTheRegion()
        {
            m_game.Press(KeyCode.LeftControl, KeyCode.F10);
            // The key is refused while the player stands in the region's own scene.
            Assert.Contains("[Notification] The Grove's door can't go inside The Grove.", m_game.Log);
        }

        [Fact]
        public void S17_Job15_DefeatInRegionShowsTheScreenThenGoesBack()
        {
            m_game.Player.Stats.ReceiveDamage(100000f);
            ProloguePanel panel = null;
            // Waits up to 30 s for a displayed prologue panel, kept in panel for the page turn
            // below.
            Assert.True(Host.RunUntil(() => (panel = Resources.FindObjectsOfTypeAll<ProloguePanel>().FirstOrDefault(p => p.IsDisplayed)) != null, 30f));
            Assert.Contains("[Prologue] You were injured badly", m_game.Log);
            panel.GoToNextPage();
            m_game.Arrive("CierzoNewTerrain");
            // After the page turn the player is back at the entrance and alive.
            Assert.False(m_game.Player.IsDead);
        }

        [Fact]
        public void S18_Job16_CoopGuardKeepsOutPlayersWithoutTheRegion()
        {
            PhotonNetwork.JoinRoom(true);
            // Joining a room publishes this player's regions under ock_regions, which must include
            // Grove's signature.
            Assert.True(CoopGuard.Has(PhotonNetwork.player.CustomProperties["ock_regions"] as string, Grove.Signature));

            // A guest with empty properties doesn't have the region.
            PhotonPlayer guest = PhotonNetwork.AddRemotePlayer("Guest", new ExitGames.Client.Photon.Hashtable());
            m_game.Press(KeyCode.LeftControl, KeyCode.F10);
            Assert.Contains("[Notification] Doors can only be placed when playing alone.", m_game.Log);
            Assert.True(GameHost.UseNearest());
            Host.RunFor(3f);
            // Three seconds after using the door the player is still in the entrance scene.
            Assert.Equal("CierzoNewTerrain", SceneManager.GetActiveScene().name);
            Assert.Contains("Guest can't come to The Grove", m_game.Log);

            PhotonNetwork.RemovePlayer(guest);
            Assert.True(GameHost.UseNearest());
            m_game.Arrive("OCK_Grove");
            // This time the guest joins while the player is already inside.
            guest = PhotonNetwork.AddRemotePlayer("Guest", new ExitGames.Client.Photon.Hashtable());
            Host.RunFor(7f);
            Assert.Contains(guest, PhotonNetwork.otherPlayers);
            Host.RunFor(2f);
            // Still present after 7 s and gone after 9 s, so the guard removes the guest between
            // the two.
            Assert.DoesNotContain(guest, PhotonNetwork.otherPlayers);
            Assert.Contains("Guest doesn't have this version of The Grove", m_game.Log);
            // Leaving the room lets later tests play alone again.
            PhotonNetwork.LeaveRoom();
        }

        // A start of its own, in its own process: an install made anew, settings and a request
        // file written before the plugin wakes, and the console lines given.
        private static string RunExample(string config, string request, string input)
        {
            string root = Path.Combine(Path.GetTempPath(), "ock-run-" + Guid.NewGuid().ToString("N"));
            // Config and request are written before the process starts, so the plugin finds them
            // when it wakes.
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", KitPlugin.GUID + ".cfg"), config);
            if (request != null) File.WriteAllText(Path.Combine(root, "BepInEx", "OCK_AutoTest.txt"), request);
            var start = new ProcessStartInfo("dotnet", "\"" + typeof(Example.Program).Assembly.Location + "\" \"" + root + "\"")
            {
                RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false,
            };
            using (Process game = Process.Start(start))
            {
                // Closing input after writing lets the example see the end of its console lines.
                game.StandardInput.Write(input);
                game.StandardInput.Close();
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe.
                string output = game.StandardOutput.ReadToEnd();
                game.WaitForExit();
                // The root goes first, on a line of its own, so a test can find the install in the
                // returned text.
                return root + Environment.NewLine + output;
            }
        }

        /// <summary>
        /// Lazy runs the example once for S05 and S07; UseCache = false makes it extract the donors
        /// itself, with memory reports and verbose logging on.
        /// </summary>
        private static readonly Lazy<string> s_withoutCache = new Lazy<string>(() =>
            RunExample("[Dev]\nUseCache = false\nMemoryReport = true\nVerboseLog = true\n", null, "continue\nwait 5\nquit\n"));

        [Fact]
        public void S05_Job5_DonorsAreExtractedBeforeTheFirstLevel()
        {
            string log = s_withoutCache.Value;
            Assert.Contains("Donor Monsoon: loaded", log);
            Assert.Contains("Restored ", log);
            int extracted = log.IndexOf("Extraction finished", StringComparison.Ordinal);
            // InRange also needs the line to be present, and it must come before the first load of
            // the entrance scene.
            Assert.InRange(extracted, 0, log.IndexOf("[Loader] CierzoNewTerrain is loaded", StringComparison.Ordinal));
        }

        [Fact]
        public void S07_Job11_MemoryIsReportedDuringExtraction()
        {
            Assert.Contains("Memory, ", s_withoutCache.Value);
            Assert.Contains("Objects added, by type:", s_withoutCache.Value);
        }

        [Fact]
        public void S19_Job17_AutoTestRunsFromARequestFile()
        {
            // An empty config and no console input: the request file alone drives the run.
            string log = RunExample("", "region grove\ntakeitems\ndieinregion\n", "");
            Assert.Contains("FINISHED, closing the game.", log);
            // Travelling home after dying there waits for the new load before calling itself back.
            int back = log.IndexOf("Back in CierzoNewTerrain", StringComparison.Ordinal);
            // The last load of CierzoNewTerrain falls between setting out and the Back message.
            Assert.InRange(log.LastIndexOf("[Loader] CierzoNewTerrain is loaded", StringComparison.Ordinal), log.IndexOf("Travelling to CierzoNewTerrain", StringComparison.Ordinal), back);
            string root = log.Substring(0, log.IndexOf(Environment.NewLine, StringComparison.Ordinal));
            // The run leaves at least one PNG in BepInEx/OCK_AutoTest under that root.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(root, "BepInEx", "OCK_AutoTest"), "*.png"));
        }
    }
}
