// The plugin, loaded once per test run as BepInEx loads it, and the game's content; each test
// builds its own small scene with World.Scene().
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BuildCameraPlus;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class World
    {
        internal const string ConfigPath = "BepInEx/config/" + Plugin.Guid + ".cfg";
        internal static readonly Plugin Plugin;
        private static readonly Dictionary<ConfigDefinition, object> started = new Dictionary<ConfigDefinition, object>();

        static World()
        {
            // Edited by hand before the start: one value changed, one out of its range.
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText(ConfigPath, "[09 Growth]\nBeeRadius = 30\n[07 Area Destroy]\nMaxPieces = 5000\n");
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            Plugin = manager.AddComponent<Plugin>();
            var game = new GameObject("_GameMain");
            Object.DontDestroyOnLoad(game);
            game.AddComponent<ObjectDB>();
            foreach (ConfigDefinition key in Plugin.Config.Keys) started[key] = Plugin.Config[key].BoxedValue;
        }

        internal static object Started(string section, string key) => started[new ConfigDefinition(section, key)];

        /// <summary>A new scene: the settings as they started, the game's state plain, a meadow and the
        /// local player at the origin looking north, with the Builder's Hammer in hand.</summary>
        internal static Player Scene()
        {
            Cam.Exit(null);
            foreach (var pair in started) Plugin.Config[pair.Key].BoxedValue = pair.Value;
            Engine.UnloadScene();
            ZInput.Set(new string[0], Vector2.zero);
            ZInput.Set(new string[0], Vector2.zero);
            MessageHud.m_shown.Clear();
            EnvMan.m_wet = false;
            Chat.instance.m_focus = Console.m_visible = TextInput.m_visible = Menu.m_visible = InventoryGui.m_visible = false;
            Hud.m_pieceSelection = Hud.instance.m_buildUi.SearchFieldFocused = false;
            if (GameCamera.instance != null) GameCamera.instance.m_freeFly = false;
            Heightmap.Create(Vector3.zero, 200f, Heightmap.Biome.Meadows, false);
            Player p = Game.SpawnPlayer(Vector3.zero);
            p.EquipItem(Give(p, Plugin.PrefabName, 1));
            return p;
        }

        internal static ItemDrop.ItemData Give(Player p, string prefab, int amount) =>
            p.GetInventory().AddItem(ObjectDB.instance.GetPrefab(prefab), amount);

        internal static GameObject Spawn(string prefab, Vector3 at, long creator = 1L)
        {
            GameObject go = Object.Instantiate(ObjectDB.instance.GetPrefab(prefab), at, Quaternion.identity);
            go.GetComponent<Piece>()?.SetCreator(creator);
            return go;
        }

        /// <summary>One frame of 0.1 s with these keys and buttons held.</summary>
        internal static void Frame(params string[] held) => Frame(Vector2.zero, held);

        internal static void Frame(Vector2 mouse, params string[] held)
        {
            ZInput.Set(held, mouse);
            Engine.RunFrame(0.1f);
        }

        internal static void Set(string section, string key, object value) =>
            Plugin.Config[new ConfigDefinition(section, key)].BoxedValue = value;

        internal static void Select(Player p, string piece) => p.GetRightItem().m_shared.m_buildPieces.SetSelected(piece);

        /// <summary>The player and its camera look north, this far down.</summary>
        internal static void Look(Player p, float pitch)
        {
            p.m_lookPitch = pitch;
            GameCamera.instance.UpdateCamera(0f);
        }

        internal static int Count(string prefab) => Object.FindObjectsByType<Piece>()
            .Count(c => c.name == prefab + "(Clone)" && c.GetComponent<ZNetView>().IsValid());

        internal static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True((expected - actual).magnitude < 0.01f, "expected " + expected + ", got " + actual);
    }
}
