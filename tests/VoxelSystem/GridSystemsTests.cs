/*
 * Checks the systems a VoxelGrid derives from its cells: weapon and thruster stacks, the power
 * budget, the router that pairs energy cells with systems, and the trace router that draws each
 * pairing as a wire. Grids come from presets, from text rows or from direct Set calls, and the
 * derived lists are read straight off the grid. The router fills a list of links and the trace
 * router turns that same list into traces in order, so trace i begins at link i's energy cell and
 * ends at its system cell.
 */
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

            // The Lance has one weapon stack two deep, from (1,10) to (1,11), open at its front.
            WeaponStack gun = Assert.Single(grid.WeaponStacks);
            Assert.Equal((2, new Vector3Int(1, 10, 0), new Vector3Int(1, 11, 0), true),
                (gun.depth, gun.rearCell, gun.frontCell, gun.exposed));
            // The first of its two thruster stacks vents down, two deep from root (0,1) to outer
            // (0,0); its 24 total thrust points along +y, opposite the vent axis.
            Assert.Equal(2, grid.ThrusterStacks.Count);
            ThrusterStack engine = grid.ThrusterStacks[0];
            Assert.Equal((Vector3Int.down, 2, new Vector3Int(0, 1, 0), new Vector3Int(0, 0, 0), true),
                (engine.axis, engine.depth, engine.rootCell, engine.outermostCell, engine.exposed));
            Assert.Equal(24f, engine.TotalThrust, 3);
            Assert.Equal(new Vector3(0f, 24f, 0f), engine.thrustVector);

            // Four thruster systems and two weapon systems are counted, the power ratio with both
            // on is one, and the router makes six links, as many as there are systems.
            Assert.Equal(4, PowerBudget.ThrusterSystems(grid));
            Assert.Equal(2, PowerBudget.WeaponSystems(grid));
            Assert.Equal(1f, PowerBudget.Ratio(grid, true, true));

            var links = new List<PowerLink>();
            new PowerRouter().Assign(grid, links);
            Assert.Equal(6, links.Count);
            var traces = new List<PowerTrace>();
            new PowerTraceRouter().Route(grid, links, traces);
            // Each trace stays inside the hull and turns only at right angles.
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
            // Neither stack is exposed, and with both covered no system counts as active.
            Assert.False(Assert.Single(grid.ThrusterStacks).exposed);
            Assert.False(Assert.Single(grid.WeaponStacks).exposed);
            Assert.Equal(0, PowerBudget.ActiveSystems(grid, true, true));

            // With S where the R was, the router makes no links and the ratio is zero.
            VoxelGrid coreless = ShipBlueprint.FromRows("Coreless", ".W.", "SCS", "ESE", ".T.").ToGrid();
            var links = new List<PowerLink>();
            new PowerRouter().Assign(coreless, links);
            Assert.Empty(links);
            Assert.Equal(0f, PowerBudget.Ratio(coreless, true, false));
        }

        [Fact]
        public void DeeperStacksEarnTheBonusAndAFacingChangeEndsARun()
        {
            // In a 3×5 grid, three down-venting thrusters at x=0 form one stack of depth 3 with
            // multiplier 2 and total 48; the two at x=2 face different ways and split, giving four
            // stacks in all.
            var grid = new VoxelGrid(new Vector3Int(3, 5, 1));
            for (int y = 0; y < 3; y++) grid.Set(new Vector3Int(0, y, 0), VoxelType.Thruster, Vector3Int.down);
            grid.Set(new Vector3Int(2, 0, 0), VoxelType.Thruster, Vector3Int.down);
            grid.Set(new Vector3Int(2, 1, 0), VoxelType.Thruster, Vector3Int.left);
            grid.Set(new Vector3Int(1, 4, 0), VoxelType.Thruster);

            ThrusterStack deep = grid.ThrusterStacks[0];
            Assert.Equal((3, 2f, 48f), (deep.depth, deep.multiplier, deep.TotalThrust));
            Assert.Equal(4, grid.ThrusterStacks.Count);
            // A thruster placed without a facing vents the default way.
            Assert.Equal(VoxelGrid.DefaultThrusterFacing, grid.At(new Vector3Int(1, 4, 0)).facing);

            // With the stack bonus set to zero the deep stack's multiplier falls to 1.
            grid.StackBonus = 0f;
            Assert.Equal(1f, grid.ThrusterStacks[0].multiplier);

            // A grown copy keeps every cell, moved by the low padding.
            grid.At(new Vector3Int(0, 0, 0)).health = 0.5f;
            // Padding of (1,2,0) below and (1,0,0) above turns 3×5×1 into 5×7×1; the cell that was
            // at (0,0,0) sits at (1,2,0) with its health kept, and the left-facing thruster from
            // (2,1,0) lands at (3,3,0).
            VoxelGrid grown = grid.Expanded(new Vector3Int(1, 2, 0), new Vector3Int(1, 0, 0));
            Assert.Equal(new Vector3Int(5, 7, 1), grown.size);
            Assert.Equal(grid.Count, grown.Count);
            Assert.Equal(0.5f, grown.At(new Vector3Int(1, 2, 0)).health);
            Assert.Equal(Vector3Int.left, grown.At(new Vector3Int(3, 3, 0)).facing);
            Assert.Equal(0f, grown.StackBonus);
        }

        [Fact]
        public void AWireRunsInItsOwnPlaneAndFallsBackToAnLWithNoPath()
        {
            // A hull whose only cells lie in the second plane routes through that plane.
            var deep = new VoxelGrid(new Vector3Int(3, 1, 2));
            deep.Set(new Vector3Int(0, 0, 1), VoxelType.Energy);
            deep.Set(new Vector3Int(1, 0, 1), VoxelType.Shell);
            deep.Set(new Vector3Int(2, 0, 1), VoxelType.Thruster);
            var deepTraces = new List<PowerTrace>();
            new PowerTraceRouter().Route(deep, new List<PowerLink>
            {
                new PowerLink { energyCell = new Vector3Int(0, 0, 1), systemCell = new Vector3Int(2, 0, 1) },
            }, deepTraces);
            // With cells only in z=1, the wire from (0,0,1) to (2,0,1) stays in that plane and
            // inside the hull.
            Assert.True(deepTraces[0].insideHull);


            // Rows E.. and ..T put the energy at (0,1) and the thruster at (2,0) with no hull
            // between, so the trace leaves the hull as an L: along the energy cell's row to x=2,
            // then down to the thruster.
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
