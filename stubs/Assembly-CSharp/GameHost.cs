// Stand-in for the game's installed files and its launch (host-facing, not the game's API): lays out
// the data folder with the engine stand-in's editor part, boots the game to its menu, and does what a
// player's hands would: Continue, and walking up to an interaction to use it.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEditor;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

public static class GameHost
{
    private const string DATA_FOLDER = "Game_Data";
    private static readonly string[] s_scenes = { "MainMenu_Empty", "LowMemory_TransitionScene", "CierzoNewTerrain", "Monsoon" };

    // ---- Install ----

    // Lays out <root>/Game_Data once; the build settings are written last, so a broken install is redone.
    public static string Install(string root)
    {
        string data = Path.Combine(Path.GetFullPath(root), DATA_FOLDER);
        if (File.Exists(Path.Combine(data, "globalgamemanagers"))) return data;
        string managed = Path.Combine(data, "Managed");
        Directory.CreateDirectory(managed);
        foreach (Assembly assembly in new[] { typeof(GameHost).Assembly, typeof(GameObject).Assembly })
            File.Copy(assembly.Location, Path.Combine(managed, Path.GetFileName(assembly.Location)), true);

        using (new EditScope())
        {
            var kit = new Kit();
            Type[] scripts = typeof(GameHost).Assembly.GetTypes()
                .Where(t => typeof(MonoBehaviour).IsAssignableFrom(t) && !t.IsAbstract).ToArray();
            BuildPipeline.WriteAssetsFile(Path.Combine(data, "sharedassets0.assets"), kit.Shared, scripts);
            BuildPipeline.WriteSceneFile(Path.Combine(data, "level0"), new[] { new GameObject("MainMenu") });
            BuildPipeline.WriteSceneFile(Path.Combine(data, "level1"), new[] { new GameObject("TransitionScreen") });
            BuildPipeline.WriteSceneFile(Path.Combine(data, "level2"), Cierzo(kit));
            BuildPipeline.WriteSceneFile(Path.Combine(data, "level3"), Monsoon(kit), true);
            BuildPipeline.WriteBuildSettings(Path.Combine(data, "globalgamemanagers"),
                s_scenes.Select(s => "Assets/Scenes/" + s + ".unity"));
        }
        return data;
    }

    // The shared assets: ground and prop textures, the game's shaders, materials and meshes. The
    // barrel's mesh is left to its level, which streams it.
    private class Kit
    {
        public readonly Texture2D GrassDiffuse = Texture("tex_ground_grass_d");
        public readonly Texture2D GrassNormal = Texture("tex_ground_grass_n");
        public readonly Texture2D SandDiffuse = Texture("tex_ground_sand_d");
        public readonly Texture2D Stone = Texture("tex_prop_stone_d");
        public readonly Texture2D Ripples = Texture("tex_water_ripples_n");
        public readonly Shader WaterShader = ShaderUtil.CreateShaderAsset("Shader \"Custom/Water/CustomWater\" { }");
        public readonly Shader TerrainShader = ShaderUtil.CreateShaderAsset("Shader \"Nature/Terrain/Standard\" { }");
        public readonly Shader PropShader = ShaderUtil.CreateShaderAsset("Shader \"Custom/Props/Standard\" { }");
        public readonly Material Ground, Prop, Water;
        public readonly Mesh Floor = Box("mdl_floor", 200f, 0f, 200f);
        public readonly Mesh Door = Box("mdl_env_buildingDoorInteractibleF", 1.6f, 2.8f, 0.2f);
        public readonly Mesh Rock = Box("mdl_rock", 1.5f, 1f, 1.2f);
        public readonly Mesh Crate = Box("mdl_crate", 1f, 1f, 1f);
        public readonly Mesh Lamp = Box("mdl_lamp_LOD0", 0.3f, 2.5f, 0.3f);
        public readonly Mesh WallMesh = Box("mdl_wall", 8f, 3f, 0.5f);
        public readonly Mesh WaterPlane = Box("mdl_water_plane", 30f, 0f, 30f);
        public readonly Mesh Barrel = Box("mdl_barrel", 0.8f, 1.1f, 0.8f);

        public Kit()
        {
            Ground = Material("mat_ground", TerrainShader, "_MainTex", GrassDiffuse, "_BumpMap", GrassNormal);
            Ground.SetTexture("_Splat1", SandDiffuse);
            Prop = Material("mat_prop_stone", PropShader, "_MainTex", Stone, null, null);
            Water = Material("mat_water_lake", WaterShader, "_BumpMap", Ripples, null, null);
            Water.renderQueue = 3000;
        }

