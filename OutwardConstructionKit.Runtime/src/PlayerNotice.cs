using System.Collections.Generic;

namespace OutwardConstructionKit.Runtime
{
    // Problems with the player's own content - something in Mods that failed
    // to install, missing read permission - get written to the log, but the
    // player is playing Outward, not reading the log. This shows them as a
    // notification in the game itself, which Outward has for this.
    //
    // If notifications don't show, this does nothing and the log still has it.
    internal static class PlayerNotice
    {
        /// <summary>
        /// Messages wait here until a character and its UI exist; ShowPending empties the list once
        /// they have been shown.
        /// </summary>
        private static readonly List<string> s_pending = new List<string>();
        /// <summary>
        /// Holds every message ever added and is never cleared, so the same problem is never queued
        /// or logged twice in a session.
        /// </summary>
        private static readonly HashSet<string> s_said = new HashSet<string>();

        public static void Add(string message)
        {
            if (!s_said.Add(message)) return;                 // once per problem, not every time the UI runs
            KitPlugin.Log.LogWarning("Notice: " + message);
            s_pending.Add(message);
        }

        // Called every frame, so by the time this has something to show, there
        // is a character and a UI for it to show on. Once shown, it is shown.
        public static void ShowPending()
        {
            // Everything pending goes out as one notification rather than one per message.
            if (s_pending.Count == 0 || CharacterManager.Instance == null) return;
            var c = CharacterManager.Instance.GetFirstLocalCharacter();
            if (c == null || c.CharacterUI == null) return;

            c.CharacterUI.ShowInfoNotification("Construction Kit: "
                + string.Join(" ", s_pending.ToArray()) + " See BepInEx/LogOutput.log.");
            // Cleared only after showing, so anything added before a character exists waits for
            // the next frame.
            s_pending.Clear();
        }
    }
}
