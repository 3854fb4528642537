using System.Collections.Generic;
using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    /// <summary>
    /// Describes whether a blueprint counts as a working ship, and why not.
    /// </summary>
    /// <remarks>
    /// Power figures are reported beside the legality result, never inside it:
    /// a slow ship is still a legal ship.
    /// </remarks>
    public class BlueprintReport
    {
        public BlueprintIssue issues;
        public int voxelCount;
        public int cost;
        public int creditsRemaining;
        public int coreCount;
        public int crewCount;
        public int energyCount;
        public int requiredCrew;

        /// <summary>Whether the Core is protected. Reported only, not enforced.</summary>
        public bool coreProtected;
        public int thrusterSystems;
        public int weaponSystems;
        public float powerRatio;
        public readonly List<Vector2Int> unenclosedCrew = new List<Vector2Int>();
        public readonly List<Vector2Int> disconnected = new List<Vector2Int>();

        public bool IsLegal => issues == BlueprintIssue.None;

        public bool Has(BlueprintIssue issue) => (issues & issue) != 0;
    }

    /// <summary>
    /// Validation that needs no GameObjects: safe in tests and servers.
    /// </summary>
    /// <remarks>
    /// This is the legality check: can this shape exist at all. It does not
    /// judge whether the result is a good ship.
    /// </remarks>
    public static class BlueprintValidator
    {
        static readonly Vector2Int[] Neighbours =
        {
            new Vector2Int(1, 0), new Vector2Int(-1, 0),
            new Vector2Int(0, 1), new Vector2Int(0, -1),
        };

        public static bool IsLegal(ShipBlueprint blueprint, ShipBudget budget)
            => Validate(blueprint, budget).IsLegal;

        /// <summary>Runs every validation once and reports all of it.</summary>
        public static BlueprintReport Validate(ShipBlueprint blueprint, ShipBudget budget,
                                               BlueprintReport report = null)
        {
            // Passing a report reuses it; every field is overwritten below so no result leaks from
            // the previous run.
            report = report ?? new BlueprintReport();
            report.issues = BlueprintIssue.None;
            report.unenclosedCrew.Clear();
            report.disconnected.Clear();

            report.voxelCount = blueprint.Count;
            report.cost = budget.CostOf(blueprint);
            report.creditsRemaining = budget.credits - report.cost;
            report.coreCount = blueprint.CountOf(VoxelType.Core);
            report.crewCount = blueprint.CountOf(VoxelType.Crew);
            report.energyCount = blueprint.CountOf(VoxelType.Energy);
            report.requiredCrew = VoxelValidator.RequiredCrew(report.energyCount);
            report.coreProtected = false;

            // A ship with zero crew gets NoCrew instead, so the two crew issues never both fire
            // for the same cause.
            if (report.crewCount > 0 && report.crewCount < report.requiredCrew)
                report.issues |= BlueprintIssue.NotEnoughCrew;

            report.thrusterSystems = 0;
            report.weaponSystems = 0;
            report.powerRatio = 0;

            if (report.cost > budget.credits)
                report.issues |= BlueprintIssue.OverCredits;
            if (report.voxelCount > budget.maxVoxels)
                report.issues |= BlueprintIssue.OverVoxelCap;
            // Empty blueprints stop here because bounds and grid below need at least one cell.
            if (report.voxelCount == 0)
            {
                report.issues |= BlueprintIssue.Empty | BlueprintIssue.MissingCore | BlueprintIssue.NoCrew;
                return report;
            }

            // The call's result is ignored because the empty case has already returned, so bounds
            // always exist here.
            blueprint.TryGetBounds(out Vector2Int min, out Vector2Int max);
            // Span is inclusive: cells from x = 2 to x = 5 give a span of 4.
            Vector2Int span = max - min + Vector2Int.one;
            // Oversized ships return before the grid is built, so only count-based issues are
            // reported and crew, connection and power checks are skipped.
            if (span.x > budget.maxSpan || span.y > budget.maxSpan)
            {
                report.issues |= BlueprintIssue.OverSpan;
                if (report.coreCount == 0) report.issues |= BlueprintIssue.MissingCore;
                if (report.coreCount > 1) report.issues |= BlueprintIssue.MultipleCores;
                if (report.crewCount == 0) report.issues |= BlueprintIssue.NoCrew;
                return report;
            }

            VoxelGrid grid = blueprint.ToGrid();
            report.coreProtected = VoxelValidator.IsCoreProtected(grid);

            if (report.coreCount == 0) report.issues |= BlueprintIssue.MissingCore;
            else if (!VoxelValidator.HasRequiredCore(grid))
                report.issues |= BlueprintIssue.MultipleCores;

            if (report.crewCount == 0) report.issues |= BlueprintIssue.NoCrew;

            var exposedCrew = new List<Vector3Int>();
            if (!VoxelValidator.ValidateCrew(grid, exposedCrew))
            {
                report.issues |= BlueprintIssue.CrewNotEnclosed;
                // Crew cells come back in grid space; shift them back to blueprint cells.
                for (int i = 0; i < exposedCrew.Count; i++)
                    report.unenclosedCrew.Add(new Vector2Int(exposedCrew[i].x + min.x, exposedCrew[i].y + min.y));
            }

            // Runs on blueprint cells, not the grid, so the results need no shift back from grid
            // space.
            FindDisconnected(blueprint, report.disconnected);
            if (report.disconnected.Count > 0)
                report.issues |= BlueprintIssue.Disconnected;

            // Power is not decoration and not legality. The numbers here let the
            // preview say *why* a ship is slow; they are deliberately nowhere
            // near this method's return value.
            report.thrusterSystems = PowerBudget.ThrusterSystems(grid);
            report.weaponSystems = PowerBudget.WeaponSystems(grid);
            report.powerRatio = PowerBudget.Ratio(grid, true, true);
            return report;
        }

        /// <summary>
        /// Finds blueprints whose blocks are not all one connected piece.
        /// </summary>
        /// <remarks>
        /// Returns every block that is *not* in the largest piece. On a tie the
        /// piece found first keeps its place.
        /// </remarks>
        public static void FindDisconnected(ShipBlueprint blueprint, List<Vector2Int> results)
        {
            // Results are cleared first, so a shared list never mixes two blueprints.
            results.Clear();

            var remaining = new HashSet<Vector2Int>(blueprint.Cells.Keys);
            var queue = new Stack<Vector2Int>();
            var largest = new List<Vector2Int>();
            var current = new List<Vector2Int>();

            // Walk every island, not just the first one popped.
            while (remaining.Count > 0)
            {
                Vector2Int seed = default;
                // Any remaining cell serves as a seed; HashSet order decides which island is found
                // first and so which one wins a tie.
                foreach (var cell in remaining) { seed = cell; break; }

                current.Clear();
                remaining.Remove(seed);
                queue.Push(seed);

                while (queue.Count > 0)
                {
                    Vector2Int cell = queue.Pop();
                    current.Add(cell);
                    for (int i = 0; i < Neighbours.Length; i++)
                    {
                        Vector2Int next = cell + Neighbours[i];
                        // Remove doubles as the visited check: a cell is pushed only the first
                        // time it is reached.
                        if (remaining.Remove(next))
                            queue.Push(next);
                    }
                }

                // Strictly greater, so the island found first owns a tie.
                if (current.Count > largest.Count)
                {
                    // The old largest island now counts as cut off, so its cells move into the
                    // results.
                    results.AddRange(largest);
                    largest.Clear();
                    largest.AddRange(current);
                }
                else
                {
                    results.AddRange(current);
                }
            }
        }

        public static string Describe(BlueprintIssue issue)
        {
            switch (issue)
            {
                case BlueprintIssue.Empty:               return "Nothing built yet: pick a ready-made ship or place some blocks";
                case BlueprintIssue.MissingCore:         return "No Core: place exactly 1 Core (blue). It powers the ship";
                case BlueprintIssue.MultipleCores:       return "Too many Cores: a ship has exactly 1";
                case BlueprintIssue.NoCrew:              return "No Crew: place at least 1 Crew (green)";
                case BlueprintIssue.CrewNotEnclosed:     return "A Crew block is exposed: put Hull or Crew on all four of its sides";
                case BlueprintIssue.Disconnected:        return "Some blocks are cut off: join every piece to the main body";
                case BlueprintIssue.OverCredits:         return "Over budget: remove something or pick a higher Start Tier";
                case BlueprintIssue.OverVoxelCap:        return "Too many blocks: remove some";
                case BlueprintIssue.OverSpan:            return "Too long or too wide: make it smaller";
                case BlueprintIssue.NotEnoughCrew:       return "Needs more Crew: 1 for every 2 Energy";
                default:                                 return string.Empty;
            }
        }

        /// <summary>
        /// Issues with a number attached when the number is the whole answer.
        /// </summary>
        public static string Describe(BlueprintIssue issue, BlueprintReport report)
        {
            // Without a report there is no count to show, so the plain text is used.
            if (issue == BlueprintIssue.NotEnoughCrew && report != null)
            {
                return "Needs " + report.requiredCrew + " Crew for "
                    + report.energyCount + " Energy (has " + report.crewCount + ")";
            }
            return Describe(issue);
        }

        /// <summary>Fixed order for UI, so lists do not reshuffle between runs.</summary>
        public static readonly BlueprintIssue[] AllIssues =
        {
            BlueprintIssue.Empty, BlueprintIssue.MissingCore, BlueprintIssue.MultipleCores,
            BlueprintIssue.NoCrew, BlueprintIssue.CrewNotEnclosed, BlueprintIssue.Disconnected,
            BlueprintIssue.OverCredits, BlueprintIssue.OverVoxelCap,
            BlueprintIssue.OverSpan, BlueprintIssue.NotEnoughCrew,
        };
    }
}
