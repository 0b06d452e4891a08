// The start: BepInEx's and the game's part and no more. A small world, the plugin loaded as BepInEx
// loads it, the game's ObjectDB started, the local player in the world with the plugin's hammer in
// hand. Each line of standard input is one frame of 0.1 s: the keys and buttons held in it,
// mouse:DX,DY, equip:PREFAB and select:PIECE. At the end of input the game quits.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BuildCameraPlus;
using UnityEngine;
using Object = UnityEngine.Object;

var bepinex = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(bepinex);
bepinex.AddComponent<Plugin>();
new GameObject("_GameMain").AddComponent<ObjectDB>();

GameObject Spawn(string prefab, float x, float z)
{
    GameObject go = Object.Instantiate(ObjectDB.instance.GetPrefab(prefab), new Vector3(x, 0f, z), Quaternion.identity);
    go.GetComponent<Piece>()?.SetCreator(1L);
    return go;
}

// A rainy meadow: a workbench, three wood walls in a row, the middle one badly damaged and the
// others a little, a cultivated carrot field with a ripe row, and a beehive beside the field.
EnvMan.m_wet = true;
Heightmap.Create(Vector3.zero, 200f, Heightmap.Biome.Meadows, false);
Heightmap.Create(new Vector3(-5f, 0f, 0f), 6f, Heightmap.Biome.Meadows, true);
Spawn("piece_workbench", 4f, 0f);
foreach (float x in new[] { -2f, 0f, 2f }) Spawn("wood_wall", x, 4f).GetComponent<WearNTear>().Damage(x == 0f ? 60f : 20f);
for (int i = 0; i < 5; i++) Spawn("Pickable_Carrot", -7f + i, 2f);
Spawn("piece_beehive", -9f, -2f);

Player player = Game.SpawnPlayer(Vector3.zero);
player.m_lookPitch = 20f;
Inventory inventory = player.GetInventory();
inventory.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 50);
inventory.AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 20);
inventory.AddItem(ObjectDB.instance.GetItemPrefab("CarrotSeeds"), 10);
inventory.AddItem(ObjectDB.instance.GetItemPrefab("Cultivator"), 1);
inventory.AddItem(ObjectDB.instance.GetItemPrefab("Hoe"), 1);
player.EquipItem(inventory.AddItem(ObjectDB.instance.GetItemPrefab(Plugin.PrefabName), 1));

void Print(string what)
{
    int pieces = Object.FindObjectsByType<Piece>().Count(p => p.GetComponent<ZNetView>()?.IsValid() == true);
    System.Console.WriteLine($"{what}: camera {GameCamera.instance.transform.position} character {player.transform.position} pieces {pieces}");
    foreach (string message in MessageHud.m_shown) System.Console.WriteLine("  message: " + message);
    MessageHud.m_shown.Clear();
}

int frame = 0;
string line;
while ((line = System.Console.ReadLine()) != null)
{
    var held = new List<string>();
    Vector2 mouse = Vector2.zero;
    foreach (string token in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    {
        string[] parts = token.Split(':', 2);
        if (parts.Length == 1) held.Add(token);
        else if (parts[0] == "mouse")
        {
            float[] d = parts[1].Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            mouse = new Vector2(d[0], d[1]);
        }
        else if (parts[0] == "equip")
        {
            ItemDrop.ItemData item = inventory.m_inventory.FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == parts[1]);
            if (item != null) player.EquipItem(item);
        }
        else if (parts[0] == "select") player.GetRightItem()?.m_shared.m_buildPieces?.SetSelected(parts[1]);
    }

    ZInput.Set(held, mouse);
    Engine.RunFrame(0.1f);
    Print("frame " + ++frame);
}

// Quitting destroys the plugin's object, as the game does.
Object.Destroy(bepinex);
Print("quit");
