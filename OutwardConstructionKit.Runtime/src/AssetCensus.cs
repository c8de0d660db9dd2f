/*
 * Measures what a load leaves in memory. Take records a baseline: the instance IDs of textures,
 * meshes, audio clips and Characters, Unity object counts by type name, and five profiler memory
 * figures. LogReport then compares the current state against that baseline. It logs memory deltas,
 * added object counts and kept assets with rough sizes. It then tries to attribute each newly kept
 * texture to a holder, first through renderers' shared materials and then through a reflection
 * walk. Both passes fill one claimed set, so textures that nothing reached are listed last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Profiling;
using UE = UnityEngine;

namespace OutwardConstructionKit.Runtime
{
    /// <summary>
    /// An instance is only meaningful when built by Take; its collections are filled there and only
    /// read by LogReport.
    /// </summary>
    internal class AssetCensus
    {
        #region Details

        private const int TOP_COUNT = 10;
        /// <summary>
        /// Limit on distinct reference objects in the walk's visited set. The set is shared by
        /// every Walk call, so once the limit is hit, all later walks stop immediately.
        /// </summary>
        private const int MAX_OBJECTS_WALKED = 3000000;
        private const int TOP_HOLDERS = 15;

        /// <summary>
        /// Asset and Character IDs that existed at Take; any texture, mesh or clip missing from
        /// here is reported as kept.
        /// </summary>
        private readonly HashSet<int> m_seen = new HashSet<int>();
        /// <summary>
        /// Keyed by the type's short Name, so same-named types in different namespaces share one
        /// count.
        /// </summary>
        private readonly Dictionary<string, int> m_countsByType = new Dictionary<string, int>();
        /// <summary>
        /// Runs during construction, so the profiler figures are read before Take scans anything.
        /// The index order matches ReadMemory and the labels in LogHolders.
        /// </summary>
        private readonly long[] m_memoryBefore = ReadMemory();

        /// <summary>
        /// Gives the visited set identity semantics, so objects whose types override Equals or
        /// GetHashCode are still told apart and cannot loop the walk.
        /// </summary>
        private class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();

            /// <summary>
            /// The new modifier hides the inherited static object.Equals(object, object) while
            /// implementing the interface method.
            /// </summary>
            public new bool Equals(object a, object b)
            {
                return ReferenceEquals(a, b);
            }

            public int GetHashCode(object o)
            {
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
            }
        }

        #endregion


        #region Walking these up

        /// <summary>
        /// Call this before the loading being measured; the returned instance is the baseline that
        /// LogReport compares against.
        /// </summary>
        public static AssetCensus Take()
        {
            var census = new AssetCensus();

            foreach (var asset in All())
                census.m_seen.Add(asset.GetInstanceID());

            foreach (var character in Resources.FindObjectsOfTypeAll<Character>())
                census.m_seen.Add(character.GetInstanceID());

            var objects = Resources.FindObjectsOfTypeAll<UnityEngine.Object>();

            // Counts every loaded Unity object, assets included, grouped by runtime type name.
            foreach (var group in objects.GroupBy(o => o.GetType().Name))
                census.m_countsByType[group.Key] = group.Count();

            return census;
        }


        /// <summary>
        /// Callers index this array by position, so the order of these five calls must stay in step
        /// with the labels in LogHolders.
        /// </summary>
        private static long[] ReadMemory()
        {
            return new long[]
            {
                Profiler.GetTotalAllocatedMemoryLong(),
                Profiler.GetTotalReservedMemoryLong(),
                Profiler.GetTotalUnusedReservedMemoryLong(),
                Profiler.GetMonoUsedSizeLong(),
                Profiler.GetMonoHeapSizeLong()
            };
        }


        public void LogReport()
        {
            LogDifference();
            LogHolders();
        }

        private void LogHolders()
        {
            // Sizes are integer-divided into whole MB, so 1,610,612,736 bytes logs as 1536 MB and
            // any change under 1 MB logs as 0.
            long[] current = ReadMemory(); 
            string[] kinds = { "Unity allocated", "Unity reserved", "Unity reserved but free", "script used", "script heap" };
            for (int i = 0; i < kinds.Length; i++)
            {
                KitPlugin.Log.LogMessage(string.Format("Memory, {0}: {1} MB, {2:+0;-0;0} MB since before the donors.", 
                    kinds[i], current[i] / (1024 * 1024), (current[i] - m_memoryBefore[i]) / (1024 * 1024)));
            }
                
            // What did loading land in the scene that nothing earlier held.
            var added = Resources.FindObjectsOfTypeAll<UnityEngine.Object>()
                .GroupBy(o => o.GetType().Name)
                .Select(g => new { Key = g.Key, Added = g.Count() - (m_countsByType.ContainsKey(g.Key) ? m_countsByType[g.Key] : 0) })
                .Where(g => g.Added > 0)
                .OrderByDescending(g => g.Added)
                .Take(TOP_HOLDERS)
                .Select(g => g.Key + " +" + g.Added);
            KitPlugin.Log.LogMessage("Objects added, by type: " + string.Join(", ", added.ToArray()));
            
            // Only textures not seen at Take, keyed by instance ID; every later lookup is
            // restricted to these.
            var kept = Resources.FindObjectsOfTypeAll<UE.Texture>()
                .Where(t => !m_seen.Contains(t.GetInstanceID()))
                .ToDictionary(t => t.GetInstanceID());

            // Filled by the renderer pass and the script walk alike, so a texture found by either
            // is excluded from the final unclaimed list.
            var claimed = new HashSet<int>();
            var heldByObject = new Dictionary<string, HashSet<int>>();
            foreach (var renderer in Resources.FindObjectsOfTypeAll<Renderer>())
            {
                // Renderers that are not in a valid scene get an "asset " prefix, which separates
                // objects outside a scene from live ones with the same root name.
                string owner = (renderer.gameObject.scene.IsValid() ? "" : "asset ") + renderer.transform.root.name;
                foreach (var material in renderer.sharedMaterials)
                    Claim(material, kept, owner, heldByObject, claimed);
            }

            LogTallies("Held by renderers under", heldByObject, kept);

            var heldByField = new Dictionary<string, HashSet<int>>();
            var destroyed = new Dictionary<string, int>();
            // The returned count is the number of distinct reference objects visited, not the
            // number of textures found.
            int walked = WalkScripts(kept, heldByField, destroyed, claimed);

            LogTallies("Held by script field", heldByField, kept);

            KitPlugin.Log.LogMessage(string.Format("Walked {0} script objects. Destroyed objects still referenced: {1}",
                walked, string.Join(", ", destroyed.OrderByDescending(d => d.Value).Take(TOP_HOLDERS).Select(d => d.Key + " " + d.Value).ToArray())));

            // Whatever remains in kept was reached neither through a renderer nor through any
            // walked field.
            var nobody = kept.Values.Where(t => !claimed.Contains(t.GetInstanceID())).ToList();
            KitPlugin.Log.LogMessage(string.Format("Kept textures nothing was found holding: {0}, about {1} MB. Largest: {2}",
                nobody.Count, nobody.Sum(Estimate) / (1024 * 1024),
                string.Join(", ", nobody.OrderByDescending(Estimate).Take(TOP_COUNT).Select(t => t.name).ToArray())));
        }


        // The locations where a texture can live on a direct reference: a material, or the texture itself.
        private static void Claim(Material material, Dictionary<int, UE.Texture> kept, string owner,
            Dictionary<string, HashSet<int>> tally, HashSet<int> claimed)
        {
            // Unity's null check also rejects destroyed materials, so GetTexturePropertyNames is
            // never called on one.
            if (material == null)
                return;
            foreach (var property in material.GetTexturePropertyNames())
                Claim(material.GetTexture(property), kept, owner, tally, claimed);
        }
        private static void Claim(UE.Texture texture, Dictionary<int, UE.Texture> kept, string owner,
            Dictionary<string, HashSet<int>> tally, HashSet<int> claimed)
        {
            // Textures outside kept are ignored. A kept texture can be tallied under several
            // owners, but it enters claimed only once.
            if (texture == null || !kept.ContainsKey(texture.GetInstanceID()))
                return;
            HashSet<int> ids;
            if (!tally.TryGetValue(owner, out ids))
                tally[owner] = ids = new HashSet<int>();
            ids.Add(texture.GetInstanceID());
            claimed.Add(texture.GetInstanceID());
        }

        private static void LogTallies(string title, Dictionary<string, HashSet<int>> tally, Dictionary<int, UE.Texture> kept)
        {
            // Owners are ranked by the summed size estimate of their textures. Indexing kept[id]
            // cannot fail, because Claim records only IDs found in kept.
            foreach (var entry in tally.OrderByDescending(e => e.Value.Sum(id => Estimate(kept[id]))).Take(TOP_HOLDERS))
            {
                KitPlugin.Log.LogMessage(string.Format("{0} {1}: {2} textures, about {3} MB, including {4}.", title, entry.Key, entry.Value.Count,
                    entry.Value.Sum(id => Estimate(kept[id])) / (1024 * 1024), string.Join(", ", entry.Value.Select(id => kept[id].name).Take(3).ToArray())));
            }
        }


        // Every static field of every script assembly, then everything those can reach.
        private static int WalkScripts(Dictionary<int, UE.Texture> kept, Dictionary<string, HashSet<int>> tally, Dictionary<string, int> destroyed, HashSet<int> claimed)
        {
            // The visited set is shared across all start points, so an object reached from one
            // static field is not credited again to a later owner.
            var visited = new HashSet<object>(ReferenceComparer.Instance);
            var stack = new Stack<object>();

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(IsScriptAssembly))
            {
                // Open generic types are skipped because their static fields cannot be read
                // without type arguments.
                foreach (var type in AccessTools.GetTypesFromAssembly(assembly).Where(t => !t.ContainsGenericParameters))
                {
                    foreach (var field in type.GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        // Const fields are skipped, and so are fields whose declared type
                        // IsWalkable rejects, such as primitives and strings.
                        if (!field.IsLiteral && IsWalkable(field.FieldType))
                        {
                            object value = null;
                            // Reading a static field can throw, for instance when the type's
                            // static initializer fails; such a field is skipped.
                            try { value = field.GetValue(null); } catch (Exception) { continue; }
                            if (value != null)
                                Walk(value, type.Name + "." + field.Name, visited, stack, kept, tally, destroyed, claimed);
                        }
                    }
                }
            }

            // And every script component.
            foreach (var component in Resources.FindObjectsOfTypeAll<UE.MonoBehaviour>())
                Walk(component, "script on " + component.transform.root.name + ": " + component.GetType().Name,
                    visited, stack, kept, tally, destroyed, claimed);

            return visited.Count;
        }

        private static void Walk(object start, string owner, HashSet<object> visited, Stack<object> stack,
            Dictionary<int, UE.Texture> kept, Dictionary<string, HashSet<int>> tally, Dictionary<string, int> destroyed, HashSet<int> claimed)
        {
            stack.Push(start);

            // The visited limit is checked on every pop, so a large graph ends the walk early
            // instead of running without bound.
            while (stack.Count > 0 && visited.Count < MAX_OBJECTS_WALKED)
            {
                object current = stack.Pop();
                Type type = current.GetType();
                if (!IsWalkable(type))
                    continue;
                // Boxed value types get a new identity each time they are boxed, so they are not
                // recorded and are walked every time they are reached.
                if (!type.IsValueType && !visited.Add(current))
                    continue;

                var asObject = current as UE.Object;
                // Unity's overloaded != treats a destroyed object as null, so a destroyed object
                // falls through to the else branch even though the reference is live.
                if (asObject != null)
                {
                    var texture = current as UE.Texture;
                    var material = current as Material;
                    var renderer = current as Renderer;

                    if (texture != null)
                        Claim(texture, kept, owner, tally, claimed);
                    else if (material != null)
                        Claim(material, kept, owner, tally, claimed);
                    else if (renderer != null)
                    {
                        foreach (var m in renderer.sharedMaterials)
                            Claim(m, kept, owner, tally, claimed);
                    }
                }
                else if (current is UE.Object)
                {
                    // Destroyed, but still referenced.
                    int count;
                    // TryGetValue leaves count at 0 for a new type name, so the first sighting is
                    // stored as 1.
                    destroyed.TryGetValue(type.Name, out count);
                    destroyed[type.Name] = count + 1;
                }

                // Of Unity objects, only scripts are followed further.
                if (current is UE.Object && !(current is UE.MonoBehaviour || current is UE.ScriptableObject))
                    continue;

                // An array's elements are pushed directly; it has no instance fields worth
                // reading.
                var array = current as Array;
                if (array != null)
                {
                    // Arrays of primitives, strings or Unity structs are dropped whole, without
                    // iterating their elements.
                    if (IsWalkable(type.GetElementType()))
                    {
                        foreach (var item in array)
                            if (item != null)
                                stack.Push(item);
                    }
                    continue;
                }

                // Each class level is read with DeclaredOnly, so every field is visited once. The
                // climb stops at object, MonoBehaviour and ScriptableObject, so engine base fields
                // are not read.
                for (Type t = type; t != null && t != typeof(object) && t != typeof(UE.MonoBehaviour) && t != typeof(UE.ScriptableObject); t = t.BaseType)
                {
                    foreach (var field in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        if (!IsWalkable(field.FieldType))
                            continue;
                        object value = field.GetValue(current);
                        if (value != null)
                            stack.Push(value);
                    }
                }
            }
        }

        // Framework and engine assemblies are left out of the walk.
        private static bool IsScriptAssembly(System.Reflection.Assembly assembly)
        {
            // Any assembly whose name starts with one of these prefixes is excluded, including
            // ones such as Mono.Cecil.
            string name = assembly.GetName().Name;
            return !name.StartsWith("System") && !name.StartsWith("mscorlib") && !name.StartsWith("Mono") &&
                !name.StartsWith("UnityEngine") && !name.StartsWith("netstandard");
        }

        private static bool IsWalkable(Type type)
        {
            // These types cannot hold references to other objects, so they are leaves for the
            // walk.
            if (type.IsPrimitive || type.IsEnum || type.IsPointer || type == typeof(string) || type == typeof(decimal) || type == typeof(IntPtr) || type == typeof(UIntPtr))
                return false;
            // Reflection metadata and thread objects are not followed, which keeps the walk out of
            // runtime internals.
            if (typeof(Type).IsAssignableFrom(type) || typeof(System.Reflection.MemberInfo).IsAssignableFrom(type) ||
                typeof(System.Reflection.Assembly).IsAssignableFrom(type) || typeof(System.Threading.Thread).IsAssignableFrom(type))
                return false;
            // Unity's own structs (vectors, colours, bounds and their like) are not followed.
            return !type.IsValueType || type.Namespace == null || !type.Namespace.StartsWith("UnityEngine");
        }

        #endregion

        #region Details

        /// <summary>
        /// These three asset kinds are the ones tracked in m_seen and estimated by Estimate; Kind
        /// and Estimate rely on nothing else coming from here.
        /// </summary>
        private static IEnumerable<UnityEngine.Object> All()
        {
            return Resources.FindObjectsOfTypeAll<UE.Texture>().Cast<UnityEngine.Object>()
                .Concat(Resources.FindObjectsOfTypeAll<UE.Mesh>())
                .Concat(Resources.FindObjectsOfTypeAll<UE.AudioClip>());
        }

        private void LogDifference()
        {
            var kept = All().Where(a => !m_seen.Contains(a.GetInstanceID())).ToList();

            foreach (var group in kept.GroupBy(Kind))
            {
                KitPlugin.Log.LogMessage(string.Format("Kept {0}: {1} assets, about {2} MB.", group.Key, group.Count(), group.Sum(Estimate) / (1024 * 1024)));
            }

            // Sizes are whole MB, so a texture estimated at 1,398,101 bytes is listed as 1 MB.
            string largest = string.Join(", ", kept.OrderByDescending(Estimate).Take(TOP_COUNT).Select(a => string.Format("{0} ({1} MB)", a.name, Estimate(a) / (1024 * 1024))).ToArray());
            KitPlugin.Log.LogMessage("Largest kept: " + largest);

            // Only Characters in a valid scene are counted, so prefab or asset copies created
            // since Take are left out.
            var left = Resources.FindObjectsOfTypeAll<Character>().Where(c => !m_seen.Contains(c.GetInstanceID()) && c.gameObject.scene.IsValid()).ToList();
            KitPlugin.Log.LogMessage(string.Format("Characters left behind by donors: {0}. {1}", left.Count,
                string.Join(", ", left.Take(TOP_COUNT).Select(c => c.name).ToArray())));
        }

        /// <summary>
        /// Falls back to textures because All yields only textures, meshes and audio clips.
        /// </summary>
        private static string Kind(UnityEngine.Object asset)
        {
            if (asset is UE.Mesh)
                return "meshes";
            if (asset is UE.AudioClip)
                return "audio";
            return "textures";
        }

        // Good to an order of magnitude.
        private static long Estimate(UnityEngine.Object asset)
        {
            var mesh = asset as UE.Mesh;
            // Assumes about 32 bytes per vertex.
            if (mesh != null)
                return mesh.vertexCount * 32L;
            var clip = asset as UE.AudioClip;
            // Assumes 16-bit samples, so a 10-second 44,100 Hz stereo clip gives 441,000 × 2 × 2 =
            // 1,764,000 bytes.
            if (clip != null)
                return (long)clip.samples * clip.channels * 2L;
            var cube = asset as UE.Cubemap;
            // Six faces, with 4/3 added for the mip chain.
            if (cube != null)
                return (long)cube.width * cube.height * 6L * 4L / 3L * BytesPerPixelTimesTwo(cube.format) / 2L;
            var tex = asset as UE.Texture2D;
            // For a 1024×1024 DXT5 texture: 1,048,576 × 4 / 3 = 1,398,101, then × 2 / 2 =
            // 1,398,101 bytes.
            if (tex != null)
                return (long)tex.width * tex.height * 4L / 3L * BytesPerPixelTimesTwo(tex.format) / 2L;

            // Any other Texture type is sized at 4 bytes per pixel with no mip allowance; a
            // non-texture argument would throw here.
            var t = (UE.Texture)asset;
            return (long)t.width * t.height * 4L;
        }

        private static long BytesPerPixelTimesTwo(UE.TextureFormat format)
        {
            // Values are twice the bytes per pixel so that half-byte formats stay integral: DXT1
            // gives 1 (0.5 B), DXT5 gives 2 (1 B), RGBAHalf gives 16 (8 B), and any unlisted
            // format gives 8 (4 B).
            switch (format)
            {
                case UE.TextureFormat.DXT1:
                case UE.TextureFormat.BC4:
                    return 1;
                case UE.TextureFormat.DXT5:
                case UE.TextureFormat.BC6H:
                case UE.TextureFormat.BC7:
                case UE.TextureFormat.BC5:
                    return 2;
                case UE.TextureFormat.RGBAHalf:
                    return 16;
                case UE.TextureFormat.RGBAFloat:
                    return 32;
                default:
                    return 8;
            }
        }

        #endregion
    }
}
