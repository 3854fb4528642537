using System.Collections.Generic;
using SpaceVox.VoxelSystem;
using UnityEngine;
using Xunit;

namespace SpaceVox.Tests.VoxelSystem
{
    public class GridSystemsTests
    {
        [Fact]
        public void ALancesStacksPowerAndWiresComeFromItsGrid()
        {
            VoxelGrid grid = ShipPresets.Lance().ToGrid();

            WeaponStack gun = Assert.Single(grid.WeaponStacks);
            Assert.Equal((2, new Vector3Int(1, 10, 0), new Vector3Int(1, 11, 0), true),
                (gun.depth, gun.rearCell, gun.frontCell, gun.exposed));
            Assert.Equal(2, grid.ThrusterStacks.Count);
            ThrusterStack engine = grid.ThrusterStacks[0];
            Assert.Equal((Vector3Int.down, 2, new Vector3Int(0, 1, 0), new Vector3Int(0, 0, 0), true),
                (engine.axis, engine.depth, engine.rootCell, engine.outermostCell, engine.exposed));
            Assert.Equal(24f, engine.TotalThrust, 3);
            Assert.Equal(new Vector3(0f, 24f, 0f), engine.thrustVector);

            Assert.Equal(4, PowerBudget.ThrusterSystems(grid));
            Assert.Equal(2, PowerBudget.WeaponSystems(grid));
            Assert.Equal(1f, PowerBudget.Ratio(grid, true, true));

            var links = new List<PowerLink>();
            new PowerRouter().Assign(grid, links);
            Assert.Equal(6, links.Count);
            var traces = new List<PowerTrace>();
            new PowerTraceRouter().Route(grid, links, traces);
            Assert.Equal(6, traces.Count);
            for (int i = 0; i < traces.Count; i++)
            {
                Assert.True(traces[i].insideHull);
                Assert.True(traces[i].IsOrthogonal);
                Assert.Equal(links[i].energyCell, traces[i].corners[0]);
                Assert.Equal(links[i].systemCell, traces[i].corners[traces[i].corners.Count - 1]);
            }
        }

        [Fact]
        public void CoveredSystemsDrawNoPowerAndACorelessShipHasNone()
        {
            // A block behind the nozzle and one in front of the gun.
            VoxelGrid grid = ShipBlueprint.FromRows("Blocked", ".S.", ".W.", "SCS", "ERE", ".T.", ".S.").ToGrid();
            Assert.False(Assert.Single(grid.ThrusterStacks).exposed);
            Assert.False(Assert.Single(grid.WeaponStacks).exposed);
            Assert.Equal(0, PowerBudget.ActiveSystems(grid, true, true));

            VoxelGrid coreless = ShipBlueprint.FromRows("Coreless", ".W.", "SCS", "ESE", ".T.").ToGrid();
            var links = new List<PowerLink>();
            new PowerRouter().Assign(coreless, links);
            Assert.Empty(links);
            Assert.Equal(0f, PowerBudget.Ratio(coreless, true, false));
        }

        [Fact]
        public void AWireWithNoPathThroughTheHullFallsBackToAnL()
        {
            VoxelGrid grid = ShipBlueprint.FromRows("Gap", "E..", "..T").ToGrid();
            var links = new List<PowerLink>
            {
                new PowerLink { energyCell = new Vector3Int(0, 1, 0), systemCell = new Vector3Int(2, 0, 0) },
            };
            var traces = new List<PowerTrace>();
            new PowerTraceRouter().Route(grid, links, traces);
            Assert.False(traces[0].insideHull);
            Assert.Equal(new[] { new Vector3Int(0, 1, 0), new Vector3Int(2, 1, 0), new Vector3Int(2, 0, 0) }, traces[0].corners);
        }
    }
}
