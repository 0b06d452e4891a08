using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BuildCameraPlus
{
    /// <summary>
    /// Rows and columns: when one plant is placed, the rest of the rectangle in front of it is
    /// planted as well, as far as the seeds, the stamina and the ground allow. Markers show where
    /// the plants will go, green where one fits and red where not. Ripe plants around can be
    /// picked all at once.
    /// </summary>
    [HarmonyPatch]
    internal static class Planting
    {
        /// <summary>
        /// Private game members are reached through Harmony accessors, built once when the class is
        /// first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        private static readonly Func<Player, float> BuildStamina =
            AccessTools.MethodDelegate<Func<Player, float>>(AccessTools.Method(typeof(Player), "GetBuildStamina"));

        private static readonly Func<Player, ItemDrop.ItemData, float> PlaceDurability =
            AccessTools.MethodDelegate<Func<Player, ItemDrop.ItemData, float>>(
                AccessTools.Method(typeof(Player), "GetPlaceDurability"));

        private static readonly Func<Humanoid, ItemDrop.ItemData> RightItem =
            AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(Humanoid), "GetRightItem"));

        // Used until a grown plant of the kind has been measured.
        private const float DefaultReach = 0.25f;
        private const float HarvestRadius = 5f;

        /// <summary>
        /// Measured reach per piece name. It lives for the whole session and is never cleared.
        /// </summary>
        private static readonly Dictionary<string, float> reach = new Dictionary<string, float>();
        /// <summary>
        /// Built on first use, so the layer names are looked up only once.
        /// </summary>
        private static int spaceMask;
        /// <summary>
        /// Set while the postfix plants the rest. PlacePiece may lead back into TryPlacePiece, and
        /// this stops the rectangle planting itself again.
        /// </summary>
        private static bool placing;
        private static readonly List<GameObject> markers = new List<GameObject>();

        internal static void Tick(Player p)
        {
            // The markers are hidden whenever planting is off, so none stay visible after the
            // setting is switched off.
            if (!Plugin.plantingEnabled.Value) { HideMarkers(0); return; }

            // Keys are ignored while typing or in a menu, so text input cannot change the layout
            // or start a harvest.
            bool ready = !Cam.Typing() && !InventoryGui.IsVisible() && !Menu.IsVisible();
            if (ready && Cam.Pressed(Plugin.bulkHarvestKey.Value)) BulkHarvest(p);

            Piece piece = SelectedPlant(p);
            GameObject ghost = Ghost(p);
            if (piece == null || ghost == null || !ghost.activeInHierarchy)
            {
                HideMarkers(0);
                return;
            }

            if (ready) ReadKeys(p);

            List<Vector3> spots = Layout(piece, ghost);
            // One fewer than the stacks allow, because the plant the player places by hand uses a
            // set as well. With no requirements Affordable gives 0, so count is -1 and every
            // marker shows red.
            int count = Affordable(p, piece) - 1;

            for (int i = 0; i < spots.Count; i++)
            {
                GameObject dot = Marker(i);
                dot.transform.position = spots[i] + Vector3.up * 0.15f;

                // A spot is green only while seeds remain for it, so with 3 sets in hand the first
                // two spots can be green and the rest red whatever the ground.
                bool ok = i < count && Free(piece.GetComponent<Plant>(), spots[i]);
                Renderer r = dot.GetComponent<Renderer>();
                r.material.color = ok ? new Color(0.3f, 1f, 0.3f) : new Color(1f, 0.25f, 0.25f);
                dot.SetActive(true);
            }

            HideMarkers(spots.Count);
        }

        private static Piece SelectedPlant(Player p)
        {
            if (!p.InPlaceMode()) return null;

            Piece piece = p.GetSelectedPiece();
            if (piece == null || piece.GetComponent<Plant>() == null) return null;

            return piece; // anything that grows: carrots, berries, the lot
        }

        /// <summary>The keys that change the number of rows and columns.</summary>
        private static void ReadKeys(Player p)
        {
            int rows = Cam.Pressed(Plugin.rowsUpKey.Value) ? 1
                : Cam.Pressed(Plugin.rowsDownKey.Value) ? -1 : 0;
            int columns = Cam.Pressed(Plugin.colsUpKey.Value) ? 1
                : Cam.Pressed(Plugin.colsDownKey.Value) ? -1 : 0;
            if (rows == 0 && columns == 0) return;

            // Clamped to 1..15, the same range the setting accepts, so rows or columns can never
            // reach zero.
            Plugin.rows.Value = Mathf.Clamp(Plugin.rows.Value + rows, 1, 15);
            Plugin.columns.Value = Mathf.Clamp(Plugin.columns.Value + columns, 1, 15);
            p.Message(MessageHud.MessageType.Center, "Planting " + Plugin.rows.Value + " x " + Plugin.columns.Value);
        }

        /// <summary>
        /// The distance between two plants: the game's growth radius plus how far a grown plant of
        /// this kind reaches sideways, as measured, or the default until it has been measured.
        /// Never less than 0.4 m.
        /// </summary>
        private static float Spacing(Piece piece)
        {
            if (!reach.TryGetValue(piece.name, out float access)) access = DefaultReach;

            // Example: growth radius 0.5 and reach 0.25 give 0.75 m between plants. The 0.4 floor
            // keeps a tiny radius from putting spots on top of each other.
            return Mathf.Max(0.4f, piece.GetComponent<Plant>().m_growRadius + access);
        }

        /// <summary>
        /// The rectangle: rows along what the ghost faces, columns to its right, starting at the
        /// ghost. Every spot keeps the ghost's height above the ground.
        /// </summary>
        private static List<Vector3> Layout(Piece piece, GameObject ghost)
        {
            List<Vector3> spots = new List<Vector3>();
            Vector3 rows = Flat(ghost.transform.forward);
            Vector3 columns = Flat(ghost.transform.right);
            float space = Spacing(piece);
            // The ghost's height above its own ground, added again at every spot.
            float lift = ghost.transform.position.y - GroundAt(ghost.transform.position);

            for (int row = 0; row < Plugin.rows.Value; row++)
            for (int column = 0; column < Plugin.columns.Value; column++)
            {
                // The start spot is left out because the hand placement plants it, so the list
                // holds rows*columns-1 spots.
                if (row == 0 && column == 0) continue; // that is the ghost itself

                Vector3 at = ghost.transform.position + rows * (row * space) + columns * (column * space);
                at.y = GroundAt(at) + lift; // sloping ground does not keep level by itself
                spots.Add(at);
            }

            return spots;
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // When the ghost faces straight up or down, nothing is left after flattening. Forward
            // is used then so normalizing never divides by zero.
            return v.sqrMagnitude < 0.0001f ? Vector3.forward : v.normalized;
        }

        private static float GroundAt(Vector3 pos)
        {
            // Without a zone system, or when no ground height is found, the spot keeps its own
            // height.
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float y) ? y : pos.y;
        }

        /// <summary>
        /// Whether a plant fits here: the right biome, cultivated ground where it needs it,
        /// access to any ward, nothing in the way.
        /// </summary>
        private static bool Free(Plant plant, Vector3 pos)
        {
            Heightmap ground = Heightmap.FindHeightmap(pos);
            if (ground == null || (ground.GetBiome(pos) & plant.m_biome) == 0) return false;

            if (plant.m_needCultivatedGround && !ground.IsCultivated(pos)) return false;

            if (!PrivateArea.CheckAccess(pos, 0f, false, false)) return false;

            if (spaceMask == 0)
            {
                // The mask is cached in a static field, and zero is taken to mean it has not been
                // built yet.
                spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            }

            // A player standing on the spot does not block it.
            return Physics.OverlapSphere(pos, plant.m_growRadius, spaceMask)
                .All(c => c.GetComponentInParent<Player>() != null);
        }

        private static int Affordable(Player p, Piece piece)
        {
            int best = int.MaxValue;
            foreach (Piece.Requirement need in piece.m_resources)
            {
                // Requirements with an amount of zero or less do not limit the count, and skipping
                // them also avoids dividing by zero.
                if (need.m_amount <= 0) continue;

                best = Math.Min(best, p.GetInventory().CountItems(need.m_resItem.m_itemData.m_shared.m_name) / need.m_amount);
            }

            // When nothing limits the count, the result is 0 and not int.MaxValue.
            return best != int.MaxValue ? best : 0;
        }

        /// <summary>
        /// After the local player has placed a plant, the rest of the rectangle is planted too,
        /// as long as there are seeds, stamina and a working tool.
        /// </summary>
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        [HarmonyPostfix]
        private static void Placed(Player __instance, Piece piece, bool __result)
        {
            // __result is false when the hand placement failed, and then nothing more is planted.
            if (!__result || placing || !Plugin.modEnabled.Value || !Plugin.plantingEnabled.Value) return;

            if (__instance != Player.m_localPlayer || piece == null || piece.GetComponent<Plant>() == null) return;

            GameObject ghost = Ghost(__instance);
            if (ghost == null) return;

            Plant plant = piece.GetComponent<Plant>();
            Quaternion turn = ghost.transform.rotation;
            // Layout and Affordable run after the hand placement has already used one set, so the
            // stock is one lower here than in Tick and needs no second subtraction. With 4 sets, 3
            // remain, and 3 more plants go in, as the markers showed.
            List<Vector3> spots = Layout(piece, ghost);
            int count = Affordable(__instance, piece);
            // The plant just placed by hand is near the ghost position, so it can be measured
            // straight away.
            MeasureReach(piece, ghost.transform.position);

            placing = true;

            try
            {
                ItemDrop.ItemData tool = RightItem(__instance); // the same one for the whole line
                float stamina = BuildStamina(__instance);
                int planted = 0;

                foreach (Vector3 pos in spots)
                {
                    // Each stop condition is checked before a plant goes in, so a spot is never
                    // planted without seeds, stamina or a tool that still works.
                    if (planted >= count) break;
                    if (!__instance.HaveStamina(stamina)) break;                        // out of stamina
                    if (tool != null && tool.m_shared.m_useDurability && tool.m_durability <= 0f) break; // worn out
                    // A blocked spot is skipped and the next one is tried, so gaps do not end the
                    // line.
                    if (!Free(plant, pos)) continue;

                    // The same rotation as the hand-placed plant is used for every spot.
                    __instance.PlacePiece(piece, pos, turn, false, false);
                    __instance.ConsumeResources(piece.m_resources, 0);
                    __instance.UseStamina(stamina);

                    if (tool != null && tool.m_shared.m_useDurability)
                    {
                        // Durability is held at 0 or more, so the worn-out check above stops the
                        // loop on the next spot.
                        tool.m_durability = Mathf.Max(0f, tool.m_durability - PlaceDurability(__instance, tool));
                    }

                    planted++;
                }

                // Planted + 1 counts the plant placed by hand as well.
                if (planted > 0) __instance.Message(MessageHud.MessageType.TopLeft, "Planted " + (planted + 1));
            }
            finally
            {
                // Reset in finally, so an exception cannot leave the guard on and block all later
                // bulk planting.
                placing = false;
            }
        }

        /// <summary>
        /// Once per kind of plant: how far a plant of this kind near the given spot reaches
        /// sideways from its centre, taken off its colliders and kept between 0.05 and 1 m.
        /// </summary>
        private static void MeasureReach(Piece piece, Vector3 near)
        {
            if (reach.ContainsKey(piece.name)) return;

            Plant sameKind = Physics.OverlapSphere(near, 0.6f)
                .Select(c => c.GetComponentInParent<Plant>())
                .FirstOrDefault(pl => pl != null && pl.name.StartsWith(piece.name));
            if (sameKind == null) return;

            float access = 0f;
            foreach (Collider part in sameKind.GetComponentsInChildren<Collider>())
            {
                // The widest collider half-size plus its sideways offset from the plant centre.
                // Example: extents 0.2 at 0.1 m off centre give 0.3.
                access = Mathf.Max(access, Mathf.Max(part.bounds.extents.x, part.bounds.extents.z)
                    + Flat3(part.bounds.center - sameKind.transform.position));
            }

            // Nothing is stored when no plant is found, so the measurement is tried again on the
            // next placement.
            reach[piece.name] = Mathf.Clamp(access, 0.05f, 1f);
        }

        private static float Flat3(Vector3 v)
        {
            v.y = 0f;
            return v.magnitude;
        }

        /// <summary>Pick every ripe plant within 5m, without standing on each one.</summary>
        private static void BulkHarvest(Player p)
        {
            GameObject hover = p.GetHoverObject();
            // The radius is centred on the hovered object when there is one, otherwise on the
            // player.
            Vector3 around = hover != null ? hover.transform.position : p.transform.position;

            int picked = 0;
            foreach (Pickable fruit in Physics.OverlapSphere(around, 5f)
                .Select(c => c.GetComponentInParent<Pickable>())
                .Where(x => x != null)
                .Distinct()
                .ToList())
            {
                if (!fruit.CanBePicked()) continue;
                if (!fruit.Interact(p, false, false)) continue;

                picked++;
            }

            if (picked > 0) p.Message(MessageHud.MessageType.TopLeft, "Picked " + picked);
        }

        private static GameObject Marker(int i)
        {
            // Markers are created as needed and reused from then on. They are never destroyed,
            // only hidden; a scene change destroys them, though, and those are made anew.
            markers.RemoveAll(m => m == null);
            while (markers.Count <= i)
            {
                GameObject dot = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The collider is removed so the markers cannot block placement or get caught by
                // the overlap checks in Free.
                UnityEngine.Object.Destroy(dot.GetComponent<Collider>());
                dot.transform.localScale = Vector3.one * 0.25f;
                dot.SetActive(false);
                markers.Add(dot);
            }

            return markers[i];
        }

        private static void HideMarkers(int from)
        {
            for (int i = from; i < markers.Count; i++)
            {
                // A marker can be destroyed along with its scene, so null entries are skipped.
                if (markers[i] != null) markers[i].SetActive(false);
            }
        }
    }
}
