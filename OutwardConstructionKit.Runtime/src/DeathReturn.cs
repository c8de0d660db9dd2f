using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OutwardConstructionKit.Runtime
{
    /// <summary>
    /// Makes death inside a cast region send the player somewhere sensible.
    /// 
    /// When the host is defeated in a region, the level reload that would follow is replaced by a defeat screen
    /// and a switch back to the last real scene the player came from - or, with no record of one, to the region's
    /// entrance scene, at its configured return spawn point.
    /// </summary>
    internal static class DeathReturn
    {
        /// <summary>
        /// Used only when there's no recorded scene and the region has no entrance scene.
        /// </summary>
        private const string FALLBACK_SCENE = "CierzoNewTerrain";
        private const string TRANSITION_SCENE = "LowMemory_TransitionScene";
        private const string MENU_SCENE_PREFIX = "MainMenu";
        private const string DEFEAT_TEXT = "You were injured badly, and left the space to nurse yourself to health.";

        /// <summary>The last scene loaded that wasn't a region, the transition scene or a menu.</summary>
        private static string s_cameFrom;

        /// <summary>Set when a defeat in a region should turn the next level reload into a return.</summary>
        private static bool s_returning;

        public static void Patch(Harmony harmony)
        {
            harmony.PatchAll(typeof(FailSafePatch));
            harmony.PatchAll(typeof(ReloadPatch));
        }

        public static void OnSceneLoaded(string scene)
        {
            // Only real places are recorded - not regions, the transition scene or the menus.
            if (Region.ForScene(scene) == null && scene != TRANSITION_SCENE && !scene.StartsWith(MENU_SCENE_PREFIX))
                s_cameFrom = scene;
        }

        /// <summary>Where the run goes: back where it came from, otherwise the region's entrance scene, and a fixed
        /// fallback for a region with no entrance scene.</summary>
        internal static string Destination(string cameFrom, string entranceScene)
        {
            if (!string.IsNullOrEmpty(cameFrom))
                return cameFrom;

            return string.IsNullOrEmpty(entranceScene) ? FALLBACK_SCENE : entranceScene;
        }

        /// <summary>
        /// Shows the defeat text on the prologue panel, then runs the given action. If the panel can't be shown,
        /// the action runs straight away.
        /// </summary>
        private static void ShowDefeatScreen(UnityEngine.Events.UnityAction then)
        {
            try
            {
                MenuManager.Instance.ShowProloguePanel(new[] { new EventContextData.ContextScreen { DefaultText = DEFEAT_TEXT } }, then);
            }
            catch (Exception e)
            {
                KitPlugin.Log.LogError("Couldn't show the defeat screen: " + e);
                then?.Invoke();
            }
        }

        /// <summary>
        /// Arms the return when the host (or a player not in a room) is defeated in a region; a guest in a region
        /// just gets the defeat screen.
        /// </summary>
        [HarmonyPatch(typeof(DefeatScenariosManager), nameof(DefeatScenariosManager.FailSafeDefeat))]
        private static class FailSafePatch
        {
            private static void Prefix()
            {
                var here = Region.ForScene(SceneManager.GetActiveScene().name);
                // Set on each defeat, so a defeat outside a region clears any earlier arming.
                s_returning = !PhotonNetwork.isNonMasterClientInRoom && here != null;

                // A guest's level comes from the host, so only the screen is shown.
                if (PhotonNetwork.isNonMasterClientInRoom && here != null)
                    ShowDefeatScreen(null);
            }
        }

        /// <summary>
        /// Replaces the level reload with the defeat screen and an area switch to the destination, when a return is armed.
        /// </summary>
        [HarmonyPatch(typeof(NetworkLevelLoader), nameof(NetworkLevelLoader.RequestReloadLevel))]
        private static class ReloadPatch
        {
            private static bool Prefix(NetworkLevelLoader __instance)
            {
                if (!s_returning)
                    return true;
                // Cleared before anything else, so one defeat turns at most one reload into a
                // return.
                s_returning = false;

                string here = SceneManager.GetActiveScene().name;
                var region = Region.ForScene(here);
                // If the player has left the region since the defeat, the ordinary reload goes
                // ahead.
                if (region == null)
                    return true;

                string destination = Destination(s_cameFrom, region.EntranceScene);

                // The region's return spawn point only applies when going back to its entrance scene.
                int spawnPoint = destination == region.EntranceScene && region.ReturnSpawnIndex.Value >= 0 ? region.ReturnSpawnIndex.Value : 0;

                KitPlugin.Log.LogMessage(string.Format("Defeated in {0}, so returning to {1}, at spawn {2}.", here, destination, spawnPoint));
                // The switch happens only after the defeat screen is closed, or straight away if
                // it couldn't be shown.
                ShowDefeatScreen(() => __instance.RequestSwitchArea(destination, spawnPoint, 1.5f, false));
                return false;
            }
        }
    }
}
