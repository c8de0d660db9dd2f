using System;
using System.Collections;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace OutwardConstructionKit.Runtime
{
    // Tests the game by playing it, the way a person would. Does nothing unless
    // BepInEx\OCK_AutoTest.txt is there - CI writes it, and a player's game has
    // no such file.
    //
    // The request is one instruction a line:
    //   region X         a region to visit, in the order given; each one is
    //                    looked at for a while and gets a screenshot.
    //   startin X        the scene to travel to first, if the game didn't
    //                    start there.
    //   visit X          go to this one region and stop there for a person
    //                    to play.
    //   takeitems        take the region's items lying in each region visited.
    //   dieinregion      die in the last region visited - health to zero, the
    //                    defeat screen, back where the run began.
    //   trydoor          with "visit", try the water and the return door there.
    //   endinregion      stay in the last region instead of travelling back.
    //   stay             the game stays open, a person playing; without it the
    //                    game closes when the run is done.
    //   character X      the name of the character to start with.
    //   characterid X    its save id, which goes before the name.
    //
    // Choosing a character is the selection panel's own click handler, as a
    // person's click would be.
    internal static class AutoTest
    {
        // Written by CI, which is the only thing that writes it.
        private const string REQUEST_FILE   = "OCK_AutoTest.txt";
        /// <summary>
        /// Screenshots go in this folder under the BepInEx root, made on first use.
        /// </summary>
        private const string RESULTS_FOLDER = "OCK_AutoTest";
        /// <summary>
        /// Applies to every WaitFor; past it the step logs FAIL and the run stops.
        /// </summary>
        private const float STEP_TIMEOUT_SECONDS = 240f;

        // How long each region is looked at after arriving, before its
        // screenshot.
        private const float CHECKS_SECONDS = 12f;

        // Loaded from the cache, to check that its shaders work.
        private const string TEST_SHADER = "Custom/Water/CustomWater";

        // How far below is looked for, for the first thing the player stands
        // on. Generous, because a spawn point can be put above a floor.
        private const float GROUND_SEARCH_DISTANCE = 6f;

        // Where it is while a scene loads. Arriving at the end of this is not
        // arriving.
        private const string TRANSITION_SCENE = "LowMemory_TransitionScene";

        /// <summary>
        /// The trailing space means "visit" is matched only with an argument after it, and the
        /// prefix length is what gets cut off.
        /// </summary>
        private const string VISIT   = "visit ";
        private const string CHARACTER_ID = "characterid ";

        /// <summary>
        /// IMGUI drawn each frame; it shows while the run presses Continue and is removed before
        /// the character is chosen.
        /// </summary>
        private class StartingNotice : MonoBehaviour
        {
            private const string TEXT = "Starting your test. There's no need to click anything.";
            private const int FONT_SIZE = 30;
            private const float HEIGHT = 80f;
            // Near the top of the screen. Outward's own text fades out on a
            // timer - this stays until a character is chosen.
            private const float SCREEN_POSITION = 0.2f;
            private void OnGUI()
            {
                GUIStyle s = new GUIStyle(GUI.skin.box)
                {
                    fontSize = FONT_SIZE,
                    alignment = TextAnchor.MiddleCenter,
                };
                // Full screen width, its top at a fifth of the screen height; on 1080 lines, that
                // is 216 pixels down, 80 high.
                GUI.Box(new Rect(0f, Screen.height * SCREEN_POSITION, Screen.width, HEIGHT), TEXT, s);
            }
        }

        // False if no request is there, so a player's game costs nothing.
        public static bool Begin(KitPlugin plugin)
        {
            // The request file sits in the BepInEx root, beside the results folder.
            string path = Path.Combine(BepInEx.Paths.BepInExRootPath, REQUEST_FILE);
            if (!File.Exists(path)) return false;

            string[] request = File.ReadAllLines(path);
            // Deleted before anything runs, so a run that fails or hangs still won't repeat on the
            // next launch.
            File.Delete(path);                 // so the next, real launch of this same install isn't a test

            // Any run without a single "visit" line turns the self-check setting on.
            if (!request.Any(l => l.StartsWith(VISIT))) plugin.SelfCheck.Value = true;

            // The run keeps going while the game window isn't focused.
            Application.runInBackground = true;
            plugin.StartCoroutine(Run(request));
            return true;
        }

        // Turns the menu's input off while the run drives it, so a click
        // can't get in the way.
        private static void SetMenuInput(bool on)
        {
            CanvasGroup c = MenuManager.Instance.MasterCanvas;
            c.interactable = on;
            c.blocksRaycasts = on;
        }

        private static void Log(string message)
        {
            KitPlugin.Log.LogMessage("[AUTOTEST] " + message);
        }

        /// <summary>
        /// Calls done exactly once, true when the condition holds, false after the timeout. Counts
        /// unscaled time, so a paused or slowed game still times out.
        /// </summary>
        private static IEnumerator WaitFor(System.Func<bool> condition, string what, System.Action<bool> done)
        {
            float waited = 0f;
            while (!condition())
            {
                if (waited > STEP_TIMEOUT_SECONDS)
                {
                    Log("FAIL timed out waiting for " + what + ".");
                    done(false);
                    yield break;
                }
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            Log($"{what}, after {waited:0} s.");
            done(true);
        }

        private static IEnumerator Run(string[] request)
        {
            // Substring(7) is the length of "region "; each line's argument is trimmed.
            string[] visits = request.Where(l => l.StartsWith("region "))
                                     .Select(l => l.Substring(7).Trim()).ToArray();
            // Only an exact whole line "stay" counts, with no spaces around it; the same is true
            // of the other flag words.
            bool stay = request.Contains("stay");

            // Waits for the main menu, then shows a banner while the run
            // clicks through it.
            bool ok = false;
            MainScreen menu = null;
            UnityEngine.UI.Button continueButton = null;
            // One callback shared by most steps; each step sets ok, and it is checked straight
            // after.
            Action<bool> stepDone = r => ok = r;
            yield return WaitFor(() =>
            {
                menu = Resources.FindObjectsOfTypeAll<MainScreen>().FirstOrDefault(m => m.gameObject.activeInHierarchy);
                // The same readiness MainScreen.OnEnter waits for before it
                // shows the Continue button - without SaveRetrieved the button
                // isn't there to find.
                if (menu == null || SaveManager.Instance == null || !SaveManager.Instance.SaveRetrieved)
                    return false;
                // m_btnContinue is private, so it is read by reflection; if the field is renamed,
                // this throws.
                continueButton = (UnityEngine.UI.Button)AccessTools.Field(typeof(MainScreen), "m_btnContinue").GetValue(menu);
                // While the startup video plays, or is about to, a press could go to the video and
                // not the menu.
                if (StartupVideo.StartupVideoWillPlay || MenuManager.Instance.IsStartupVideoActive)
                    return false;
                return continueButton != null && continueButton.gameObject.activeInHierarchy && continueButton.interactable;
            }, "the main menu is ready", stepDone);
            if (!ok) yield break;

            SetMenuInput(false);
            StartingNotice notice = KitPlugin.Instance.gameObject.AddComponent<StartingNotice>();

            // A pause before and after Continue, so the menu can settle and the character list can
            // show.
            yield return new WaitForSecondsRealtime(2f);
            Log("Pressing Continue.");
            continueButton.onClick.Invoke();
            yield return new WaitForSecondsRealtime(2f);

            string wantedId = request.Where(l => l.StartsWith(CHARACTER_ID))
                                     .Select(l => l.Substring(CHARACTER_ID.Length).Trim()).FirstOrDefault();
            // Substring(10) is the length of "character ".
            string wanted = request.Where(l => l.StartsWith("character ")).Select(l => l.Substring(10).Trim()).FirstOrDefault();
            // Saves without a most recent instance can't be chosen or named, so they are left out.
            var characters = SaveManager.Instance.CharacterSaves.Where(s => s.MostRecentInstance != null).ToList();
            // Input comes back on before the choice, and before an early stop, so a failed run
            // never leaves the menu dead.
            SetMenuInput(true);
            UnityEngine.Object.Destroy(notice);
            // The id wins over the name; with neither given, the first save listed is taken.
            CharacterSaveInstanceHolder chosen = wantedId != null
                ? characters.FirstOrDefault(s => s.CharacterUID == wantedId)
                : wanted != null
                    ? characters.FirstOrDefault(s => s.MostRecentInstance.CharSave.PSave.Name == wanted)
                    : characters.FirstOrDefault();
            if (chosen == null)
            {
                Log("FAIL no character called '" + (wantedId ?? wanted) + "'. There are: " +
                    string.Join(", ", characters.Select(s => s.MostRecentInstance.CharSave.PSave.Name).ToArray()));
                yield break;
            }

            CharacterSelectionPanel selection = (CharacterSelectionPanel)
                AccessTools.Field(typeof(MainScreen), "m_characterSelection").GetValue(menu);
            Log("Choosing " + chosen.MostRecentInstance.CharSave.PSave.Name + ".");
            // The panel's own handler, so loading goes the way a real click makes it go.
            selection.OnCharacterClicked(chosen);
            // The transition scene is excluded, since a player and a finished load can show up
            // there before the real scene.
            yield return WaitFor(() => Player() != null && Loaded() &&
                UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != TRANSITION_SCENE, "the character is in the world", stepDone);
            if (!ok) yield break;

            yield return PressAnyKey(stepDone);
            if (!ok) yield break;

            // A single visit goes there and leaves the game to a person.
            string visit = request.Where(l => l.StartsWith(VISIT)).Select(l => l.Substring(VISIT.Length).Trim()).FirstOrDefault();
            if (visit != null)
            {
                // A region must be both known and loadable; otherwise the run stops with the error
                // above.
                Region target = Region.All.FirstOrDefault(r => r.Id == visit);
                if (target == null || !target.CanLoad)
                {
                    KitPlugin.Log.LogError("Couldn't go to '" + visit + "', because it isn't installed or can't load. The log above says why.");
                    Log("FAIL couldn't visit '" + visit + "'.");
                    yield break;
                }

                yield return new WaitForSecondsRealtime(1f);
                // After this, the game is left running for a person and Application.Quit is never
                // reached, whatever "stay" says.
                yield return Travel(target.SceneName, 0, stepDone);
                if (ok) Log("FINISHED, in " + visit + ", for a person to play.");
                if (ok && request.Contains("trydoor")) yield return TryUsing();
                yield break;
            }

            // The run starts at full health.
            Player().Stats.RestoreAllVitals();
            yield return new WaitForSecondsRealtime(3f);

            // Substring(8) is the length of "startin ".
            string startIn = request.Where(l => l.StartsWith("startin ")).Select(l => l.Substring(8).Trim()).FirstOrDefault();
            if (startIn != null && startIn != UnityEngine.SceneManagement.SceneManager.GetActiveScene().name)
            {
                yield return Travel(startIn, 0, stepDone);
                if (!ok) yield break;
                yield return new WaitForSecondsRealtime(3f);
            }

            // The scene the run calls home, after any startin travel, for dying and travelling
            // back.
            string home = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            // 1048576 bytes is one MB; for example 2147483648 bytes is logged as 2048 MB.
            Log($"Started in {home}, at memory {SceneExtractor.PrivateMemory() / 1048576} MB.");
            CheckStanding();

            if (KitPlugin.Instance.UseCache.Value)
            {
                Shader s = AssetCache.LoadShader(TEST_SHADER);
                Log(s != null && s.isSupported ? $"A shader from the cache works: {s.name}."
                                               : "FAIL couldn't load " + TEST_SHADER + " from the cache.");
                // Releasing here means the test shader isn't kept loaded through the visits.
                AssetCache.ReleaseAll();
            }

            foreach (string id in visits)
            {
                Region region = Region.All.FirstOrDefault(r => r.Id == id);
                // A missing or unloadable region is logged and skipped; only a failed travel stops
                // the run.
                if (region == null) { Log($"FAIL no region called '{id}'."); continue; }
                if (!region.CanLoad) { Log($"'{id}' can't load, so it's left closed, and isn't visited."); continue; }

                yield return Travel(region.SceneName, 0, stepDone);
                if (!ok) yield break;

                Log($"In {id}, at memory {SceneExtractor.PrivateMemory() / 1048576} MB.");
                // The region's contents can't kill the player during the look around, the
                // screenshot or the taking of items.
                Player().Invincible = true;
                yield return new WaitForSecondsRealtime(CHECKS_SECONDS);
                yield return Screenshot(id);
                if (request.Contains("takeitems"))
                {
                    yield return TakeItems();
                }
            }

            if (visits.Length > 0 && request.Contains("dieinregion"))
            {
                // Invincible was set on arriving in each region, so it is let
                // go of first, or the damage would change nothing.
                string died = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
                Log("Dying in " + died + ".");
                Player().Invincible = false;
                // Ten times maximum health, well past any armour or resistance reduction.
                Player().Stats.ReceiveDamage(Player().Stats.MaxHealth * 10f);

                ProloguePanel defeatScreen = null;
                // The defeat screen is found by being displayed, and kept for its own continue
                // below.
                yield return WaitFor(() => (defeatScreen = Resources.FindObjectsOfTypeAll<ProloguePanel>().FirstOrDefault(p => p.IsDisplayed)) != null, "the defeat screen is showing", stepDone);
                if (!ok) yield break;
                yield return new WaitForSecondsRealtime(2f);
                yield return Screenshot("defeat_screen");
                // The defeat screen's own continue, which takes the player
                // back to where the run began.
                yield return new WaitForSecondsRealtime(1f);
                defeatScreen.GoToNextPage();

                bool returned = false;
                // Death sends the player home, not to the place they died, so home is what is
                // waited for.
                yield return WaitFor(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == home &&
                    Player() != null && Loaded(), "arriving back in " + home, r => returned = r);
                if (!returned) yield break;

                // The load after respawning waits for a key like any other.
                yield return PressAnyKey(stepDone);
                if (!ok) yield break;
                yield return new WaitForSecondsRealtime(3f);

                Log($"Died in {died} and came back in {UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}, alive: {!Player().IsDead}, health {Player().Stats.CurrentHealth:0}.");
                CheckStanding();
                // Health restored so the trip home starts from full health.
                Player().Stats.RestoreAllVitals();
            }

            // Without "endinregion" the run travels back home, and this triggers the game's save.
            if (visits.Length > 0 && !request.Contains("endinregion"))
            {
                yield return Travel(home, 0, stepDone);
                if (!ok) yield break;
                Log($"Back in {home}, so the game saved on the way, at memory {SceneExtractor.PrivateMemory() / 1048576} MB.");
                Player().Invincible = false;
                yield return new WaitForSecondsRealtime(3f);
            }

            // Whoever takes over plays a character that can be hurt again.
            Player().Invincible = false;
            Log(stay ? "FINISHED, staying open for a person to take over." : "FINISHED, closing the game.");
            // Without "stay", the run only quits when it finishes; a failed step stops the run and
            // leaves the game open.
            if (!stay) Application.Quit();
        }

        // Checks the HUD, tries the water if there is any, then uses the
        // return door as a person would - going up to it.
        private static IEnumerator TryUsing()
        {
            // Gives the HUD time to come back after loading before it is checked.
            yield return new WaitForSecondsRealtime(4f);
            // All three must hold for the HUD to count as showing: fully opaque, interactable and
            // not hidden.
            Log((MenuManager.Instance.MasterCanvas.alpha == 1f && MenuManager.Instance.MasterCanvas.interactable && !Global.HideUI)
                ? "The HUD and menus are showing."
                : $"FAIL the HUD and menus are hidden: alpha {MenuManager.Instance.MasterCanvas.alpha}, interactable {MenuManager.Instance.MasterCanvas.interactable}, hidden {Global.HideUI}.");

            // Inactive objects are included, so water that is switched off still counts.
            WaterRender water = UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects()
                .SelectMany(r => r.GetComponentsInChildren<WaterRender>(true)).FirstOrDefault();
            if (water != null)
            {
                // Just above the water's origin, so the player stands in it and gets its prompt.
                Player().Teleport(water.transform.position + Vector3.up * 0.2f, Player().transform.rotation);
                yield return new WaitForSecondsRealtime(3f);
                InteractionTriggerBase drink = Player().Interactable;
                // A prompt counts if either the press text or the hold text has something in it.
                Log(drink != null && !string.IsNullOrEmpty(Player().PressText + Player().HoldText)
                    ? $"In the water, the prompt says '{Player().PressText}' '{Player().HoldText}'."
                    : "FAIL no prompt in the water.");
                yield return Screenshot("try_water");
                if (drink != null) drink.TryActivateBasicAction(Player());
                yield return new WaitForSecondsRealtime(3f);
            }

            GameObject door = GameObject.Find("OCK_ReturnDoor");
            if (door == null) { Log("FAIL no return door to try."); yield break; }
            // 1.2 units in front of the door, facing it, within reach of its interaction.
            Player().Teleport(door.transform.position + door.transform.forward * 1.2f,
                              Quaternion.LookRotation(-door.transform.forward));
            yield return new WaitForSecondsRealtime(3f);

            InteractionTriggerBase trigger = Player().Interactable;
            Log(trigger != null
                ? $"Beside the return door, the prompt says '{Player().PressText}'."
                : "FAIL no prompt beside the return door.");
            yield return Screenshot("try_door");
            // Without something to interact with, there's no door to use, so the step ends.
            if (trigger == null) yield break;

            string region = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            trigger.TryActivateBasicAction(Player());

            bool left = false;
            // Arriving means any other scene besides the region or the transition, with loading
            // done.
            yield return WaitFor(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != region
                                       && UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != TRANSITION_SCENE
                                       && Player() != null && Loaded(),
                                 "the return door led out of the region", r => left = r);
            Log($"Now in {UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}.");
        }

        private static IEnumerator TakeItems()
        {
            // Listed before taking any, so the list doesn't change while it is gone through.
            var inWorld = RegionItems.InWorld();
            Log($"{inWorld.Count} region items lying here: {string.Join(", ", inWorld.Select(i => i.Name + " at " + i.transform.position.ToString()).ToArray())}.");

            foreach (Item item in inWorld)
            {
                // A count before and after is how a take is proved: the bag must grow.
                int before = Player().Inventory.ItemCount(item.ItemID);
                Player().Inventory.TakeItem(item, false);
                yield return new WaitForSecondsRealtime(2f);
                int after = Player().Inventory.ItemCount(item.ItemID);
                Log(after > before
                    ? $"Took {item.ItemID}: the bag holds {after}."
                    : $"FAIL couldn't take {item.ItemID}: the bag holds {after}.");
            }
        }

        private static void CheckStanding()
        {
            Vector3 at = Player().transform.position;
            // Cast from a unit above the feet, so a player sunk a little into the floor still
            // finds it; triggers are ignored.
            bool standingOnSomething = Physics.Raycast(at + Vector3.up, Vector3.down,
                                                       GROUND_SEARCH_DISTANCE, Global.FullEnvironmentMask,
                                                       QueryTriggerInteraction.Ignore);
            Log(standingOnSomething ? $"Standing on the ground at {at}." : $"FAIL not standing on anything at {at}.");
        }

        private static Character Player()
        {
            // Null between scenes, when there's no character manager.
            return CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
        }

        private static bool Loaded()
        {
            return NetworkLevelLoader.Instance != null && NetworkLevelLoader.Instance.IsOverallLoadingDone;
        }

        // After a scene loads, Outward waits for a key before gameplay
        // begins. This is that key, asked for the way the loader asks.
        private static IEnumerator PressAnyKey(System.Action<bool> result)
        {
            // The loader's private method, reached by reflection; it throws if the method isn't
            // found.
            AccessTools.Method(typeof(NetworkLevelLoader), "SetContinueAfterLoading").Invoke(NetworkLevelLoader.Instance, null);
            yield return WaitFor(() => !NetworkLevelLoader.Instance.IsGameplayPaused, "gameplay has begun", result);
        }

        // Reports a failure if there's no area for the scene.
        private static IEnumerator Travel(string sceneName, int spawnPoint, System.Action<bool> result)
        {
            // Fails at once, with no travelling, when no area has this scene.
            var area = AreaManager.Instance.GetAreaFromSceneName(sceneName);
            if (area == null)
            {
                Log("FAIL no area for scene " + sceneName + ".");
                result(false);
                yield break;
            }

            Log("Travelling to " + sceneName + ".");
            // The area and the spawn point, with a 1.5 second fade.
            CharacterManager.Instance.RequestAreaSwitch(Player(), area, 0, spawnPoint, 1.5f, string.Empty);

            bool arrived = false;
            // The switch fades out before loading begins, and until then the scene being left may be
            // the one asked for, so arriving is only looked for once loading is under way.
            yield return WaitFor(() => !Loaded(), "loading " + sceneName + " has begun", r => arrived = r);
            if (!arrived) { result(false); yield break; }
            yield return WaitFor(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == sceneName
                                       && Player() != null && Loaded(),
                                 "arrived in " + sceneName, r => arrived = r);
            if (!arrived) { result(false); yield break; }

            yield return PressAnyKey(result);
        }

        private static IEnumerator Screenshot(string name)
        {
            string folder = Path.Combine(BepInEx.Paths.BepInExRootPath, RESULTS_FOLDER);
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, name + ".png");
            // Taken at the end of the frame, once the frame is drawn in full.
            yield return new WaitForEndOfFrame();
            // Writing the file may finish later than this call returns.
            ScreenCapture.CaptureScreenshot(file);
            Log("Screenshot " + file);
        }
    }
}