        public Object[] Shared
        {
            get
            {
                return new Object[] { GrassDiffuse, GrassNormal, SandDiffuse, Stone, Ripples, WaterShader, TerrainShader,
                    PropShader, Ground, Prop, Water, Floor, Door, Rock, Crate, Lamp, WallMesh, WaterPlane };
            }
        }

        private static Texture2D Texture(string name)
        {
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            texture.name = name;
            texture.LoadRawTextureData(Enumerable.Range(0, 64).Select(i => (byte)(name.Length * 17 + i * 5)).ToArray());
            return texture;
        }

        private static Material Material(string name, Shader shader, string slot, Texture texture, string slot2, Texture texture2)
        {
            var material = new Material(shader) { name = name };
            material.SetTexture(slot, texture);
            if (slot2 != null) material.SetTexture(slot2, texture2);
            return material;
        }

        // A box centred on x and z, standing on y = 0; a height of 0 gives a flat plane.
        private static Mesh Box(string name, float x, float y, float z)
        {
            var mesh = new Mesh { name = name };
            x /= 2f;
            z /= 2f;
            mesh.vertices = new[]
            {
                new Vector3(-x, 0, -z), new Vector3(x, 0, -z), new Vector3(x, 0, z), new Vector3(-x, 0, z),
                new Vector3(-x, y, -z), new Vector3(x, y, -z), new Vector3(x, y, z), new Vector3(-x, y, z),
            };
            mesh.normals = mesh.vertices.Select(v => (v - new Vector3(0, y / 2f, 0)).normalized).ToArray();
            mesh.uv = mesh.vertices.Select(v => new Vector2(v.x > 0 ? 1 : 0, v.z > 0 ? 1 : 0)).ToArray();
            mesh.triangles = new[]
            {
                0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7,
            };
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    private static GameObject Make(string name, Transform parent, Vector3 position, params Type[] components)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.localPosition = position;
        foreach (Type type in components) go.AddComponent(type);
        return go;
    }

    private static GameObject Model(string name, Transform parent, Vector3 position, Mesh mesh, Material material, bool collider)
    {
        GameObject go = Make(name, parent, position, typeof(MeshFilter), typeof(MeshRenderer));
        go.GetComponent<MeshFilter>().sharedMesh = mesh;
        go.GetComponent<MeshRenderer>().sharedMaterials = new[] { material };
        if (collider)
        {
            var box = go.AddComponent<BoxCollider>();
            box.size = mesh.bounds.size;
            box.center = mesh.bounds.center;
        }
        return go;
    }

    // A 200 m floor on the ground layer, its top at y = 0.
    private static GameObject Floor(Kit kit)
    {
        GameObject floor = Model("Ground", null, Vector3.zero, kit.Floor, kit.Ground, false);
        floor.layer = LayerMask.NameToLayer("LargeEnvironment");
        var box = floor.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, -0.5f, 0f);
        box.size = new Vector3(200f, 1f, 200f);
        return floor;
    }

    private static GameObject Spawns(params Vector3[] points)
    {
        GameObject root = Make("SpawnPointManager", null, Vector3.zero);
        root.AddComponent<SpawnPointManager>().SpawnPoints = points
            .Select((p, i) => Make("SpawnPoint_" + i, root.transform, p).transform).ToArray();
        return root;
    }

    private static GameObject Environment(params string[] seasons)
    {
        GameObject environment = Make("Environment", null, Vector3.zero, typeof(EnvironmentConditions));
        foreach (string kept in new[] { "WindZone", "WorldItems", "Sky Dome Custom", "WeatherEvents" })
            Make(kept, environment.transform, Vector3.zero);
        Transform holder = Make("Seasons", environment.transform, Vector3.zero).transform;
        environment.GetComponent<EnvironmentConditions>().Seasons = seasons
            .Select(s => Make(s, holder, Vector3.zero, typeof(Season)).GetComponent<Season>()).ToArray();
        return environment;
    }

    // Spawn points, a floor, a wall 4 m ahead of the first spawn point, an environment.
    private static GameObject[] Cierzo(Kit kit)
    {
        GameObject wall = Model("Wall", null, new Vector3(0f, 0f, 4f), kit.WallMesh, kit.Prop, true);
        return new[] { Spawns(Vector3.zero, new Vector3(10f, 0f, -5f)), Floor(kit), wall, Environment("Spring") };
    }

