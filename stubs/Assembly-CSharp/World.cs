// Stand-in for the game's own code: characters, AI markers, items, interactions, water and the
// scene managers. Serialized fields follow Unity's rules, so they survive the level files.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public struct UID
{
    private string m_value;

    public UID(string _value)
    {
        m_value = _value;
    }

    public static UID Generate()
    {
        return new UID(Guid.NewGuid().ToString("N").Substring(0, 22));
    }

    public bool IsNull { get { return string.IsNullOrEmpty(m_value); } }
    public string Value { get { return m_value; } }

    public static implicit operator string(UID _uid)
    {
        return _uid.m_value;
    }

    public override string ToString()
    {
        return m_value;
    }
}

public interface IUIDHolder
{
    UID HolderUID { get; }
    void SetHolderUID(UID _uid);
}

// ---- Characters ----

public class CharacterUI
{
    public void ShowInfoNotification(string _text)
    {
        Debug.Log("[Notification] " + _text);
    }
}

public class CharacterStats
{
    private readonly Character m_character;

    public CharacterStats(Character _character)
    {
        m_character = _character;
    }

    public float MaxHealth { get; private set; } = 100f;
    public float CurrentHealth { get; private set; } = 100f;

    public void RestoreAllVitals()
    {
        CurrentHealth = MaxHealth;
    }

    // Damage past the health left kills, unless the character can't be hurt.
    public void ReceiveDamage(float _damage)
    {
        if (m_character.IsDead || m_character.Invincible || _damage <= 0f) return;
        CurrentHealth = Math.Max(0f, CurrentHealth - _damage);
        if (CurrentHealth <= 0f) m_character.Die();
    }
}

public class CharacterInventory
{
    private readonly Character m_owner;
    private readonly List<Item> m_items = new List<Item>();

    public CharacterInventory(Character _owner)
    {
        m_owner = _owner;
    }

    public int ItemCount(int _itemID)
    {
        return m_items.Count(i => i != null && i.ItemID == _itemID);
    }

    // The item leaves the world for the bag, which travels with the character.
    public void TakeItem(Item _item, bool _tryToEquip)
    {
        if (_item == null || _item.OwnerCharacter != null) return;
        ItemManager.Instance.Forget(_item);
        _item.IsInWorld = false;
        _item.OwnerCharacter = m_owner;
        _item.gameObject.SetActive(false);
        _item.transform.SetParent(m_owner.transform, false);
        m_items.Add(_item);
        Debug.Log("[Inventory] " + m_owner.Name + " took " + _item.Name + ".");
    }
}

public class Character : MonoBehaviour, IUIDHolder
{
    // The interaction capsule on the character: 0.5 in radius, 1.8 high.
    private const float CAPSULE_RADIUS = 0.5f;
    private const float CAPSULE_HEIGHT = 1.8f;

    [SerializeField] private string m_name;
    [SerializeField] private string m_uid;

    public bool IsLocalPlayer { get; private set; }
    public string Name { get { return m_name; } internal set { m_name = value; } }
    public bool IsDead { get; private set; }
    public bool Invincible { get; set; }
    public CharacterStats Stats { get; private set; }
    public CharacterInventory Inventory { get; private set; }
    public CharacterUI CharacterUI { get; private set; }
    public UID HolderUID { get { return new UID(m_uid); } }

    private void Awake()
    {
        Stats = new CharacterStats(this);
        Inventory = new CharacterInventory(this);
    }

    internal void MakeLocal(string _name, UID _uid)
    {
        m_name = _name;
        m_uid = _uid;
        IsLocalPlayer = true;
        CharacterUI = new CharacterUI();
    }

    public void SetUID(UID _uid)
    {
        SetHolderUID(_uid);
    }

    public void SetHolderUID(UID _uid)
    {
        m_uid = _uid;
    }

    public void Teleport(Vector3 _pos, Quaternion _rot)
    {
        transform.SetPositionAndRotation(_pos, _rot);
    }

