// Makes the extractor's bundle template as its author did in the editor: a prefab holding one of each class the
// builder reads or copies, built as a prefab bundle with the editor stand-in. Usage: TemplateMaker [output file].
using System;
using System.IO;
using UnityEditor;
using UnityEngine;
using UnityEngine.AI;

namespace TemplateMaker
{
    // The template's MonoBehaviour: no fields of its own, so its type is the bare base.
    internal sealed class TemplateScript : MonoBehaviour
    {
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            string output = args.Length > 0 ? args[0] : DefaultOutput();
            using (new EditScope())
            {
                var texture = new Texture2D(4, 4) { name = "ock_texture" };
                var material = new Material(Shader.Find("Standard")) { name = "ock_material" };
                material.SetTexture("_MainTex", texture);
                var mesh = new Mesh { name = "ock_mesh" };
                mesh.vertices = new[] { Vector3.zero, Vector3.up, Vector3.right };
                mesh.triangles = new[] { 0, 1, 2 };
                mesh.RecalculateBounds();
                var layer = new TerrainLayer { name = "ock_layer", diffuseTexture = texture, normalMapTexture = texture };
                var data = new TerrainData { name = "ock_terrain", terrainLayers = new[] { layer } };

                var root = new GameObject("ock_template");
                root.AddComponent<MeshFilter>().sharedMesh = mesh;
                root.AddComponent<MeshRenderer>().sharedMaterial = material;
                root.AddComponent<BoxCollider>();
                root.AddComponent<Camera>();
                root.AddComponent<LODGroup>();
                root.AddComponent<NavMeshAgent>();
                root.AddComponent<CharacterController>();
                root.AddComponent<TemplateScript>();
                var ground = new GameObject("ock_ground");
                ground.transform.SetParent(root.transform, false);
                ground.AddComponent<Terrain>().terrainData = data;
                ground.AddComponent<TerrainCollider>().terrainData = data;

                BuildPipeline.WritePrefabBundle(output, root, "assets/ock/template.prefab");
            }
            Console.WriteLine("Wrote " + output);
            return 0;
        }

        // The extractor's folder, found above wherever this runs from.
        private static string DefaultOutput()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string extractor = Path.Combine(dir.FullName, "OutwardConstructionKit.Extractor");
                if (Directory.Exists(extractor)) return Path.Combine(extractor, "ock_template");
            }
            throw new DirectoryNotFoundException("Give the output file: no OutwardConstructionKit.Extractor above " + AppContext.BaseDirectory);
        }
    }
}
