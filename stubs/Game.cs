// Stand-in for the game's own classes (global namespace), not the game: a plain, first-person,
// single-player world with the members that the plugin calls and patches, public as in a
// publicized game assembly. Each patched method has a plain body whose result the plugin changes.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public interface IRemoved
{
    void OnRemoved();
}

public class HitData
{
    public float m_damage;
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    /// <summary>The messages shown to the local player, until the start or a test reads and clears them.</summary>
    public static readonly List<string> m_shown = new List<string>();
}

// The game's screens, as plain state.
public class Chat
{
    public static Chat instance = new Chat();
    public bool m_focus;
    public bool HasFocus() => m_focus;
}

public static class Console
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class TextInput
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Menu
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class InventoryGui
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Minimap
{
    public static bool m_open;
    public static bool IsOpen() => m_open;
}

public static class StoreGui
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class BuildUI
{
    public bool SearchFieldFocused;
}

public class Hud
{
    public static Hud instance = new Hud();
    public static bool m_pieceSelection;
    public static bool m_radial;
    public BuildUI m_buildUi = new BuildUI();
    public static bool IsPieceSelectionVisible() => m_pieceSelection;
    public static bool InRadial() => m_radial;
}

/// <summary>Keys by their KeyCode name and buttons by name; what is held is set for each frame.</summary>
public static class ZInput
{
    private static HashSet<string> held = new HashSet<string>();
    private static HashSet<string> before = new HashSet<string>();
    private static Vector2 mouse;

    /// <summary>What is held in the next frame, and the mouse move; Down and Up compare with the frame before.</summary>
    public static void Set(IEnumerable<string> keysAndButtons, Vector2 mouseDelta)
    {
        before = held;
        held = new HashSet<string>(keysAndButtons);
        mouse = mouseDelta;
    }

    public static bool GetButton(string name) => held.Contains(name);
    public static bool GetButtonDown(string name) => held.Contains(name) && !before.Contains(name);
    public static bool GetButtonUp(string name) => !held.Contains(name) && before.Contains(name);
    public static bool GetKey(KeyCode key, bool logWarning = true) => GetButton(key.ToString());
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => GetButtonDown(key.ToString());
    public static Vector2 GetMouseDelta() => mouse;
}

public class ZDO
{
    /// <summary>This machine's id; a ZDO made here is owned here.</summary>
    public static long s_myID = 1;
    public long m_owner = s_myID;
    private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
    public bool IsOwner() => m_owner == s_myID;
    public void Set(string name, float value) => floats[name] = value;
    public float GetFloat(string name, float defaultValue = 0f) => floats.TryGetValue(name, out float v) ? v : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set while a placement ghost is made, so the ghost gets no ZDO and stays out of the world.</summary>
    public static bool m_forceDisableInit;
    public ZDO m_zdo;

    private void Awake()
    {
        if (!m_forceDisableInit) m_zdo = new ZDO();
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
}

public class ZoneSystem
{
    public static ZoneSystem instance = new ZoneSystem();

    /// <summary>
    /// Any point over a tile gets that tile's top, because the stub only looks the tile up by x and
    /// z. Valheim's GetGroundHeight casts a ray down onto the terrain, so the height varies across
    /// it.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        Heightmap ground = Heightmap.FindHeightmap(p);
        height = ground != null ? ground.transform.position.y : 0f;
        return ground != null;
    }
}

public class EnvMan
{
    public static bool m_wet;
    public static bool IsWet() => m_wet;
}

