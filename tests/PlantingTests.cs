/*
 * Exercises rectangle planting with the Cultivator, bulk harvesting and faster growth, each test
 * on a fresh World scene. The rectangle is sized with the arrow keys and shown with sphere
 * markers, green where a plant fits. One placement then plants every spot the seeds can pay for.
 * Private helpers are reached through AccessTools.
 */
using System.IO;
using System.Linq;
using BuildCameraPlus;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PlantingTests
    {
        /// <summary>
        /// Returns a player holding the Cultivator with the given seeds, looking 45 degrees down
        /// toward a 10 m meadow patch created 5 m north.
        /// </summary>
        private static Player Farmer(int seeds)
        {
            Player p = World.Scene();
            Heightmap.Create(new Vector3(0f, 0f, 5f), 10f, Heightmap.Biome.Meadows, true);
            World.Give(p, "CarrotSeeds", seeds);
            p.EquipItem(World.Give(p, "Cultivator", 1));
            World.Look(p, 45f);
            World.Frame();
            return p;
        }

        private static Renderer[] Markers() => UnityEngine.Object.FindObjectsByType<Renderer>()
            .Where(r => r.name == "Sphere").ToArray();

        [Fact]
        public void ArrowKeysSetTheRectangleThatOnePlacementPlants()
        {
            // Up adds a row and Right adds a column, and each change is saved to the config file.
            Player p = Farmer(5);
            World.Frame("UpArrow");
            World.Frame("RightArrow");
            Assert.Equal(new[] { "Planting 2 x 1", "Planting 2 x 2" }, MessageHud.m_shown);
            Assert.Contains("Rows = 2", File.ReadAllText(World.ConfigPath));
            // A 2 x 2 rectangle shows three markers, so the spot under the cursor has none, and
            // every marker has a full green channel.
            Assert.Equal(3, Markers().Length);
            Assert.All(Markers(), m => Assert.Equal(1f, m.material.color.g));

            // A thin wall across one spot turns its marker from green. The placement then plants
            // the three free spots, all at one yaw, using 3 of the 5 seeds.
            World.Spawn("wood_wall", new Vector3(0f, 0f, 2.35f)).transform.localScale = new Vector3(0.1f, 1f, 1f);
            World.Frame();
            Assert.Equal(2, Markers().Count(m => m.material.color.g == 1f));
            World.Frame("Attack");
            Assert.Equal("Planted 3", MessageHud.m_shown[^1]);
            Plant[] planted = UnityEngine.Object.FindObjectsByType<Plant>().Where(x => x.m_nview.IsValid()).ToArray();
            Assert.Equal(3, planted.Length);
            Assert.Single(planted.Select(x => x.transform.rotation.eulerAngles.y).Distinct());
            Assert.Equal(2, p.GetInventory().CountItems("$item_carrotseeds"));

            World.Frame("DownArrow");
            Assert.Equal("Planting 1 x 2", MessageHud.m_shown[^1]);
            // Switching to the Builder's Hammer removes all markers.
            p.EquipItem(World.Give(p, Plugin.PrefabName, 1));
            World.Frame();
            Assert.Empty(Markers());
        }

        [Fact]
        public void ThePlantedRectangleStopsWithTheSeedsAndTheMarkersSaySo()
        {
            Player p = Farmer(4);
            // A 3 x 3 rectangle has nine spots but only four seeds, so three markers are green
            // besides the cursor spot, and planting stops at 4 and uses every seed.
            Plugin.rows.Value = 3;
            Plugin.columns.Value = 3;
            World.Frame();
            Assert.Equal(3, Markers().Count(m => m.material.color.g == 1f));
            World.Frame("Attack");
            Assert.Equal("Planted 4", MessageHud.m_shown[^1]);
            Assert.Equal(0, p.GetInventory().CountItems("$item_carrotseeds"));

            Plugin.plantingEnabled.Value = false;
            World.Frame();
            Assert.Empty(Markers());
        }

        [Fact]
        public void AffordableCountsOnlyLimitingRequirements()
        {
            Player p = World.Scene();
            World.Give(p, "CarrotSeeds", 5);
            Piece piece = new GameObject("plant").AddComponent<Piece>();
            var seeds = ObjectDB.instance.GetPrefab("CarrotSeeds").GetComponent<ItemDrop>();
            int Affordable(params int[] amounts)
            {
                piece.m_resources = amounts.Select(a => new Piece.Requirement { m_resItem = seeds, m_amount = a }).ToArray();
                return (int)AccessTools.Method(typeof(Planting), "Affordable").Invoke(null, new object[] { p, piece });
            }

            // With 5 seeds, no requirements gives 0, a zero amount gives 0, and amounts 0 and 2
            // give 5 / 2 = 2, because only positive amounts limit the count.
            Assert.Equal(0, Affordable());
            Assert.Equal(0, Affordable(0));
            Assert.Equal(2, Affordable(0, 2));
        }

        [Fact]
        public void BulkHarvestPicksRipePlantsAroundTheHoveredOneOrThePlayer()
        {
            Player p = World.Scene();
            // The first Shift+E, made with the console open, picks nothing. With the console
            // closed it takes 2 around the hovered carrot, and after looking up it takes the 1
            // left around the player.
            foreach (float z in new[] { 3f, 7.5f, -2.5f }) World.Spawn("Pickable_Carrot", new Vector3(0f, 0f, z));
            World.Look(p, 28f);
            Console.m_visible = true;
            World.Frame("LeftShift", "E");
            Console.m_visible = false;
            World.Frame();
            World.Frame("LeftShift", "E");
            Assert.Equal(2, p.GetInventory().CountItems("$item_carrot"));
            World.Look(p, -30f);
            World.Frame();
            World.Frame("LeftShift", "E");
            Assert.Equal(new[] { "Picked 2", "Picked 1" }, MessageHud.m_shown);
        }

        [Fact]
        public void PlantsRipenSoonerInRainBesideAWorkingBeehive()
        {
            foreach (bool growth in new[] { true, false })
            {
                World.Scene();
                Plugin.growthEnabled.Value = growth;
                EnvMan.m_wet = true;
                World.Spawn("piece_beehive", new Vector3(5f, 0f, 0f));
                World.Spawn("sapling_carrot", Vector3.zero);
                // 40 frames make 4 s, and only with growth on does the wet sapling beside the hive
                // turn into a pickable.
                for (int i = 0; i < 40; i++) World.Frame();
                Assert.Equal(growth, UnityEngine.Object.FindObjectsByType<Pickable>().Length == 1);
            }
        }

        [Fact]
        public void TheBonusIsEarnedByTheOwnerBetweenCloseUpdatesAndStacks()
        {
            World.Scene();
            Plant plant = World.Spawn("sapling_carrot", Vector3.zero).GetComponent<Plant>();
            plant.m_growTime = 1000f;
            ZDO zdo = plant.m_nview.GetZDO();
            double Age(float time)
            {
                plant.SUpdate(time);
                return plant.TimeSincePlanted();
            }

            // In rain the first update yields 0 and a 10 s gap adds 10. A 61 s gap adds nothing,
            // and nothing is added while another peer owns the plant.
            EnvMan.m_wet = true;
            Assert.Equal(0d, Age(100f));
            Assert.Equal(10d, Age(110f));
            Assert.Equal(10d, Age(171f));
            zdo.m_owner = 2L;
            Assert.Equal(10d, Age(181f));
            zdo.m_owner = ZDO.s_myID;

            // A hive 25 m away raises a 10 s gap to 40. At level 4, or in the Swamp, the hive adds
            // nothing beyond the rain's 10.
            Beehive hive = World.Spawn("piece_beehive", new Vector3(25f, 0f, 0f)).GetComponent<Beehive>();
            Assert.Equal(50d, Age(191f));
            hive.m_nview.GetZDO().Set("level", 4f);
            Assert.Equal(60d, Age(201f));
            hive.m_nview.GetZDO().Set("level", 0f);
            hive.m_biome = Heightmap.Biome.Swamp;
            Assert.Equal(70d, Age(211f));
        }
    }
}
