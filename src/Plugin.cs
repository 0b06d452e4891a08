/*
 * Sets up the whole mod and drives it once per frame. Awake binds every setting into static fields
 * through Cfg.Add; other classes read these fields, and Planting also writes rows and columns.
 * Awake then adds translations, lets Rules bind its settings, queues the hammer clone for when
 * vanilla prefabs exist, and applies every Harmony patch in the assembly. Update ticks Rules, Cam
 * and Planting, in that order, but only while the mod is enabled and a local player exists.
 * HoldsHammer and HoldsCameraTool recognise a tool by its shared item name, and they also check
 * the hidden right-hand item.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BuildCameraPlus
{
    /// <summary>
    /// Free camera for building: fly around with the Builder's Hammer in hand, alone or carrying the
    /// character along, and place, repair and remove pieces from the camera.
    /// </summary>
    [BepInPlugin(Guid, "BuildCameraPlus", "1.6.1")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake, so the patches are registered under this
        /// id.
        /// </summary>
        public const string Guid = "bridefen.BuildCameraPlus";
        /// <summary>
        /// The prefab name of the cloned hammer; the Craftable setting's description tells players
        /// to spawn it by this name, so the two must stay in step.
        /// </summary>
        public const string PrefabName = "BuildCameraPlus_Hammer";
        /// <summary>
        /// The localization token set as the clone's name; HoldsHammer compares items against it,
        /// and AddTranslations supplies the text under the same key without the leading $.
        /// </summary>
        public const string ItemName = "$bcp_hammer";

        // 01 General
        internal static ConfigEntry<bool> modEnabled;

        // 02 Hammer
        internal static ConfigEntry<bool> hammerEnabled;

        // 03 Camera
        internal static ConfigEntry<bool> cameraEnabled;
        internal static ConfigEntry<KeyboardShortcut> teleportKey;
        internal static ConfigEntry<KeyboardShortcut> freeKey;
        internal static ConfigEntry<bool> cameraWithFarmTools;
        internal static ConfigEntry<float> speed;
        internal static ConfigEntry<float> runMultiplier;
        internal static ConfigEntry<float> mouseSensitivity;
        internal static ConfigEntry<bool> flatMovement;
        internal static ConfigEntry<float> maxDistance;
        internal static ConfigEntry<bool> stayAboveGround;

        // 04 Camera - B mode
        internal static ConfigEntry<bool> invincible;
        internal static ConfigEntry<bool> exitWhenHit;
        internal static ConfigEntry<float> pickupRadius;

        // 05 Camera - Building reach
        internal static ConfigEntry<float> placementReach;
        internal static ConfigEntry<bool> stationNearPiece;

        // 06 Area Repair
        internal static ConfigEntry<bool> repairEnabled;
        internal static ConfigEntry<float> repairRadius;

        // 08 Planting
        internal static ConfigEntry<bool> plantingEnabled;
        /// <summary>
        /// Planting's arrow keys write to rows and columns at runtime and clamp them to 1..15, the
        /// same range accepted here, so the current grid size is saved in the config.
        /// </summary>
        internal static ConfigEntry<int> rows;
        internal static ConfigEntry<int> columns;
        internal static ConfigEntry<KeyboardShortcut> rowsUpKey;
        internal static ConfigEntry<KeyboardShortcut> rowsDownKey;
        internal static ConfigEntry<KeyboardShortcut> colsUpKey;
        internal static ConfigEntry<KeyboardShortcut> colsDownKey;
        /// <summary>
        /// Only the key is configurable; BulkHarvest always uses a fixed 5 m radius around the
        /// hovered object or the player.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> bulkHarvestKey;

        // 09 Growth
        internal static ConfigEntry<bool> growthEnabled;
        internal static ConfigEntry<float> rainMultiplier;
        internal static ConfigEntry<float> beeMultiplier;
        internal static ConfigEntry<float> beeRadius;

        private void Awake()
        {
            // --- 01 General ---
            modEnabled = Cfg.Add(Config, "01 General", "Enabled", true,
                "Master switch. When off, the whole mod is inactive.");

            // --- 02 Hammer ---
            hammerEnabled = Cfg.Add(Config, "02 Hammer", "Craftable", true,
                "The Builder's Hammer can be crafted at the workbench for 1 wood (needs a game restart). " +
                "Otherwise use the console: spawn BuildCameraPlus_Hammer");

            // --- 03 Camera ---
            cameraEnabled = Cfg.Add(Config, "03 Camera", "Enabled", true,
                "Free build camera with the Builder's Hammer.");
            teleportKey = Cfg.Add(Config, "03 Camera", "TeleportKey", new KeyboardShortcut(KeyCode.B),
                "Fly the camera and carry your invisible character with it, so you can pick up scattered pieces. " +
                "Press again to return to where you started.");
            freeKey = Cfg.Add(Config, "03 Camera", "FreeKey", new KeyboardShortcut(KeyCode.B, KeyCode.LeftAlt),
                "Detach only the camera; your character stays where it is.");
            cameraWithFarmTools = Cfg.Add(Config, "03 Camera", "WorksWithCultivatorAndHoe", true,
                "The camera can also be started with any cultivator or hoe, not only with the Builder's Hammer " +
                "(area repair stays hammer only).");
            speed = Cfg.Add(Config, "03 Camera", "Speed", 10f,
                "Flight speed in metres per second.", new AcceptableValueRange<float>(1f, 100f));
            runMultiplier = Cfg.Add(Config, "03 Camera", "RunMultiplier", 3f,
                "How much faster you fly while holding the Run key (Shift).", new AcceptableValueRange<float>(1f, 10f));
            mouseSensitivity = Cfg.Add(Config, "03 Camera", "MouseSensitivity", 1f,
                "Multiplies the game's own mouse sensitivity.", new AcceptableValueRange<float>(0.1f, 5f));
            flatMovement = Cfg.Add(Config, "03 Camera", "HorizontalMovement", true,
                "On: forward/back move level with the ground. Off: forward goes where you look, up or down too.");
            maxDistance = Cfg.Add(Config, "03 Camera", "MaxDistance", 250f,
                "How far (metres) the camera or character may fly from the spot where you started.",
                new AcceptableValueRange<float>(10f, 1000f));
            stayAboveGround = Cfg.Add(Config, "03 Camera", "StayAboveGround", false,
                "On: the camera cannot go below the terrain. Off: you can fly under the world (both B and Alt+B).");

            // --- 04 Camera - B mode ---
            invincible = Cfg.Add(Config, "04 Camera - B mode", "InvincibleWhileFlying", true,
                "In the B mode (character flies along) the character takes no damage at all: lava, fire, falling, drowning, monsters.");
            exitWhenHit = Cfg.Add(Config, "04 Camera - B mode", "ExitWhenHit", true,
                "If your character takes damage, the camera snaps back.");
            pickupRadius = Cfg.Add(Config, "04 Camera - B mode", "PickupRadius", 2f,
                "In the B mode (character flies along): radius in metres in which the character picks up lying items " +
                "(leftovers of destroyed pieces and so on). In the game it is 2 m, which is the default here.",
                new AcceptableValueRange<float>(2f, 50f));

            // --- 05 Camera - Building reach ---
            placementReach = Cfg.Add(Config, "05 Camera - Building reach", "PlacementReach", 10f,
                "How far (metres) from the camera you can place, repair and remove pieces.",
                new AcceptableValueRange<float>(3f, 50f));
            stationNearPiece = Cfg.Add(Config, "05 Camera - Building reach", "WorkbenchNearPiece", false,
                "The crafting station must be near the piece, not near your character.");

            // --- 06 Area Repair ---
            repairEnabled = Cfg.Add(Config, "06 Area Repair", "Enabled", true,
                "Repairing a piece with the Builder's Hammer also repairs every damaged piece around it, " +
                "no crafting station needed.");
            repairRadius = Cfg.Add(Config, "06 Area Repair", "Radius", 50f,
                "Radius in metres around the repaired piece.", new AcceptableValueRange<float>(1f, 500f));
            // AreaDestroy binds its own entries into the same ConfigFile at this point, between
            // the Area Repair and Planting sections.
            AreaDestroy.Bind(Config);

            // --- 08 Planting ---
            plantingEnabled = Cfg.Add(Config, "08 Planting", "Enabled", true,
                "Plant in rows and columns with the cultivator, and bulk-harvest.");
            // One row and one column means only the hand-placed plant, because Layout skips the
            // ghost's own spot.
            rows = Cfg.Add(Config, "08 Planting", "Rows", 1, "Current number of rows.",
                new AcceptableValueRange<int>(1, 15));
            columns = Cfg.Add(Config, "08 Planting", "Columns", 1, "Current number of columns.",
                new AcceptableValueRange<int>(1, 15));
            rowsUpKey = Cfg.Add(Config, "08 Planting", "RowsUpKey", new KeyboardShortcut(KeyCode.UpArrow), "More rows.");
            rowsDownKey = Cfg.Add(Config, "08 Planting", "RowsDownKey", new KeyboardShortcut(KeyCode.DownArrow), "Fewer rows.");
            colsUpKey = Cfg.Add(Config, "08 Planting", "ColumnsUpKey", new KeyboardShortcut(KeyCode.RightArrow), "More columns.");
            colsDownKey = Cfg.Add(Config, "08 Planting", "ColumnsDownKey", new KeyboardShortcut(KeyCode.LeftArrow), "Fewer columns.");
            bulkHarvestKey = Cfg.Add(Config, "08 Planting", "BulkHarvestKey", new KeyboardShortcut(KeyCode.E, KeyCode.LeftShift),
                "Pick every ripe plant within 5 m of the one you pick.");

            // --- 09 Growth ---
            growthEnabled = Cfg.Add(Config, "09 Growth", "Enabled", true,
                "Plants grow faster in rain and near working beehives.");
            rainMultiplier = Cfg.Add(Config, "09 Growth", "RainMultiplier", 2f,
                "Growth speed while it rains on the plant.", new AcceptableValueRange<float>(1f, 10f));
            beeMultiplier = Cfg.Add(Config, "09 Growth", "BeeMultiplier", 1.5f,
                "Growth speed within BeeRadius of a working beehive.", new AcceptableValueRange<float>(1f, 10f));
            beeRadius = Cfg.Add(Config, "09 Growth", "BeeRadius", 20f, "Radius in metres around a beehive.",
                new AcceptableValueRange<float>(1f, 100f));

            // Patches are applied last so that patched methods such as Planting.Placed, which read
            // modEnabled.Value, run only after these fields have been bound.
            AddTranslations();
            Rules.Bind(Config);
            // Vanilla prefabs are not available yet during Awake, so the hammer is cloned later
            // through this event.
            PrefabManager.OnVanillaPrefabsAvailable += CreateHammer;
            new Harmony(Guid).PatchAll();
        }

        private void Update()
        {
            // Nothing ticks before a local player exists, for example in the main menu.
            if (!modEnabled.Value || Player.m_localPlayer == null) return;

            Rules.Tick(Player.m_localPlayer);
            Cam.Tick();
            Planting.Tick(Player.m_localPlayer);
        }

        private void OnDestroy()
        {
            // Exits the camera when the plugin is destroyed; no player is passed here.
            Cam.Exit(null);
        }

        /// <summary>
        /// Reflection delegates built once when the class loads, because GetRightItem and
        /// m_hiddenRightItem are not public.
        /// </summary>
        private static readonly Func<Humanoid, ItemDrop.ItemData> RightItem =
            AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(Humanoid), "GetRightItem"));

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRightItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");

        /// <summary>Whether the player has the hammer in hand.</summary>
        internal static bool HoldsHammer(Player player)
        {
            // Returns false for null, which lets HoldsCameraTool pass its argument through
            // unchecked.
            if (player == null) return false;
            // A hidden item in the right hand counts as well.
            ItemDrop.ItemData item = RightItem(player) ?? HiddenRightItem(player);
            // Compares the shared name token, so any item with the hammer's token counts, whatever
            // prefab it came from.
            return item != null && item.m_shared.m_name == ItemName;
        }

        /// <summary>Whether the player has the hammer or, when enabled, a cultivator or hoe in hand.</summary>
        internal static bool HoldsCameraTool(Player player)
        {
            // The hammer always counts; the WorksWithCultivatorAndHoe setting only decides whether
            // the farm tools do too.
            if (HoldsHammer(player)) return true;
            if (!cameraWithFarmTools.Value || player == null) return false;

            // Falls back to the hidden item in the same way as HoldsHammer.
            ItemDrop.ItemData item = RightItem(player) ?? HiddenRightItem(player);
            if (item == null) return false;

            string name = item.m_shared.m_name;
            // Vanilla name tokens of the cultivator and the hoe.
            return name == "$item_cultivator" || name == "$item_hoe";
        }

        private static void AddTranslations()
        {
            // Keys are given without the $ that ItemName and the description token carry.
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            const string eng = "English";
            localization.AddTranslation(eng, new System.Collections.Generic.Dictionary<string, string>
            {
                { "bcp_hammer", "Builder's Hammer" },
                { "bcp_hammer_desc", "A hammer that never wears out. B flies the camera with your character, Alt+B only the camera." }
            });

            // Polish
            localization.AddTranslation("Polish", new System.Collections.Generic.Dictionary<string, string>
            {
                { "bcp_hammer", "Młot Wielozadaniowy" },
                { "bcp_hammer_desc", "Młot, który się nie zużywa. B leci kamerą razem z postacią, Alt+B tylko kamerą." }
            });
        }

        private static void CreateHammer()
        {
            // Unsubscribes first so that the clone is made only once, even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateHammer;

            // hammerEnabled is read only at this moment, which is why changing Craftable needs a
            // game restart.
            ItemConfig config = new ItemConfig
            {
                Enabled = hammerEnabled.Value,
                Name = ItemName,
                Description = "$bcp_hammer_desc",
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Wood", Amount = 1, Recover = true }
                }
            };

            // Clones the vanilla item whose prefab name is Hammer.
            CustomItem hammer = new CustomItem(PrefabName, "Hammer", config); // clone the vanilla hammer
            // If the clone fails, a warning is logged and nothing is registered, so the hammer
            // cannot be crafted or spawned.
            if (hammer.ItemPrefab == null)
            {
                Jotunn.Logger.LogWarning("Could not clone the vanilla hammer.");
                return;
            }

            ItemDrop.ItemData.SharedData shared = hammer.ItemDrop.m_itemData.m_shared;
            // The change is made on the clone's shared data, so it applies to every copy of the
            // item.
            shared.m_useDurability = false; // unbreakable

            // The mod's own icon instead of the vanilla hammer's.
            Sprite icon = LoadIcon();
            // When no icon loads, the clone keeps the vanilla hammer's icons.
            if (icon != null) shared.m_icons = new[] { icon };

            ItemManager.Instance.AddItem(hammer);
        }

        private static Sprite LoadIcon()
        {
            // Looks for hammer.png in the same folder as the mod's DLL.
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "hammer.png");
            // A missing file is not an error; the method just returns null.
            if (!File.Exists(path)) return null;

            // ImageConversion lives in the engine module, which the project does not reference directly.
            MethodInfo loadImage = AccessTools.Method("UnityEngine.ImageConversion:LoadImage",
                new[] { typeof(Texture2D), typeof(byte[]) });

            // The 2x2 size is a starting value; LoadImage resizes the texture to match the decoded
            // image.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // A missing LoadImage method or an image that fails to decode both return null, and
            // the vanilla icon is kept.
            if (loadImage == null || !(bool)loadImage.Invoke(null, new object[] { texture, File.ReadAllBytes(path) }))
            {
                return null;
            }

            // The sprite covers the whole texture, with its pivot at the centre.
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }
    }
}