    // Back where the save has the character in this level, else at the first spawn point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckLoadPosition()
    {
        SaveInstance save = SaveManager.Instance != null ? SaveManager.Instance.CurrentSave : null;
        PlayerSaveData player = save != null ? save.CharSave.PSave : null;
        if (player != null && player.Position.HasValue && player.AreaName == SceneManager.GetActiveScene().name)
            transform.position = player.Position.Value;
        else
            PlaceAtSpawn(0);
    }

    internal void PlaceAtSpawn(int _index)
    {
        SpawnPointManager manager = SpawnPointManager.Instance;
        if (manager == null || manager.SpawnPoints == null || manager.SpawnPoints.Length == 0)
        {
            Debug.LogWarning("[Character] No spawn points here; " + Name + " stays at " + transform.position + ".");
            return;
        }
        Transform spawn = manager.SpawnPoints[_index >= 0 && _index < manager.SpawnPoints.Length ? _index : 0];
        if (spawn == null) return;
        Teleport(spawn.position, spawn.rotation);
    }

    internal void Die()
    {
        IsDead = true;
        Debug.Log("[Character] " + Name + " died.");
        if (IsLocalPlayer && DefeatScenariosManager.Instance != null) DefeatScenariosManager.Instance.FailSafeDefeat();
    }

    internal void Revive()
    {
        IsDead = false;
        Stats.RestoreAllVitals();
    }

    // The nearest interaction within reach: a water zone stood in, else the nearest trigger whose
    // detection radius reaches the capsule.
    public InteractionTriggerBase Interactable
    {
        get
        {
            Vector3 feet = transform.position;
            foreach (WaterSource water in FindObjectsOfType<WaterSource>())
            {
                InteractionTriggerBase drink = water.GetComponent<InteractionTriggerBase>();
                if (water.isActiveAndEnabled && drink != null && drink.isActiveAndEnabled && water.Contains(feet)) return drink;
            }
            InteractionTriggerBase best = null;
            float bestDistance = float.MaxValue;
            foreach (InteractionTriggerBase trigger in FindObjectsOfType<InteractionTriggerBase>())
            {
                if (!trigger.isActiveAndEnabled || trigger.GetComponent<WaterSource>() != null) continue;
                Vector3 at = trigger.transform.position;
                float y = Math.Min(Math.Max(at.y, feet.y + CAPSULE_RADIUS), feet.y + CAPSULE_HEIGHT - CAPSULE_RADIUS);
                float distance = Math.Max(0f, (at - new Vector3(feet.x, y, feet.z)).magnitude - CAPSULE_RADIUS);
                if (distance <= trigger.DetectionColliderRadius && distance < bestDistance)
                {
                    best = trigger;
                    bestDistance = distance;
                }
            }
            return best;
        }
    }

    public string PressText { get { return TextOf(true); } }
    public string HoldText { get { return TextOf(false); } }

    private string TextOf(bool press)
    {
        InteractionTriggerBase trigger = Interactable;
        InteractionBase action = trigger != null ? trigger.BasicAction : null;
        return action == null ? "" : press ? action.PressText : action.HoldText;
    }
}

// ---- AI ----

public class CharacterAI : MonoBehaviour
{
    private const float CLOSE_DISTANCE = 10f;

    [SerializeField] private AIRoot m_aiStatesRoot;
    [SerializeField] private AIState[] m_aiStates;
    public bool InstantiateCharAIDisable = true;

    internal void SetStates(AIRoot root, AIState[] states)
    {
        m_aiStatesRoot = root;
        m_aiStates = states;
    }

    public bool CloseToPlayer
    {
        get
        {
            Character player = CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
            return player != null && (player.transform.position - transform.position).sqrMagnitude < CLOSE_DISTANCE * CLOSE_DISTANCE;
        }
    }
}

public class AIRoot : MonoBehaviour
{
}

public class AIState : MonoBehaviour
{
}

