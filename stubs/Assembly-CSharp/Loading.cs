// Stand-in for the game's own code: areas, the level loader, saves and the menu. Only what the kit,
// its autotest and the example reach; names of patched members and parameters are the game's.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

public class Area
{
    public int ID;
    public string SceneName;
    public string DefaultName;
    public string NameLocKey;
    public string DescriptionLocKey;
    public string MapResourcesName;
    [SerializeField] private string m_splashScreenPath;
    [SerializeField] private string m_mapScreenPath;

    internal void SetScreens(string splash, string map)
    {
        m_splashScreenPath = splash;
        m_mapScreenPath = map;
    }
}

public class AreaManager : MonoBehaviour
{
    // Scenes the stand-in knows by name keep these ids; any other build scene gets 1000 + its index.
    public enum AreaEnum
    {
        CierzoNewTerrain = 100,
        Monsoon = 200,
        MainMenu_Empty = 900,
        LowMemory_TransitionScene = 901,
    }

    public static AreaManager Instance;
    public static string[] ActiveScenes = new string[0];

    public Area[] Areas = new Area[0];
    private Dictionary<int, Area> m_areas = new Dictionary<int, Area>();

    // An area per build-settings scene; the kit adds its regions after this.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Instance = this;
        var areas = new List<Area>();
        for (int i = 0; i < SceneManager.sceneCountInBuildSettings; i++)
        {
            string scene = Path.GetFileNameWithoutExtension(SceneUtility.GetScenePathByBuildIndex(i));
            AreaEnum known;
            var area = new Area
            {
                ID = Enum.TryParse(scene, out known) ? (int)known : 1000 + i,
                SceneName = scene,
                DefaultName = scene == "CierzoNewTerrain" ? "Cierzo" : scene,
                NameLocKey = "Area_" + scene,
                DescriptionLocKey = "Area_" + scene + "_Desc",
                MapResourcesName = scene + "Map",
            };
            area.SetScreens("Loading/" + scene + "_Splash", "Maps/" + scene + "_Map");
            areas.Add(area);
            m_areas[area.ID] = area;
        }
        Areas = areas.ToArray();
        ActiveScenes = Areas.Where(a => a.ID < 900).Select(a => a.SceneName).ToArray();
    }

    public Area GetAreaFromSceneName(string _sceneName)
    {
        return Areas.FirstOrDefault(a => a != null && a.SceneName == _sceneName);
    }

    public Area GetArea(int _areaId)
    {
        Area area;
        return m_areas.TryGetValue(_areaId, out area) ? area : null;
    }
}

public class NetworkLevelLoader : MonoBehaviour
{
    private const string TRANSITION_SCENE = "LowMemory_TransitionScene";

    public static NetworkLevelLoader Instance;

    public bool LowMemoryLoading { get; set; } = true;
    public bool IsOverallLoadingDone { get; private set; } = true;
    public bool IsGameplayPaused { get; private set; }

    private bool m_transitionSceneLoaded;
    private bool m_continueAfterLoading;
    private bool m_loading;
    private bool m_inLevel;
    private string m_levelToLoad;
    private int m_spawnPoint;
    private bool m_fromSave;

    private void Awake()
    {
        Instance = this;
    }

    private static readonly KeyCode[] s_keys = (KeyCode[])Enum.GetValues(typeof(KeyCode));

    // After a load the game waits for any key before gameplay begins.
    private void Update()
    {
        if (IsOverallLoadingDone && IsGameplayPaused && s_keys.Any(Input.GetKeyDown)) SetContinueAfterLoading();
    }

    public void RequestSwitchArea(string _levelName, int _spawnPoint, float _delay, bool _instant)
    {
        BeginLoad(_levelName, _spawnPoint, false, _instant ? 0f : _delay);
    }

