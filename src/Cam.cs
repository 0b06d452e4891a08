/*
 * A detached build camera for the local player. Two shortcuts turn it on, either alone or with the
 * hidden character carried along. While on, it replaces GameCamera.UpdateCamera and flies within a
 * set distance of where it started. Tick must be called every frame: it ends the camera when it
 * can no longer stay, raises pickup range while carrying, and reads the toggle keys. While Active,
 * prefixes stop character input and gate the place, hover, remove and copy rays by a ray from the
 * camera, lifting m_maxPlaceDistance and restoring it in finalizers through __state. Build station
 * range checks are moved to the aimed spot through the shared stationPoint.
 */
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;
using System.Linq;

namespace BuildCameraPlus
{
    [HarmonyPatch]
    internal static class Cam
    {
        /// <summary>
        /// Set by Toggle and cleared by Exit; every patch checks it first and otherwise lets the
        /// game run unchanged.
        /// </summary>
        internal static bool Active;

        // True when the character flies along with the camera.
        private static bool carry;

        // What the pickup range was before we raised it, so it can be put back.
        private static float vanillaPickup = -1f;

        /// <summary>
        /// Camera position, moved by Drive. start is the character's position when the camera came
        /// on; Clamp measures distance from it, and Exit returns a carried character to it.
        /// </summary>
        private static Vector3 pos;
        private static Vector3 start;
        /// <summary>
        /// Angles in degrees; Drive keeps yaw in 0..360 and pitch in -89..89.
        /// </summary>
        private static float yaw;
        private static float pitch;

        // The point build stations are looked for around, while it is set.
        private static Vector3? stationPoint;

        // How far above the ground the camera is kept.
        private const float GroundClearance = 0.5f;

        // The renderers we turned off and the colliders we turned off, for turning them on.
        private static System.Collections.Generic.List<Renderer> hidden =
            new System.Collections.Generic.List<Renderer>();
        private static System.Collections.Generic.List<Collider> disabled =
            new System.Collections.Generic.List<Collider>();

        /// <summary>
        /// Private Player fields read through Harmony field references: the place, water-place and
        /// remove ray masks, the placement ghost and the hovered piece.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, int> PlaceMask = AccessTools.FieldRefAccess<Player, int>("m_placeRayMask");
        private static readonly AccessTools.FieldRef<Player, int> PlaceWaterMask = AccessTools.FieldRefAccess<Player, int>("m_placeWaterRayMask");
        private static readonly AccessTools.FieldRef<Player, int> RemoveMask = AccessTools.FieldRefAccess<Player, int>("m_removeRayMask");
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, Piece> Hovering = AccessTools.FieldRefAccess<Player, Piece>("m_hoveringPiece");

        internal static void Tick()
        {
            Player p = Player.m_localPlayer;

            // Disabling the camera in the config, or a failed CanStay, ends the flight without a
            // message.
            if (Active && (!Plugin.cameraEnabled.Value || !CanStay(p)))
            {
                Exit(null);
                return;
            }

            // Raise the auto pickup range of our own character while it rides along.
            if (Active && carry && p != null)
            {
                // A negative value means nothing has been saved yet, so the vanilla range is saved
                // once per flight and never overwritten by the raised one. Vanilla 2 with a
                // setting of 10 gives 10; with a setting of 1, Max keeps 2.
                if (vanillaPickup < 0) vanillaPickup = p.m_autoPickupRange;
                p.m_autoPickupRange = Mathf.Max(vanillaPickup, Plugin.pickupRadius.Value);
            }

            // The toggle keys are ignored while typing.
            if (!Plugin.cameraEnabled.Value || Typing()) return;

            // If both shortcuts fire in the same frame, the carrying one wins.
            if (Pressed(Plugin.teleportKey.Value)) Toggle(p, true);
            else if (Pressed(Plugin.freeKey.Value)) Toggle(p, false);
        }

        private static void Toggle(Player p, bool withCharacter)
        {
            // Either shortcut turns an active camera off.
            if (Active)
            {
                Exit("Build camera off");
                return;
            }

            // Free-fly is its own camera mode; do not fight it.
            if (GameCamera.instance == null || GameCamera.InFreeFly()) return;

            // The build camera only works with the camera tool in hand.
            if (!Plugin.HoldsCameraTool(p))
            {
                Message("Equip the Builder's Hammer to use the build camera");
                return;
            }

            Transform t = GameCamera.instance.transform;
            pos = t.position;
            yaw = t.eulerAngles.y;
            float pit = t.eulerAngles.x;
            // eulerAngles.x runs from 0 to 360, so 350 becomes -10; the result is clamped to the
            // range Drive keeps.
            pitch = Mathf.Clamp(pit > 180 ? pit - 360 : pit, -89, 89);
            start = p.transform.position;

            carry = withCharacter;
            // The character is hidden only when carried; free mode leaves it standing in place.
            if (carry) Hide(p);

            Active = true;
            Message(carry ? "Build camera on (character flies along)" : "Build camera on");
        }

