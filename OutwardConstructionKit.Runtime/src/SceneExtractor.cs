/*
 * Holds back the game's first level load while each donor scene the regions name is loaded
 * additively, harvested and unloaded in turn, then restarts that load. Patch installs a prefix on
 * NetworkLevelLoader.StartLoadLevel that starts the Run coroutine and blocks the call, plus
 * prefixes that mute OnLevelWasLoaded methods in the game's assembly while IsExtracting is set.
 * Run subscribes OnDonorLoaded to sceneLoaded, and that handler passes each donor to the shader,
 * ground, water, enemy, environment and prop harvesters. Once Run's donor loop ends, it puts back
 * Unity-object statics the donors changed, sets s_done, and calls StartLoadLevel again, which the
 * prefix now lets through.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OutwardConstructionKit.Runtime
{
    // Before the game's first level load, each donor scene is loaded once, additively, what
    // the regions need is harvested from it, and it is unloaded again; then the level load
    // goes on.
    internal static class SceneExtractor
    {
        /// <summary>
        /// Per-donor cap on waiting. After 180 seconds of unscaled time the loop stops waiting and
        /// goes on to unload whatever scene of that name is valid.
        /// </summary>
        private const float LOAD_TIMEOUT_SECONDS = 180f;

        /// <summary>
        /// Set once extraction has finished. From then on the StartLoadLevel prefix lets every call
        /// through, including Run's own re-entry.
        /// </summary>
        private static bool s_done;

        /// <summary>
        /// True from the prefix starting Run until Run's finally block. While it is set, further
        /// StartLoadLevel calls are blocked and patched OnLevelWasLoaded handlers are skipped.
        /// </summary>
        public static bool IsExtracting { get; private set; }

        // The donor scenes loaded in this run.
        private static List<string> s_donors;

        public static void Patch(Harmony harmony)
        {
            // Holds the game's first level load until the donors have been extracted.
            harmony.PatchAll(typeof(StartLoadLevelPatch));

            // While donors load, the game's own OnLevelWasLoaded handlers would run for scenes
            // they weren't meant for, so they are skipped.
            var skip = new HarmonyMethod(typeof(SceneExtractor), nameof(SkipWhileExtracting));
            // Scans every type in the assembly that declares NetworkLevelLoader.
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(NetworkLevelLoader).Assembly))
            {
                if (type.ContainsGenericParameters) continue;

                // DeclaredOnly returns only a method the type itself declares, so an inherited
                // handler is patched once, on the type that declares it.
                MethodInfo method = type.GetMethod("OnLevelWasLoaded",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);

                // An abstract method has no body for a prefix to run before.
                if (method != null && !method.IsAbstract)
                    harmony.Patch(method, prefix: skip);
            }
        }

        // OnLevelWasLoaded handlers don't run while extracting.
        private static bool SkipWhileExtracting() { return !IsExtracting; }

        /// <summary>
        /// Only loads, waits, unloads and measures each donor. Harvesting happens in OnDonorLoaded,
        /// which fires through sceneLoaded.
        /// </summary>
        private static IEnumerator Run(NetworkLevelLoader loader)
        {
            Stopwatch total = Stopwatch.StartNew();
            // Baseline for the final "MB kept" figure. It is 0 if the Windows call fails.
            long memoryBefore = PrivateMemory();

            // Unity object statics that donor scripts overwrite are put back afterwards.
            List<StaticSnapshot> statics = StaticSnapshot.TakeAll();

            // Taken before any donor loads.
            AssetCensus census = KitPlugin.Instance.MemoryReport.Value ? AssetCensus.Take() : null;

            // The list order is the load order. OnDonorLoaded also reads this list to ignore
            // scenes that are not donors.
            s_donors = Region.AllDonorScenes().ToList();
            // Subscribed before the first load so that no donor's sceneLoaded event is missed. It
            // is removed in the finally block.
            SceneManager.sceneLoaded += OnDonorLoaded;

            try
            {
                foreach (string donor in s_donors)
                {
                    Stopwatch timer = Stopwatch.StartNew();
                    long memoryStart = PrivateMemory();

                    AsyncOperation load = SceneManager.LoadSceneAsync(donor, LoadSceneMode.Additive);

                    // A null operation means Unity couldn't load a scene by that name. The donor
                    // is skipped, and nothing is unloaded or measured for it.
                    if (load == null)
                    {
                        KitPlugin.Log.LogError($"Donor scene '{donor}' does not exist.");
                        continue;
                    }

                    // At 60 frames a second each pass adds about 0.0167, so the cap is reached
                    // after about 10,800 frames.
                    float waited = 0f;

                    // The timeout is measured in unscaled time.
                    while (!load.isDone && waited < LOAD_TIMEOUT_SECONDS)
                    {
                        waited += Time.unscaledDeltaTime;
                        yield return null;
                    }

                    // Taken before unloading, so the "while loaded" figure covers the donor at its
                    // peak.
                    long loadedMs = timer.ElapsedMilliseconds;
                    long memoryLoaded = PrivateMemory();

                    Scene loaded = SceneManager.GetSceneByName(donor);

                    // If the load timed out or failed, the scene may be invalid and is left alone.
                    if (loaded.IsValid())
                    {
                        AsyncOperation unload = SceneManager.UnloadSceneAsync(loaded);
                        // Waits for the unload to finish before the next donor starts loading.
                        if (unload != null) yield return unload;
                    }

                    // Frees assets the unloaded donor left that nothing references, then collects
                    // managed garbage, so the "kept" figure reflects what stays. The harvested
                    // copies are still referenced, so they stay.
                    yield return Resources.UnloadUnusedAssets();
                    GC.Collect();

                    KitPlugin.Log.LogMessage(
                        $"Donor {donor}: loaded in {loadedMs} ms, unloaded by {timer.ElapsedMilliseconds} ms. " +
                        $"Memory: {Mb(memoryLoaded - memoryStart)} MB while loaded, {Mb(PrivateMemory() - memoryStart)} MB kept.");
                }
            }
            finally
            {
                SceneManager.sceneLoaded -= OnDonorLoaded;
                // Puts back static Unity-object fields that donor scripts reassigned, before the
                // game's real level starts.
                StaticSnapshot.RestoreAll(statics);

                try
                {
                    if (census != null) census.LogReport();
                }
                catch (Exception exception)
                {
                    KitPlugin.Log.LogError($"Asset census failed: {exception}");
                }

                // s_done is set before StartLoadLevel is invoked, so the prefix returns true at
                // once and the game's load proceeds.
                s_done = true;
                IsExtracting = false;

                KitPlugin.Log.LogMessage(
                    $"Extraction finished in {total.ElapsedMilliseconds} ms for {Region.All.Count} regions " +
                    $"from {s_donors.Count} donor scenes, {Mb(PrivateMemory() - memoryBefore)} MB kept.");

                // Guarded by s_done and the patch's early-out, this re-entry lets the original load.
                AccessTools.Method(typeof(NetworkLevelLoader), "StartLoadLevel")
                    .Invoke(loader, null);
            }
        }

        /// <summary>
        /// Order matters. Shaders are collected first so this donor's shaders are in ShaderSwap's
        /// table. Ground, water and enemies are harvested while the roots are still active. The
        /// roots are then deactivated, and only after that are the environment and props taken.
        /// </summary>
        private static void OnDonorLoaded(Scene scene, LoadSceneMode mode)
        {
            // Single-mode loads and scenes not in the donor list are ignored.
            if (mode != LoadSceneMode.Additive || s_donors == null || !s_donors.Contains(scene.name)) return;

            try
            {
                ShaderSwap.Collect();
                GroundDonor.Harvest(scene);
                WaterDonor.Harvest(scene);
                EnemyDonor.Harvest(scene);

                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    // Keeps anything that wasn't cloned from rendering.
                    root.SetActive(false);
                }

                // The break makes EnvironmentDonor.Harvest run at most once per scene, even when
                // several regions name it.
                foreach (Region region in Region.All)
                {
                    if (region.Manifest.environmentDonor != scene.name) continue;
                    EnvironmentDonor.Harvest(scene);
                    break;
                }

                PropDonor.Harvest(scene);
            }
            catch (Exception exception)
            {
                // An exception stops the remaining harvesters for this scene only. Run still
                // unloads the scene and goes on to the next donor.
                KitPlugin.Log.LogError($"Extraction from {scene.name} failed: {exception}");
            }
        }

        // Private memory of the game's process, for the extraction log.
        [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll")]
        private static extern bool K32GetProcessMemoryInfo(IntPtr process, ref ProcessMemoryCounters counters, uint size);

        /// <summary>
        /// Sequential layout with pointer-sized fields matches the Windows
        /// PROCESS_MEMORY_COUNTERS_EX structure that K32GetProcessMemoryInfo fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessMemoryCounters
        {
            /// <summary>
            /// Must hold the structure's byte size before the call. PrivateMemory sets it.
            /// </summary>
            public uint Size;

            public uint PageFaultCount;

            public UIntPtr PeakWorkingSetSize;

            public UIntPtr WorkingSetSize;

            public UIntPtr QuotaPeakPagedPoolUsage;

            public UIntPtr QuotaPagedPoolUsage;

            public UIntPtr QuotaPeakNonPagedPoolUsage;

            public UIntPtr QuotaNonPagedPoolUsage;

            public UIntPtr PagefileUsage;

            public UIntPtr PeakPagefileUsage;

            /// <summary>
            /// The process's private committed bytes. This is the only counter read here.
            /// </summary>
            public UIntPtr PrivateUsage;
        }

        internal static long PrivateMemory()
        {
            var counters = new ProcessMemoryCounters
            {
                Size = (uint)Marshal.SizeOf(typeof(ProcessMemoryCounters))
            };

            return K32GetProcessMemoryInfo(GetCurrentProcess(), ref counters, counters.Size)
                ? (long)counters.PrivateUsage.ToUInt64() : 0;
        }

        /// <summary>
        /// Integer division truncates, and the format forces a sign. For example, 5,767,168 bytes
        /// gives "+5", -1,048,576 gives "-1", and 0 gives "0".
        /// </summary>
        private static string Mb(long bytes) { return (bytes / (1024 * 1024)).ToString("+0;-0;0"); }

        // Starts extraction in place of the game's first level load.
        [HarmonyPatch(typeof(NetworkLevelLoader), "StartLoadLevel")]
        private static class StartLoadLevelPatch
        {
            /// <summary>
            /// Returning false skips the game's StartLoadLevel. Harmony fills
            /// ___m_transitionSceneLoaded from the loader's private field of that name.
            /// </summary>
            private static bool Prefix(NetworkLevelLoader __instance, bool ___m_transitionSceneLoaded)
            {
                // With no regions there is nothing to extract, so the game loads normally.
                if (s_done || Region.All.Count == 0) return true;
                // A further call while Run is under way is swallowed. Run's own call comes only
                // after s_done is set.
                if (IsExtracting) return false;

                if (__instance.LowMemoryLoading && !___m_transitionSceneLoaded)
                {
                    // A low-memory transition is expected to come first; give it one pass.
                    return true;
                }

                // Set before the coroutine starts so that OnLevelWasLoaded handlers are already
                // skipped when the first donor loads.
                IsExtracting = true;
                KitPlugin.Instance.StartCoroutine(Run(__instance));
                return false;
            }
        }

        /// <summary>
        /// One static field and the value it held when TakeAll ran.
        /// </summary>
        private struct StaticSnapshot
        {
            private FieldInfo m_field;
            private object m_value;

            public static List<StaticSnapshot> TakeAll()
            {
                var result = new List<StaticSnapshot>();

                // Distinct scans the assembly once if both types live in the same one.
                foreach (Assembly assembly in new[] { typeof(NetworkLevelLoader).Assembly, typeof(TOD_Sky).Assembly }.Distinct())
                {
                    foreach (Type type in AccessTools.GetTypesFromAssembly(assembly))
                    {
                        if (type.ContainsGenericParameters) continue;

                        foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public
                            | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            // Constants and readonly fields can't be reassigned, so they are
                            // skipped. Only fields typed as a UnityEngine.Object kind are kept.
                            if (field.IsLiteral || field.IsInitOnly
                                || !typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType)) continue;

                            // A field whose read throws is left out of the snapshot.
                            try
                            {
                                result.Add(new StaticSnapshot { m_field = field, m_value = field.GetValue(null) });
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }

                return result;
            }

            public static void RestoreAll(List<StaticSnapshot> snapshots)
            {
                var restored = new List<string>();

                foreach (StaticSnapshot snapshot in snapshots)
                {
                    // Both sides are typed object, so == compares references. A field is restored
                    // only when it now points to a different object.
                    if (snapshot.m_field.GetValue(null) == snapshot.m_value) continue;

                    snapshot.m_field.SetValue(null, snapshot.m_value);
                    restored.Add(snapshot.m_field.DeclaringType.Name + "." + snapshot.m_field.Name);
                }

                // Logged even when nothing needed restoring.
                KitPlugin.Detail($"Restored {restored.Count} statics overwritten by donors: {string.Join(", ", restored.ToArray())}");
            }
        }
    }
}