/// <summary>A flat square ground tile, its top at its position, on the terrain layer.</summary>
public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public float m_width = 64f;
    public Biome m_biome = Biome.Meadows;
    public bool m_cultivated;

    public static Heightmap Create(Vector3 position, float width, Biome biome, bool cultivated)
    {
        var go = new GameObject("Heightmap") { layer = LayerMask.NameToLayer("terrain") };
        go.transform.position = position;
        Collider ground = go.AddComponent<Collider>();
        ground.size = new Vector3(width, 1f, width);
        ground.center = new Vector3(0f, -0.5f, 0f);
        Heightmap h = go.AddComponent<Heightmap>();
        h.m_width = width;
        h.m_biome = biome;
        h.m_cultivated = cultivated;
        return h;
    }

    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);

    /// <summary>The smallest tile under the point, so a field can lie on a larger tile.</summary>
    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.OrderBy(h => h.m_width).FirstOrDefault(h =>
        Mathf.Abs(point.x - h.transform.position.x) <= h.m_width / 2f && Mathf.Abs(point.z - h.transform.position.z) <= h.m_width / 2f);

    /// <summary>
    /// Every point on a tile gives the same biome and the same cultivated flag. Valheim's heightmap
    /// blends biomes from its corners and reads cultivation from the ground paint at the point
    /// itself.
    /// </summary>
    public Biome GetBiome(Vector3 point) => m_biome;
    public bool IsCultivated(Vector3 point) => m_cultivated;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public GameObject m_dropPrefab;

        /// <summary>A copy that shares the shared data, as every item of one kind does.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public int m_maxStackSize = 50;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_attackStamina = 10f;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }
    }
}

public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public int m_selected;

    public Piece GetSelectedPiece() => m_selected < m_pieces.Count ? m_pieces[m_selected].GetComponent<Piece>() : null;

    public bool SetSelected(string prefabName)
    {
        int i = m_pieces.FindIndex(p => p.name == prefabName);
        if (i >= 0) m_selected = i;
        return i >= 0;
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        item.m_dropPrefab = prefab;
        AddItem(item);
        return item;
    }

    public void AddItem(ItemDrop.ItemData item)
    {
        // Items of one name merge into the first stack found with no upper limit. For example, 50
        // Wood and then 30 more give one stack of 80. Valheim's inventory is a grid of slots, and
        // each stack there stops at its maximum stack size.
        ItemDrop.ItemData same = m_inventory.FirstOrDefault(i => i.m_shared.m_name == item.m_shared.m_name && i.m_shared.m_maxStackSize > 1);
        if (same != null) same.m_stack += item.m_stack;
        else m_inventory.Add(item);
    }

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Mathf.Clamp(amount, 0, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
    }
}

public class Recipe : Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Container : MonoBehaviour
{
    public Inventory m_inventory = new Inventory();
}

public class Piece : MonoBehaviour, IRemoved
{
    public string m_name = "";
    public bool m_repairPiece;
    public bool m_canBeRemoved = true;
    public float m_extraPlacementDistance;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public long m_creator;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    /// <summary>0 for a piece that came with the world.</summary>
    public long GetCreator() => m_creator;
    public void SetCreator(long uid) => m_creator = uid;

    /// <summary>False while the piece holds something.</summary>
    public bool CanBeRemoved()
    {
        Container container = GetComponent<Container>();
        return container == null || container.m_inventory.m_inventory.Count == 0;
    }

    /// <summary>Drops the recoverable resources as items.</summary>
    public void OnRemoved()
    {
        foreach (Requirement r in m_resources.Where(r => r.m_recover && r.m_resItem != null))
            Object.Instantiate(r.m_resItem, transform.position + Vector3.up * 0.5f, Quaternion.identity).m_itemData.m_stack = r.m_amount;
    }
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public float m_currentHealth = 100f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_currentHealth = m_health;
    }

    public float GetHealthPercentage() => Mathf.Clamp(m_currentHealth / m_health, 0f, 1f);

    public bool Repair()
    {
        if (m_currentHealth >= m_health) return false;
        m_currentHealth = m_health;
        return true;
    }

    /// <summary>The world's damage: a piece without health left breaks.</summary>
    public void Damage(float damage)
    {
        m_currentHealth -= damage;
        if (m_currentHealth <= 0f) Remove();
    }

    public void Remove() => Object.Destroy(gameObject);

    /// <summary>Resting on the ground, or on another piece's collider just below.</summary>
    public bool HaveSupport()
    {
        // Support here is only contact: the piece's first solid collider must touch a tile's top,
        // or overlap another piece in a thin box just under it. Valheim instead passes a support
        // value through connected pieces, so tall or far-reaching builds can fail even while
        // touching something.
        Collider own = GetComponentsInChildren<Collider>().FirstOrDefault(c => !c.isTrigger);
        if (own == null) return true;
        Bounds b = own.bounds;
        if (ZoneSystem.instance.GetGroundHeight(b.center, out float ground) && b.min.y <= ground + 0.1f) return true;
        return Physics.OverlapBox(new Vector3(b.center.x, b.min.y - 0.05f, b.center.z),
                new Vector3(b.extents.x - 0.05f, 0.1f, b.extents.z - 0.05f), Quaternion.identity, Player.PieceMask)
            .Any(c => c.GetComponentInParent<WearNTear>() is WearNTear other && other != this);
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && !HaveSupport()) Remove();
    }
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
}

