using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OutwardConstructionKit.Runtime
{
    // The ground a region uses is made of terrain layers whose textures can
    // come from another scene.
    //
    // Textures are taken from the game's cache when there, else kept from the
    // donor scene before it is emptied.
    internal static class GroundDonor
    {
        private static readonly Dictionary<string, Texture2D> s_textures = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Keeps the textures any region's ground layers want from
        /// <paramref name="scene"/>, which the donor scene is about to lose.
        /// </summary>
        public static void Harvest(Scene scene)
        {
            // Each texture name is looked for only once. Names that are already kept, or empty,
            // are not searched again, even for another scene.
            var wanted = new HashSet<string>(Region.All
                .SelectMany(r => r.Manifest.groundLayers)
                .Where(g => g.scene == scene.name)
                .SelectMany(g => new[] { g.diffuse, g.normal })
                .Where(n => !string.IsNullOrEmpty(n) && !s_textures.ContainsKey(n)));
            if (wanted.Count == 0)
                return;

            // Include inactive assets too.
            foreach (Texture2D tex in Resources.FindObjectsOfTypeAll<Texture2D>())
            {
                // The match is by name alone, so any loaded texture with the same name will do,
                // and a later match overwrites an earlier one.
                if (wanted.Contains(tex.name))
                    s_textures[tex.name] = tex;
            }

            foreach (string name in wanted.Where(n => !s_textures.ContainsKey(n)))
                KitPlugin.Log.LogError($"Ground texture '{name}' not found in {scene.name}, so that layer will be blank.");
        }

        /// <summary>
        /// Points <paramref name="scene"/>'s terrain at the layers a region
        /// records, with their own textures.
        /// </summary>
        public static void Apply(Scene scene, Region region)
        {
            foreach (Terrain terrain in scene.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<Terrain>(true)))
            {
                // Every slot keeps its place; empty ones stay empty.
                var layers = terrain.terrainData.terrainLayers
                    .Select(l => l == null ? null : WithTextures(l, region))
                    .ToArray();

                // The array is assigned again because changing the elements alone would not be
                // applied. The base map is then marked for rebuilding so the terrain shows the new
                // textures.
                terrain.terrainData.terrainLayers = layers;
                terrain.terrainData.SetBaseMapDirty();
                terrain.Flush();
            }
        }

        /// <summary>
        /// A layer with the textures a region gives it, or the layer itself
        /// when it gives none. A copy, because the asset is shared.
        /// </summary>
        private static TerrainLayer WithTextures(TerrainLayer layer, Region region)
        {
            RegionManifest.GroundLayer given = region.Manifest.groundLayers
                .FirstOrDefault(g => g.layer == layer.name);
            if (given == null)
                return layer;

            TerrainLayer copy = UnityEngine.Object.Instantiate(layer);
            copy.name = layer.name;

            Texture2D texture = TextureFor(given.scene, given.diffuse);
            // A texture that can't be found leaves the layer's own diffuse in place rather than
            // blanking it.
            if (texture != null) copy.diffuseTexture = texture;

            texture = string.IsNullOrEmpty(given.normal) ? null : TextureFor(given.scene, given.normal);
            if (texture != null) copy.normalMapTexture = texture;

            return copy;
        }

        private static Texture2D TextureFor(string scene, string name)
        {
            // The cache is tried first, then what was harvested.
            Texture2D texture = AssetCache.LoadTexture(scene, name);
            if (texture == null)
                s_textures.TryGetValue(name, out texture);
            return texture;
        }
    }
}