        /// <summary>
        /// Does nothing when already inactive, so callers need not check Active. A null message
        /// exits silently.
        /// </summary>
        internal static void Exit(string message)
        {
            if (!Active) return;
            Active = false;

            Player p = Player.m_localPlayer;
            if (carry && p != null)
            {
                Show();
                Teleport(p, start);
                // Resets the recorded highest air point to the landing height, so the flight's
                // altitude is not kept.
                MaxAir(p) = start.y;
            }

            // Puts back the saved pickup range and resets the marker for the next flight.
            if (p != null && vanillaPickup >= 0) p.m_autoPickupRange = vanillaPickup;
            vanillaPickup = -1f;

            carry = false;

            if (message != null) Message(message);
        }

        private static readonly AccessTools.FieldRef<Character, float> MaxAir =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

        /// <summary>
        /// Everything the camera needs to stay on; Tick checks it each frame.
        /// </summary>
        private static bool CanStay(Player p)
        {
            return p != null && GameCamera.instance != null && !GameCamera.InFreeFly() &&
                Plugin.HoldsCameraTool(p) &&
                !p.IsDead() && !p.IsTeleporting() && !p.IsAttached() && !p.InCutscene();
        }

        private static void Message(string text)
        {
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }

        // True while typing in chat, the console or a text field, or while the menu is open.
        internal static bool Typing()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) return true;
            return Hud.instance != null && Hud.instance.m_buildUi.SearchFieldFocused;
        }

        /// <summary>
        /// True only on the frame the main key goes down. With a Ctrl modifier, Ctrl+Shift passes
        /// and Ctrl+Alt fails.
        /// </summary>
        internal static bool Pressed(KeyboardShortcut s)
        {
            if (s.MainKey == KeyCode.None || !ZInput.GetKeyDown(s.MainKey)) return false;

            System.Collections.Generic.List<KeyCode> wanted = s.Modifiers.ToList();

            // A modifier counts if either its own key or its mirrored key (LeftShift and
            // RightShift, LeftCtrl and RightCtrl, LeftAlt and RightAlt) is held. A held Ctrl
            // or Alt that is not wanted spoils the press; a held Shift does not.
            foreach (KeyCode[] pair in Groups)
            {
                bool want = wanted.Any(m => pair.Contains(m));
                bool have = ZInput.GetKey(pair[0]) || ZInput.GetKey(pair[1]);
                if (want && !have) return false;
                if (!want && have && pair != Groups[0]) return false;
            }

            return true;
        }

        /// <summary>
        /// Shift must stay at index 0; Pressed exempts that group by reference.
        /// </summary>
        private static readonly KeyCode[][] Groups =
        {
            new[] { KeyCode.LeftShift, KeyCode.RightShift },
            new[] { KeyCode.LeftControl, KeyCode.RightControl },
            new[] { KeyCode.LeftAlt, KeyCode.RightAlt }
        };

        /// <summary>
        /// While any game window or menu is open, look and movement input are skipped, but the
        /// camera pose is still applied.
        /// </summary>
        private static bool InputFree()
        {
            return !Typing() && !InventoryGui.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible() &&
                !Hud.IsPieceSelectionVisible() && !Hud.InRadial();
        }

        /// <summary>
        /// Runs each frame in place of UpdateCamera: read input, move, clamp, place the camera,
        /// then move a carried character.
        /// </summary>
        private static void Drive(GameCamera cam, float dt)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;

            if (InputFree())
            {
                Vector2 look = ZInput.GetMouseDelta() * PlayerController.m_mouseSens * Plugin.mouseSensitivity.Value;
                if (PlayerController.m_invertMouse) look.y = -look.y;

                // Yaw wraps around, so 359 + 3 gives 2.
                yaw = Mathf.Repeat(yaw + look.x, 360f);
                pitch = Mathf.Clamp(pitch - look.y, -89f, 89f);

                Vector3 axis = Vector3.zero;
                if (ZInput.GetButton("Forward")) axis.z += 1;
                if (ZInput.GetButton("Backward")) axis.z -= 1;
                if (ZInput.GetButton("Right")) axis.x += 1;
                if (ZInput.GetButton("Left")) axis.x -= 1;
                if (ZInput.GetButton("Jump")) axis.y += 1;
                if (ZInput.GetButton("Crouch")) axis.y -= 1;
                // Keeps a diagonal from being faster: (1, 0, 1) becomes about (0.71, 0, 0.71),
                // while a single key stays at length 1.
                if (axis.sqrMagnitude > 1f) axis.Normalize();

                float speed = Plugin.speed.Value * (ZInput.GetButton("Run") ? Plugin.runMultiplier.Value : 1f);
                // With flat movement, forward stays level whatever the pitch; otherwise forward
                // follows where the camera looks.
                Quaternion look2 = Plugin.flatMovement.Value
                    ? Quaternion.Euler(0f, yaw, 0f)
                    : Quaternion.Euler(pitch, yaw, 0f);

                // Jump and Crouch always move along world up, whichever rotation is used.
                pos += (look2 * new Vector3(axis.x, 0f, axis.z) + Vector3.up * axis.y) * (speed * dt);
            }

            // Clamping happens after moving and before the pose is set, so the camera is never
            // shown outside the limits.
            Clamp();

            cam.transform.position = pos;
            cam.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);

            // Keep the smallest near plane so nothing near the camera clips away.
            Camera unity = cam.GetComponent<Camera>();
            if (unity != null && unity.nearClipPlane != cam.m_nearClipPlaneMin)
                unity.nearClipPlane = cam.m_nearClipPlaneMin;

            if (carry && p.m_eye != null)
            {
                // Ride where the camera is, so the world loads around the camera too.
                Vector3 eyeOffset = p.m_eye.position - p.transform.position;
                // Places the character so that its eye point sits exactly at the camera.
                Teleport(p, pos - eyeOffset);
                MaxAir(p) = p.transform.position.y;

                // With invincibility set, health is topped up each frame while carried.
                if (Plugin.invincible.Value && p.GetHealth() < p.GetMaxHealth()) p.SetHealth(p.GetMaxHealth());
            }
        }

        /// <summary>
        /// A camera 60 m from start with a 50 m limit is pulled back to 50 m along the same
        /// direction. The ground rule then applies only where a ground height is found.
        /// </summary>
        private static void Clamp()
        {
            Vector3 from = pos - start;
            float max = Plugin.maxDistance.Value;
            if (from.sqrMagnitude > max * max) pos = start + from.normalized * max;

            if (Plugin.stayAboveGround.Value && ZoneSystem.instance != null &&
                ZoneSystem.instance.GetGroundHeight(pos, out float ground))
            {
                if (pos.y < ground + GroundClearance) pos.y = ground + GroundClearance;
            }
        }

        /// <summary>
        /// Sets both the transform and the rigidbody, clears velocity and turns off gravity, so the
        /// body does not drift from where it was put.
        /// </summary>
        private static void Teleport(Player p, Vector3 to)
        {
            p.transform.position = to;
            Rigidbody body = p.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = to;
                body.linearVelocity = Vector3.zero;
                body.useGravity = false;
            }
        }

        /// <summary>
        /// Only renderers and colliders that were on are recorded, so Show never turns on one that
        /// was already off.
        /// </summary>
        private static void Hide(Player p)
        {
            hidden.Clear();
            disabled.Clear();

            foreach (Renderer r in p.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled) continue;
                r.enabled = false;
                hidden.Add(r);
            }

            // The character's own body would otherwise catch the camera ray and push the
            // build point back to it; its place is taken by the camera.
            foreach (Collider c in p.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger) continue;
                c.enabled = false;
                disabled.Add(c);
            }
        }

        /// <summary>
        /// Skips entries whose objects were destroyed during the flight.
        /// </summary>
        private static void Show()
        {
            foreach (Renderer r in hidden) if (r != null) r.enabled = true;
            foreach (Collider c in disabled) if (c != null) c.enabled = true;
            hidden.Clear();
            disabled.Clear();
        }

        // Free flight: own rig, nothing of our own character involved.
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        [HarmonyPrefix]
        private static bool CameraPrefix(GameCamera __instance, float dt)
        {
            // Returning false skips the game's camera update while flying.
            if (!Active) return true;

            Drive(__instance, dt);
            return false;
        }

        // Keep the listener at the camera while flying.
        [HarmonyPatch(typeof(GameCamera), "UpdateListner")]
        [HarmonyPrefix]
        private static bool ListenerPrefix(GameCamera __instance)
        {
            if (!Active) return true;

            // Zero local position puts the listener at its parent's origin.
            AudioListener listener = Listener(__instance);
            if (listener != null) listener.transform.localPosition = Vector3.zero;
            return false;
        }

        private static readonly AccessTools.FieldRef<GameCamera, AudioListener> Listener =
            AccessTools.FieldRefAccess<GameCamera, AudioListener>("m_listner");

        private static bool IsLocal(PlayerController c)
        {
            Player p = c.GetComponent<Player>();
            return p != null && p == Player.m_localPlayer;
        }

        // The controller's input delay, counted down here while its own update is skipped.
        private static readonly AccessTools.FieldRef<float> TakeInputDelay =
            AccessTools.StaticFieldRefAccess<float>(AccessTools.Field(typeof(PlayerController), "takeInputDelay"));

        // No movement input reaches the character while the build camera is on.
        [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
        [HarmonyPrefix]
        private static bool ControllerFixed(PlayerController __instance)
        {
            if (!Active || !IsLocal(__instance)) return true;

            // Counts the input delay down here, never below zero, since the skipped update would
            // do it otherwise.
            TakeInputDelay() = Mathf.Max(0f, TakeInputDelay() - Time.deltaTime);
            // Feeds all-zero controls so the character stands still.
            Player.m_localPlayer.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            return false;
        }

        // Mouse-look drives the build camera, so the character's own look is kept still.
        [HarmonyPatch(typeof(PlayerController), "LateUpdate")]
        [HarmonyPrefix]
        private static bool ControllerLate(PlayerController __instance)
        {
            if (!Active || !IsLocal(__instance)) return true;

            Player.m_localPlayer.SetMouseLook(Vector2.zero);
            return false;
        }

        [HarmonyPatch(typeof(Player), "OnDamaged")]
        [HarmonyPostfix]
        private static void Damaged(Player __instance)
        {
            // Only with the exit-when-hit setting does a hit on the local player end the flight.
            if (Active && __instance == Player.m_localPlayer && Plugin.exitWhenHit.Value)
                Exit("You were hit: camera back to your character");
        }

        /// <summary>
        /// The ray and station patches act only for the local player while the camera is active.
        /// </summary>
        private static bool Applies(Player p)
        {
            return Active && p != null && p == Player.m_localPlayer && GameCamera.instance != null;
        }

        /// <summary>
        /// The ray from the camera reaches at most 50 m, so a reach above 50 acts as 50. With a
        /// reach of 20, a hit at 30 m gives false.
        /// </summary>
        private static bool CameraHitWithin(int mask, float reach)
        {
            Transform cam = GameCamera.instance.transform;
            return Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, mask) && hit.distance <= reach;
        }

        // Lets the vanilla ray run its full length, then restores the reach.
        private static float Lift(Player p)
        {
            // Returns the old reach for the caller to keep as __state.
            float keep = p.m_maxPlaceDistance;
            p.m_maxPlaceDistance = 1000f;
            return keep;
        }

        private static void Restore(Player p, float old)
        {
            // Zero or less means nothing was lifted: -1 from the prefix, or 0 when an earlier
            // prefix returned false and this one never ran.
            if (old > 0) p.m_maxPlaceDistance = old;
        }

        [HarmonyPatch(typeof(Player), "PieceRayTest")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool PieceRayPrefix(Player __instance, bool water,
            ref Vector3 point, ref Vector3 normal, ref Piece piece, ref Heightmap heightmap,
            ref Collider waterSurface, ref bool __result, out float __state)
        {
            // -1 tells the finalizer there is nothing to restore.
            __state = -1f;
            if (!Applies(__instance)) return true;

            float reach = Plugin.placementReach.Value;
            Piece building = Ghost(__instance) != null ? Ghost(__instance).GetComponent<Piece>() : null;
            // Pieces with extra placement distance get that much more reach.
            if (building != null) reach += building.m_extraPlacementDistance;

            // On a miss within reach, every output is cleared and the game's ray test is skipped,
            // so no ghost position is taken from the character's view.
            if (!CameraHitWithin(water ? PlaceWaterMask(__instance) : PlaceMask(__instance), reach))
            {
                point = Vector3.zero;
                normal = Vector3.zero;
                piece = null;
                heightmap = null;
                waterSurface = null;
                __result = false;
                return false;
            }

            // On a hit, the game's own ray test still runs, with its reach lifted for this call.
            __state = Lift(__instance);
            return true;
        }

        /// <summary>
        /// Runs even if the original throws, so the lifted reach is put back.
        /// </summary>
        [HarmonyPatch(typeof(Player), "PieceRayTest")]
        [HarmonyFinalizer]
        private static void PieceRayFinalizer(Player __instance, float __state) => Restore(__instance, __state);

        [HarmonyPatch(typeof(Player), "UpdateWearNTearHover")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool HoverPrefix(Player __instance, out float __state)
        {
            __state = -1f;
            // Hover is gated only in place mode; otherwise the game runs as usual.
            if (!Applies(__instance) || !__instance.InPlaceMode()) return true;

            if (!CameraHitWithin(RemoveMask(__instance), Plugin.placementReach.Value))
            {
                // Nothing is hovered when the camera ray misses within reach.
                Hovering(__instance) = null;
                return false;
            }

            __state = Lift(__instance);
            return true;
        }

        [HarmonyPatch(typeof(Player), "UpdateWearNTearHover")]
        [HarmonyFinalizer]
        private static void HoverFinalizer(Player __instance, float __state) => Restore(__instance, __state);

        [HarmonyPatch(typeof(Player), "RemovePiece")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool RemovePrefix(Player __instance, ref bool __result, out float __state)
        {
            // Remove and copy share the same gate.
            return RemoveLike(__instance, ref __result, out __state);
        }

        [HarmonyPatch(typeof(Player), "RemovePiece")]
        [HarmonyFinalizer]
        private static void RemoveFinalizer(Player __instance, float __state) => Restore(__instance, __state);

        [HarmonyPatch(typeof(Player), "CopyPiece")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool CopyPrefix(Player __instance, ref bool __result, out float __state)
        {
            return RemoveLike(__instance, ref __result, out __state);
        }

        [HarmonyPatch(typeof(Player), "CopyPiece")]
        [HarmonyFinalizer]
        private static void CopyFinalizer(Player __instance, float __state) => Restore(__instance, __state);

        private static bool RemoveLike(Player p, ref bool result, out float state)
        {
            state = -1f;
            if (!Applies(p)) return true;

            // On a miss, the action is refused with a false result and the original is skipped.
            if (!CameraHitWithin(RemoveMask(p), Plugin.placementReach.Value))
            {
                result = false;
                return false;
            }

            state = Lift(p);
            return true;
        }

        // No damage to our own character while it flies along, if so set.
        private static bool Immortal(Character c)
        {
            // Protects only the carried local character, and only with the invincible setting on.
            return Active && carry && Plugin.invincible.Value && c != null && c == Player.m_localPlayer;
        }

        /// <summary>
        /// Returning false skips the damage call for the protected character.
        /// </summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        [HarmonyPrefix]
        private static bool NoDamage(Character __instance) => !Immortal(__instance);

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        private static bool NoRpcDamage(Character __instance) => !Immortal(__instance);

        // Build station range: while you build or remove, the stations in range are the ones
        // near the spot you are aiming at or the piece you remove, not near your character.
        private static bool StationNear(Player p)
        {
            return Applies(p) && Plugin.stationNearPiece.Value;
        }

        /// <summary>
        /// Only the CanBuild check is redirected, to the placement ghost's position.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
        [HarmonyPrefix]
        private static void RequirementsPrefix(Player __instance, Player.RequirementMode mode)
        {
            if (mode != Player.RequirementMode.CanBuild || !StationNear(__instance)) return;
            GameObject ghost = Ghost(__instance);
            if (ghost != null) stationPoint = ghost.transform.position;
        }

        /// <summary>
        /// Cleared after every call, so the redirect never outlasts it.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
        [HarmonyFinalizer]
        private static void RequirementsFinalizer() => stationPoint = null;

        [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static void CanRemovePrefix(Player __instance, Piece piece)
        {
            // For removal, stations are looked for around the piece being removed.
            if (piece != null && StationNear(__instance)) stationPoint = piece.transform.position;
        }

        [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
        [HarmonyFinalizer]
        private static void CanRemoveFinalizer() => stationPoint = null;

        /// <summary>
        /// Outside these checks stationPoint is null and the point passes unchanged.
        /// </summary>
        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.HaveBuildStationInRange))]
        [HarmonyPrefix]
        private static void StationPrefix(ref Vector3 point)
        {
            if (stationPoint.HasValue) point = stationPoint.Value;
        }
    }
}