public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_buildRange = 20f;
    public CircleProjector m_areaMarkerCircle;

    private void Awake()
    {
        if (GetComponent<ZNetView>()?.IsValid() == true) m_allStations.Add(this);
    }

    private void OnDestroy() => m_allStations.Remove(this);
    private void Update() => GetExtensions();

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.FirstOrDefault(s => s.m_name == name && Vector3.Distance(s.transform.position, point) < s.m_buildRange);

    /// <summary>The extensions of this kind of station that reach it.</summary>
    public List<StationExtension> GetExtensions() => StationExtension.m_allExtensions.Where(e =>
        e.m_craftingStation.m_name == m_name && Vector3.Distance(e.transform.position, transform.position) < e.m_maxStationDistance).ToList();
}

public class StationExtension : MonoBehaviour
{
    public static List<StationExtension> m_allExtensions = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public float m_spaceRequirement = 2f;

    public void Awake()
    {
        if (GetComponent<ZNetView>()?.IsValid() == true) m_allExtensions.Add(this);
    }

    private void OnDestroy() => m_allExtensions.Remove(this);

    public CraftingStation FindClosestStationInRange(Vector3 point) => CraftingStation.m_allStations
        .Where(s => s.m_name == m_craftingStation.m_name && Vector3.Distance(s.transform.position, point) < m_maxStationDistance)
        .OrderBy(s => Vector3.Distance(s.transform.position, point)).FirstOrDefault();

    public bool OtherExtensionInRange(float radius) => m_allExtensions.Any(e => e != this &&
        e.GetComponent<Piece>().m_name == GetComponent<Piece>().m_name && Vector3.Distance(e.transform.position, transform.position) < radius);
}

public class Location : MonoBehaviour
{
    public static readonly List<Location> m_allLocations = new List<Location>();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    private void Awake() => m_allLocations.Add(this);
    private void OnDestroy() => m_allLocations.Remove(this);

    public static bool IsInsideNoBuildLocation(Vector3 point) => m_allLocations.Any(l => l.m_noBuild &&
        Vector3.Distance(new Vector3(point.x, 0f, point.z), new Vector3(l.transform.position.x, 0f, l.transform.position.z)) < l.m_exteriorRadius);
}

/// <summary>The ward: nobody but its owner may build, repair or remove within its radius.</summary>
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public long m_owner;

    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);

    /// <summary>
    /// The flash and wardCheck arguments are ignored, and any ward not owned by the local player
    /// blocks the point. Valheim's check also lets permitted players in and skips wards that are
    /// switched off.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        return !m_allAreas.Any(a => a.m_owner != me && Vector3.Distance(a.transform.position, point) < a.m_radius + radius);
    }
}

public class Beehive : MonoBehaviour
{
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public int m_maxHoney = 4;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public int GetHoneyLevel() => m_nview.IsValid() ? (int)m_nview.GetZDO().GetFloat("level") : 0;

    public bool CheckBiome()
    {
        Heightmap ground = Heightmap.FindHeightmap(transform.position);
        return ground != null && (ground.GetBiome(transform.position) & m_biome) != 0;
    }

    public bool HaveFreeSpace() => GetHoneyLevel() < m_maxHoney;
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public bool m_picked;

    public bool CanBePicked() => !m_picked;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked) return false;
        m_picked = true;
        // The crop goes straight into the picker's inventory and the pickable is destroyed.
        // Valheim's pickable drops the crop into the world, where auto pickup collects it.
        character.GetInventory().AddItem(m_itemPrefab, m_amount);
        Object.Destroy(gameObject);
        return true;
    }
}