public class CharAIDisable : MonoBehaviour
{
}

public class QuestEventOnDeath : MonoBehaviour
{
}

public class AISquadMember : MonoBehaviour
{
}

public class AISquadManager : MonoBehaviour
{
    public static AISquadManager Instance;
    public Vector2 AIEnableDistances;

    private void Awake()
    {
        Instance = this;
    }
}

public class AIPresetSetup
{
}

public class AISceneManager : MonoBehaviour
{
    public static AISceneManager Instance;
    public List<AIPresetSetup> PresetSetups { get; set; }

    private void Awake()
    {
        Instance = this;
    }
}

// ---- Scene managers ----

public class SpawnPointManager : MonoBehaviour
{
    public static SpawnPointManager Instance;
    public Transform[] SpawnPoints;

    private void Awake()
    {
        Instance = this;
    }
}

public class EnvironmentConditions : MonoBehaviour
{
    public static EnvironmentConditions Instance;
    public Season[] Seasons;

    private void Awake()
    {
        Instance = this;
    }
}

public class Season : MonoBehaviour
{
}

public class LargeTerrainData : MonoBehaviour
{
}

public class TOD_Sky : MonoBehaviour
{
}

public class SceneInteractionManager : MonoBehaviour
{
    public static SceneInteractionManager Instance;
    private void Awake()
    {
        Instance = this;
    }
}

public class NetworkEnvironment : MonoBehaviour
{
    public static NetworkEnvironment Instance;
    private void Awake()
    {
        Instance = this;
    }
}

public class WeatherManager : MonoBehaviour
{
    public static WeatherManager Instance;
    private void Awake()
    {
        Instance = this;
    }
}

public class QuestEventManager : MonoBehaviour
{
    public static QuestEventManager Instance;
    private void Awake()
    {
        Instance = this;
    }
}

public class SceneWind : MonoBehaviour
{
    public static SceneWind Instance;
    private void Awake()
    {
        Instance = this;
    }
}

public class TerrainManager : MonoBehaviour
{
    public static TerrainManager Instance;
    private void Awake()
    {
        Instance = this;
    }
}

public class EnvironmentInteractionsManager : MonoBehaviour
{
    public static EnvironmentInteractionsManager Instance;
    private void Awake()
    {
        Instance = this;
    }
}

// ---- Interactions ----

public class InteractionTriggerBase : MonoBehaviour
{
    public bool GenerateColliderIfNone;
    public float DetectionColliderRadius = 1f;
    public bool SendActivationOverNetwork = true;
    private InteractionActivator m_activator;

    internal InteractionBase BasicAction
    {
        get
        {
            InteractionActivator activator = m_activator != null ? m_activator : GetComponent<InteractionActivator>();
            InteractionBase action = activator != null ? activator.BasicInteraction : null;
            return action != null ? action : GetComponent<InteractionBase>();
        }
    }

    public void SetActivator(InteractionActivator _activator)
    {
        m_activator = _activator;
    }

    public void TryActivateBasicAction(Character _character)
    {
        InteractionBase action = BasicAction;
        if (action != null && isActiveAndEnabled) action.Activate(_character);
    }
}

public class InteractionActivator : MonoBehaviour
{
    public InteractionBase BasicInteraction;
}

public class InteractionBase : MonoBehaviour
{
    public virtual string PressText { get { return "Interact"; } }
    public virtual string HoldText { get { return ""; } }

    public virtual void Activate(Character _character)
    {
    }
}

public class InteractionSwitchArea : InteractionBase
{
    public AreaManager.AreaEnum Area;
    public int SpawnPoint;

    private global::Area Target
    {
        get { return AreaManager.Instance != null ? AreaManager.Instance.GetArea((int)Area) : null; }
    }

    public override string PressText
    {
        get { return "Enter " + (Target != null ? Target.DefaultName : "?"); }
    }

