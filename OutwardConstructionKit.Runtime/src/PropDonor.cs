using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OutwardConstructionKit.Runtime
{
    // Copies props out of donor scenes into a region, one per placement in the manifest.
    //
    // Each distinct prop is cloned once while its donor scene is loaded and kept as a template;
    // placements are copies of that template. Statically batched renderers get a batch root
    // of their own that follows the copy.
    internal static class PropDonor
    {
        // Long-lived holder for the donor copies. Donor scenes unload once their manifests are
        // harvested, so the copies can't live in them.
        private static GameObject s_holder;

        // A copy of a prop that outlives its donor scene, with the source's transform at the
        // time it was cloned.
        private struct Template
        {
            public GameObject Object;

            public Vector3 SourcePosition;

            public Quaternion SourceRotation;
        }

        private static readonly Dictionary<string, Template> s_templates = new Dictionary<string, Template>();

        private static string KeyFor(RegionManifest.PropReference reference)
        {
            // The key pairs the donor scene with the path, so the same path in two scenes makes
            // two templates.
            return reference.scene + "|" + reference.path;
        }

        public static void Harvest(Scene scene)
        {
            int uses = 0;

            foreach (RegionManifest.PropReference reference in Region.All
                .SelectMany(r => r.Manifest.props)
                .Where(p => p.scene == scene.name))
            {
                uses++;

                // A prop used by several placements or regions is cloned only once; later
                // references reuse the first template.
                if (s_templates.ContainsKey(KeyFor(reference))) continue;

                Transform source = PropDonor.Find(scene, reference.path);

                if (source == null)
                {
                    KitPlugin.Log.LogError(
                        $"Prop '{reference.path}' not found in {scene.name}, so it's left out of the region. " +
                        "The game may have changed since this region was exported.");
                    continue;
                }

                // This runs before the check, because the check string has to describe the source
                // as it is in the scene.
                string kind = DescribeForCheck(source);

                // An empty check accepts any prop at the path.
                if (!string.IsNullOrEmpty(reference.check) && reference.check != kind)
                {
                    KitPlugin.Log.LogError(
                        $"'{reference.path}' in {scene.name} isn't the expected prop (expected {reference.check}, found {kind}), " +
                        "so it's left out of the region.");
                    continue;
                }

                // The copy lives under the inactive holder.
                GameObject copy = UnityEngine.Object.Instantiate(source.gameObject, Holder().transform);
                copy.name = source.name;
                // The copy takes the source's world scale.
                copy.transform.localScale = source.lossyScale;
                // Only the copy is made active; the holder stays inactive, so the template never
                // renders or runs.
                copy.SetActive(true);

                // Strip every script, children first, so only scenery is left.
                foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true).Reverse())
                    UnityEngine.Object.DestroyImmediate(behaviour);

                s_templates[KeyFor(reference)] = new Template
                {
                    Object = copy,
                    // The source's transform at extraction.
                    SourcePosition = source.position,
                    SourceRotation = source.rotation
                };
            }

            if (uses > 0)
            {
                KitPlugin.Detail(
                    $"{uses} prop placements across all regions use {scene.name}; {s_templates.Count} distinct props cloned so far.");
            }
        }

        // The first mesh's name and the number of meshes, enough to tell props apart.
        private static string DescribeForCheck(Transform source)
        {
            List<MeshFilter> meshes = source.GetComponentsInChildren<MeshFilter>(true)
                .Where(f => f.sharedMesh != null && f.GetComponent<MeshRenderer>() != null).ToList();
            return (meshes.Count > 0 ? meshes[0].name : "") + ":" + meshes.Count;
        }

        public static int Place(Scene scene, Region region)
        {
            int placed = 0;

            foreach (RegionManifest.PropReference reference in region.Manifest.props)
            {
                Template template;
                // The asset cache takes precedence over a harvested template; the cached copy is
                // made for this placement only and destroyed after it.
                GameObject cached = AssetCache.Load(reference.scene, reference.path);

                if (cached != null)
                {
                    template = TemplateFromCache(cached, reference);
                }
                else if (!s_templates.TryGetValue(KeyFor(reference), out template))
                {
                    // The prop wasn't harvested (missing or failed its check), so the placement is
                    // left out.
                    continue;
                }

                // A default template from a failed check has no object.
                if (template.Object == null) continue;

                try
                {
                    PlaceCopy(scene, template.Object, template.SourcePosition, template.SourceRotation,
                        reference.position, reference.rotation, reference.scale);

                    placed++;
                }
                catch (Exception exception)
                {
                    KitPlugin.Log.LogError($"Couldn't place '{template.Object.name}': {exception}");
                }

                // Destroyed even when placing threw, so no cached copy is left under the holder.
                if (cached != null) UnityEngine.Object.Destroy(template.Object);
            }

            return placed;
        }

        // Places a door's model from the asset cache, relative to the door's position and
        // rotation.
        public static GameObject PlaceDoorModel(Scene scene, RegionManifest.PropReference model,
            Vector3 position, Quaternion rotation)
        {
            GameObject cached = AssetCache.Load(model.scene, model.path);
            if (cached == null) return null;

            Template template = TemplateFromCache(cached, model);
            if (template.Object == null) return null;

            try
            {
                // The model's rotation is taken relative to the door, and the source rotation is
                // divided out because PlaceCopy multiplies it back in.
                Quaternion turn = rotation * Quaternion.Euler(model.rotation)
                    * Quaternion.Inverse(template.SourceRotation);

                return PlaceCopy(scene, template.Object, template.SourcePosition, template.SourceRotation,
                    position + rotation * model.position, turn.eulerAngles, model.scale);
            }
            finally
            {
                // The template copy is only needed for this one placement.
                UnityEngine.Object.Destroy(template.Object);
            }
        }

        private static GameObject Holder()
        {
            if (s_holder == null)
            {
                s_holder = new GameObject("OCK_PropDonor");
                s_holder.SetActive(false);
                // The holder must survive the donor scenes unloading and later level loads.
                UnityEngine.Object.DontDestroyOnLoad(s_holder);
            }

            return s_holder;
        }

        // A cached prop is copied into the holder with its scripts stripped, the same as a
        // harvested one.
        private static Template TemplateFromCache(GameObject cached, RegionManifest.PropReference reference)
        {
            string kind = DescribeForCheck(cached.transform);

            if (!string.IsNullOrEmpty(reference.check) && reference.check != kind)
            {
                KitPlugin.Log.LogError(
                    $"'{reference.path}' in {reference.scene} isn't the expected prop (expected {reference.check}, found {kind}), " +
                    "so it's left out of the region.");
                return default;
            }

            GameObject copy = UnityEngine.Object.Instantiate(cached, Holder().transform);
            copy.name = cached.name;
            copy.SetActive(true);

            foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true).Reverse())
                UnityEngine.Object.DestroyImmediate(behaviour);

            return new Template
            {
                Object = copy,
                SourcePosition = cached.transform.position,
                SourceRotation = cached.transform.rotation
            };
        }

        // Places one copy of a template in the region's scene, turned and scaled.
        internal static GameObject PlaceCopy(Scene scene, GameObject source, Vector3 sourcePosition, Quaternion sourceRotation,
            Vector3 position, Vector3 rotation, float scale = 1f)
        {
            GameObject copy = UnityEngine.Object.Instantiate(source);
            copy.name = source.name;
            SceneManager.MoveGameObjectToScene(copy, scene);

            Quaternion turn = Quaternion.Euler(rotation);
            copy.transform.position = position;
            copy.transform.rotation = turn * sourceRotation;
            copy.transform.localScale *= scale;

            // Statically batched renderers draw relative to their batch root, so the copy gets
            // a root of its own that carries its offset from the source.
            Transform batchRoot = null;
            int batched = 0;
            Renderer[] renderers = copy.GetComponentsInChildren<Renderer>(true);

            foreach (Renderer renderer in renderers)
            {
                // Lightmap indices from the donor scene don't apply in the region's scene.
                renderer.lightmapIndex = -1;

                if (!renderer.isPartOfStaticBatch) continue;

                if (batchRoot == null)
                {
                    batchRoot = new GameObject(copy.name + "_BatchRoot").transform;
                    SceneManager.MoveGameObjectToScene(batchRoot.gameObject, scene);
                    batchRoot.rotation = turn;
                    batchRoot.localScale = Vector3.one * scale;
                    // The batch root stands where the source's origin would land: e.g. source at
                    // (10,0,0), scale 2, no turn, placed at (5,0,0) gives a root at (-15,0,0).
                    batchRoot.position = position - turn * (sourcePosition * scale);
                }

                // One root is shared by every batched renderer of the copy.
                HarmonyLib.AccessTools.Property(typeof(Renderer), "staticBatchRootTransform")
                    .SetValue(renderer, batchRoot, null);

                // Assigning the materials back makes the renderer hold its own material instances.
                renderer.materials = renderer.materials;
                batched++;
            }

            KitPlugin.Detail(
                $"Prop '{copy.name}' placed at {copy.transform.position}, turned {rotation}, scale {scale}:" +
                $"{renderers.Length} renderers ({batched} batched), {copy.GetComponentsInChildren<Collider>(true).Length} colliders, " +
                $"LOD group {copy.GetComponent<LODGroup>() != null}.");

            return copy;
        }

        // Finds the root object named by the path's first part, then the rest of the path
        // under it.
        internal static Transform Find(Scene scene, string path)
        {
            // Only the first '/' splits, so the rest stays a nested path for Transform.Find.
            string[] parts = path.Split(new[] { '/' }, 2);
            GameObject root = Array.Find(scene.GetRootGameObjects(), r => r.name == parts[0]);
            if (root == null) return null;

            return parts.Length == 1 ? root.transform : root.transform.Find(parts[1]);
        }
    }
}