public class Plant : MonoBehaviour
{
    public string m_name = "";
    public float m_growTime = 10f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_growRadius = 0.5f;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public bool m_needCultivatedGround = true;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.IsValid() && m_nview.GetZDO().GetFloat("plantTime", -1f) < 0f) m_nview.GetZDO().Set("plantTime", Time.time);
    }

    private void Update() => SUpdate(Time.time);

    /// <summary>The owner grows the plant into its grown prefab once it is old enough.</summary>
    public void SUpdate(float time)
    {
        // Only age and ownership decide growth. Once m_growTime seconds have passed since
        // plantTime, the owner swaps the plant for the first grown prefab. Valheim's plant also
        // checks biome, ground, grow space and shelter, and can wither instead of growing.
        if (!m_nview.IsValid() || !m_nview.IsOwner() || TimeSincePlanted() < m_growTime) return;
        Object.Instantiate(m_grownPrefabs[0], transform.position, transform.rotation);
        Object.Destroy(gameObject);
    }

    public double TimeSincePlanted() => Time.time - m_nview.GetZDO().GetFloat("plantTime");
}

public class Character : MonoBehaviour
{
    public Transform m_eye;
    public float m_health = 100f;
    public float m_currentHealth = 100f;
    public float m_maxAirAltitude;
    public bool m_teleporting;
    public bool m_attached;
    public bool m_inCutscene;

    public float GetHealth() => m_currentHealth;
    public void SetHealth(float health) => m_currentHealth = Mathf.Clamp(health, 0f, m_health);
    public float GetMaxHealth() => m_health;
    public bool IsDead() => m_currentHealth <= 0f;
    public bool IsTeleporting() => m_teleporting;
    public bool IsAttached() => m_attached;
    public bool InCutscene() => m_inCutscene;

    // The damage path: the hit is sent, received and applied.
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!IsDead()) ApplyDamage(hit);
    }

    public void ApplyDamage(HitData hit)
    {
        SetHealth(GetHealth() - hit.m_damage);
        OnDamaged(hit);
    }

    public virtual void OnDamaged(HitData hit)
    {
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_hiddenRightItem;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    public void EquipItem(ItemDrop.ItemData item)
    {
        m_rightItem = item;
        m_hiddenRightItem = null;
    }

    /// <summary>The hand item is put away but kept, as when swimming.</summary>
    public void HideHandItems()
    {
        m_hiddenRightItem = m_rightItem;
        m_rightItem = null;
    }
}