    private static GameObject[] Monsoon(Kit kit)
    {
        Transform room = Make("Room2", Make("Interactions", Make("InnInteractions", null, Vector3.zero).transform,
            Vector3.zero).transform, new Vector3(20f, 0f, 30f)).transform;
        Model("mdl_env_buildingDoorInteractibleF", room, Vector3.zero, kit.Door, kit.Prop, true);

        GameObject props = Make("Props", null, Vector3.zero);
        Model("Rock", props.transform, new Vector3(5f, 0f, 5f), kit.Rock, kit.Prop, true);
        GameObject crate = Model("Crate", props.transform, new Vector3(8f, 0f, 5f), kit.Crate, kit.Prop, true);
        StaticBatchingUtility.Combine(crate);
        GameObject lamp = Make("Lamp", props.transform, new Vector3(11f, 0f, 5f), typeof(LODGroup));
        Model("Lamp_LOD0", lamp.transform, Vector3.zero, kit.Lamp, kit.Prop, false);
        Model("Barrel", props.transform, new Vector3(14f, 0f, 5f), kit.Barrel, kit.Prop, true);

        GameObject enemies = Make("Enemies", null, Vector3.zero);
        GameObject bandit = Make("Bandit", enemies.transform, new Vector3(0f, 0f, 20f), typeof(Character), typeof(CharacterController),
            typeof(CharacterAI), typeof(PhotonView), typeof(QuestEventOnDeath), typeof(AISquadMember), typeof(CharAIDisable), typeof(NavMeshAgent));
        bandit.GetComponent<Character>().Name = "Bandit";
        bandit.GetComponent<Character>().SetUID(new UID("MonsoonBandit01"));
        bandit.GetComponent<PhotonView>().viewID = 1001;
        GameObject ai = Make("AIRoot", bandit.transform, Vector3.zero, typeof(AIRoot));
        ai.SetActive(false);
        AIState[] states = new[] { "Wander", "Combat" }.Select(s => Make("AIState_" + s, ai.transform, Vector3.zero, typeof(AIState)))
            .Select(s => { s.SetActive(false); return s.GetComponent<AIState>(); }).ToArray();
        bandit.GetComponent<CharacterAI>().SetStates(ai.GetComponent<AIRoot>(), states);

        // The lake: its plane on the water layer, and the source whose trigger zones cover it.
        GameObject source = Make("LakeWaterSource", null, new Vector3(0f, 0f, -20f), typeof(WaterSource), typeof(PhotonView),
            typeof(InteractionTriggerBase), typeof(InteractionActivator), typeof(InteractionDrink));
        source.GetComponent<WaterSource>().SetHolderUID(new UID("MonsoonLakeSource01"));
        source.GetComponent<PhotonView>().viewID = 1002;
        source.GetComponent<InteractionActivator>().BasicInteraction = source.GetComponent<InteractionDrink>();
        BoxCollider[] zones = new[] { -7.5f, 7.5f }.Select((x, i) =>
        {
            var zone = Make("Zone_" + i, source.transform, new Vector3(x, 0f, 0f)).AddComponent<BoxCollider>();
            zone.size = new Vector3(15f, 4f, 30f);
            zone.isTrigger = true;
            return zone;
        }).ToArray();
        GameObject lake = Model("LakeWater", null, new Vector3(0f, 0f, -20f), kit.WaterPlane, kit.Water, false);
        lake.layer = LayerMask.NameToLayer("Water");
        lake.AddComponent<WaterRender>().BoundsColliders = zones;

        GameObject environment = Environment("Summer", "Winter");
        environment.AddComponent<LargeTerrainData>();
        Make("TerrainChunks", environment.transform, Vector3.zero);
        Make("Lighting", environment.transform, Vector3.zero);

        GameObject squads = Make("AISquadManagerStructure", null, Vector3.zero);
        squads.AddComponent<AISquadManager>().AIEnableDistances = new Vector2(120f, 40f);

        return new[]
        {
            room.root.gameObject, props, enemies, lake, source, environment, Make("AudioManager", null, Vector3.zero),
            Make("Main Camera", null, new Vector3(0f, 2f, -5f), typeof(Camera)), squads,
            Spawns(new Vector3(0f, 0f, 0f), new Vector3(-10f, 0f, 10f)), Floor(kit),
        };
    }

    // ---- Launch ----

