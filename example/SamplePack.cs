// The sample region pack, Grove, as a person would export it from the editor: a scene bundle made with
// the stand-in editor and its manifest beside it. It is a user's input, made here at run time.
using System;
using System.IO;
using OutwardConstructionKit.Runtime;
using UnityEditor;
using UnityEngine;

namespace OutwardConstructionKit.Example
{
    public static class SamplePack
    {
        public const string SCENE = "OCK_Grove";

        /// <summary>
        /// Writes the pack into the folder unless it's there already.
        /// </summary>
        public static void Make(string folder)
        {
            string bundle = Path.Combine(folder, "Grove");
            if (File.Exists(bundle)) return;
            Directory.CreateDirectory(folder);
            using (new EditScope())
                BuildPipeline.WriteSceneBundle(bundle, SCENE, Scene());
            File.WriteAllText(bundle + ".refs.txt", Manifest());
        }

        private static GameObject[] Scene()
        {
            var spawns = new GameObject("SpawnPointManager");
            Child("Spawn_0", spawns, new Vector3(0f, 0f, 0f));
            Child("Spawn_1", spawns, new Vector3(3f, 0f, -2f));

            var floor = new GameObject("Floor");
            var box = floor.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, -0.5f, 0f);
            box.size = new Vector3(80f, 1f, 80f);

            // The manifest gives the grass layer the game's own textures.
            var grass = new TerrainLayer { name = "GroveGrass", diffuseTexture = Placeholder("tex_grove_grass") };
            var data = new TerrainData { name = "GroveTerrainData", terrainLayers = new[] { grass } };
            var terrain = new GameObject("Terrain");
            terrain.AddComponent<Terrain>().terrainData = data;
            terrain.AddComponent<TerrainCollider>().terrainData = data;

            // Exported without its shader, which the game has and the manifest names.
            var pond = new GameObject("Pond");
            pond.transform.position = new Vector3(-6f, 0f, 6f);
            pond.AddComponent<MeshFilter>().sharedMesh = new Mesh
            {
                name = "mdl_pond",
                vertices = new[] { new Vector3(-2f, 0f, -2f), new Vector3(2f, 0f, -2f), new Vector3(2f, 0f, 2f), new Vector3(-2f, 0f, 2f) },
                triangles = new[] { 0, 2, 1, 0, 3, 2 },
            };
            pond.AddComponent<MeshRenderer>().sharedMaterials = new[]
            {
                new Material(ShaderUtil.CreateShaderAsset("Shader \"Hidden/InternalErrorShader\" { }")) { name = "GrovePond" }
            };
            return new[] { spawns, floor, terrain, pond };
        }

        private static void Child(string name, GameObject parent, Vector3 position)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = position;
        }

        // Missing art is a blank placeholder.
        private static Texture2D Placeholder(string name)
        {
            return new Texture2D(4, 4) { name = name };
        }

        private static string Manifest()
        {
            return string.Join(Environment.NewLine, new[]
            {
                "# The sample region: a grove that borrows Monsoon's look.",
                // The game build the pack was made against, as the kit reckons it.
                "game | " + RegionManifest.GameFingerprint(),
                "environment | Monsoon",
                "region | grove | The Grove",
                "door | CierzoNewTerrain | -3,0,1 | 90",
                "doormodel | Monsoon | InnInteractions/Interactions/Room2/mdl_env_buildingDoorInteractibleF | 0,0,0 | 1",
                "prop | Monsoon | Props/Rock | 4,0,5 | 45 | Rock:1",
                "prop | Monsoon | Props/Barrel | -4,0,5 | 10,20,30 | | 1.5",
                "enemy | Monsoon | Enemies/Bandit | 0,0,15 | 180",
                "ground | Monsoon | GroveGrass | tex_ground_sand_d | tex_ground_grass_n",
                "water | Monsoon | 10,-0.3,10 | 12,1,12 | 30 | #river",
                "item | 4100010 | 1,0,2 | 0",
                "item | 4999999 | 2,0,2 | 0,90,0",
                "shader | GrovePond | Custom/Water/CustomWater",
            }) + Environment.NewLine;
        }
    }
}
