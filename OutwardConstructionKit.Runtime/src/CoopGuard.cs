using System;
using System.Collections;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OutwardConstructionKit.Runtime
{
    /// <summary>
    /// Keeps a guest and a host on regions that both of them have, in the same version.
    /// 
    /// Each person's own installed set goes out when the room is joined. A guest who connects while the host is in
    /// a region and doesn't have it is disconnected after a short wait, and an area switch into a region that
    /// another player lacks is refused, which leaves everyone where they were.
    /// </summary>
    internal static class CoopGuard
    {
        /// <summary>
        /// The player property name; both players must use the same one to see each other's set.
        /// </summary>
        private const string PROPERTY = "ock_regions";
        private const char SEPARATOR = ';';

        /// How long a newly connected guest has to report their installed regions before they're checked.
        private const float SECONDS_TO_HEAR_FROM_GUEST = 8f;

        public static void Patch(Harmony harmony)
        {
            harmony.PatchAll(typeof(JoinedRoomPatch));
            harmony.PatchAll(typeof(PlayerConnectedPatch));
            harmony.PatchAll(typeof(AreaSwitchPatch));
        }

        /// <summary>What this person has installed, written as region signatures joined by {{SEPARATOR}}.</summary>
        internal static string Describe(System.Collections.Generic.IEnumerable<string> regionSignatures)
        {
            // A signature containing the separator would be split into two entries by Has.
            return string.Join(SEPARATOR.ToString(), regionSignatures.ToArray());
        }

        internal static bool Has(string description, string regionSignature)
        {
            // Whole entries are compared, so a signature that's only part of another doesn't
            // match.
            return !string.IsNullOrEmpty(description) && description.Split(SEPARATOR).Contains(regionSignature);
        }

        private static bool Lacks(PhotonPlayer player, Region region)
        {
            // A player who hasn't said what they have counts as lacking it.
            return !Has(player.CustomProperties[PROPERTY] as string, region.Signature);
        }

        /// <summary>
        /// Logged, and shown on the local player's screen.
        /// </summary>
        private static void Tell(string message)
        {
            KitPlugin.Log.LogWarning(message);
            Character player = CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
            if (player != null && player.CharacterUI != null)
                player.CharacterUI.ShowInfoNotification(message);
        }

        private static IEnumerator CheckGuestSoon(PhotonPlayer guest)
        {
            // Real time, so a paused or slowed game doesn't stretch the wait.
            yield return new WaitForSecondsRealtime(SECONDS_TO_HEAR_FROM_GUEST);

            // Still in a region, still the host, the guest still here and still lacking it.
            Region here = Region.ForScene(SceneManager.GetActiveScene().name);
            // Everything may have changed during the wait, so each condition is checked again
            // before disconnecting anyone.
            if (here == null || !PhotonNetwork.isMasterClient || !PhotonNetwork.playerList.Contains(guest) || !Lacks(guest, here))
                yield break;

            Tell(guest.NickName + " doesn't have this version of " + here.DisplayName + ", so they couldn't join.");
            // Only the host can close another player's connection.
            PhotonNetwork.CloseConnection(guest);
        }

        /// <summary>Writes this person's installed set as a player property when the room is joined.</summary>
        [HarmonyPatch(typeof(NetworkLevelLoader), nameof(NetworkLevelLoader.OnJoinedRoom))]
        private static class JoinedRoomPatch
        {
            private static void Prefix()
            {
                try
                {
                    // Sent before the game handles the join, so others can see the set as early as
                    // possible.
                    PhotonNetwork.player.SetCustomProperties(new Hashtable
                    {
                        { PROPERTY, Describe(Region.All.Select(r => r.Signature)) }
                    });
                }
                catch (Exception e)
                {
                    // Without the property this person counts as lacking every region.
                    KitPlugin.Log.LogError("Couldn't tell the room which regions are installed: " + e);
                }
            }
        }

        /// <summary>When a guest connects while the host is in a region, checks after a while that they have it.</summary>
        [HarmonyPatch(typeof(NetworkLevelLoader), nameof(NetworkLevelLoader.OnPhotonPlayerConnected))]
        private static class PlayerConnectedPatch
        {
            private static void Postfix(PhotonPlayer _newPlayer)
            {
                // Outside a region there's nothing to check, and an area switch later is checked
                // separately.
                if (PhotonNetwork.isMasterClient && Region.ForScene(SceneManager.GetActiveScene().name) != null)
                    KitPlugin.Instance.StartCoroutine(CheckGuestSoon(_newPlayer));
            }
        }

        [HarmonyPatch(typeof(CharacterManager), nameof(CharacterManager.RequestAreaSwitch))]
        private static class AreaSwitchPatch
        {
            /// <summary>
            /// Returning false skips the game's switch, so nobody moves.
            /// </summary>
            private static bool Prefix(Area _areaToSwitchTo)
            {
                // A switch to anywhere that isn't a region is let through.
                Region region = _areaToSwitchTo != null ? Region.ForScene(_areaToSwitchTo.SceneName) : null;
                if (region == null)
                    return true;

                // Only the other players are checked, the local one has every installed region.
                var without = PhotonNetwork.otherPlayers.Where(p => Lacks(p, region)).Select(p => p.NickName).ToList();
                if (without.Count == 0)
                    return true;

                Tell(string.Join(", ", without.ToArray()) + " can't come to " + region.DisplayName + ", because they don't have this version of it.");
                return false;
            }
        }
    }
}