    // The persistent managers, then the menu scene; the plugins are loaded already.
    public static void Boot()
    {
        // What an earlier boot in this process made goes first, as a fresh start of the game would.
        Character player = CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
        if (player != null) Object.DestroyImmediate(player.gameObject);
        foreach (Component earlier in new Component[] { LocalizationManager.Instance, ResourcesPrefabManager.Instance,
            ItemManager.Instance, SaveManager.Instance, CharacterManager.Instance, DefeatScenariosManager.Instance,
            NetworkLevelLoader.Instance, MenuManager.Instance, AreaManager.Instance })
        {
            if (earlier != null) Object.DestroyImmediate(earlier.gameObject);
        }
        PhotonNetwork.LeaveRoom();
        Global.MainCamera = null;
        StartupVideo.StartupVideoWillPlay = false;
        Manager<LocalizationManager>();
        Manager<ResourcesPrefabManager>();
        Manager<ItemManager>();
        Manager<SaveManager>();
        Manager<CharacterManager>();
        Manager<DefeatScenariosManager>();
        Manager<NetworkLevelLoader>();

        var menu = new GameObject("MenuManager");
        menu.SetActive(false);
        GameObject canvas = Make("MasterCanvas", menu.transform, Vector3.zero, typeof(CanvasGroup));
        GameObject main = Make("MainScreen", canvas.transform, Vector3.zero);
        main.SetActive(false);
        GameObject selection = Make("CharacterSelection", main.transform, Vector3.zero, typeof(CharacterSelectionPanel));
        selection.SetActive(false);
        var button = Make("BtnContinue", main.transform, Vector3.zero).AddComponent<UnityEngine.UI.Button>();
        main.AddComponent<MainScreen>().Setup(button, selection.GetComponent<CharacterSelectionPanel>());
        GameObject prologue = Make("ProloguePanel", canvas.transform, Vector3.zero, typeof(ProloguePanel));
        prologue.SetActive(false);
        menu.AddComponent<MenuManager>().Setup(canvas.GetComponent<CanvasGroup>(), main.GetComponent<MainScreen>(),
            prologue.GetComponent<ProloguePanel>());
        Object.DontDestroyOnLoad(menu);
        menu.SetActive(true);

        Manager<AreaManager>();
        SceneManager.LoadScene(s_scenes[0]);
    }

    private static void Manager<T>() where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        Object.DontDestroyOnLoad(go);
        go.AddComponent<T>();
    }

    // Continue on the main menu, then the first character, as a click would; waits for the menu.
    public static void Continue()
    {
        MainScreen menu = null;
        Host.RunUntil(() => (menu = Resources.FindObjectsOfTypeAll<MainScreen>().FirstOrDefault(m => m.gameObject.activeInHierarchy)) != null
            && SaveManager.Instance.SaveRetrieved && menu.ContinueButton.interactable, 60f);
        if (menu == null)
        {
            Debug.LogWarning("[Game] There's no main menu to continue from.");
            return;
        }
        menu.ContinueButton.onClick.Invoke();
        CharacterSaveInstanceHolder first = SaveManager.Instance.CharacterSaves.FirstOrDefault(s => s.MostRecentInstance != null);
        if (first != null) menu.CharacterSelection.OnCharacterClicked(first);
    }

    // Walks the character up to the nearest interaction and uses it; false when there's none.
    public static bool UseNearest()
    {
        Character character = CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
        if (character == null) return false;
        Vector3 from = character.transform.position;
        InteractionTriggerBase nearest = Object.FindObjectsOfType<InteractionTriggerBase>().Where(t => t.isActiveAndEnabled)
            .OrderBy(t => (t.transform.position - from).sqrMagnitude).FirstOrDefault();
        if (nearest == null) return false;

        Vector3 at = nearest.transform.position;
        Vector3 away = from - at;
        away.y = 0f;
        if (away.sqrMagnitude < 0.01f) away = nearest.transform.forward;
        away.y = 0f;
        away = away.sqrMagnitude < 0.01f ? Vector3.forward : away.normalized;
        Vector3 spot = at + away * 0.8f;
        RaycastHit ground;
        spot.y = Physics.Raycast(spot + Vector3.up * 0.5f, Vector3.down, out ground, 4f, Global.FullEnvironmentMask,
            QueryTriggerInteraction.Ignore) ? ground.point.y : at.y - 1f;
        character.Teleport(spot, Quaternion.LookRotation(-away));

        InteractionTriggerBase reached = character.Interactable;
        if (reached == null) return false;
        Debug.Log("[Game] " + character.Name + " uses " + reached.name + ": '" + character.PressText + "'.");
        reached.TryActivateBasicAction(character);
        return true;
    }
}
