/*
 * Tests the building features, checking placement status, piece counts, HUD messages, station
 * ranges and stamina. These cover: building from the camera within placement reach; station
 * lookups around the ghost and the hovered piece; build restriction switches; extension and
 * station build ranges; per-station requirement waivers; stamina waivers; auto remove; and
 * unbreakable structures. Builder prepares a player with wood and stone, a selected piece, a 45
 * degree view and, by default, a workbench. Each test then flips settings through Plugin values or
 * World.Set between frames.
 */
using System;
using BuildCameraPlus;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class BuildingTests
    {
        /// <summary>
        /// Config section name shared by the restriction tests.
        /// </summary>
        private const string Restrictions = "10 Build Restrictions";
        private static GameObject Ghost(Player p) => p.m_placementGhost;

        private static Player Builder(string piece, bool workbench = true)
        {
            Player p = World.Scene();
            if (workbench) World.Spawn("piece_workbench", new Vector3(4f, 0f, -4f));
            World.Give(p, "Wood", 20);
            World.Give(p, "Stone", 20);
            World.Select(p, piece);
            World.Look(p, 45f);
            return p;
        }

        [Fact]
        public void FromTheCameraBuildingReachesPlacementReachAndNoFurther()
        {
            Player p = Builder("wood_wall");
            Plugin.speed.Value = 50f;
            // LeftAlt with B turns the build camera on. After a Jump frame at speed 50, the wall
            // is still placed and m_maxPlaceDistance stays 5.
            World.Frame("LeftAlt", "B");
            World.Frame("Jump");
            World.Frame("Attack");
            Assert.Equal(1, World.Count("wood_wall"));
            Assert.Equal(5f, p.m_maxPlaceDistance);
            World.Frame();
            Assert.NotNull(p.m_hoveringPiece);
            // With Repair selected, CopyPiece takes the hovered wall, and the following Remove
            // takes that same wall away.
            World.Select(p, "Repair");
            Assert.True(p.CopyPiece());
            Assert.Equal("wood_wall", p.GetSelectedPiece().name);
            World.Frame("Remove");
            Assert.Equal(0, World.Count("wood_wall"));

            // After a second Jump, the wall at z 11.6 is out of reach. Nothing is hovered, copy
            // and remove fail, the ghost is hidden, and the count stays at this one wall.
            World.Spawn("wood_wall", new Vector3(0f, 0f, 11.6f));
            World.Frame("Jump");
            Assert.Null(p.m_hoveringPiece);
            Assert.False(p.CopyPiece());
            Assert.False(p.RemovePiece());
            World.Frame("Attack");
            Assert.Equal(1, World.Count("wood_wall"));
            Assert.False(Ghost(p).activeSelf);
            Assert.Equal(5f, p.m_maxPlaceDistance);
        }

        [Fact]
        public void WorkbenchNearPieceLooksAroundTheGhostAndThePiece()
        {
            Player p = Builder("wood_wall", false);
            // With the station range feature off, the bench at z 24 keeps its own range. So
            // removing and placing report a missing station until stationNearPiece lets the lookup
            // search around the ghost and the piece.
            World.Set("12 Station Build Range", "Enabled", false);
            World.Spawn("piece_workbench", new Vector3(4f, 0f, 24f));
            World.Spawn("wood_wall", new Vector3(0f, 0f, 21.6f));
            Plugin.speed.Value = 100f;
            World.Frame("LeftAlt", "B");
            World.Frame("Forward");
            World.Frame("Forward");
            World.Frame("Remove");
            World.Frame("Attack");
            // The messages arrive in order: the camera toggle, then the failed remove, then the
            // failed placement.
            Assert.Equal(new[] { "Build camera on", "Missing station: $piece_workbench", "Invalid placement" }, MessageHud.m_shown);

            Plugin.stationNearPiece.Value = true;
            World.Frame("Remove");
            Assert.Equal(0, World.Count("wood_wall"));
            World.Frame("Attack");
            Assert.Equal(1, World.Count("wood_wall"));
        }

        [Fact]
        public void RestrictionRulesNeedBothSwitchesAndOnlyFreeTheirOwnStatus()
        {
            Player p = Builder("wood_wall");
            World.Spawn("wood_wall", new Vector3(0f, 0f, 1.6f));
            // IgnoreInvalidPlacement alone leaves the overlapping ghost Invalid. The section's
            // Enabled switch and modEnabled must both be on as well.
            World.Set(Restrictions, "IgnoreInvalidPlacement", true);
            World.Frame();
            Assert.Equal(Player.PlacementStatus.Invalid, p.m_placementStatus);
            World.Set(Restrictions, "Enabled", true);
            Plugin.modEnabled.Value = false;
            World.Frame();
            Assert.Equal(Player.PlacementStatus.Invalid, p.m_placementStatus);
            Plugin.modEnabled.Value = true;
            World.Frame();
            // Once the rule applies, the ghost's green channel reads 1 and the overlapping wall is
            // placed.
            Assert.Equal(1f, Ghost(p).GetComponent<Renderer>().material.color.g);
            World.Frame("Attack");
            Assert.Equal(2, World.Count("wood_wall"));

            // A ward's refusal is no rule's: it stays, whatever is switched on.
            foreach (string rule in new[] { "IgnorePlayerInTheWay", "IgnoreNoBuildZones", "IgnoreSpaceNeeded", "IgnoreTeleportAreas",
                "IgnoreExtensionWithoutStation", "IgnoreBiomeRestrictions", "IgnoreCultivatedGround", "IgnoreDirtRequirement",
                "IgnoreDungeonRestrictions", "IgnoreMissingWorkbench" })
                World.Set(Restrictions, rule, true);
            // A ward owned by id 2 still yields PrivateZone with every listed rule switched on.
            new GameObject("ward").AddComponent<PrivateArea>().m_owner = 2L;
            World.Frame();
            Assert.Equal(Player.PlacementStatus.PrivateZone, p.m_placementStatus);
        }

        [Fact]
        public void NoBuildZonesAndMissingStationsAreIgnoredOnlyWhenSwitchedOn()
        {
            Player p = Builder("wood_wall", false);
            // The camp at z 30 has a radius of 35, so the origin lies inside it and placement
            // first reports NoBuildZone.
            var location = new GameObject("camp").AddComponent<Location>();
            location.transform.position = new Vector3(0f, 0f, 30f);
            location.m_exteriorRadius = 35f;
            World.Set(Restrictions, "Enabled", true);
            World.Frame("Attack");
            Assert.Equal(Player.PlacementStatus.NoBuildZone, p.m_placementStatus);
            World.Set(Restrictions, "IgnoreNoBuildZones", true);
            // With the switch on, the lookup answers false even for the origin. The point at x 100
            // is over 100 units away and outside anyway.
            Assert.False(Location.IsInsideNoBuildLocation(Vector3.zero));
            Assert.False(Location.IsInsideNoBuildLocation(new Vector3(100f, 0f, 0f)));
            World.Frame();
            Assert.Equal(Player.PlacementStatus.Valid, p.m_placementStatus);
            World.Frame("Attack");
            // No workbench was spawned, so placement fails on requirements until
            // IgnoreMissingWorkbench is also set.
            Assert.Equal("Missing requirements", MessageHud.m_shown[^1]);
            World.Set(Restrictions, "IgnoreMissingWorkbench", true);
            World.Frame();
            World.Frame("Attack");
            Assert.Equal(1, World.Count("wood_wall"));
        }

        [Fact]
        public void ExtensionsReachFurtherAtOnceAndMayStandSideBySide()
        {
            Player p = Builder("piece_workbench_ext1", false);
            var bench = World.Spawn("piece_workbench", new Vector3(0f, 0f, 21.6f)).GetComponent<CraftingStation>();
            // The extension is about 20.02 units from the bench (1 on x, 20 on z). It links under
            // the section's default range but not under a Distance of 10.
            var built = World.Spawn("piece_workbench_ext1", new Vector3(1f, 0f, 1.6f)).GetComponent<StationExtension>();
            World.Frame();
            Assert.Equal(Player.PlacementStatus.Valid, p.m_placementStatus);
            Assert.Single(bench.GetExtensions());

            // With side by side placement forbidden, the ghost next to the built extension reports
            // MoreSpace.
            World.Set("11 Station Extension Range", "AllowExtensionsNextToEachOther", false);
            World.Frame();
            Assert.Equal(Player.PlacementStatus.MoreSpace, p.m_placementStatus);
            World.Set("11 Station Extension Range", "Distance", 10f);
            Assert.Equal(10f, built.m_maxStationDistance);
            Assert.Empty(bench.GetExtensions());
            World.Set("11 Station Extension Range", "Distance", 30f);
            // With the section disabled, m_maxStationDistance returns to 5 even though Distance is
            // 30.
            World.Set("11 Station Extension Range", "Enabled", false);
            Assert.Equal(5f, built.m_maxStationDistance);
            // The ghost is destroyed before the next frame, and the new check reports
            // ExtensionMissingStation at the reach of 5.
            UnityEngine.Object.Destroy(Ghost(p));
            World.Frame();
            Assert.Equal(Player.PlacementStatus.ExtensionMissingStation, p.m_placementStatus);
        }

        [Fact]
        public void StationsCountFromBuildRangeButNeverShrink()
        {
            World.Scene();
            // The bench at z 60 is raised to a build range of 100. The one at z -90 keeps its 400,
            // because ranges only grow.
            var far = World.Spawn("piece_workbench", new Vector3(0f, 0f, 60f)).GetComponent<CraftingStation>();
            var large = World.Spawn("piece_workbench", new Vector3(0f, 0f, -90f)).GetComponent<CraftingStation>();
            large.m_buildRange = 400f;
            World.Frame();
            Assert.Equal(100f, far.m_buildRange);
            Assert.Equal(100f, far.m_areaMarkerCircle.m_radius);
            Assert.Equal(400f, large.m_buildRange);
            // Both benches cover the origin, 60 and 90 units away, and the lookup returns far.
            Assert.Same(far, CraftingStation.HaveBuildStationInRange("$piece_workbench", Vector3.zero));

            World.Set("12 Station Build Range", "Enabled", false);
            // With the range section disabled, a newly spawned bench keeps a build range of 20.
            var plain = World.Spawn("piece_workbench", new Vector3(0f, 0f, 90f)).GetComponent<CraftingStation>();
            World.Frame();
            Assert.Equal(20f, plain.m_buildRange);
        }

        [Fact]
        public void EachStationSwitchWaivesOnlyItsOwnStationButKeepsARealOne()
        {
            Player p = Builder("stone_wall", false);
            World.Frame("Attack");
            // Waiving the stonecutter does not free the wood wall, so two missing-requirement
            // messages appear in this order.
            World.Set("13 Station Requirement", "NoStonecutterNeeded", true);
            World.Select(p, "wood_wall");
            World.Frame();
            World.Frame("Attack");
            Assert.Equal(new[] { "Missing requirements", "Missing requirements" }, MessageHud.m_shown);
            World.Select(p, "stone_wall");
            World.Frame();
            World.Frame("Attack");
            Assert.Equal(1, World.Count("stone_wall"));

            World.Set("13 Station Requirement", "NoStonecutterNeeded", false);
            // Removing the stone wall needs the stonecutter waiver; the workbench waiver does not
            // cover it.
            World.Set("13 Station Requirement", "NoWorkbenchNeeded", true);
            World.Frame("Remove");
            Assert.Equal("Missing station: $piece_stonecutter", MessageHud.m_shown[^1]);
            World.Set("13 Station Requirement", "NoStonecutterNeeded", true);
            World.Frame();
            World.Frame("Remove");
            Assert.Equal(0, World.Count("stone_wall"));

            // A real bench at z -5 is still found while the workbench is waived, and an unwaived
            // forge still returns null.
            var bench = World.Spawn("piece_workbench", new Vector3(0f, 0f, -5f)).GetComponent<CraftingStation>();
            Assert.Same(bench, CraftingStation.HaveBuildStationInRange("$piece_workbench", Vector3.zero));
            Assert.Null(CraftingStation.HaveBuildStationInRange("$piece_forge", Vector3.zero));
        }

        [Fact]
        public void StaminaIsFreeForTheMatchingActionOnly()
        {
            Player p = Builder("wood_wall");
            World.Set("14 Building Helpers", "NoStaminaWhenRemoving", true);
            // Placing still costs 10 stamina, taking it from 100 to 90; after the free Remove
            // frame it reads 100.
            World.Frame("Attack");
            Assert.Equal(90f, p.GetStamina());
            World.Frame("Remove");
            Assert.Equal(100f, p.GetStamina());
            for (int i = 0; i < 6; i++) World.Frame();
            World.Frame("Attack");
            Assert.Equal(90f, p.GetStamina());

            World.Set("14 Building Helpers", "NoStaminaWhenBuilding", true);
            World.Frame();
            World.Frame();
            World.Spawn("wood_wall", new Vector3(0f, 0f, 4f));
            World.Look(p, 0f);
            World.Frame("Attack");
            Assert.Equal(100f, p.GetStamina());
        }

        [Fact]
        public void AutoRemoveTakesOnePieceAFrameWhileRemoveIsHeldWithTheViewFree()
        {
            Player p = Builder("wood_wall");
            World.Look(p, 0f);
            // Four more walls stand at z 2 to 3.5. Without AutoRemove, holding Remove for two
            // frames takes only one wall.
            foreach (float z in new[] { 2f, 2.5f, 3f, 3.5f }) World.Spawn("wood_wall", new Vector3(0f, 0f, z));
            World.Frame("Remove");
            World.Frame("Remove");
            Assert.Equal(3, World.Count("wood_wall"));

            // With AutoRemove, each held frame removes one wall, so two frames take the count from
            // 3 to 1.
            World.Set("14 Building Helpers", "AutoRemove", true);
            World.Frame("Remove");
            World.Frame("Remove");
            Assert.Equal(1, World.Count("wood_wall"));
            // An open inventory, piece selection or menu each stops auto remove.
            foreach (Action blocker in new Action[] { () => InventoryGui.m_visible = true, () => Hud.m_pieceSelection = true, () => Menu.m_visible = true })
            {
                blocker();
                World.Frame("Remove");
                World.Frame("Remove");
                Assert.Equal(1, World.Count("wood_wall"));
            }
            InventoryGui.m_visible = Hud.m_pieceSelection = Menu.m_visible = false;
            // Holding AltPlace with Remove also stops auto remove.
            World.Frame("Remove", "AltPlace");
            World.Frame("Remove", "AltPlace");
            Assert.Equal(1, World.Count("wood_wall"));
        }

        [Fact]
        public void UnbreakableStructuresKeepPiecesWithoutSupport()
        {
            World.Scene();
            // The wall at height 3 has no support and falls, while the two stacked walls at x 5
            // stand, which leaves 2.
            World.Spawn("wood_wall", new Vector3(0f, 3f, 0f));
            World.Spawn("wood_wall", new Vector3(5f, 0f, 0f));
            World.Spawn("wood_wall", new Vector3(5f, 2f, 0f));
            World.Frame();
            Assert.Equal(2, World.Count("wood_wall"));
            // With UnbreakableStructures on, a new floating wall at the same spot stays, which
            // makes 3.
            World.Set("14 Building Helpers", "UnbreakableStructures", true);
            World.Spawn("wood_wall", new Vector3(0f, 3f, 0f));
            World.Frame();
            Assert.Equal(3, World.Count("wood_wall"));
        }
    }
}
