/*
 * Drives ShipAssembly, the editing layer over a ShipBlueprint, through mirrored and one-sided
 * edits, brush changes, budget refusals and replacement of the whole design. Each test builds a
 * fresh assembly and checks its Blueprint, its Report and the OnChanged and OnRefused events after
 * a run of calls, so later assertions depend on the state that earlier calls left behind.
 */
using SpaceVox.VoxelSystem;
using UnityEngine;
using Xunit;

namespace SpaceVox.Tests.VoxelSystem
{
    public class ShipAssemblyTests
    {
        [Fact]
        public void PlacingMirrorsAndErasingTakesBothSides()
        {
            var assembly = new ShipAssembly();
            int changes = 0;
            assembly.OnChanged += () => changes++;
            // Mirroring is on by default: one Place at (2,1) also fills (-2,1), so the report
            // counts two voxels. Repeating the same Place changes nothing and returns false.
            Assert.True(assembly.Place(new Vector2Int(2, 1)));
            Assert.Equal(VoxelType.Shell, assembly.Blueprint.TypeAt(new Vector2Int(-2, 1)));
            Assert.Equal(2, assembly.Report.voxelCount);
            Assert.False(assembly.Place(new Vector2Int(2, 1)));

            assembly.Mirror = false;
            assembly.Brush = VoxelType.Weapon;
            Assert.True(assembly.Place(new Vector2Int(3, 1)));
            Assert.Equal(VoxelType.Empty, assembly.Blueprint.TypeAt(new Vector2Int(-3, 1)));
            // With Mirror off, erasing (-2,1) removes only that side and leaves the Shell at
            // (2,1).
            Assert.True(assembly.Erase(new Vector2Int(-2, 1)));
            Assert.Equal(VoxelType.Shell, assembly.Blueprint.TypeAt(new Vector2Int(2, 1)));

            assembly.Mirror = true;
            // With Mirror back on, (-3,1) is empty but its twin (3,1) holds the Weapon, so the
            // erase still succeeds and leaves only the Shell at (2,1).
            Assert.True(assembly.Erase(new Vector2Int(-3, 1)));
            Assert.Equal(1, assembly.Blueprint.Count);
            Assert.False(assembly.Place(new Vector2Int(assembly.HalfSpan + 1, 0)));
            // Only the four edits that changed the design fired OnChanged; the repeated Place and
            // the out-of-span Place did not.
            Assert.Equal(4, changes);
        }

        [Fact]
        public void PaintingACoreElsewhereMovesIt()
        {
            var assembly = new ShipAssembly { Brush = VoxelType.Core };
            assembly.Place(new Vector2Int(0, 0));
            assembly.Place(new Vector2Int(3, 2));
            // Painting a second Core moves the single Core to (3,2), and despite default mirroring
            // it leaves (-3,2) empty.
            Assert.Equal(1, assembly.Blueprint.CountOf(VoxelType.Core));
            Assert.Equal(VoxelType.Core, assembly.Blueprint.TypeAt(new Vector2Int(3, 2)));
            Assert.Equal(VoxelType.Empty, assembly.Blueprint.TypeAt(new Vector2Int(-3, 2)));
        }

        [Fact]
        public void EditsOverTheCapOrTheCreditsAreRefused()
        {
            var assembly = new ShipAssembly(new ShipBudget { maxVoxels = 3, credits = 80 });
            int refusals = 0;
            assembly.OnRefused += () => refusals++;
            assembly.Place(new Vector2Int(1, 0));
            // The first Shell filled two cells, and a mirrored pair at x=2 would make four, over
            // the cap of three.
            Assert.False(assembly.Place(new Vector2Int(2, 0)));
            Assert.StartsWith("Voxel cap reached", assembly.LastRefusal);

            assembly.Brush = VoxelType.Crew;
            // A Crew cell on the axis adds only one voxel and stays within the cap, so this
            // refusal comes from the 80 credits.
            Assert.False(assembly.Place(new Vector2Int(0, 0)));
            Assert.Equal("Not enough credits", assembly.LastRefusal);
            Assert.Equal(2, assembly.Blueprint.Count);
            Assert.Equal(2, refusals);
        }

        [Fact]
        public void LoadRenameAndRandomizeReplaceTheDesign()
        {
            var assembly = new ShipAssembly();
            assembly.Load(ShipPresets.Lance());
            Assert.True(assembly.Report.IsLegal);
            Assert.Equal("Lance", assembly.Blueprint.Name);
            Assert.True(ShipGenerator.IsMirrorSymmetric(assembly.Blueprint));
            assembly.Blueprint.TryGetBounds(out Vector2Int min, out Vector2Int max);
            Assert.Equal(-min.x, max.x);

            assembly.Rename("Needle");
            Assert.Equal("Needle", assembly.Blueprint.Name);

            assembly.Randomize(ShipArchetype.Manta, 11);
            Assert.True(assembly.Report.IsLegal);
            Assert.StartsWith("Manta", assembly.Blueprint.Name);
            // With its first argument true, the varied roll ignores Dart and matches GenerateAny
            // for seed 5 after recentering.
            assembly.RandomizeVaried(true, ShipArchetype.Dart, 5);
            ShipBlueprint expected = ShipGenerator.GenerateAny(5);
            expected.Recenter();
            Assert.True(assembly.Blueprint.ContentEquals(expected));
        }
    }
}
