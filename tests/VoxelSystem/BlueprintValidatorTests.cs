/*
 * Checks BlueprintValidator against small designs written as text rows through
 * ShipBlueprint.FromRows, reading the report's issue flags, crew count, cost and cell lists. Check
 * uses the default budget when given null. Flags are compared whole with Equal where a design
 * should raise exactly that set, or one at a time with Has.
 */
using SpaceVox.VoxelSystem;
using Xunit;

namespace SpaceVox.Tests.VoxelSystem
{
    public class BlueprintValidatorTests
    {
        static BlueprintReport Check(ShipBudget budget, params string[] rows)
            => BlueprintValidator.Validate(ShipBlueprint.FromRows("Test", rows), budget ?? ShipBudget.Default);

        [Fact]
        public void EveryPresetIsLegalUnderTheDefaultBudget()
        {
            // Every preset is validated both through Validate and through IsLegal, and its core
            // must be reported as protected.
            foreach (ShipArchetype archetype in ShipPresets.All)
            {
                BlueprintReport report = BlueprintValidator.Validate(ShipPresets.Create(archetype), ShipBudget.Default);
                Assert.True(report.IsLegal, archetype + ": " + report.issues);
                Assert.True(BlueprintValidator.IsLegal(ShipPresets.Create(archetype), ShipBudget.Default));
                Assert.True(report.coreProtected, archetype.ToString());
            }
        }

        [Fact]
        public void CrewMustCoverEveryTwoEnergyRoundedUp()
        {
            // One crew for three energy needs two.
            BlueprintReport report = Check(null, "SSS", "SCS", "SSS", "ERE", ".E.");
            // Three E cells need 3/2 rounded up, two crew, against the single C.
            Assert.Equal(2, report.requiredCrew);
            Assert.Equal(BlueprintIssue.NotEnoughCrew, report.issues);
            Assert.Contains("Needs 2 Crew for 3 Energy", BlueprintValidator.Describe(BlueprintIssue.NotEnoughCrew, report));
            // Dropping the last row leaves two energy, which one crew covers.
            Assert.True(Check(null, "SSS", "SCS", "SSS", "ERE").IsLegal);
        }

        [Fact]
        public void BudgetLimitsAreReported()
        {
            // Limits of 100 credits, 5 voxels and span 3 against a 12-cell design four rows high
            // break all three; the remaining credits are the limit minus the cost, so they go
            // below zero here.
            var tight = new ShipBudget { credits = 100, maxVoxels = 5, maxSpan = 3 };
            BlueprintReport report = Check(tight, "SSS", "SCS", "SSS", "SRS");
            Assert.True(report.Has(BlueprintIssue.OverCredits));
            Assert.True(report.Has(BlueprintIssue.OverVoxelCap));
            Assert.True(report.Has(BlueprintIssue.OverSpan));
            Assert.Equal(100 - report.cost, report.creditsRemaining);
        }

        [Fact]
        public void CoresAndCrewAreCounted()
        {
            // Without R the core is missing, with two R there are several, and with R but no C
            // there is no crew; an empty blueprint raises Empty together with the missing core and
            // crew.
            Assert.Equal(BlueprintIssue.MissingCore, Check(null, "SSS", "SCS", "SSS").issues);
            Assert.Equal(BlueprintIssue.MultipleCores, Check(null, "SSS", "SCS", "SSS", "RSR").issues);
            Assert.Equal(BlueprintIssue.NoCrew, Check(null, "SSS", "SRS", "SSS").issues);
            Assert.Equal(BlueprintIssue.Empty | BlueprintIssue.MissingCore | BlueprintIssue.NoCrew,
                BlueprintValidator.Validate(new ShipBlueprint(), ShipBudget.Default).issues);
        }

        [Fact]
        public void ExposedCrewAndCutOffPartsAreListedInBlueprintCells()
        {
            // The C on the second row is reported at (1,4) and the S on the last row at (1,0), so
            // y counts up from the bottom row.
            BlueprintReport report = Check(null, "SSS", "SCE", "SSS", "SRS", "...", ".S.");
            Assert.Equal(BlueprintIssue.CrewNotEnclosed | BlueprintIssue.Disconnected, report.issues);
            Assert.Equal(new[] { new UnityEngine.Vector2Int(1, 4) }, report.unenclosedCrew);
            Assert.Equal(new[] { new UnityEngine.Vector2Int(1, 0) }, report.disconnected);
        }
    }
}