    // Loads the current level again, the character where the save has it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestReloadLevel()
    {
        BeginLoad(SceneManager.GetActiveScene().name, 0, true, 0.5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnJoinedRoom()
    {
        Debug.Log("[Network] Joined a room as " + (PhotonNetwork.isMasterClient ? "host." : "guest."));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPhotonPlayerConnected(PhotonPlayer _newPlayer)
    {
        Debug.Log("[Network] " + _newPlayer.NickName + " joined.");
    }

    internal void LoadFromSave(SaveInstance _save)
    {
        CharacterManager.Instance.SpawnLocalCharacter(_save.CharSave.PSave.Name);
        BeginLoad(_save.CharSave.PSave.AreaName, 0, true, 0f);
    }

    private void BeginLoad(string level, int spawnPoint, bool fromSave, float delay)
    {
        if (m_loading)
        {
            Debug.LogWarning("[Loader] Already loading " + m_levelToLoad + ", so " + level + " is ignored.");
            return;
        }
        m_loading = true;
        m_transitionSceneLoaded = false;
        m_levelToLoad = level;
        m_spawnPoint = spawnPoint;
        m_fromSave = fromSave;
        // Leaving a level stores its environment in the save.
        SaveInstance save = SaveManager.Instance != null ? SaveManager.Instance.CurrentSave : null;
        if (m_inLevel && save != null) save.StoreEnvironment();
        m_inLevel = false;
        StartCoroutine(StartAfter(delay));
    }

    // The screen fades out first; loading, and the pause after it, begin only then.
    private IEnumerator StartAfter(float delay)
    {
        if (delay > 0f) yield return new WaitForSecondsRealtime(delay);
        IsOverallLoadingDone = false;
        IsGameplayPaused = true;
        m_continueAfterLoading = false;
        StartLoadLevel();
    }

    // The transition scene comes first when loading low on memory; this runs again once it is in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartLoadLevel()
    {
        if (LowMemoryLoading && !m_transitionSceneLoaded) StartCoroutine(LoadTransition());
        else StartCoroutine(LoadLevel());
    }

    private IEnumerator LoadTransition()
    {
        yield return SceneManager.LoadSceneAsync(TRANSITION_SCENE, LoadSceneMode.Single);
        m_transitionSceneLoaded = true;
        StartLoadLevel();
    }

    private IEnumerator LoadLevel()
    {
        Debug.Log("[Loader] Loading " + m_levelToLoad + ".");
        AsyncOperation load = SceneManager.LoadSceneAsync(m_levelToLoad, LoadSceneMode.Single);
        if (load == null)
        {
            Debug.LogError("[Loader] There's no scene called " + m_levelToLoad + ".");
            m_loading = false;
            yield break;
        }
        yield return load;
        ItemManager.Instance.ForgetDestroyed();

        Character character = CharacterManager.Instance.GetFirstLocalCharacter();
        if (character != null)
        {
            if (m_fromSave) character.CheckLoadPosition();
            else character.PlaceAtSpawn(m_spawnPoint);
            if (character.IsDead) character.Revive();
        }

        SaveInstance save = SaveManager.Instance.CurrentSave;
        if (save != null) save.ApplyEnvironment();
        MidLoadLevel();
        ItemManager.Instance.DoneLoadingLevel();
        if (save != null && character != null) save.RecordArrival(character);

        m_transitionSceneLoaded = false;
        m_loading = false;
        m_inLevel = true;
        IsOverallLoadingDone = true;
        IsGameplayPaused = !m_continueAfterLoading;
        Debug.Log("[Loader] " + m_levelToLoad + " is loaded" + (IsGameplayPaused ? "; press any key." : "."));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void MidLoadLevel()
    {
    }

    private void SetContinueAfterLoading()
    {
        m_continueAfterLoading = true;
        if (IsOverallLoadingDone) IsGameplayPaused = false;
    }
}

public class CharacterManager : MonoBehaviour
{
    public static CharacterManager Instance;

    /// <summary>
    /// Only one local character is held here, so GetFirstLocalCharacter returns it or null. The
    /// game can have more than one local character, for split-screen play.
    /// </summary>
    private Character m_localCharacter;

    private void Awake()
    {
        Instance = this;
    }

    public Character GetFirstLocalCharacter()
    {
        return m_localCharacter != null ? m_localCharacter : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestAreaSwitch(Character _character, Area _areaToSwitchTo, int _longTravelTime, int _spawnPoint,
        float _offsetTime, string _overrideLocKey)
    {
        if (_areaToSwitchTo == null) return;
        NetworkLevelLoader.Instance.RequestSwitchArea(_areaToSwitchTo.SceneName, _spawnPoint, _offsetTime, false);
    }

    // The player's character lives through level loads.
    internal Character SpawnLocalCharacter(string _name)
    {
        if (m_localCharacter != null) return m_localCharacter;
        var body = new GameObject("PlayerChar " + _name);
        body.SetActive(false);
        DontDestroyOnLoad(body);
        m_localCharacter = body.AddComponent<Character>();
        m_localCharacter.MakeLocal(_name, UID.Generate());
        body.SetActive(true);
        return m_localCharacter;
    }
}

public class DefeatScenariosManager : MonoBehaviour
{
    public static DefeatScenariosManager Instance;

    private void Awake()
    {
        Instance = this;
    }

    // No scenario applies, so the level is loaded again; a guest waits for the host's.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FailSafeDefeat()
    {
        Debug.Log("[Defeat] The party is defeated.");
        if (!PhotonNetwork.isNonMasterClientInRoom) NetworkLevelLoader.Instance.RequestReloadLevel();
    }
}

public class StartupVideo
{
    public static bool StartupVideoWillPlay;
}

public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager Instance;
    public bool Loaded { get; private set; }

    private void Awake()
    {
        Instance = this;
        Loaded = true;
    }
}

public class Global
{
    public static int FullEnvironmentMask = LayerMask.GetMask("Default", "LargeEnvironment", "Terrain");
    public static int WaterMask = LayerMask.GetMask("Water");
    public static Camera MainCamera;
    public static bool HideUI;
}

// ---- Saves, kept in memory ----

public class PlayerSaveData
{
    public string Name;
    public string AreaName;
    public Vector3? Position;
}

public class CharacterSave
{
    public PlayerSaveData PSave;
}

public class SaveInstance
{
    public CharacterSave CharSave;
    private readonly Dictionary<string, EnvironmentSave> m_environments = new Dictionary<string, EnvironmentSave>();

    // The level just loaded gets what the save keeps of it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyEnvironment()
    {
        string area = SceneManager.GetActiveScene().name;
        var live = new EnvironmentSave { AreaName = area };
        EnvironmentSave stored;
        if (m_environments.TryGetValue(area, out stored)) live.ProcessDeserialize(stored.Copy());
        live.ApplyData();
        ItemManager.Instance.RestoreItems(live.ItemSaves);
    }

    internal void StoreEnvironment()
    {
        var save = new EnvironmentSave();
        save.PrepareSave();
        m_environments[save.AreaName] = save;
    }

    internal void RecordArrival(Character _character)
    {
        CharSave.PSave.AreaName = SceneManager.GetActiveScene().name;
        CharSave.PSave.Position = _character.transform.position;
    }
}

public class EnvironmentSave
{
    internal struct ItemSave
    {
        public string UID;
        public int ItemID;
        public Vector3 Position;
        public Quaternion Rotation;
    }

    public string AreaName;
    public string DEPRECATED_MapSaveData;
    internal List<ItemSave> ItemSaves = new List<ItemSave>();

    // Takes the game's own fields from the save read; the deprecated one is left alone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessDeserialize(EnvironmentSave _elementSave)
    {
        AreaName = _elementSave.AreaName;
        ItemSaves = new List<ItemSave>(_elementSave.ItemSaves);
    }

    // The stand-in keeps none of the game's own environment state (weather, doors...), so nothing can
    // fail to apply; the saved world items are put back by the ItemManager.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyData()
    {
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareSave()
    {
        AreaName = SceneManager.GetActiveScene().name;
        ItemSaves = ItemManager.Instance.SaveWorldItems();
    }

    internal EnvironmentSave Copy()
    {
        return new EnvironmentSave
        {
            AreaName = AreaName,
            DEPRECATED_MapSaveData = DEPRECATED_MapSaveData,
            ItemSaves = new List<ItemSave>(ItemSaves),
        };
    }
}

public class CharacterSaveInstanceHolder
{
    public string CharacterUID;
    public SaveInstance MostRecentInstance;
    public SaveInstance CurrentSaveInstance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChooseCharacterSaveInstance()
    {
        CurrentSaveInstance = MostRecentInstance;
    }
}

public class SaveManager : MonoBehaviour
{
    public static SaveManager Instance;

    public bool SaveRetrieved { get; private set; }
    public List<CharacterSaveInstanceHolder> CharacterSaves { get; } = new List<CharacterSaveInstanceHolder>();
    internal SaveInstance CurrentSave;

    // One character, saved in Cierzo with no position yet.
    private void Awake()
    {
        Instance = this;
        // The save list is fixed at this single entry and no file is read, whereas the game fills
        // it from the player's saved games.
        var player = new PlayerSaveData { Name = "Wanderer", AreaName = "CierzoNewTerrain" };
        CharacterSaves.Add(new CharacterSaveInstanceHolder
        {
            CharacterUID = "W4nd3rerCharacterUID01",
            MostRecentInstance = new SaveInstance { CharSave = new CharacterSave { PSave = player } },
        });
    }

    // Reading the save files takes until the first frame.
    private void Start()
    {
        SaveRetrieved = true;
    }
}

// ---- Menu ----

public class EventContextData
{
    public class ContextScreen
    {
        public string DefaultText;
    }
}

public class MenuManager : MonoBehaviour
{
    private const string MENU_SCENE = "MainMenu_Empty";

    public static MenuManager Instance;

    public CanvasGroup MasterCanvas;
    public bool IsStartupVideoActive { get; private set; }
    [SerializeField] private MainScreen m_mainScreen;
    [SerializeField] private ProloguePanel m_prologuePanel;

    internal void Setup(CanvasGroup canvas, MainScreen mainScreen, ProloguePanel prologue)
    {
        MasterCanvas = canvas;
        m_mainScreen = mainScreen;
        m_prologuePanel = prologue;
    }

    private void Awake()
    {
        Instance = this;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    // The main screen shows in the menu scene only.
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (mode == LoadSceneMode.Single) m_mainScreen.gameObject.SetActive(scene.name == MENU_SCENE);
    }

    public void ShowProloguePanel(EventContextData.ContextScreen[] _screens, UnityAction _onDone)
    {
        m_prologuePanel.Show(_screens, _onDone);
    }
}

public class MainScreen : MonoBehaviour
{
    [SerializeField] private UnityEngine.UI.Button m_btnContinue;
    [SerializeField] private CharacterSelectionPanel m_characterSelection;

    internal UnityEngine.UI.Button ContinueButton { get { return m_btnContinue; } }
    internal CharacterSelectionPanel CharacterSelection { get { return m_characterSelection; } }

    internal void Setup(UnityEngine.UI.Button continueButton, CharacterSelectionPanel selection)
    {
        m_btnContinue = continueButton;
        m_characterSelection = selection;
        m_btnContinue.onClick.AddListener(OnContinue);
    }

    private void Update()
    {
        m_btnContinue.interactable = SaveManager.Instance != null && SaveManager.Instance.SaveRetrieved
            && SaveManager.Instance.CharacterSaves.Count > 0;
    }

    private void OnContinue()
    {
        m_characterSelection.gameObject.SetActive(true);
    }
}

public class CharacterSelectionPanel : MonoBehaviour
{
    // Loads the character's most recent save where it was saved.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCharacterClicked(CharacterSaveInstanceHolder _character)
    {
        if (_character == null || _character.MostRecentInstance == null) return;
        _character.ChooseCharacterSaveInstance();
        SaveManager.Instance.CurrentSave = _character.CurrentSaveInstance;
        gameObject.SetActive(false);
        transform.parent.gameObject.SetActive(false);
        Debug.Log("[Menu] Continuing as " + _character.CurrentSaveInstance.CharSave.PSave.Name + ".");
        NetworkLevelLoader.Instance.LoadFromSave(_character.CurrentSaveInstance);
    }
}

public class ProloguePanel : MonoBehaviour
{
    private EventContextData.ContextScreen[] m_screens = new EventContextData.ContextScreen[0];
    private int m_page;
    private UnityAction m_onDone;

    public bool IsDisplayed { get; private set; }

    internal void Show(EventContextData.ContextScreen[] screens, UnityAction onDone)
    {
        m_screens = screens ?? new EventContextData.ContextScreen[0];
        m_page = 0;
        m_onDone = onDone;
        IsDisplayed = true;
        gameObject.SetActive(true);
        LogPage();
    }

    // Past the last page the panel closes and what was waiting on it goes on.
    public void GoToNextPage()
    {
        if (!IsDisplayed) return;
        if (++m_page < m_screens.Length)
        {
            LogPage();
            return;
        }
        IsDisplayed = false;
        gameObject.SetActive(false);
        UnityAction then = m_onDone;
        m_onDone = null;
        if (then != null) then();
    }

    private void LogPage()
    {
        if (m_page < m_screens.Length) Debug.Log("[Prologue] " + m_screens[m_page].DefaultText);
    }
}
