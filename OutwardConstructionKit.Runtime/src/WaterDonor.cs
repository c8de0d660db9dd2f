/*
 * Copies the widest water plane and the first water source out of game scenes that a region's
 * manifest names. The copies are kept in an inactive holder that survives scene loads, keyed by
 * scene name. Later, for each water entry in a region, the code clones a plane from the asset
 * cache or from that harvest. It gives the plane a grid mesh sized to the entry and a thin splash
 * trigger. It also adds a copy of the water source, moved onto the plane, with its own water type,
 * view IDs and UIDs. Harvest has to see a scene while it is loaded before Place can fall back to
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OutwardConstructionKit.Runtime
{
    internal static class WaterDonor
    {
        /// <summary>
        /// BuildMesh derives each vertex's UV from its position at this rate, so a bigger plane
        /// spans more texture instead of stretching it. For example, a plane 20 units wide runs
        /// from 0.5 - 10 * 0.041455 ≈ 0.085 to ≈ 0.915.
        /// </summary>
        private const float UV_PER_MESH_UNIT = 0.041455f;

        /// <summary>
        /// There are 8 cells per side, which gives 9 × 9 = 81 vertices and 128 triangles.
        /// </summary>
        private const int GRID_CELLS = 8;
        private const float SPLASH_COLLIDER_HEIGHT = 0.02f;
        private const float DRINK_ZONE_HEIGHT = 4f;

        private const string WATER_LAYER = "Water";

        /// <summary>
        /// A placed water's views get IDs from VIEW_ID_BASE + index * 10 + slot. For example, water
        /// 2, slot 1 gets 2140000021.
        /// </summary>
        private const int VIEW_ID_BASE = 2140000000;
        private const int VIEW_IDS_PER_WATER = 10;

        /// <summary>
        /// The holder is inactive, so copies parked under it stay dormant until they are moved out.
        /// </summary>
        private static GameObject s_holder;
        private static readonly Dictionary<string, GameObject> s_templates
            = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, GameObject> s_sources
            = new Dictionary<string, GameObject>();

        public static void Harvest(Scene scene)
        {
            // Each scene is harvested at most once, and only if some region's manifest uses water
            // from it.
            if (s_templates.ContainsKey(scene.name)
                || !Region.All.Any(r => r.Manifest.water.Any(w => w.scene == scene.name)))
            {
                return;
            }

            // The scene's widest water, not the first one.
            WaterRender water = scene.GetRootGameObjects()
                .SelectMany(r => r.GetComponentsInChildren<WaterRender>(true))
                .Where(w => w.GetComponent<MeshFilter>() != null && w.GetComponent<Renderer>() != null)
                .OrderByDescending(w => w.GetComponent<Renderer>().bounds.size.sqrMagnitude)
                .FirstOrDefault();
            if (water == null)
            {
                KitPlugin.Log.LogError("No water plane found in " + scene.name
                    + ", so water using it is left out of the region.");
                return;
            }

            // The copy is made under the inactive holder, so its scripts don't start while it is
            // being stripped.
            GameObject copy = UnityEngine.Object.Instantiate(water.gameObject, Holder().transform);
            copy.name = water.name;
            // It's parented under the holder, so it keeps the scale it had in its scene.
            copy.transform.localScale = water.transform.lossyScale;
            // Every script except WaterRender is destroyed. Walking the list backwards removes
            // scripts on children before those on their parents.
            foreach (MonoBehaviour script in copy.GetComponentsInChildren<MonoBehaviour>(true).Reverse())
            {
                if (!(script is WaterRender))
                {
                    UnityEngine.Object.DestroyImmediate(script);
                }
            }
            // Its bounds colliders are its source's, which belong to another scene.
            copy.GetComponent<WaterRender>().BoundsColliders = new BoxCollider[0];
            // The copy is only stored once it has been stripped, and Place reads it from here.
            s_templates[scene.name] = copy;

            Renderer renderer = copy.GetComponent<Renderer>();
            KitPlugin.Detail(string.Format(
                "Water '{0}' cloned from {1}: material {2}, shader {3}, layer {4}, batched {5}.",
                water.name, scene.name,
                renderer.sharedMaterial.name, renderer.sharedMaterial.shader.name,
                LayerMask.LayerToName(water.gameObject.layer),
                renderer.isPartOfStaticBatch));

            WaterSource source = scene.GetRootGameObjects()
                .SelectMany(r => r.GetComponentsInChildren<WaterSource>(true))
                .FirstOrDefault();
            // Without a source, the plane template is still kept, so the water can be placed but
            // not drunk or collected.
            if (source == null)
            {
                KitPlugin.Log.LogWarning(scene.name
                    + " has no water source, so its water can't be drunk or collected.");
                return;
            }
            GameObject sourceCopy = UnityEngine.Object.Instantiate(source.gameObject, s_holder.transform);
            sourceCopy.name = source.name;
            // The copy is active itself but stays inactive in the hierarchy under the holder.
            sourceCopy.SetActive(true);
            s_sources[scene.name] = sourceCopy;
            KitPlugin.Detail(string.Format(
                "Water source '{0}' cloned from {1}: {2} water, drinkable directly {3}, {4} zones.",
                source.name, scene.name, source.WaterType, source.CanDrinkDirectly,
                sourceCopy.GetComponentsInChildren<BoxCollider>(true).Length));
        }

        public static void Place(Scene scene, Region region)
        {
            // Copies borrowed from the cache are collected here and destroyed after the loop.
            var temporary = new List<GameObject>();
            int index = 0;
            foreach (RegionManifest.WaterReference reference in region.Manifest.water)
            {
                // Counting starts at 1. The index keeps the names, view IDs and UIDs of each water
                // distinct.
                index++;
                // The template may be a copy borrowed from the cache, dropped once all water
                // is placed; otherwise it's the one harvested from the scene.
                GameObject template = TemplateFromCache(reference.scene, temporary);
                // A water with neither a cached nor a harvested template is skipped without a
                // message.
                if (template == null && !s_templates.TryGetValue(reference.scene, out template))
                {
                    continue;
                }
                try
                {
                    GameObject plane = UnityEngine.Object.Instantiate(template);
                    plane.name = template.name;
                    SceneManager.MoveGameObjectToScene(plane, scene);
                    Vector3 scale = template.transform.localScale;
                    // The mesh is built in the plane's local units. For example, a 30 m wide entry
                    // at scale 2 gives a 15-unit mesh, which the scale brings back to 30 m.
                    plane.GetComponent<MeshFilter>().sharedMesh = BuildMesh(reference.size.x / scale.x, reference.size.z / scale.z);
                    plane.transform.position = reference.position;
                    plane.transform.rotation = Quaternion.Euler(0f, reference.rotationY, 0f);
                    plane.transform.localScale = scale;
                    // The source's lightmap belongs to another scene, so the plane is drawn
                    // without one.
                    plane.GetComponent<Renderer>().lightmapIndex = -1;
                    AddSplashCollider(plane, reference.size.x / scale.x, reference.size.z / scale.z);
                    AddWaterSource(scene, region, reference, index);

                    KitPlugin.Detail(string.Format(
                        "Water placed at {0}, {1} by {2} m, at scale {3}.",
                        reference.position, reference.size.x, reference.size.z, scale));
                }
                catch (Exception error)
                {
                    // A failure is logged for that water only, and the rest are still placed.
                    KitPlugin.Log.LogError(string.Format(
                        "Couldn't place water from {0}: {1}", reference.scene, error));
                }
            }
            foreach (GameObject borrowed in temporary)
            {
                UnityEngine.Object.Destroy(borrowed);
            }
        }

        private static GameObject Holder()
        {
            // The holder is created lazily, and created again if it has been destroyed.
            if (s_holder == null)
            {
                s_holder = new GameObject("OCK_WaterDonor");
                s_holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_holder);
            }
            return s_holder;
        }

        private static GameObject TemplateFromCache(string scene, List<GameObject> temporary)
        {
            // This repeats Harvest's stripping on a prefab taken from the cache, and the result is
            // used for this one water only.
            GameObject found = AssetCache.Load(scene, RegionManifest.WATER_KEY);
            if (found == null)
            {
                return null;
            }
            GameObject copy = UnityEngine.Object.Instantiate(found, Holder().transform);
            copy.name = found.name;
            copy.transform.localScale = found.transform.lossyScale;
            // Instantiate copies the active state, so planes cloned from this copy start active
            // once they are outside the holder.
            copy.SetActive(true);
            foreach (MonoBehaviour script in copy.GetComponentsInChildren<MonoBehaviour>(true).Reverse())
            {
                if (!(script is WaterRender))
                {
                    UnityEngine.Object.DestroyImmediate(script);
                }
            }
            copy.GetComponent<WaterRender>().BoundsColliders = new BoxCollider[0];
            temporary.Add(copy);
            return copy;
        }

        /// <summary>
        /// Puts the water on the water layer if it isn't on one already, and lays a thin
        /// trigger over the plane so that walking into the water still splashes.
        /// </summary>
        private static void AddSplashCollider(GameObject water, float width, float length)
        {
            // This checks the layer's bit in the mask. For example, layer 4 is bit 16. Only water
            // not already on a water layer is moved.
            if ((Global.WaterMask & (1 << water.layer)) == 0)
            {
                water.layer = LayerMask.NameToLayer(WATER_LAYER);
            }
            // An existing BoxCollider is reused rather than adding a second one.
            BoxCollider collider = water.GetComponent<BoxCollider>();
            if (collider == null)
            {
                collider = water.AddComponent<BoxCollider>();
            }
            // These are the same local width and length used for the mesh, so the trigger covers
            // the plane exactly.
            collider.size = new Vector3(width, SPLASH_COLLIDER_HEIGHT, length);
            collider.isTrigger = true;
        }

        /// <summary>
        /// The game's <c>WaterSource</c>, bound to this region and with drinking zones
        /// covering the plane: without it nothing collects or drinks the water.
        /// </summary>
        private static void AddWaterSource(
            Scene scene, Region region, RegionManifest.WaterReference reference, int index)
        {
            GameObject found = AssetCache.Load(reference.scene, RegionManifest.WATER_SOURCE_KEY);
            // The cached source is preferred, then the harvested one. With neither, the plane gets
            // no drinking zones.
            if (found == null && !s_sources.TryGetValue(reference.scene, out found))
            {
                return;
            }
            // The source is built under the inactive holder, so its scripts stay dormant while it
            // is retyped and re-identified.
            GameObject source = UnityEngine.Object.Instantiate(found, Holder().transform);
            source.SetActive(true);
            source.name = found.name + "_" + index;

            // The kind of water it gives, if the region names one.
            if (!string.IsNullOrEmpty(reference.waterType))
            {
                try
                {
                    // Case-insensitive, the manifest's '#' dropped; a name that isn't a WaterType throws ArgumentException,
                    // handled below.
                    var type = (WaterType)Enum.Parse(typeof(WaterType), reference.waterType.TrimStart('#'), true);
                    foreach (WaterSource wanted in source.GetComponentsInChildren<WaterSource>(true))
                    {
                        wanted.WaterType = type;
                    }
                    // Components that only implement IWaterSource get the same type too.
                    foreach (IWaterSource biome in source.GetComponentsInChildren<IWaterSource>(true))
                    {
                        biome.WaterType = type;
                    }
                }
                catch (ArgumentException)
                {
                    KitPlugin.Log.LogError(string.Format(
                        "'{0}' isn't a type of water, so the water at {1} keeps its scene's own.",
                        reference.waterType, reference.position));
                }
            }

            // Each water gets its own range of view IDs, so copies of one source don't clash.
            int slot = 0;
            // Only views that already have an ID are renumbered, and at most 10 of them. For
            // example, water 3 gets 2140000030 to 2140000039.
            foreach (PhotonView view in source.GetComponentsInChildren<PhotonView>(true)
                .Where(v => v.viewID != 0).Take(VIEW_IDS_PER_WATER))
            {
                view.viewID = VIEW_ID_BASE + index * VIEW_IDS_PER_WATER + slot++;
                view.ownerId = 0;
            }

            // For region "abc" and water 2, the suffix is "_ock_abc_water2". A holder with no UID
            // is named from the region's ID and its script type.
            string suffix = "_ock_" + region.Id + "_water" + index;
            foreach (MonoBehaviour script in source.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (script is IUIDHolder identified)
                {
                    identified.SetHolderUID(new UID((identified.HolderUID.IsNull
                        ? region.Id + "_" + script.GetType().Name
                        : identified.HolderUID.Value) + suffix));
                }
            }

            source.transform.position = reference.position;
            source.transform.rotation = Quaternion.Euler(0f, reference.rotationY, 0f);
            // Its children keep their scene's own offsets: they're brought onto the source.
            foreach (Transform r in source.GetComponentsInChildren<Transform>(true))
            {
                if (r != source.transform)
                {
                    r.localPosition = Vector3.zero;
                }
            }
            // The drinking zones cover the whole plane.
            foreach (BoxCollider zone in source.GetComponentsInChildren<BoxCollider>(true))
            {
                zone.center = Vector3.zero;
                // Only the drinking zones' height is fixed; their width and length follow the
                // entry in metres, because the source keeps its prefab scale.
                zone.size = new Vector3(reference.size.x, DRINK_ZONE_HEIGHT, reference.size.z);
            }
            // The source is unparented while keeping its world pose, then moved into the region's
            // scene, where it becomes active.
            source.transform.SetParent(null, true);
            SceneManager.MoveGameObjectToScene(source, scene);
        }

        /// <summary>
        /// The grid is centred on the origin in the XZ plane, spanning width by length at height
        /// zero.
        /// </summary>
        private static Mesh BuildMesh(float width, float length)
        {
            const int cells = GRID_CELLS;
            const int points = cells + 1;
            var vertices = new Vector3[points * points];
            var uvs = new Vector2[vertices.Length];
            var normals = new Vector3[vertices.Length];
            var tangents = new Vector4[vertices.Length];
            for (int z = 0; z < points; z++)
            {
                for (int x = 0; x < points; x++)
                {
                    int index = z * points + x;
                    // With x = 0 the vertex lies at -width/2, and with x = 8 it lies at +width/2.
                    vertices[index] = new Vector3((x / (float)cells - 0.5f) * width, 0f, (z / (float)cells - 0.5f) * length);
                    uvs[index] = new Vector2(0.5f - vertices[index].x * UV_PER_MESH_UNIT, 0.5f - vertices[index].z * UV_PER_MESH_UNIT);
                    normals[index] = Vector3.up;
                    // The tangent points along -X, with -1 as its handedness.
                    tangents[index] = new Vector4(-1f, 0f, 0f, -1f);
                }
            }
            var triangles = new int[cells * cells * 6];
            int next = 0;
            for (int z = 0; z < cells; z++)
            {
                for (int x = 0; x < cells; x++)
                {
                    int corner = z * points + x;
                    // Each cell gets two triangles wound corner, above, right. That order is
                    // clockwise seen from +Y, so the faces point up, matching the normals.
                    triangles[next++] = corner;
                    triangles[next++] = corner + points;
                    triangles[next++] = corner + 1;
                    triangles[next++] = corner + 1;
                    triangles[next++] = corner + points;
                    triangles[next++] = corner + points + 1;
                }
            }
            var mesh = new Mesh();
            mesh.name = "OCK_WaterPlane";
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.normals = normals;
            mesh.tangents = tangents;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
