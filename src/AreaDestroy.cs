/*
 * Removes a connected group of build pieces in one action when the local player holds a configured
 * key while using remove. A high-priority prefix on Player.RemovePiece sends that case to Destroy
 * instead of the game's method. Destroy starts at the hovered piece and walks outward through
 * boxes around each collider, gathering WearNTear pieces up to MaxPieces. It then removes each one
 * that passes the removable, creator, private area and no-build checks. Bind must run first, since
 * Held and the search read the entries it sets.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BuildCameraPlus
{
    // Remove a whole structure at once: the piece you aim at and everything touching it.
    [HarmonyPatch]
    internal static class AreaDestroy
    {
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<bool> includeWorld;
        private static ConfigEntry<KeyCode> holdKey;
        private static ConfigEntry<int> maxPieces;

        // Pieces of one structure share borders and corners, so they nearly touch rather
        // than overlap.
        private const float Touch = 0.1f;
        /// <summary>
        /// Layer mask for the overlap search, built on the first Destroy call and cached; zero
        /// means not built yet.
        /// </summary>
        private static int mask;

        /// <summary>
        /// Registers the four settings of this feature; Held and Destroy read them.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            enabled = Cfg.Add(c, "07 Area Destroy", "Enabled", false,
                "Hold the key below and remove (middle mouse button) to remove a whole structure: " +
                "the piece you aim at and everything connected to it.");
            holdKey = Cfg.Add(c, "07 Area Destroy", "HoldKey", KeyCode.LeftBracket,
                "Keep this key held while you remove, so a whole structure is never removed by accident.");
            maxPieces = Cfg.Add(c, "07 Area Destroy", "MaxPieces", 300,
                "The most pieces one removal may take, a safety limit.", new AcceptableValueRange<int>(1, 2000));
            // Destroy treats a piece whose creator id is 0 as world-generated.
            includeWorld = Cfg.Add(c, "07 Area Destroy", "IncludeWorldStructures", true,
                "Also remove pieces of structures that were generated with the world (villages, ruins) " +
                "even where the game normally does not let you.");
        }

        /// <summary>
        /// Checked on each RemovePiece call: the master switch, this feature and the hold key must
        /// all be on at that moment.
        /// </summary>
        internal static bool Held()
        {
            return Plugin.modEnabled.Value && enabled.Value && ZInput.GetKey(holdKey.Value);
        }

        [HarmonyPatch(typeof(Player), "RemovePiece")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Structure(Player __instance, ref bool __result)
        {
            // Other players, or a release of the hold key, fall through to the game's own removal.
            if (__instance != Player.m_localPlayer || !Held()) return true;

            // Returning false skips the original, so __result alone reports whether anything was
            // removed.
            __result = Destroy(__instance);
            return false;
        }

        private static bool Destroy(Player p)
        {
            // Reads the player's private m_hoveringPiece; nothing aimed at means nothing is
            // removed.
            Piece hit = Hovering(p);
            if (hit == null) return false;
            WearNTear start = hit.GetComponent<WearNTear>();
            if (start == null) return false;

            if (mask == 0) mask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                "piece", "piece_nonsolid", "vehicle");

            // Collect every piece touching this one, and every piece touching those, and so
            // on, up to the limit. Only then remove.
            List<WearNTear> todo = new List<WearNTear> { start };
            HashSet<WearNTear> found = new HashSet<WearNTear> { start };
            // Scanning stops once the queue reaches the limit. With MaxPieces 300, pieces beyond
            // the 300th are never queued or removed.
            for (int i = 0; i < todo.Count && todo.Count < maxPieces.Value; i++)
            {
                foreach (Collider c in todo[i].GetComponentsInChildren<Collider>())
                {
                    // Trigger colliders are skipped, so only solid shapes decide what touches.
                    if (c.isTrigger) continue;
                    Bounds b = c.bounds;
                    // World bounds are axis-aligned, hence the identity rotation. Each side grows
                    // by Touch: extents (1, 1, 0.1) search as (1.1, 1.1, 0.2).
                    foreach (Collider n in Physics.OverlapBox(b.center, b.extents + Vector3.one * Touch,
                        Quaternion.identity, mask))
                    {
                        // A hit on a child collider is mapped to the piece that owns it.
                        WearNTear piece = n.GetComponentInParent<WearNTear>();
                        if (piece != null && found.Add(piece) && todo.Count < maxPieces.Value)
                            todo.Add(piece);
                    }
                }
            }

            int removed = 0;
            foreach (WearNTear w in todo)
            {
                // Unity's null check also catches objects destroyed since they were collected.
                if (w == null) continue;
                Piece piece = w.GetComponent<Piece>();
                if (piece == null) continue;

                ZNetView view = w.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                // A piece the game marks unremovable passes only when world structures are
                // included and it has no creator.
                if (!piece.m_canBeRemoved && !(includeWorld.Value && piece.GetCreator() == 0L)) continue;

                // Still honour private areas, and no build zones unless world structures
                // are included.
                if (!PrivateArea.CheckAccess(w.transform.position, 0f, true)) continue;
                if (!includeWorld.Value && Location.IsInsideNoBuildLocation(w.transform.position)) continue;
                if (!piece.CanBeRemoved()) continue;

                // Any IRemoved component is told before the piece goes.
                w.GetComponent<IRemoved>()?.OnRemoved();
                w.Remove();
                removed++;
            }

            // When nothing passed the checks, there is no message and false is returned.
            if (removed > 0) p.Message(MessageHud.MessageType.TopLeft, "Removed structure: " + removed + " pieces");
            return removed > 0;
        }

        private static readonly AccessTools.FieldRef<Player, Piece> Hovering =
            AccessTools.FieldRefAccess<Player, Piece>("m_hoveringPiece");
    }
}
