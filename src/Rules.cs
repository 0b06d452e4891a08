/*
 * Turns the building options into Harmony patches that read their config entries at call time,
 * each gated by Plugin.modEnabled. Bind must run first, since every patch reads the entries it
 * creates. Ignorable placement statuses are kept in a dictionary that the ghost postfix consults,
 * and a waived station requirement is met by returning a hidden, inactive CraftingStation.
 * Extension distance reaches existing extensions on a setting change and new ones in their Awake.
 * Station build range is widened after each GetExtensions call from a stored original. Tick must
 * be called from elsewhere to refill stamina and drive AutoRemove.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BuildCameraPlus;

/// <summary>Building behaviour through plain option switches:
/// build where the game normally refuses, station upgrades further from their station,
/// stations that count for building from further away, no station requirement,
/// no stamina for building or removing, AutoRemove while the remove button is held,
/// and structures that never collapse from lack of support.</summary>
[HarmonyPatch]
internal static class Rules
{
    /// <summary>
    /// Filled only by Rule during Bind; a status without an entry is never ignored.
    /// </summary>
    private static readonly Dictionary<Player.PlacementStatus, ConfigEntry<bool>> ignored = new();
    private static ConfigEntry<bool> restrictionsEnabled;
    private static ConfigEntry<bool> missingStation;
    private static ConfigEntry<bool> extensionEnabled;
    private static ConfigEntry<bool> allowClose;
    private static ConfigEntry<bool> unbreakable;
    private static ConfigEntry<bool> buildRangeEnabled;
    private static ConfigEntry<bool> freeBuildStamina;
    private static ConfigEntry<bool> freeRemoveStamina;
    private static ConfigEntry<bool> noWorkbench;
    private static ConfigEntry<bool> noStonecutter;
    private static ConfigEntry<bool> noForge;
    private static ConfigEntry<bool> autoRemove;
    private static ConfigEntry<float> buildRange;
    private static ConfigEntry<float> extensionDistance;
    /// <summary>
    /// Used when the mod or the extension option is off, so switching off returns extensions to
    /// this distance.
    /// </summary>
    private const float VanillaDistance = 5f;

    private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
        AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
    private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status =
        AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
    private static readonly System.Action<Player, bool> SetGhostValid =
        AccessTools.MethodDelegate<System.Action<Player, bool>>(
            AccessTools.Method(typeof(Player), "SetPlacementGhostValid"));

    /// <summary>
    /// Registers every option. The extension settings also get change handlers, so a runtime edit
    /// reaches extensions that are already built.
    /// </summary>
    internal static void Bind(ConfigFile c)
    {
        restrictionsEnabled = Cfg.Add(c, "10 Build Restrictions", "Enabled", false,
            "Build where the game normally refuses. Only the rules you switch on below are ignored.");
        Rule(c, "10 Build Restrictions", Player.PlacementStatus.Invalid, "IgnoreInvalidPlacement",
            "Place pieces where the game says \"Invalid placement\": overlapping pieces, a " +
            "campfire on a wooden floor, steep slopes.");
        Rule(c, "10 Build Restrictions", Player.PlacementStatus.BlockedbyPlayer, "IgnorePlayerInTheWay",
            "Build even when a player stands where the piece goes.");
        Rule(c, "10 Build Restrictions", Player.PlacementStatus.NoBuildZone, "IgnoreNoBuildZones",
            "Build in protected places like the trader's camp and boss altars.");
        Rule(c, "10 Build Restrictions", Player.PlacementStatus.MoreSpace, "IgnoreSpaceNeeded",
            "Build pieces that need free space around them (beds, portals) in tight spots.");
        Rule(c, "10 Build Restrictions", Player.PlacementStatus.NoTeleportArea, "IgnoreTeleportAreas",
            "Place pieces that are normally only allowed in special teleport areas anywhere.");
        Rule(c, "10 Build Restrictions", Player.PlacementStatus.ExtensionMissingStation,
            "IgnoreExtensionWithoutStation", "Build station upgrades without their crafting station nearby.");
        Rule(c, "10 Build Restrictions", Player.PlacementStatus.WrongBiome, "IgnoreBiomeRestrictions",
            "Build pieces that are limited to certain biomes anywhere.");
        Rule(c, "10 Build Restrictions", Player.PlacementStatus.NeedCultivated, "IgnoreCultivatedGround",
            "Plant crops and saplings without cultivated ground.");
        Rule(c, "10 Build Restrictions", Player.PlacementStatus.NeedDirt, "IgnoreDirtRequirement",
            "Place pieces that need dirt or grass on any ground.");
        Rule(c, "10 Build Restrictions", Player.PlacementStatus.NotInDungeon, "IgnoreDungeonRestrictions",
            "Build inside dungeons and crypts.");
        missingStation = Cfg.Add(c, "10 Build Restrictions", "IgnoreMissingWorkbench", false,
            "Build without a workbench (or other station a piece needs) nearby.");
        extensionEnabled = Cfg.Add(c, "11 Station Extension Range", "Enabled", true,
            "Station upgrades (chopping block, tanning rack, bellows...) may be further from their crafting station.");
        extensionDistance = Cfg.Add(c, "11 Station Extension Range", "Distance", 30f,
            "How far (metres) an upgrade may be from its station. Normal is 5.",
            new AcceptableValueRange<float>(1f, 100f));
        allowClose = Cfg.Add(c, "11 Station Extension Range", "AllowExtensionsNextToEachOther", true,
            "Upgrades of the same kind can be built close together (normally blocked).");
        // Existing extensions get the new value here; extensions created later get it in
        // ExtensionAwake.
        extensionEnabled.SettingChanged += (_, _) => ApplyExtensions();
        extensionDistance.SettingChanged += (_, _) => ApplyExtensions();
        buildRangeEnabled = Cfg.Add(c, "12 Station Build Range", "Enabled", true,
            "Crafting stations (stonecutter, workbench, forge...) count for building from further away.");
        buildRange = Cfg.Add(c, "12 Station Build Range", "Distance", 100f,
            "How far (metres) from a station you can still build the pieces that need it, e.g. stone " +
            "walls near the stonecutter. Never less than the station's own range.",
            new AcceptableValueRange<float>(1f, 500f));
        noWorkbench = Cfg.Add(c, "13 Station Requirement", "NoWorkbenchNeeded", false,
            "Pieces that need a workbench (wood) can be built and removed without one nearby. " +
            "Off: the workbench is required.");
        noStonecutter = Cfg.Add(c, "13 Station Requirement", "NoStonecutterNeeded", false,
            "Pieces that need a stonecutter (stone) can be built and removed without one nearby. " +
            "Off: the stonecutter is required.");
        noForge = Cfg.Add(c, "13 Station Requirement", "NoForgeNeeded", false,
            "Pieces that need a forge (iron) can be built and removed without one nearby. " +
            "Off: the forge is required.");
        freeBuildStamina = Cfg.Add(c, "14 Building Helpers", "NoStaminaWhenBuilding", false,
            "Building and repairing cost no stamina.");
        freeRemoveStamina = Cfg.Add(c, "14 Building Helpers", "NoStaminaWhenRemoving", false,
            "Removing (destroying) pieces costs no stamina.");
        autoRemove = Cfg.Add(c, "14 Building Helpers", "AutoRemove", false,
            "Hold the middle mouse button (the remove button) with a building tool and pieces under the " +
            "crosshair are removed one after another, no repeated clicking.");
        unbreakable = Cfg.Add(c, "14 Building Helpers", "UnbreakableStructures", false,
            "Structures never collapse from lack of support: build stone floors and beams in mid-air.");
    }

    /// <summary>
    /// Indexer assignment, so registering the same status twice keeps only the last entry.
    /// </summary>
    private static void Rule(ConfigFile c, string section, Player.PlacementStatus status, string key, string description) =>
        ignored[status] = Cfg.Add(c, section, key, false, description);

    private static bool Master => Plugin.modEnabled.Value && restrictionsEnabled.Value;

    /// <summary>
    /// Example: Invalid with the mod on, Enabled on and IgnoreInvalidPlacement on gives true; with
    /// Enabled off it gives false whatever the rule says.
    /// </summary>
    private static bool Ignores(Player.PlacementStatus status) =>
        Master && ignored.TryGetValue(status, out var entry) && entry.Value;

    /// <summary>After the vanilla check of the placement ghost: what it prohibits, we allow.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost)), HarmonyPostfix]
    private static void Ghosts(Player __instance)
    {
        // Without a ghost nothing is being placed, so there is no status to change.
        if (Ghost(__instance) == null)
        {
            return;
        }

        var status = Status(__instance);
        // A zero status is left as it is, and so is any status whose switch is off.
        if (status == 0 || !Ignores(status))
        {
            return;
        }

        // Both the stored status and the ghost's validity are set, so later placement reads the
        // status as Valid.
        Status(__instance) = Player.PlacementStatus.Valid;
        SetGhostValid(__instance, true);
    }

    [HarmonyPatch(typeof(Location), nameof(Location.IsInsideNoBuildLocation)), HarmonyPostfix]
    private static void NoBuildLocation(ref bool __result)
    {
        // Only a true result is changed; a false one is already what we want.
        if (__result && Ignores(Player.PlacementStatus.NoBuildZone))
        {
            __result = false;
        }
    }

    /// <summary>The game asks with this check whether the station a piece needs is in range — where the
    /// options waive that requirement, a hidden stand-in station is returned.</summary>
    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.HaveBuildStationInRange)), HarmonyPostfix]
    private static void AnyStation(string name, ref CraftingStation __result)
    {
        // A station the game found is kept, and nothing is replaced while the mod is off.
        if (__result != null || !Plugin.modEnabled.Value)
        {
            return;
        }

        // && binds tighter than ||, so only the general rule needs the restrictions master switch.
        // Example: asking for "$piece_stonecutter" with NoStonecutterNeeded on and restrictions
        // off still gives true.
        var wanted = Master && missingStation.Value
                     || name == "$piece_workbench" && noWorkbench.Value
                     || name == "$piece_stonecutter" && noStonecutter.Value
                     || name == "$piece_forge" && noForge.Value;
        if (!wanted)
        {
            return;
        }

        // Created once and kept across scene loads by DontDestroyOnLoad. It is deactivated before
        // AddComponent, so Unity does not run the component's Awake.
        if (anyStation == null)
        {
            var go = new GameObject("BuildCameraPlus_AnyStation");
            go.SetActive(false);
            Object.DontDestroyOnLoad(go);
            anyStation = go.AddComponent<CraftingStation>();
        }

        __result = anyStation;
    }

    private static CraftingStation anyStation;
    /// <summary>
    /// Static accessor for the game's private list of all station extensions.
    /// </summary>
    private static readonly AccessTools.FieldRef<List<StationExtension>> AllExtensions =
        AccessTools.StaticFieldRefAccess<List<StationExtension>>(
            AccessTools.Field(typeof(StationExtension), "m_allExtensions"));

    /// <summary>
    /// Example: mod and extension option on with Distance 30 gives 30; either switch off gives 5.
    /// </summary>
    private static float Distance =>
        Plugin.modEnabled.Value && extensionEnabled.Value ? extensionDistance.Value : VanillaDistance;

    /// <summary>The range of already built extensions too: they ask for their station with the stored radius.</summary>
    private static void ApplyExtensions()
    {
        var list = AllExtensions();
        if (list == null)
        {
            return;
        }

        foreach (var ext in list)
        {
            // Unity's overloaded null check also skips extensions that were destroyed but are
            // still in the list.
            if (ext != null)
            {
                ext.m_maxStationDistance = Distance;
            }
        }
    }

    /// <summary>
    /// As a prefix, this sets the distance before the original Awake body runs.
    /// </summary>
    [HarmonyPatch(typeof(StationExtension), nameof(StationExtension.Awake)), HarmonyPrefix]
    private static void ExtensionAwake(StationExtension __instance) => __instance.m_maxStationDistance = Distance;

    [HarmonyPatch(typeof(StationExtension), nameof(StationExtension.OtherExtensionInRange)), HarmonyPostfix]
    private static void OtherExtension(ref bool __result)
    {
        // All three switches are needed; otherwise the game's answer stands.
        if (Plugin.modEnabled.Value && extensionEnabled.Value && allowClose.Value)
        {
            __result = false;
        }
    }

    private static readonly AccessTools.FieldRef<CraftingStation, float> BuiltRange =
        AccessTools.FieldRefAccess<CraftingStation, float>("m_buildRange");
    private static readonly AccessTools.FieldRef<CraftingStation, CircleProjector> RangeCircle =
        AccessTools.FieldRefAccess<CraftingStation, CircleProjector>("m_areaMarkerCircle");
    /// <summary>Each station's own range, kept the first time its extensions are counted.</summary>
    private static readonly ConditionalWeakTable<CraftingStation, StrongBox<float>> ownRange = new();

    /// <summary>The build range is widened after every recalculation of the station's extensions.</summary>
    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetExtensions)), HarmonyPostfix]
    private static void WiderRange(CraftingStation __instance)
    {
        // The factory runs only on a station's first call, so m_buildRange is captured before this
        // patch changes it and reused afterwards.
        var own = ownRange.GetValue(__instance, s => new StrongBox<float>(BuiltRange(s))).Value;
        if (!Plugin.modEnabled.Value || !buildRangeEnabled.Value)
        {
            // Switched off, the station gets its own range back.
            BuiltRange(__instance) = own;
            return;
        }

        // Max keeps a station whose own range is larger; a 20 m station with 100 configured
        // becomes 100, a 120 m one stays 120, and a lowered setting shrinks it back.
        var range = Mathf.Max(own, buildRange.Value);
        BuiltRange(__instance) = range;
        var circle = RangeCircle(__instance);
        // The area marker circle gets the same radius, so the shown range matches the real one.
        if (circle != null)
        {
            circle.m_radius = range;
        }
    }

    /// <summary>
    /// Minus one matches no frame, so before any removal the building option decides.
    /// </summary>
    private static int removedFrame = -1;
    private static readonly AccessTools.FieldRef<Player, float> RemovePressed =
        AccessTools.FieldRefAccess<Player, float>("m_removePressedTime");

    [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece)), HarmonyPostfix]
    private static void Removed(bool __result)
    {
        if (__result)
        {
            // Only a successful removal marks the frame.
            removedFrame = Time.frameCount;
        }
    }

    /// <summary>In the frame a piece was removed the removing option decides, otherwise the building one.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetBuildStamina)), HarmonyPostfix]
    private static void NoBuildStamina(ref float __result)
    {
        if (!Plugin.modEnabled.Value)
        {
            return;
        }

        // Example: in the frame of a removal with NoStaminaWhenRemoving on and
        // NoStaminaWhenBuilding off, the cost becomes 0; in the next frame it keeps the game's
        // value.
        if (Time.frameCount == removedFrame ? freeRemoveStamina.Value : freeBuildStamina.Value)
        {
            __result = 0f;
        }
    }

    /// <summary>When "Remove" was last held or released; for half a second after that the removing
    /// option decides about stamina.</summary>
    private static float removeKeyTime = -10f;

    /// <summary>Refills stamina while the matching option is on, and keeps removing pieces while the
    /// remove button is held with AutoRemove.</summary>
    internal static void Tick(Player p)
    {
        if (!Plugin.modEnabled.Value || p == null || !p.InPlaceMode())
        {
            return;
        }

        // GetButtonUp is included so the release frame also restarts the half-second window.
        if (ZInput.GetButton("Remove") || ZInput.GetButtonUp("Remove"))
        {
            removeKeyTime = Time.time;
        }

        // Within 0.5 s of the remove button the removing option decides, otherwise the building
        // one.
        if (Time.time - removeKeyTime < 0.5f ? freeRemoveStamina.Value : freeBuildStamina.Value)
        {
            // Adding the full maximum every call keeps stamina full while the option is on.
            p.AddStamina(p.GetMaxStamina());
        }

        // Held AreaDestroy input, text typing, the piece selection and the inventory all block
        // AutoRemove, as does AltPlace held with Remove.
        if (autoRemove.Value && !AreaDestroy.Held() && ZInput.GetButton("Remove") && !ZInput.GetButton("AltPlace")
            && !Cam.Typing() && !Hud.IsPieceSelectionVisible() && !InventoryGui.IsVisible())
        {
            // Each qualifying frame writes the current time into the player's private
            // m_removePressedTime.
            RemovePressed(p) = Time.time;
        }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.HaveSupport)), HarmonyPostfix]
    private static void Supported(ref bool __result)
    {
        // Forcing true reports every piece as supported, whatever the game computed.
        if (Plugin.modEnabled.Value && unbreakable.Value)
        {
            __result = true;
        }
    }
}
