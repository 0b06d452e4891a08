/*
 * Extends a hammer repair to the damaged pieces near the hovered piece. A prefix on Player.Repair
 * sets the repairing flag for the local player holding the hammer, and a finalizer clears it.
 * While the flag is set, the CheckCanRemovePiece prefix answers true. After Repair runs, a postfix
 * collects the pieces in a sphere around the hovered one and repairs them in order of distance.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BuildCameraPlus;

/// <summary>Hammer: a repair of the piece under the cursor also repairs the damaged pieces around it
/// within the configured radius, nearest first. While the hammer repairs, the station check in
/// Player.CheckCanRemovePiece is passed.</summary>
[HarmonyPatch]
internal static class AreaRepair
{
    /// <summary>
    /// Accessor for the player's private hovered piece, read by the postfix as the repair centre.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, Piece> Hovering =
        AccessTools.FieldRefAccess<Player, Piece>("m_hoveringPiece");

    /// <summary>
    /// Built on first use: zero means the layer mask has not been built yet.
    /// </summary>
    private static int mask;
    /// <summary>
    /// Set only from the Repair prefix to its finalizer, and read by NoStation in between.
    /// </summary>
    private static bool repairing;

    private static bool Wanted(Player p) => Plugin.modEnabled.Value && Plugin.repairEnabled.Value
                                                                   && p == Player.m_localPlayer
                                                                   && Plugin.HoldsHammer(p);

    [HarmonyPatch(typeof(Player), nameof(Player.Repair)), HarmonyPrefix]
    private static void Before(Player __instance) => repairing = Wanted(__instance);

    /// <summary>
    /// A finalizer runs even when Repair throws, so the flag cannot stay set and let later
    /// CheckCanRemovePiece calls pass.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Repair)), HarmonyFinalizer]
    private static void After() => repairing = false;

    [HarmonyPatch(typeof(Player), nameof(Player.CheckCanRemovePiece)), HarmonyPrefix]
    private static bool NoStation(ref bool __result)
    {
        if (!repairing)
        {
            return true;
        }

        // Setting the result and returning false skips the original method entirely.
        __result = true;
        return false;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Repair)), HarmonyPostfix]
    private static void Around(Player __instance, ItemDrop.ItemData toolItem)
    {
        if (!Wanted(__instance) || toolItem == null || !__instance.InPlaceMode())
        {
            return;
        }

        var hovered = Hovering(__instance);
        if (hovered == null)
        {
            return;
        }

        if (mask == 0)
        {
            mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle");
        }

        var centre = hovered.transform.position;
        // A piece with several colliders is found once per collider; the set's Add returns false
        // for repeats, so each piece is listed once.
        var found = new System.Collections.Generic.HashSet<WearNTear>();
        var near = new System.Collections.Generic.List<WearNTear>();
        foreach (var collider in Physics.OverlapSphere(centre, Plugin.repairRadius.Value, mask))
        {
            var wnt = collider.GetComponentInParent<WearNTear>();
            // The hovered piece is skipped and left to the Repair call itself.
            if (wnt == null || !found.Add(wnt) || wnt.gameObject == hovered.gameObject)
            {
                continue;
            }

            var nview = wnt.GetComponent<ZNetView>();
            // Pieces without a valid network view, and pieces already at full health (percentage 1
            // or more), are left out.
            if (nview == null || !nview.IsValid() || wnt.GetHealthPercentage() >= 1f)
            {
                continue;
            }

            near.Add(wnt);
        }

        var repaired = 0;
        // Squared distance gives the same order as real distance without a square root.
        foreach (var wnt in near.OrderBy(w => (w.transform.position - centre).sqrMagnitude))
        {
            // ward-protected pieces count nothing
            if (PrivateArea.CheckAccess(wnt.transform.position, 0f, false, false) && wnt.Repair())
            {
                repaired++;
            }
        }

        if (repaired > 0)
        {
            __instance.Message(MessageHud.MessageType.TopLeft, "Repaired around: " + repaired);
        }
    }
}