public class Player : Humanoid
{
    public enum PlacementStatus
    {
        Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea,
        ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon
    }

    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    public static readonly int PieceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle");
    public long m_playerID = 1;
    public float m_maxPlaceDistance = 5f;
    public float m_maxInteractDistance = 5f;
    public float m_autoPickupRange = 2f;
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;
    public float m_lookYaw;
    public float m_lookPitch;
    public int m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
    public int m_placeWaterRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "Water");
    public int m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus;
    public Piece m_hoveringPiece;
    public float m_removePressedTime = -9999f;

    public long GetPlayerID() => m_playerID;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer) MessageHud.m_shown.Add(msg);
    }

    public override void OnDamaged(HitData hit) => base.OnDamaged(hit);

    // Movement and look, as the player controller sends them.
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // The transform is moved directly, by the walk or run speed times the frame time along the
        // yaw. Valheim's character moves through its rigidbody physics instead.
        if (movedir.sqrMagnitude > 0f)
            transform.position += Quaternion.Euler(0f, m_lookYaw, 0f) * movedir.normalized * ((run ? m_runSpeed : m_walkSpeed) * Time.deltaTime);
    }

    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw = Mathf.Repeat(m_lookYaw + mouseLook.x, 360f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        transform.rotation = Quaternion.Euler(0f, m_lookYaw, 0f);
    }

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    public void AddStamina(float v) => m_stamina = Mathf.Min(m_maxStamina, m_stamina + v);
    public float GetBuildStamina() => GetRightItem()?.m_shared.m_attackStamina ?? 0f;
    public float GetPlaceDurability(ItemDrop.ItemData item) => item.m_shared.m_useDurabilityDrain;

    public bool InPlaceMode() => GetRightItem()?.m_shared.m_buildPieces != null;
    public Piece GetSelectedPiece() => GetRightItem()?.m_shared.m_buildPieces?.GetSelectedPiece();

    private void Update()
    {
        if (this != m_localPlayer || IsDead()) return;
        if (InPlaceMode())
        {
            UpdatePlacementGhost(false);
            UpdateWearNTearHover();
            Piece selected = GetSelectedPiece();
            if (ZInput.GetButtonDown("Attack") && selected != null)
            {
                if (selected.m_repairPiece) Repair(GetRightItem());
                else TryPlacePiece(selected);
            }

            if (ZInput.GetButtonDown("Remove")) m_removePressedTime = Time.time;
            if (Time.time - m_removePressedTime < 0.2f)
            {
                m_removePressedTime = -9999f;
                if (RemovePiece()) UseStamina(GetBuildStamina());
            }
        }
        else
        {
            Object.Destroy(m_placementGhost);
            m_hoveringPiece = null;
        }

        foreach (Collider c in Physics.OverlapSphere(transform.position + Vector3.up, m_autoPickupRange, LayerMask.GetMask("item")))
        {
            ItemDrop drop = c.GetComponentInParent<ItemDrop>();
            if (drop == null) continue;
            m_inventory.AddItem(drop.m_itemData.Clone());
            Object.Destroy(drop.gameObject);
        }
    }

    private bool Aim(int mask, float reach, out RaycastHit hit)
    {
        Transform cam = GameCamera.instance.transform;
        return Physics.Raycast(cam.position, cam.forward, out hit, 50f, mask) && Vector3.Distance(m_eye.position, hit.point) < reach;
    }

    private Piece AimedPiece() => Aim(m_removeRayMask, m_maxPlaceDistance, out RaycastHit hit) ? hit.collider.GetComponentInParent<Piece>() : null;

    public GameObject GetHoverObject() =>
        Aim(PieceMask | LayerMask.GetMask("item"), m_maxInteractDistance, out RaycastHit hit) ? hit.collider.gameObject : null;

    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        bool found = Aim(water ? m_placeWaterRayMask : m_placeRayMask, m_maxPlaceDistance, out RaycastHit hit);
        point = found ? hit.point : Vector3.zero;
        normal = found ? hit.normal : Vector3.zero;
        piece = found ? hit.collider.GetComponentInParent<Piece>() : null;
        heightmap = found ? hit.collider.GetComponent<Heightmap>() : null;
        // The water surface stays null even when water is asked for and the water layer is in the
        // mask. In Valheim the water collider hit is returned here.
        waterSurface = null;
        return found;
    }

    public void UpdateWearNTearHover()
    {
        Piece piece = AimedPiece();
        m_hoveringPiece = piece != null && piece.GetComponent<WearNTear>() != null ? piece : null;
    }

    /// <summary>The ghost is a copy of the selected piece with its colliders off, placed where the camera aims.</summary>
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece selected = GetSelectedPiece();
        if (selected == null || selected.m_repairPiece)
        {
            Object.Destroy(m_placementGhost);
            return;
        }

        if (m_placementGhost == null || m_placementGhost.name != selected.name)
        {
            Object.Destroy(m_placementGhost);
            ZNetView.m_forceDisableInit = true;
            m_placementGhost = Object.Instantiate(selected.gameObject);
            ZNetView.m_forceDisableInit = false;
            m_placementGhost.name = selected.name;
            foreach (Collider c in m_placementGhost.GetComponentsInChildren<Collider>()) c.enabled = false;
        }

        if (!PieceRayTest(out Vector3 point, out _, out _, out _, out _, false))
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }

        m_placementGhost.SetActive(true);
        m_placementGhost.transform.position = point;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, m_lookYaw, 0f);
        m_placementStatus = PlacementCheck(point);
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    private PlacementStatus PlacementCheck(Vector3 point)
    {
        var extension = m_placementGhost.GetComponent<StationExtension>();
        var plant = m_placementGhost.GetComponent<Plant>();
        Heightmap ground = Heightmap.FindHeightmap(point);
        if (Location.IsInsideNoBuildLocation(point)) return PlacementStatus.NoBuildZone;
        if (!PrivateArea.CheckAccess(point, 0f, false)) return PlacementStatus.PrivateZone;
        if (extension != null && extension.FindClosestStationInRange(point) == null) return PlacementStatus.ExtensionMissingStation;
        if (extension != null && extension.OtherExtensionInRange(extension.m_spaceRequirement)) return PlacementStatus.MoreSpace;
        if (plant != null && (ground == null || (ground.GetBiome(point) & plant.m_biome) == 0)) return PlacementStatus.WrongBiome;
        if (plant != null && plant.m_needCultivatedGround && !ground.IsCultivated(point)) return PlacementStatus.NeedCultivated;
        foreach (Collider c in m_placementGhost.GetComponentsInChildren<Collider>())
        {
            Bounds b = c.bounds;
            if (Physics.OverlapBox(b.center, b.extents - Vector3.one * 0.05f, Quaternion.identity, PieceMask).Any(o => o.GetComponentInParent<Piece>() != null))
                return PlacementStatus.Invalid;
        }
        return PlacementStatus.Valid;
    }

    public void SetPlacementGhostValid(bool valid)
    {
        foreach (Renderer r in m_placementGhost.GetComponentsInChildren<Renderer>())
            r.material.color = valid ? new Color(0f, 1f, 0f) : new Color(1f, 0f, 0f);
    }

    public bool TryPlacePiece(Piece piece)
    {
        ItemDrop.ItemData tool = GetRightItem();
        string refusal = m_placementGhost == null || !m_placementGhost.activeSelf || m_placementStatus != PlacementStatus.Valid ? "Invalid placement"
            : !HaveRequirements(piece, RequirementMode.CanBuild) ? "Missing requirements"
            : !HaveStamina(GetBuildStamina()) ? "Not enough stamina"
            : tool.m_shared.m_useDurability && tool.m_durability <= 0f ? "Your tool is broken" : null;
        if (refusal != null)
        {
            Message(MessageHud.MessageType.Center, refusal);
            return false;
        }

        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, false);
        ConsumeResources(piece.m_resources, 0);
        UseStamina(GetBuildStamina());
        if (tool.m_shared.m_useDurability) tool.m_durability -= GetPlaceDurability(tool);
        return true;
    }

    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool effects)
    {
        Object.Instantiate(piece.gameObject, pos, rot).GetComponent<Piece>().SetCreator(GetPlayerID());
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel)
    {
        foreach (Piece.Requirement r in requirements) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
    }

    /// <summary>
    /// The mode is ignored, so every mode demands the station in range and the full cost in the
    /// inventory. In Valheim, IsKnown and CanAlmostBuild are looser checks than CanBuild.
    /// </summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null)
            return false;
        return piece.m_resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);
    }

    public bool CheckCanRemovePiece(Piece piece)
    {
        if (piece.m_craftingStation == null || CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) != null)
            return true;
        Message(MessageHud.MessageType.Center, "Missing station: " + piece.m_craftingStation.m_name);
        return false;
    }

    public bool RemovePiece()
    {
        Piece piece = AimedPiece();
        if (piece == null || !piece.m_canBeRemoved || !piece.CanBeRemoved() || Location.IsInsideNoBuildLocation(piece.transform.position) ||
            !PrivateArea.CheckAccess(piece.transform.position) || !CheckCanRemovePiece(piece))
            return false;
        piece.GetComponent<IRemoved>()?.OnRemoved();
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Remove();
        else Object.Destroy(piece.gameObject);
        return true;
    }

    public bool CopyPiece()
    {
        Piece piece = AimedPiece();
        return piece != null && GetRightItem()?.m_shared.m_buildPieces?.SetSelected(piece.gameObject.name.Replace("(Clone)", "")) == true;
    }

    public void Repair(ItemDrop.ItemData toolItem)
    {
        Piece piece = m_hoveringPiece;
        if (!InPlaceMode() || piece == null || !CheckCanRemovePiece(piece) || !PrivateArea.CheckAccess(piece.transform.position)) return;
        if (!piece.GetComponent<WearNTear>().Repair()) return;
        UseStamina(GetBuildStamina());
        Message(MessageHud.MessageType.TopLeft, "Repaired " + piece.m_name);
    }
}