    public override void Activate(Character _character)
    {
        global::Area target = Target;
        if (target == null)
        {
            Debug.LogWarning("[Interaction] No area " + (int)Area + " to switch to.");
            return;
        }
        CharacterManager.Instance.RequestAreaSwitch(_character, target, 0, SpawnPoint, 1.5f, string.Empty);
    }
}

public class InteractionDrink : InteractionBase
{
    public override string PressText { get { return "Drink"; } }
    public override string HoldText { get { return "Fill Waterskin"; } }

    public override void Activate(Character _character)
    {
        WaterSource water = GetComponent<WaterSource>();
        if (_character.CharacterUI != null)
            _character.CharacterUI.ShowInfoNotification("Drank " + (water != null ? water.WaterType.ToString() : "") + " water.");
    }
}

// ---- Water ----

public enum WaterType
{
    Clean,
    River,
    Sea,
    Basin,
    Rancid,
}

public interface IWaterSource
{
    WaterType WaterType { get; set; }
}

public class WaterRender : MonoBehaviour
{
    public BoxCollider[] BoundsColliders;
}

public class WaterSource : MonoBehaviour, IWaterSource, IUIDHolder
{
    public WaterType WaterType = WaterType.River;
    public bool CanDrinkDirectly = true;
    [SerializeField] private string m_uid;

    WaterType IWaterSource.WaterType
    {
        get { return WaterType; }
        set { WaterType = value; }
    }

    public UID HolderUID { get { return new UID(m_uid); } }

    public void SetHolderUID(UID _uid)
    {
        m_uid = _uid;
    }

    // Whether the point is inside one of its trigger zones.
    internal bool Contains(Vector3 point)
    {
        foreach (BoxCollider zone in GetComponentsInChildren<BoxCollider>())
        {
            if (!zone.isTrigger || !zone.enabled) continue;
            Vector3 local = zone.transform.InverseTransformPoint(point) - zone.center;
            if (Math.Abs(local.x) <= zone.size.x / 2f && Math.Abs(local.y) <= zone.size.y / 2f && Math.Abs(local.z) <= zone.size.z / 2f)
                return true;
        }
        return false;
    }
}

// ---- Items ----

public class Item : MonoBehaviour, IUIDHolder
{
    public int ItemID;
    [SerializeField] private string m_name;
    public bool IsPickable = true;
    [SerializeField] private string m_uid;

    public string Name { get { return m_name; } internal set { m_name = value; } }
    public bool IsInWorld { get; internal set; }
    public bool IsBeingTaken { get; internal set; }
    public bool IsWorldDetectable { get { return IsInWorld && IsPickable; } }
    public bool HasInteractionTrigger { get { return IsPickable; } }
    public Character OwnerCharacter { get; internal set; }
    public bool IsStuck { get; private set; }
    public UID HolderUID { get { return new UID(m_uid); } }

    // The world's list of items follows the uid.
    public void SetHolderUID(UID _uid)
    {
        string old = m_uid;
        m_uid = _uid;
        if (ItemManager.Instance != null) ItemManager.Instance.Rekey(this, old);
    }

    public void SetStuck(bool _stuck)
    {
        IsStuck = _stuck;
    }
}

public class Skill : Item
{
}

public class Quest : Item
{
}

public class Equipment : Item
{
    public PlayerSystem.PlayerTypes RequiredPType = PlayerSystem.PlayerTypes.Undefined;
}

public class PlayerSystem
{
    public enum PlayerTypes
    {
        Undefined = -1,
        Human,
        AI,
    }
}

public class ResourcesPrefabManager : MonoBehaviour
{
    public static ResourcesPrefabManager Instance;
    private static Dictionary<string, Item> ITEM_PREFABS = new Dictionary<string, Item>();

    public bool Loaded { get; private set; }

