/*
 * Collect runs for each donor as it loads and records every shader Unity has in memory, keyed by
 * name, keeping the first one seen for each name. Apply walks every renderer in a region's scene
 * and gathers its distinct shared materials. It then points each material at a real shader of the
 * same name, searching the collected table, then Shader.Find, then the asset cache. Materials
 * showing Unity's error shader use the shader name the manifest records for that material.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OutwardConstructionKit.Runtime
{
    // Gives the materials in a region's scene real shaders by name: one collected from the
    // loaded donors, else Shader.Find, else the asset cache.
    internal static class ShaderSwap
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        private const string ERROR_SHADER = "Hidden/InternalErrorShader";

        public static void Collect()
        {
            // FindObjectsOfTypeAll also returns shaders not used by any object in a scene.
            // Collecting once per donor gathers shaders from every donor.
            foreach (Shader shader in Resources.FindObjectsOfTypeAll<Shader>())
            {
                if (!s_shaders.ContainsKey(shader.name)) s_shaders[shader.name] = shader;
            }
        }

        public static void Apply(Scene scene, Region region)
        {
            // A set, so a material shared by many renderers is swapped once.
            var materials = new HashSet<Material>();

            foreach (GameObject root in scene.GetRootGameObjects())
            {
                foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    // sharedMaterials, not .materials: asking for an instance copies the
                    // material.
                    foreach (Material material in renderer.sharedMaterials)
                        if (material != null) materials.Add(material);
                }
            }

            var swapped = new HashSet<string>();
            var missing = new HashSet<string>();

            foreach (Material material in materials)
            {
                string name = material.shader.name;

                // A material whose shader failed to load takes the shader name the manifest
                // gives for it.
                if (name == ERROR_SHADER
                    && !region.Manifest.embeddedShaders.TryGetValue(material.name, out name))
                {
                    continue;
                }

                // Materials using Standard are left as they are.
                if (name == "Standard") continue;

                if (!s_shaders.TryGetValue(name, out Shader replacement))
                {
                    if ((replacement = Shader.Find(name)) == null)
                        if ((replacement = AssetCache.LoadShader(name)) == null)
                        {
                            missing.Add(name);
                            continue;
                        }
                }

                // Assigning a shader resets the render queue to the shader's default, so the
                // material's queue is saved first and put back after.
                int queue = material.renderQueue;
                material.shader = replacement;
                material.renderQueue = queue;
                swapped.Add(name);
            }

            KitPlugin.Detail(
                $"Shader swap: {materials.Count} materials, real shaders found for [{string.Join(", ", swapped.ToArray())}], " +
                $"not found for [{string.Join(", ", missing.ToArray())}]. {s_shaders.Count} shaders collected.");
        }
    }
}