public class PlayerController : MonoBehaviour
{
    public static float m_mouseSens = 1f;
    public static bool m_invertMouse;
    public static float takeInputDelay;
    private Player m_character;

    private void Awake() => m_character = GetComponent<Player>();

    private void FixedUpdate()
    {
        if (m_character != Player.m_localPlayer) return;
        if (takeInputDelay > 0f)
        {
            takeInputDelay = Mathf.Max(0f, takeInputDelay - Time.deltaTime);
            return;
        }

        var move = new Vector3((ZInput.GetButton("Right") ? 1 : 0) - (ZInput.GetButton("Left") ? 1 : 0), 0f,
            (ZInput.GetButton("Forward") ? 1 : 0) - (ZInput.GetButton("Backward") ? 1 : 0));
        m_character.SetControls(move, false, false, false, false, false, false,
            ZInput.GetButton("Jump"), ZInput.GetButton("Crouch"), ZInput.GetButton("Run"), false, false);
    }

    private void LateUpdate()
    {
        if (m_character != Player.m_localPlayer) return;
        Vector2 look = ZInput.GetMouseDelta() * m_mouseSens;
        if (m_invertMouse) look.y = -look.y;
        m_character.SetMouseLook(look);
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_nearClipPlaneMin = 0.1f;
    public AudioListener m_listner;
    public bool m_freeFly;

    private void Awake()
    {
        instance = this;
        m_listner = GetComponentInChildren<AudioListener>();
    }

    public static bool InFreeFly() => instance != null && instance.m_freeFly;

    private void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
        UpdateListner();
    }

