/*
 * Drives the build camera one 0.1 s World frame at a time and checks where the camera and the
 * hidden character end up. B flies the camera and carries the character along, hidden and without
 * collision, while Alt+B flies the camera alone. Each test starts from World.Scene, which restores
 * the settings and puts the player at the origin holding the Builder's Hammer. Expected positions
 * follow from the default speed of 10 m/s: one frame moves 1 m from an eye height of 1.6.
 */
using System;
using BepInEx.Configuration;
using BuildCameraPlus;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class CameraTests
    {
        private static Vector3 CameraAt => GameCamera.instance.transform.position;

        [Fact]
        public void BModeCarriesTheHiddenCharacterAndBringsItBack()
        {
            Player p = World.Scene();
            // Pickup range while flying along comes from this setting, and the character's own
            // range of 2 is expected back once the mode ends.
            Plugin.pickupRadius.Value = 10f;
            World.Frame("B");
            Assert.True(Cam.Active);
            World.Frame("Forward");
            // One forward frame moves the camera 1 m north from (0, 1.6, 0), and the carried
            // character's eye stays on it.
            World.Near(new Vector3(0f, 1.6f, 1f), CameraAt);
            World.Near(CameraAt, p.m_eye.position);
            Assert.Equal(p.transform.position.y, p.m_maxAirAltitude);
            Assert.False(p.GetComponent<Renderer>().enabled);
            Assert.False(p.GetComponent<Collider>().enabled);
            Assert.Equal(10f, p.m_autoPickupRange);

            World.Frame("B");
            Assert.False(Cam.Active);
            // Leaving the mode puts the character back where it started, not where the camera
            // flew.
            World.Near(Vector3.zero, p.transform.position);
            Assert.True(p.GetComponent<Renderer>().enabled && p.GetComponent<Collider>().enabled);
            Assert.Equal(2f, p.m_autoPickupRange);
            Assert.Equal(new[] { "Build camera on (character flies along)", "Build camera off" }, MessageHud.m_shown);
        }

        [Fact]
        public void AltBModeFliesTheCameraAloneAndTheCharacterGetsNoInput()
        {
            Player p = World.Scene();
            World.Frame("LeftAlt", "B");
            Assert.Equal("Build camera on", Assert.Single(MessageHud.m_shown));
            PlayerController.takeInputDelay = 0.15f;
            // At default sensitivity a mouse yaw of 90 turns the camera east, so forward lands at
            // (1, 1.6, 0) while the character's position and look yaw stay unchanged.
            World.Frame(new Vector2(90f, 0f), "Forward");
            World.Near(new Vector3(1f, 1.6f, 0f), CameraAt);
            World.Near(Vector3.zero, p.transform.position);
            Assert.Equal(0f, p.m_lookYaw);
            World.Frame();
            Assert.Equal(0f, PlayerController.takeInputDelay);
        }

        [Fact]
        public void FlightFollowsSpeedRunDiagonalsPitchAndSensitivity()
        {
            World.Scene();
            World.Frame("B");
            // Forward plus right is normalised, so the 1 m splits as 0.7071 on each axis.
            World.Frame("Forward", "Right");
            World.Near(new Vector3(0.7071f, 1.6f, 0.7071f), CameraAt);
            // Jump climbs and Run triples the speed: 3 m up in one frame, from 1.6 to 4.6.
            World.Frame("Jump", "Run");
            World.Near(new Vector3(0.7071f, 4.6f, 0.7071f), CameraAt);

            Plugin.mouseSensitivity.Value = 2f;
            // Sensitivity 2 doubles the mouse. Yaw 45 becomes 90, and pitch -100 becomes -200,
            // which is held at the 89 degree limit.
            World.Frame(new Vector2(45f, -100f));
            Assert.Equal(90f, GameCamera.instance.transform.eulerAngles.y, 2);
            Assert.Equal(89f, GameCamera.instance.transform.eulerAngles.x, 2);
            Vector3 before = CameraAt;
            // With flat movement on, forward ignores the steep pitch and moves exactly 1 m east.
            World.Frame("Forward");
            World.Near(before + Vector3.right, CameraAt);

            Plugin.flatMovement.Value = false;
            before = CameraAt;
            // With flat movement off, forward follows the 89 degree pitch, so nearly all of the 1
            // m goes down.
            World.Frame("Forward");
            Assert.True(CameraAt.y < before.y - 0.99f);
        }

        [Fact]
        public void MaxDistancePullsBackAlongTheWayAndGroundOnlyRaises()
        {
            World.Scene();
            Plugin.speed.Value = 100f;
            Plugin.maxDistance.Value = 10f;
            World.Frame("B");
            // At 100 m/s one frame would reach (0, 1.6, 10), about 10.13 m from the character, so
            // the camera is pulled back along that line to exactly 10 m.
            World.Frame("Forward");
            World.Near(new Vector3(0f, 1.6f, 10f).normalized * 10f, CameraAt);

            // Crouch descends 10 m in one frame, and with stayAboveGround off it goes below the
            // terrain.
            World.Frame("Crouch");
            Assert.True(CameraAt.y < -5f);
            Plugin.stayAboveGround.Value = true;
            World.Frame("Crouch");
            // With stayAboveGround on, the same descent stops at a height of 0.5, while climbing
            // away afterwards stays free.
            Assert.Equal(0.5f, CameraAt.y, 3);
            World.Frame("Jump");
            World.Frame();
            Assert.True(CameraAt.y > 5f);
        }

        [Fact]
        public void TheCameraNeedsItsToolAndEndsByItself()
        {
            Player p = World.Scene();
            p.EquipItem(World.Give(p, "Hammer", 1));
            World.Frame("B");
            Assert.False(Cam.Active);
            Assert.Equal("Equip the Builder's Hammer to use the build camera", Assert.Single(MessageHud.m_shown));
            // The Cultivator is accepted while cameraWithFarmTools is on, and turning that setting
            // off ends the running mode on the next frame.
            p.EquipItem(World.Give(p, "Cultivator", 1));
            World.Frame();
            World.Frame("B");
            Assert.True(Cam.Active);
            Plugin.cameraWithFarmTools.Value = false;
            World.Frame();
            Assert.False(Cam.Active);

            // Each action, run on a fresh scene, must end the mode on the following frame and
            // bring the character back to the origin.
            var endings = new Action<Player>[]
            {
                q => q.EquipItem(null), q => q.SetHealth(0f), q => q.m_teleporting = true, q => q.m_attached = true,
                q => q.m_inCutscene = true, q => GameCamera.instance.m_freeFly = true, q => Plugin.cameraEnabled.Value = false,
                q => AccessTools.Method(typeof(Plugin), "OnDestroy").Invoke(World.Plugin, null)
            };
            foreach (Action<Player> end in endings)
            {
                p = World.Scene();
                World.Frame("B");
                end(p);
                World.Frame();
                Assert.False(Cam.Active);
                World.Near(Vector3.zero, p.transform.position);
            }

            // Any open text field or menu must stop B from starting the mode.
            var typing = new Action[]
            {
                () => Chat.instance.m_focus = true, () => Console.m_visible = true, () => TextInput.m_visible = true,
                () => Menu.m_visible = true, () => Hud.instance.m_buildUi.SearchFieldFocused = true
            };
            foreach (Action type in typing)
            {
                World.Scene();
                type();
                World.Frame("B");
                Assert.False(Cam.Active);
            }
        }

        [Fact]
        public void PressedNeedsItsModifiersFromEitherSideAndNoStrayCtrlOrAlt()
        {
            bool Press(KeyboardShortcut s, params string[] held)
            {
                ZInput.Set(new string[0], Vector2.zero);
                ZInput.Set(held, Vector2.zero);
                return Cam.Pressed(s);
            }

            var altB = new KeyboardShortcut(KeyCode.B, KeyCode.LeftAlt);
            var b = new KeyboardShortcut(KeyCode.B);
            // Modifiers match from either side. Alt+B accepts RightAlt but not B alone, a plain B
            // is refused while Ctrl or Alt is held but allows Shift, and a shortcut on
            // KeyCode.None never fires.
            Assert.False(Press(altB, "B"));
            Assert.True(Press(altB, "B", "RightAlt"));
            Assert.False(Press(b, "B", "LeftControl"));
            Assert.False(Press(b, "B", "RightAlt"));
            Assert.True(Press(b, "B", "RightShift"));
            Assert.False(Press(new KeyboardShortcut(KeyCode.None), "None"));
        }

        [Fact]
        public void FlyingAlongIsInvincibleElseAHitSnapsBack()
        {
            Player p = World.Scene();
            World.Frame("B");
            // All three damage entry points are blocked while the character is carried, and health
            // lowered by other means is restored to full on the next frame without ending the
            // mode.
            p.Damage(new HitData { m_damage = 30f });
            p.RPC_Damage(0L, new HitData { m_damage = 30f });
            p.ApplyDamage(new HitData { m_damage = 30f });
            Assert.Equal(100f, p.GetHealth());
            p.SetHealth(50f);
            World.Frame();
            Assert.Equal(100f, p.GetHealth());
            Assert.True(Cam.Active);

            p = World.Scene();
            World.Frame("LeftAlt", "B");
            // In Alt+B mode the hit lands (100 - 30 = 70) and the camera returns to the character.
            p.Damage(new HitData { m_damage = 30f });
            Assert.Equal(70f, p.GetHealth());
            Assert.False(Cam.Active);
            Assert.Equal("You were hit: camera back to your character", MessageHud.m_shown[^1]);
        }

        [Fact]
        public void FlyingAlongPicksUpItemsWithinPickupRadius()
        {
            Player p = World.Scene();
            Plugin.pickupRadius.Value = 10f;
            // The wood lies 12 m north, outside the radius of 10 while the character stands at the
            // origin.
            UnityEngine.Object.Instantiate(ObjectDB.instance.GetItemPrefab("Wood"), new Vector3(0f, 0f, 12f), Quaternion.identity);
            World.Frame();
            World.Frame("B");
            Assert.Equal(0, p.GetInventory().CountItems("$item_wood"));
            // Forward with Run flies 3 m, which leaves the wood 9 m away and inside the radius;
            // the pickup shows after the next frame.
            World.Frame("Forward", "Run");
            World.Frame();
            Assert.Equal(1, p.GetInventory().CountItems("$item_wood"));
        }
    }
}