    // The prefabs sit under an inactive holder, so they never wake.
    private void Awake()
    {
        Instance = this;
        ITEM_PREFABS = new Dictionary<string, Item>();
        var holder = new GameObject("ItemPrefabs");
        holder.SetActive(false);
        holder.transform.SetParent(transform, false);
        Add<Item>(holder, 4100010, "Waterskin");
        Add<Item>(holder, 4100020, "Travel Ration");
        Add<Item>(holder, 4100030, "Torch");
        Add<Equipment>(holder, 2000010, "Iron Sword");
        Add<Equipment>(holder, 2000020, "Traveller Hood").RequiredPType = PlayerSystem.PlayerTypes.Human;
        Add<Skill>(holder, 8100010, "Dodge").IsPickable = false;
        Add<Quest>(holder, 7000010, "A Letter for Cierzo").IsPickable = false;
        Loaded = true;
    }

    private static T Add<T>(GameObject holder, int id, string name) where T : Item
    {
        var prefab = new GameObject(id + "_" + name.Replace(" ", ""));
        prefab.transform.SetParent(holder.transform, false);
        T item = prefab.AddComponent<T>();
        item.ItemID = id;
        item.Name = name;
        ITEM_PREFABS[id.ToString()] = item;
        return item;
    }

    public Item GetItemPrefab(int _itemID)
    {
        Item prefab;
        return ITEM_PREFABS.TryGetValue(_itemID.ToString(), out prefab) ? prefab : null;
    }
}

public class ItemManager : MonoBehaviour
{
    public static ItemManager Instance;

    public Dictionary<string, Item> WorldItems { get; } = new Dictionary<string, Item>();

    private void Awake()
    {
        Instance = this;
    }

    // A copy of the prefab, lying in the active scene.
    public Item GenerateItemNetwork(int _itemID)
    {
        Item prefab = ResourcesPrefabManager.Instance.GetItemPrefab(_itemID);
        if (prefab == null) return null;
        GameObject copy = Instantiate(prefab.gameObject);
        copy.name = prefab.name;
        Item item = copy.GetComponent<Item>();
        item.IsInWorld = true;
        item.SetHolderUID(UID.Generate());
        return item;
    }

    public void DestroyItem(string _uid)
    {
        Item item;
        if (!WorldItems.TryGetValue(_uid, out item)) return;
        WorldItems.Remove(_uid);
        if (item != null) Destroy(item.gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoneLoadingLevel()
    {
        ForgetDestroyed();
    }

    internal void Rekey(Item item, string oldUid)
    {
        Item held;
        if (oldUid != null && WorldItems.TryGetValue(oldUid, out held) && held == item) WorldItems.Remove(oldUid);
        if (item.IsInWorld && !item.HolderUID.IsNull) WorldItems[item.HolderUID] = item;
    }

    internal void Forget(Item item)
    {
        foreach (string uid in WorldItems.Where(p => p.Value == item).Select(p => p.Key).ToArray()) WorldItems.Remove(uid);
    }

    // Items that went with the last level.
    internal void ForgetDestroyed()
    {
        foreach (string uid in WorldItems.Where(p => p.Value == null).Select(p => p.Key).ToArray()) WorldItems.Remove(uid);
    }

    internal List<EnvironmentSave.ItemSave> SaveWorldItems()
    {
        Scene scene = SceneManager.GetActiveScene();
        return WorldItems.Where(p => p.Value != null && p.Value.IsInWorld && p.Value.gameObject.scene == scene)
            .Select(p => new EnvironmentSave.ItemSave
            {
                UID = p.Key,
                ItemID = p.Value.ItemID,
                Position = p.Value.transform.position,
                Rotation = p.Value.transform.rotation,
            }).ToList();
    }

    internal void RestoreItems(List<EnvironmentSave.ItemSave> saves)
    {
        foreach (EnvironmentSave.ItemSave save in saves)
        {
            if (WorldItems.ContainsKey(save.UID)) continue;
            Item item = GenerateItemNetwork(save.ItemID);
            if (item == null) continue;
            item.SetHolderUID(new UID(save.UID));
            item.transform.SetPositionAndRotation(save.Position, save.Rotation);
        }
    }
}