    /// <summary>The camera at the local player's eye, looking where the player looks.</summary>
    public void UpdateCamera(float dt)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        transform.position = p.m_eye.position;
        transform.rotation = Quaternion.Euler(p.m_lookPitch, p.m_lookYaw, 0f);
    }

    public void UpdateListner()
    {
        if (Player.m_localPlayer != null && m_listner != null) m_listner.transform.position = Player.m_localPlayer.m_eye.position;
    }
}

/// <summary>The game's start: the camera, and the local player with its body, eye and controller.</summary>
public static class Game
{
    public static Player SpawnPlayer(Vector3 point)
    {
        if (GameCamera.instance == null)
        {
            var cam = new GameObject("_GameMainCamera");
            Object.DontDestroyOnLoad(cam);
            cam.AddComponent<Camera>();
            new GameObject("Listener").AddComponent<AudioListener>().transform.SetParent(cam.transform, false);
            cam.AddComponent<GameCamera>();
        }

        var go = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        go.transform.position = point;
        Collider body = go.AddComponent<Collider>();
        body.size = new Vector3(0.8f, 1.8f, 0.8f);
        body.center = new Vector3(0f, 0.9f, 0f);
        go.AddComponent<Renderer>();
        go.AddComponent<Rigidbody>();
        var eye = new GameObject("EyePos");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        Player player = go.AddComponent<Player>();
        player.m_eye = eye.transform;
        go.AddComponent<PlayerController>();
        Player.m_localPlayer = player;
        GameCamera.instance.UpdateCamera(0f);
        return player;
    }
}

