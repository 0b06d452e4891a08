/*
 * Tests area repair and area destroy against a simulated scene. Each test starts a fresh world
 * with World.Scene, spawns wood walls at chosen positions, runs frames with named inputs, then
 * checks health percentages, piece counts, dropped items and HUD messages. DamagedRow and
 * Destroyer build the shared layouts: a short run of nearby walls plus one far wall that must stay
 * out of reach. Settings change through Plugin values or World.Set before the frame that reads
 * them.
 */
using System.Linq;
using BuildCameraPlus;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class AreaTests
    {
        /// <summary>
        /// Walls default to z 4 with creator 1, so they count as player-built unless a test
        /// overrides m_creator.
        /// </summary>
        private static WearNTear Wall(float x, float y = 0f, float z = 4f, long creator = 1L) =>
            World.Spawn("wood_wall", new Vector3(x, y, z), creator).GetComponent<WearNTear>();

        private static WearNTear[] DamagedRow()
        {
            // The walls at x 0, 3 and 6 form a row. The wall at z 80 is far from them, so area
            // repair must leave it damaged.
            WearNTear[] walls = { Wall(0f), Wall(3f), Wall(6f), Wall(0f, 0f, 80f) };
            // A damage of 50 leaves each wall at a health percentage of 0.5, the value the
            // assertions compare against.
            foreach (WearNTear w in walls) w.Damage(50f);
            return walls;
        }

        [Fact]
        public void HammerRepairMendsTheDamagedPiecesAroundWithoutAStation()
        {
            Player p = World.Scene();
            World.Look(p, 0f);
            World.Select(p, "Repair");
            WearNTear[] walls = DamagedRow();
            // A ward on the third wall keeps it out of the area repair, so only the first two
            // walls return to 1.
            walls[2].gameObject.AddComponent<PrivateArea>().m_radius = 1f;
            World.Frame("Attack");
            Assert.Equal(new[] { 1f, 1f, 0.5f, 0.5f }, walls.Select(w => w.GetHealthPercentage()));
            // The second message counts one extra mended piece: the wall at x 3. The ward and the
            // distance exclude the other two.
            Assert.Equal(new[] { "Repaired $piece_woodwall", "Repaired around: 1" }, MessageHud.m_shown);
            // No workbench is spawned in this test, and removing the first wall is still refused.
            Assert.False(p.CheckCanRemovePiece(walls[0].GetComponent<Piece>()));
        }

        [Fact]
        public void NoAreaRepairWithFarmToolsForOthersOrSwitchedOff()
        {
            Player p = World.Scene();
            World.Spawn("piece_workbench", new Vector3(-4f, 0f, 0f));
            World.Look(p, 0f);
            World.Select(p, "Repair");
            WearNTear[] walls = DamagedRow();
            // With repair switched off, only the targeted wall is mended and its neighbour at x 3
            // stays at 0.5.
            Plugin.repairEnabled.Value = false;
            World.Frame("Attack");
            Assert.Equal(new[] { 1f, 0.5f }, walls.Take(2).Select(w => w.GetHealthPercentage()));

            Plugin.repairEnabled.Value = true;
            walls[0].Damage(50f);
            // Repair through a Cultivator must not spread to neighbours, so the wall at x 3 still
            // reads 0.5.
            p.EquipItem(World.Give(p, "Cultivator", 1));
            World.Frame();
            p.Repair(p.GetRightItem());
            Assert.Equal(0.5f, walls[1].GetHealthPercentage());

            // A second player repairs while p stays the local player, and the neighbour must again
            // stay damaged.
            Player other = Game.SpawnPlayer(Vector3.zero);
            Player.m_localPlayer = p;
            other.EquipItem(World.Give(other, Plugin.PrefabName, 1));
            other.m_hoveringPiece = walls[0].GetComponent<Piece>();
            other.Repair(other.GetRightItem());
            Assert.Equal(0.5f, walls[1].GetHealthPercentage());
        }

        private static Player Destroyer()
        {
            Player p = World.Scene();
            World.Spawn("piece_workbench", new Vector3(-4f, 0f, 0f));
            World.Look(p, 0f);
            World.Set("07 Area Destroy", "Enabled", true);
            // The walls at x 0, 2 and 4 form one structure. The wall at x 10 stands apart and must
            // survive every area destroy.
            Wall(0f);
            Wall(2f);
            Wall(4f);
            Wall(10f);
            return p;
        }

        [Fact]
        public void HoldKeyAndRemoveTakeTheWholeStructure()
        {
            Destroyer();
            // The extra wall at height 2 joins the structure, so four walls go, each leaving one
            // ItemDrop, and only the wall at x 10 remains.
            Wall(2f, 2f);
            World.Frame("LeftBracket", "Remove");
            Assert.Equal(1, World.Count("wood_wall"));
            Assert.Equal("Removed structure: 4 pieces", MessageHud.m_shown[^1]);
            Assert.Equal(4, UnityEngine.Object.FindObjectsByType<ItemDrop>().Length);
        }

        private static int Remaining(System.Action<Piece> middle)
        {
            Destroyer();
            // The tweak is applied to the middle wall at x 2 before the area destroy, and the
            // result is the number of walls still standing.
            middle(UnityEngine.Object.FindObjectsByType<Piece>().First(p => p.name == "wood_wall(Clone)" && p.transform.position.x == 2f));
            World.Frame("LeftBracket", "Remove");
            return World.Count("wood_wall");
        }

        [Fact]
        public void AreaDestroyIsCappedAndSparesWardsWorldPiecesFullContainersAndNoBuildZones()
        {
            // A cap of 2 removes two of the four walls, which leaves 2.
            Assert.Equal(2, Remaining(m => World.Set("07 Area Destroy", "MaxPieces", 2)));
            Assert.Equal(2, Remaining(m => m.gameObject.AddComponent<PrivateArea>().m_radius = 1f));
            Assert.Equal(2, Remaining(m => m.gameObject.AddComponent<Container>().m_inventory.AddItem(ObjectDB.instance.GetPrefab("Wood"), 1)));
            // With m_canBeRemoved false on a player-built wall, that wall is spared. It stands
            // with the wall at x 10.
            Assert.Equal(2, Remaining(m => m.m_canBeRemoved = false));
            // A wall with creator 0 that cannot be removed is still taken while world structures
            // are included, so only the far wall remains.
            Assert.Equal(1, Remaining(m => (m.m_creator, m.m_canBeRemoved) = (0L, false)));
            Assert.Equal(1, Remaining(m => m.gameObject.AddComponent<Location>().m_exteriorRadius = 1f));
            Assert.Equal(2, Remaining(m =>
            {
                // With IncludeWorldStructures off, the same marked wall is spared and 2 remain.
                World.Set("07 Area Destroy", "IncludeWorldStructures", false);
                (m.m_creator, m.m_canBeRemoved) = (0L, false);
            }));
            Assert.Equal(2, Remaining(m =>
            {
                World.Set("07 Area Destroy", "IncludeWorldStructures", false);
                m.gameObject.AddComponent<Location>().m_exteriorRadius = 1f;
            }));
        }

        [Fact]
        public void BuildingStillWorksAfterAnAreaDestroy()
        {
            foreach (bool camera in new[] { false, true })
            {
                Player p = Destroyer();
                World.Give(p, "Wood", 10);
                World.Select(p, "wood_wall");
                if (camera) World.Frame("LeftAlt", "B");
                World.Frame();
                World.Frame("LeftBracket", "Remove");
                Assert.Equal(1, World.Count("wood_wall"));
                Assert.Equal(5f, p.m_maxPlaceDistance);
                World.Look(p, 45f);
                if (camera)
                {
                    World.Frame(new Vector2(0f, -45f));
                    World.Frame();
                }
                World.Frame("Attack");
                Assert.Equal(2, World.Count("wood_wall"));
                World.Frame("Remove");
                Assert.Equal(1, World.Count("wood_wall"));
            }
        }
    }
}
