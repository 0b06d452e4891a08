/*
 * Checks the plugin's settings file, the Builder's Hammer item with its recipe and names, and the
 * icon loader. Start-up values come from the file World writes before the plugin loads, and
 * private members are reached through AccessTools.
 */
using System.IO;
using System.Linq;
using BuildCameraPlus;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PluginTests
    {
        [Fact]
        public void SettingsAreBoundIntoTheFileInOrderAndReadBackClamped()
        {
            World.Scene();
            string text = File.ReadAllText(World.ConfigPath);
            // There are 14 section headers, and each key is written with its description and
            // default above it.
            Assert.Equal(14, text.Split('\n').Count(l => l.StartsWith("[")));
            Assert.Contains("[04 Camera - B mode]", text);
            Assert.Contains("## Flight speed in metres per second.\n# Default value: 10\n", text);
            Assert.Contains("IgnoreDungeonRestrictions = false", text);

            // The order tags count down from 10000 in the order the settings were bound, one tag
            // per key.
            int[] orders = World.Plugin.Config.Keys
                .Select(k => ((ConfigurationManagerAttributes)World.Plugin.Config[k].Description.Tags[0]).Order.Value).ToArray();
            Assert.Equal(Enumerable.Range(0, orders.Length).Select(i => 10000 - i), orders);

            // Edited in the file before the start: read, and clamped to its range.
            Assert.Equal(30f, World.Started("09 Growth", "BeeRadius"));
            // The 5000 written in the file is above the range and reads back as 2000.
            Assert.Equal(2000, World.Started("07 Area Destroy", "MaxPieces"));
        }

        [Fact]
        public void BuildersHammerIsAnUnbreakableCloneCraftedFromWood()
        {
            Player p = World.Scene();
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Plugin.PrefabName);
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal("$bcp_hammer", shared.m_name);
            Assert.Equal("$bcp_hammer_desc", shared.m_description);
            // The clone drops durability while the game's Hammer keeps it, and it carries a single
            // 32 px icon.
            Assert.False(shared.m_useDurability);
            Assert.True(ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_useDurability);
            Assert.Equal(32, shared.m_icons.Single().texture.width);

            // Exactly one recipe makes it: crafted at the workbench from one wood that is
            // recovered.
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item == prefab.GetComponent<ItemDrop>());
            Assert.True(recipe.m_enabled);
            Assert.Equal("$piece_workbench", recipe.m_craftingStation.m_name);
            Piece.Requirement wood = recipe.m_resources.Single();
            Assert.Equal(("$item_wood", 1, true), (wood.m_resItem.m_itemData.m_shared.m_name, wood.m_amount, wood.m_recover));

            var localization = LocalizationManager.Instance.GetLocalization();
            Assert.Equal("Builder's Hammer", localization.TryTranslate("English", "$bcp_hammer"));
            Assert.Equal("Młot Wielozadaniowy", localization.TryTranslate("Polish", "$bcp_hammer"));

            // HoldsHammer stays true with hand items hidden and turns false once the game's Hammer
            // is equipped.
            Assert.True(Plugin.HoldsHammer(p));
            p.HideHandItems();
            Assert.True(Plugin.HoldsHammer(p));
            p.EquipItem(World.Give(p, "Hammer", 1));
            Assert.False(Plugin.HoldsHammer(p));
        }

        [Fact]
        public void IconIsOnlyReadFromARealImage()
        {
            string icon = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "hammer.png");
            // The real bytes are kept and written back in finally, so later tests find the icon
            // intact.
            byte[] png = File.ReadAllBytes(icon);
            try
            {
                // A file that is not an image and a missing file both make LoadIcon return null.
                File.WriteAllText(icon, "not an image");
                Assert.Null(AccessTools.Method(typeof(Plugin), "LoadIcon").Invoke(null, null));
                File.Delete(icon);
                Assert.Null(AccessTools.Method(typeof(Plugin), "LoadIcon").Invoke(null, null));
            }
            finally
            {
                File.WriteAllBytes(icon, png);
            }
        }
    }
}