/// <summary>The game's content, made when it starts: items, tools and their build pieces.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private GameObject root;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
    public GameObject GetPrefab(string name) => GetItemPrefab(name) ?? m_pieces.FirstOrDefault(p => p.name == name);

    private void Awake()
    {
        instance = this;
        root = new GameObject("_Prefabs");
        root.SetActive(false);
        Object.DontDestroyOnLoad(root);

        GameObject wood = Item("Wood", "$item_wood"), stone = Item("Stone", "$item_stone"), iron = Item("Iron", "$item_iron");
        GameObject seeds = Item("CarrotSeeds", "$item_carrotseeds"), carrot = Item("Carrot", "$item_carrot");

        Piece workbench = Station("piece_workbench", "$piece_workbench", new Vector3(2f, 1f, 1f), null, (wood, 10));
        var circle = new GameObject("AreaMarker");
        circle.transform.SetParent(workbench.transform, false);
        workbench.GetComponent<CraftingStation>().m_areaMarkerCircle = circle.AddComponent<CircleProjector>();
        Piece stonecutter = Station("piece_stonecutter", "$piece_stonecutter", new Vector3(1.5f, 1f, 1f), workbench, (wood, 10), (iron, 2));
        Piece forge = Station("forge", "$piece_forge", new Vector3(2f, 1.5f, 1.5f), workbench, (stone, 4));

        var repair = new GameObject("Repair");
        repair.transform.SetParent(root.transform, false);
        Piece repairPiece = repair.AddComponent<Piece>();
        repairPiece.m_name = "$piece_repair";
        repairPiece.m_repairPiece = true;
        m_pieces.Add(repair);

        Piece wall = Build("wood_wall", "$piece_woodwall", new Vector3(2f, 2f, 0.25f), workbench, (wood, 2));
        Piece stoneWall = Build("stone_wall", "$piece_stonewall", new Vector3(2f, 2f, 0.5f), stonecutter, (stone, 3));
        Piece beam = Build("iron_beam", "$piece_ironbeam", new Vector3(2f, 0.25f, 0.25f), forge, (iron, 1));
        Piece extension = Build("piece_workbench_ext1", "$piece_workbench_ext1", new Vector3(0.5f, 0.5f, 0.5f), workbench, (wood, 5));
        extension.gameObject.AddComponent<StationExtension>().m_craftingStation = workbench.GetComponent<CraftingStation>();
        Piece beehive = Build("piece_beehive", "$piece_beehive", new Vector3(0.8f, 1f, 0.8f), workbench, (wood, 10));
        beehive.gameObject.AddComponent<Beehive>();

        GameObject pickable = Prefab("Pickable_Carrot", "piece_nonsolid", new Vector3(0.3f, 0.5f, 0.3f), typeof(ZNetView), typeof(Pickable));
        pickable.GetComponent<Pickable>().m_itemPrefab = carrot;
        m_pieces.Add(pickable);
        Piece sapling = Build("sapling_carrot", "$piece_sapling_carrot", new Vector3(0.3f, 0.5f, 0.3f), null, (seeds, 1));
        sapling.gameObject.layer = LayerMask.NameToLayer("piece_nonsolid");
        Object.Destroy(sapling.GetComponent<WearNTear>());
        sapling.gameObject.AddComponent<Plant>().m_grownPrefabs = new[] { pickable };

        Tool("Hammer", "$item_hammer", repairPiece, wall, stoneWall, beam, workbench, stonecutter, forge, extension, beehive);
        Tool("Hoe", "$item_hoe");
        Tool("Cultivator", "$item_cultivator", sapling);

        // Jotunn learns here that the game's prefabs exist.
        Jotunn.Managers.PrefabManager.VanillaPrefabsAvailable();
    }

    private GameObject Prefab(string name, string layer, Vector3 size, params System.Type[] components)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(root.transform, false);
        go.AddComponent<Renderer>();
        Collider c = go.AddComponent<Collider>();
        c.size = size;
        c.center = new Vector3(0f, size.y / 2f, 0f);
        foreach (System.Type t in components) go.AddComponent(t);
        return go;
    }

    private GameObject Item(string name, string token)
    {
        GameObject go = Prefab(name, "item", Vector3.one * 0.3f, typeof(ItemDrop));
        go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = token;
        m_items.Add(go);
        return go;
    }

    private Piece Build(string name, string token, Vector3 size, Piece station, params (GameObject item, int amount)[] cost)
    {
        Piece piece = Prefab(name, "piece", size, typeof(ZNetView), typeof(Piece), typeof(WearNTear)).GetComponent<Piece>();
        piece.m_name = token;
        piece.m_craftingStation = station?.GetComponent<CraftingStation>();
        piece.m_resources = cost.Select(c => new Piece.Requirement { m_resItem = c.item.GetComponent<ItemDrop>(), m_amount = c.amount }).ToArray();
        m_pieces.Add(piece.gameObject);
        return piece;
    }

    private Piece Station(string name, string token, Vector3 size, Piece station, params (GameObject item, int amount)[] cost)
    {
        Piece piece = Build(name, token, size, station, cost);
        piece.gameObject.AddComponent<CraftingStation>().m_name = token;
        return piece;
    }

    private void Tool(string name, string token, params Piece[] pieces)
    {
        ItemDrop.ItemData.SharedData shared = Item(name, token).GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_maxStackSize = 1;
        shared.m_useDurability = true;
        shared.m_buildPieces = new PieceTable { m_pieces = pieces.Select(p => p.gameObject).ToList() };
    }
}
