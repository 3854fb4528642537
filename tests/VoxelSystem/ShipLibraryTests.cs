/*
 * Tests ShipLibrary's file round trip and how BlueprintJson parses designs. Each file test works
 * in its own GUID-named temp folder and deletes it at the end. The parsing test needs no disk and
 * checks legacy, unknown and skipped cell types and an empty name.
 */
using System;
using System.IO;
using SpaceVox.Core;
using SpaceVox.VoxelSystem;
using Xunit;

namespace SpaceVox.Tests.VoxelSystem
{
    public class ShipLibraryTests
    {
        [Fact]
        public void ADesignRoundTripsThroughItsFile()
        {
            string folder = Path.Combine(Path.GetTempPath(), "spacevox-ships-" + Guid.NewGuid().ToString("N"));
            ShipBlueprint design = ShipPresets.Bastion();
            design.Name = "My Fort!";
            // The folder does not exist yet, so Save has to create it; List and TryLoad are then
            // checked against the path it returns.
            string path = ShipLibrary.Save(design, folder);

            // The file name comes from the design name: "My Fort!" becomes My_Fort, with the space
            // turned into an underscore and the exclamation mark dropped. The loaded Name keeps
            // the original text.
            Assert.Equal(Path.Combine(folder, "My_Fort.json"), path);
            Assert.Equal(new[] { path }, ShipLibrary.List(folder));
            Assert.True(ShipLibrary.TryLoad(path, out ShipBlueprint loaded));
            Assert.Equal("My Fort!", loaded.Name);
            Assert.True(design.ContentEquals(loaded));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void MissingOrMalformedFilesFailWithoutThrowing()
        {
            string folder = Path.Combine(Path.GetTempPath(), "spacevox-ships-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string broken = Path.Combine(folder, "Broken.json");
            File.WriteAllText(broken, "{ \"name\": \"x\", \"cells\": [ {\"x\": 1,");
            string fraction = Path.Combine(folder, "Fraction.json");
            File.WriteAllText(fraction, "{ \"name\": \"x\", \"cells\": [ {\"x\": 1.5, \"y\": 0, \"type\": \"Shell\"} ] }");
            string huge = Path.Combine(folder, "Huge.json");
            File.WriteAllText(huge, "{ \"name\": \"x\", \"cells\": [ {\"x\": 99999999999, \"y\": 0, \"type\": \"Shell\"} ] }");

            // Truncated JSON, a fractional coordinate, a coordinate beyond the int range and a
            // missing file must each return false and not throw.
            Assert.False(ShipLibrary.TryLoad(broken, out _));
            Assert.False(ShipLibrary.TryLoad(fraction, out _));
            Assert.False(ShipLibrary.TryLoad(huge, out _));
            Assert.False(ShipLibrary.TryLoad(Path.Combine(folder, "Gone.json"), out _));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void OldHullNamesLoadAndUnknownOrSlaveCellsAreSkipped()
        {
            const string json = "{\"name\":\"\",\"cells\":[{\"x\":0,\"y\":0,\"type\":\"HeavyHull\"}," +
                "{\"x\":1,\"y\":0,\"type\":\"Warp\"},{\"x\":2,\"y\":0,\"type\":\"SlaveCrew\"},{\"x\":3,\"y\":0,\"type\":\"42\"}]}";
            Assert.True(BlueprintJson.TryFromJson(json, out ShipBlueprint blueprint));
            Assert.Equal("Unnamed", blueprint.Name);
            // Of the four cells only the first survives: HeavyHull loads as Shell, while Warp,
            // SlaveCrew and the numeric string 42 are dropped. The empty name becomes Unnamed.
            Assert.Equal(1, blueprint.Count);
            Assert.Equal(VoxelType.Shell, blueprint.TypeAt(UnityEngine.Vector2Int.zero));
        }
    }
}
