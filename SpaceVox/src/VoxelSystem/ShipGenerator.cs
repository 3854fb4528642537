/*
 * Builds ship blueprints from an archetype, a seed and a credit budget, with the same inputs
 * always giving the same ship. Generate seeds a System.Random for each attempt and rolls a Plan of
 * per-row half widths and mount depths. Build then turns the plan into cells in a fixed order:
 * core and crew with a shell ring, hull rows, thruster and weapon stacks, extra crew, then
 * reactors. Each candidate is trimmed toward the archetype's shell cap and checked with
 * BlueprintValidator. Failed recipe attempts retry with a larger shrink, then compact plans are
 * tried, and a fixed smallest layout is the last resort. Wildcards add per-side extras and
 * one-sided mounts, and a wildcard that still comes out mirror symmetric is rejected.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    /// <summary>
    /// Rolls a random legal ship. Regular rolls use per-archetype recipes and
    /// come out mirror symmetric. Wildcards roll each side's width
    /// independently, so their hull and mounts are lopsided. When no recipe
    /// roll passes validation, smaller compact plans are tried, and finally a
    /// fixed smallest ship is returned.
    /// </summary>
    public static class ShipGenerator
    {
        /// <summary>
        /// Recipe attempts per Generate call. Attempt n rolls its plan with shrink raised by n, so
        /// later attempts tend to be shorter and plainer. Only the last attempt may be validated
        /// while still over the hull cap.
        /// </summary>
        public const int MaxAttempts = 16;
        /// <summary>
        /// Compact levels tried after the recipe attempts. Level n is passed to RollCompactPlan,
        /// and only the last level may be validated while over the hull cap.
        /// </summary>
        public const int CompactLevels = 12;

        /// <summary>Roughly one roll in eight is a lopsided wildcard.</summary>
        public const int WildcardOneIn = 8;

        /// <summary>
        /// Appended to the generated name of wildcard rolls, so "Lance 042" becomes "Lance 042
        /// Wildcard".
        /// </summary>
        public const string WildcardSuffix = " Wildcard";

        /// <summary>
        /// The core always sits at (0, CoreRow). Every plan gives row 0 at least a centre cell, so
        /// the core is never on the plan's lowest row.
        /// </summary>
        public const int CoreRow = 1;

        /// <summary>
        /// The lowest row crew may take. With the core on row 1, the shell ring around a crew cell
        /// on row 3 reaches down only to row 2, so the core's row is untouched.
        /// </summary>
        const int FirstCrewRow = 3;
        public const int LowestRandomCredits = 350;
        /// <summary>
        /// Credit rolls land on multiples of this above their floor: a floor of 650 with a 1000
        /// budget gives 650, 700, ..., 1000.
        /// </summary>
        const int CreditStep = 50;
        /// <summary>
        /// Capped applies this ceiling to every budget used here, so a larger budget rolls the same
        /// ships as a budget of exactly 1000.
        /// </summary>
        public const int MaxRollCredits = 1000;

        /// <summary>
        /// The four edge neighbours. Diagonals never count for crew rings, sealing, interior tests
        /// or crew slots.
        /// </summary>
        static readonly Vector2Int[] Neighbours =
        {
            new Vector2Int(1, 0), new Vector2Int(-1, 0),
            new Vector2Int(0, 1), new Vector2Int(0, -1)
        };

        /// <summary>
        /// A roll's layout before any cells exist. Row y of the ship uses index y of halfWidths,
        /// and each depth field is a block count, with 0 meaning no stack.
        /// </summary>
        class Plan
        {
            /// <summary>
            /// Row y spans x = -halfWidths[y]..halfWidths[y] on symmetric ships, so 0 is a single
            /// centre cell. Values never go negative, because every rule that lowers them floors at
            /// 0 or 1.
            /// </summary>
            public int[] halfWidths;
            public bool centreCrew;
            public int sideCrewX;          // >0 adds crew at +/-x, level with crewY
            /// <summary>
            /// FitHullAroundCrew clamps this to 3..Length-2, so rows crewY - 1 and crewY + 1 both
            /// exist.
            /// </summary>
            public int crewY;

            /// <summary>
            /// Weapons grow upward from the highest cell of their column.
            /// </summary>
            public int centreWeaponDepth;
            public int sideWeaponX;        // >0 adds a pair of weapons at +/-x
            public int sideWeaponDepth;
            public int outerWeaponX;       // >0 adds a pair further out
            public int outerWeaponDepth;
            /// <summary>
            /// The number of existing hull cells at a column's end that become the mount before new
            /// cells are added beyond it; see PlaceStack.
            /// </summary>
            public int weaponInset;

            /// <summary>
            /// Thrusters grow downward from the lowest cell of their column.
            /// </summary>
            public int centreThrusterDepth;
            public int sideThrusterX;      // >0 adds a pair of thrusters at +/-x
            public int sideThrusterDepth;
            public int outerThrusterX;
            public int outerThrusterDepth;
            public int thrusterInset;

            public bool wildcard;          // sides rolled independently
            public int[] leftExtra;        // per row, how far the left side
            public int[] rightExtra;       // juts out of its mid line
            public int Length => halfWidths.Length;

            /// <summary>
            /// Half extent of one side, with side &lt; 0 meaning left. Symmetric plans return
            /// halfWidths directly. Wildcards first take the room the side crew need: sideCrewX + 1
            /// on the crew row and sideCrewX on the rows next to it, and at least 1 on the core row
            /// and on a centre crew row. They then use the larger of that and halfWidths plus the
            /// side's extra. Example: halfWidths 2 with leftExtra -1 and rightExtra 2 on a plain
            /// row gives 1 on the left and 4 on the right.
            /// </summary>
            public int Width(int row, int side)
            {
                if (!wildcard)
                {
                    return halfWidths[row];
                }
                int width = Mathf.Abs(row - crewY) <= 1
                    ? sideCrewX + (row == crewY ? 1 : 0)
                    : 0;
                if ((centreCrew && row == crewY) || row == CoreRow)
                {
                    width = Mathf.Max(width, 1);
                }
                // An extra may be -1, but the first operand is never negative, so the result stays
                // at 0 or more and the row keeps its centre cell.
                return Mathf.Max(width, halfWidths[row] + (side < 0 ? leftExtra[row] : rightExtra[row]));
            }
        }

        /// <summary>
        /// A reactor candidate with its rank from PlaceEnergy; lower scores are used first.
        /// </summary>
        struct EnergySlot
        {
            public Vector2Int cell;
            public float score;
        }

        /// <summary>
        /// True on a deterministic roll from the archetype and seed, about one
        /// time in <see cref="WildcardOneIn"/>.
        /// </summary>
        public static bool IsWildcard(ShipArchetype archetype, int seed)
        {
            // Mixes the seed and archetype into one hash and takes it modulo 8. The same pair
            // always gives the same answer, and another archetype with the same seed rolls
            // separately.
            return Mix((uint)(seed * 31) + (uint)archetype * 7919u) % WildcardOneIn == 0;
        }

        /// <summary>
        /// Scrambles the bits with alternating xor-shifts and multiplications, so nearby seeds give
        /// unrelated values. Every random choice in the generator starts from this hash.
        /// </summary>
        static uint Mix(uint hash)
        {
            hash ^= hash >> 16;
            hash *= 0x7feb352d;
            hash ^= hash >> 15;
            hash *= 0x846ca68b;
            hash ^= hash >> 16;
            return hash;
        }

        /// <summary>
        /// Mirrors each cell about the centre of the bounding box, so x becomes min.x + max.x - x,
        /// and requires the same type there. Example: with bounds -2..3, a cell at x 3 is compared
        /// with x -2. Symmetry is therefore about the box centre, not about x = 0.
        /// </summary>
        public static bool IsMirrorSymmetric(ShipBlueprint blueprint)
        {
            if (!blueprint.TryGetBounds(out Vector2Int min, out Vector2Int max))
            {
                // An empty blueprint counts as symmetric.
                return true;
            }
            foreach (var cell in blueprint.Cells)
            {
                if (blueprint.TypeAt(new Vector2Int(min.x + max.x - cell.Key.x, cell.Key.y)) != cell.Value)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Below this budget, Generate skips the recipe rolls and goes straight to compact plans.
        /// RollCredits also uses it as its floor, raised to at least 350.
        /// </summary>
        public static int MinCredits(ShipArchetype archetype)
        {
            switch (archetype)
            {
                case ShipArchetype.Dart: return LowestRandomCredits;
                case ShipArchetype.Lance: return 650;
                case ShipArchetype.Barge: return 700;
                case ShipArchetype.Manta: return 650;
                default: return 900;
            }
        }

        /// <summary>
        /// The most shell blocks a rolled ship of this archetype should keep.
        /// Candidates over it are trimmed, and skipped if they still exceed it
        /// before the last attempt.
        /// </summary>
        public static int HullCap(ShipArchetype archetype)
        {
            // Barge, Bastion and any archetype not listed share the default cap of 24.
            switch (archetype)
            {
                case ShipArchetype.Dart:
                    return 12;
                case ShipArchetype.Lance:
                    return 18;
                case ShipArchetype.Manta:
                    return 18;
                default:
                    return 24;
            }
        }

        /// <summary>
        /// Removes shell blocks while the ship has more than the cap, farthest
        /// from the core first, with rows weighted by <paramref name="lengthWeight"/>.
        /// Symmetric ships lose blocks in mirrored pairs. A removal is kept only
        /// if the ship stays legal with its core protected. With
        /// <paramref name="keepWings"/> the two outermost columns on each side
        /// are never removed.
        /// </summary>
        static void TrimHull(ShipBlueprint blueprint, int cap, ShipBudget budget, BlueprintReport report,
            int lengthWeight = 1, bool keepWings = false)
        {
            // A ship already within the cap is left alone. A ship with no core has no distance to
            // rank by, so it is left alone too.
            if (blueprint.CountOf(VoxelType.Shell) <= cap ||
                !blueprint.TryFind(VoxelType.Core, out Vector2Int core))
            {
                return;
            }
            // Symmetry is decided once, before any removal. Mirrored ships then list only
            // right-half and centre cells and remove each one together with its twin, so the pair
            // stays balanced.
            bool mirrored = IsMirrorSymmetric(blueprint);
            blueprint.TryGetBounds(out Vector2Int min, out Vector2Int max);
            // Holds twice the box centre so it stays an integer. Bounds -3..3 give 0, so a cell at
            // x 2 has its twin at 0 - 2 = -2.
            int midline = min.x + max.x;
            // Passes repeat until the cap is met or a whole pass keeps no removal, which ends the
            // loop even when no legal removal exists.
            bool changed = true;
            while (blueprint.CountOf(VoxelType.Shell) > cap && changed)
            {
                changed = false;
                var free = new List<Vector2Int>();
                foreach (var cell in blueprint.Cells)
                {
                    if (cell.Value != VoxelType.Shell)
                    {
                        continue;
                    }
                    // A cell with 2x < midline is on the left half. It is reached as the twin of
                    // its right-hand partner.
                    if (mirrored && cell.Key.x * 2 < midline)
                    {
                        continue;
                    }
                    // Protects columns within one of either box edge. Bounds are taken once, so
                    // the protected columns do not move as blocks are removed.
                    if (keepWings && (cell.Key.x <= min.x + 1 || cell.Key.x >= max.x - 1))
                    {
                        continue;
                    }
                    free.Add(cell.Key);
                }
                // Farthest first by Reach, then lower rows, then smaller x. This fixes the order
                // among equal reaches, so the same seed trims the same cells.
                free.Sort((a, b) =>
                {
                    int byReach = Reach(b - core, lengthWeight).CompareTo(Reach(a - core, lengthWeight));
                    if (byReach != 0)
                    {
                        return byReach;
                    }
                    int byRow = a.y.CompareTo(b.y);
                    return byRow == 0 ? a.x.CompareTo(b.x) : byRow;
                });
                foreach (var position in free)
                {
                    // Stops mid-pass once the count is at or below the cap, so a pair removal can
                    // leave the ship one under the cap.
                    if (blueprint.CountOf(VoxelType.Shell) <= cap)
                    {
                        break;
                    }
                    var twin = new Vector2Int(midline - position.x, position.y);
                    bool pair = mirrored && twin != position;
                    // Removal is tentative. The ship is validated with the block gone, and the
                    // block is restored as Shell if the ship is illegal or leaves the core
                    // unprotected.
                    blueprint.Remove(position);
                    if (pair)
                    {
                        blueprint.Remove(twin);
                    }
                    var result = BlueprintValidator.Validate(blueprint, budget, report);
                    if (result.IsLegal && result.coreProtected)
                    {
                        changed = true;
                        continue;
                    }
                    blueprint.Set(position, VoxelType.Shell);
                    if (pair)
                    {
                        blueprint.Set(twin, VoxelType.Shell);
                    }
                }
            }
        }

        /// <summary>
        /// Squared distance with the row offset scaled by lengthWeight. Manta passes 6, so one row
        /// of offset counts as 36 and far rows go before wide columns: offset (3, 1) gives 9 + 36 =
        /// 45, against 25 for (5, 0).
        /// </summary>
        static int Reach(Vector2Int offset, int lengthWeight)
        {
            return offset.x * offset.x + offset.y * offset.y * lengthWeight * lengthWeight;
        }

        /// <summary>
        /// A null budget becomes ShipBudget.Default. A budget over 1000 credits is replaced by its
        /// Copy() with credits set to 1000, so the passed object keeps its own value. Budgets at or
        /// below the cap are returned as they are.
        /// </summary>
        static ShipBudget Capped(ShipBudget budget)
        {
            budget = budget ?? ShipBudget.Default;
            if (budget.credits <= MaxRollCredits)
            {
                return budget;
            }
            ShipBudget capped = budget.Copy();
            capped.credits = MaxRollCredits;
            return capped;
        }

        public static ShipArchetype RollArchetype(int seed)
        {
            // The mixed value picks an entry of ShipPresets.All modulo the array length. Its input
            // differs from IsWildcard's, so the archetype and the wildcard flag come from separate
            // hashes.
            uint hash = Mix((uint)(seed * 7919 + 17));
            return ShipPresets.All[hash % (uint)ShipPresets.All.Length];
        }

        /// <summary>
        /// Picks a multiple of 50 between a floor and the capped budget. The floor is the archetype
        /// minimum, at least 350, but never above the budget. Example: a Lance with 1000 credits
        /// has floor 650 and (1000 - 650) / 50 = 7 steps, so the result is 650 + (hash mod 8) * 50.
        /// A budget below the floor gives 0 steps and returns the budget itself.
        /// </summary>
        public static int RollCredits(ShipArchetype archetype, int seed, ShipBudget budget)
        {
            budget = Capped(budget);
            int floor = Math.Min(budget.credits, Math.Max(LowestRandomCredits, MinCredits(archetype)));
            uint hash = Mix((uint)(seed * 104729) + (uint)archetype * 31u + 5u);
            int steps = (budget.credits - floor) / CreditStep;
            return floor + (int)(hash % (uint)(steps + 1)) * CreditStep;
        }

        public static ShipBlueprint GenerateAny(int seed, ShipBudget budget = null)
        {
            // The seed picks the archetype, and GenerateVaried then rolls the credits and the ship
            // from that same seed.
            return GenerateVaried(RollArchetype(seed), seed, budget);
        }

        public static ShipBlueprint GenerateVaried(ShipArchetype archetype, int seed, ShipBudget budget = null)
        {
            budget = Capped(budget);
            // Builds with a copy of the budget carrying the rolled credits, so one budget yields
            // ships of varied size.
            ShipBudget attemptBudget = budget.Copy();
            attemptBudget.credits = RollCredits(archetype, seed, budget);
            return Generate(archetype, seed, attemptBudget);
        }

        public static ShipBlueprint Generate(ShipArchetype archetype, int seed, ShipBudget budget = null)
        {
            // Wildcard status follows from the archetype and seed; the overload below lets a
            // caller force it.
            return Generate(archetype, seed, budget, IsWildcard(archetype, seed));
        }

        public static ShipBlueprint Generate(ShipArchetype archetype, int seed, ShipBudget budget, bool wildcard)
        {
            budget = Capped(budget);
            // The name is the archetype, the seed's last three digits padded to three, and the
            // wildcard suffix. Seed 42 gives "Lance 042", and seed -1234 gives "234".
            string name = archetype + " " + Math.Abs(seed % 1000).ToString("000") +
                          (wildcard ? WildcardSuffix : string.Empty);
            var report = new BlueprintReport();
            // Grows as credits fall below the archetype's comfortable amount. It is added to each
            // recipe attempt's own shrink.
            int shrink = Thrift(archetype, budget.credits);
            // Below the archetype minimum, or for a Dart under 450, the recipe loop is skipped and
            // only compact plans and the smallest ship remain. As a result, a Dart that reaches
            // the recipes always has a thrift of 0.
            bool feasible = budget.credits >= MinCredits(archetype) &&
                            !(archetype == ShipArchetype.Dart && budget.credits < ComfortableCredits(archetype));
            for (int attempt = 0; feasible && attempt < MaxAttempts; attempt++)
            {
                // Each attempt gets its own Random seeded from the seed, the archetype and the
                // attempt number. Results repeat for the same inputs, and one attempt's draws do
                // not shift another's.
                var random = new System.Random((int)Mix((uint)(seed * 31) +
                    (uint)archetype * 7919u + (uint)(attempt * 104729)));
                var plan = RollPlan(archetype, random, shrink + attempt);
                if (wildcard)
                {
                    RollWildcard(plan, random, shrink + attempt);
                }
                // Build draws from the same Random after RollPlan and RollWildcard, so changing
                // how many draws those make also changes later placements.
                var candidate = Build(plan, random);
                candidate.Name = name;
                // Manta trims with rows weighted 6 and its two outer columns kept, so it loses
                // length before its wings. The others weigh rows and columns alike.
                TrimHull(candidate, HullCap(archetype), budget, report,
                    archetype == ShipArchetype.Manta ? 6 : 1, archetype == ShipArchetype.Manta);
                // A wildcard that came out symmetric does not match its name.
                if (wildcard && IsMirrorSymmetric(candidate))
                {
                    continue;
                }
                // The last attempt is validated even when over the cap, which gives one more
                // chance before the compact pools.
                bool overCap = candidate.CountOf(VoxelType.Shell) > HullCap(archetype);
                if (overCap && attempt < MaxAttempts - 1)
                {
                    continue;
                }
                if (BlueprintValidator.Validate(candidate, budget, report).IsLegal)
                {
                    return candidate;
                }
            }
            // Compact pools: smaller plans sized for tight budgets, tried before
            // the fixed smallest ship.
            for (int level = 0; level < CompactLevels; level++)
            {
                // Compact levels use different multipliers and an offset of 11, so level n draws
                // differently from recipe attempt n.
                var random = new System.Random((int)Mix((uint)(seed * 37) +
                    (uint)archetype * 6007u + (uint)(level * 90001) + 11u));
                var plan = RollCompactPlan(archetype, random, level);
                if (wildcard)
                {
                    // A shrink of 6 keeps the sides to small jitter with no
                    // dominant wing.
                    RollWildcard(plan, random, 6);
                }
                var candidate = Build(plan, random);
                candidate.Name = name;
                TrimHull(candidate, HullCap(archetype), budget, report,
                    archetype == ShipArchetype.Manta ? 6 : 1, archetype == ShipArchetype.Manta);
                if (wildcard && IsMirrorSymmetric(candidate))
                {
                    continue;
                }
                bool overCap = candidate.CountOf(VoxelType.Shell) > HullCap(archetype);
                if (overCap && level < CompactLevels - 1)
                {
                    continue;
                }
                if (BlueprintValidator.Validate(candidate, budget, report).IsLegal)
                {
                    return candidate;
                }
            }
            // Reached when nothing legal came out. The fallback is not validated here; it only
            // receives the generated name.
            ShipBlueprint smallest = wildcard ? SmallestWildcard() : Smallest();
            smallest.Name = name;
            return smallest;
        }

        static int Thrift(ShipArchetype archetype, int credits)
        {
            int comfortable = ComfortableCredits(archetype);
            // Zero at or above the comfortable amount. Otherwise it is 1 more for each started 100
            // credits short, capped at 5. Example: a Lance with 650 credits is 250 short, giving 1
            // + 249 / 100 = 3; with 899 credits it is 1.
            return credits >= comfortable ? 0 : Math.Min(5, 1 + (comfortable - credits - 1) / 100);
        }

        static int ComfortableCredits(ShipArchetype archetype)
        {
            // Credits at which no shrink applies. Bastion and any archetype not listed need the
            // full 1000.
            switch (archetype)
            {
                case ShipArchetype.Dart: return 450;
                case ShipArchetype.Lance: return 900;
                case ShipArchetype.Barge: return 950;
                case ShipArchetype.Manta: return 900;
                default: return MaxRollCredits;
            }
        }

        /// <summary>
        /// The fixed fallback ship used when no rolled candidate is legal.
        /// </summary>
        public static ShipBlueprint Smallest()
        {
            // A fixed layout built from character rows and then recentred; it does not depend on
            // the archetype, seed or budget.
            var blueprint = ShipBlueprint.FromRows("Smallest", new[]
            {
                ".W.",
                "SSS",
                "SCS",
                "SSS",
                "ERE",
                ".T."
            });
            blueprint.Recenter();
            return blueprint;
        }

        /// <summary>
        /// Rolls per-row extras for the left and right sides independently, so
        /// the hull comes out lopsided. A higher <paramref name="shrink"/>
        /// narrows the extras; below 3 one side may also get a dominant wing.
        /// </summary>
        static void RollWildcard(Plan plan, System.Random random, int shrink)
        {
            // Marks the plan so that Width, PlaceStackPair and Build take their lopsided paths.
            plan.wildcard = true;
            plan.leftExtra = new int[plan.Length];
            plan.rightExtra = new int[plan.Length];
            // Loose independent sides make real lopsided wings; higher shrink
            // falls back to mere jitter.
            int maxExtra = shrink >= 6 ? 0 : shrink >= 3 ? 1 : 2;
            for (int row = 0; row < plan.Length; row++)
            {
                // Left and right draw separately for each row, so every row may differ between the
                // sides.
                plan.leftExtra[row] = Range(random, -1, maxExtra);
                plan.rightExtra[row] = Range(random, -1, maxExtra);
            }
            // An optional dominant wing, not the roll's only kind of imbalance.
            if (shrink < 3 && plan.Length >= 3)
            {
                // A coin flip picks the side. It gets a bulge of 2 or 3 at a random row and at
                // least one less on the next row. start stops at Length - 2, so start + 1 stays in
                // range.
                int[] wing = random.Next(2) == 0 ? plan.leftExtra : plan.rightExtra;
                int start = Range(random, 0, plan.Length - 2);
                int bulge = Range(random, 2, 3);
                wing[start] = bulge;
                wing[start + 1] = Math.Max(wing[start + 1], bulge - 1);
            }
        }

        static int Range(System.Random random, int min, int max)
        {
            // Inclusive at both ends. When max is not above min it returns min without drawing, so
            // the random stream is unchanged for later rolls; Range(random, 2, 2) is 2 with no
            // draw.
            return max > min ? random.Next(min, max + 1) : min;
        }

        static bool Chance(System.Random random, int percent)
        {
            // True for percent of the 100 equally likely values: 0 is never true and 100 is always
            // true.
            return random.Next(100) < percent;
        }

        static int[] Body(int length, int half)
        {
            var widths = new int[length];
            for (int row = 0; row < length; row++)
            {
                widths[row] = half;
            }
            return widths;
        }

        static void Reshape(int[] widths, int from, int count, int by)
        {
            // Adds by to rows from..from + count - 1, clipped to the array and floored at 0.
            // Example: widths of 1 with from 3, count 2 and by 1 become 2 on rows 3 and 4. A from
            // past the end changes nothing.
            for (int row = Math.Max(0, from); row < widths.Length && row < from + count; row++)
            {
                widths[row] = Math.Max(0, widths[row] + by);
            }
        }

        static void TaperNose(int[] widths, int rows)
        {
            // Narrows the last rows, most at the end: the last row loses rows, the one before it
            // rows - 1, and so on. Example: five rows of 3 with rows 2 become 3, 3, 3, 2, 1. Row 0
            // is never touched.
            for (int level = 0; level < rows && level < widths.Length - 1; level++)
            {
                int row = widths.Length - 1 - level;
                widths[row] = Math.Max(0, widths[row] - (rows - level));
            }
        }

        /// <summary>
        /// The compact pool tried after the archetype recipes fail: small
        /// per-archetype plan shapes. A higher <paramref name="level"/> shortens
        /// hulls and reduces width and weapon depth.
        /// </summary>
        static Plan RollCompactPlan(ShipArchetype archetype, System.Random random, int level)
        {
            var plan = new Plan();
            int length;
            int half = 1;
            switch (archetype)
            {
                case ShipArchetype.Lance:
                    // Long and narrow hull.
                    length = Math.Max(6, Range(random, 7, 9) - level / 2);
                    plan.halfWidths = Body(length, half);
                    if (level < 3 && Chance(random, 35))
                    {
                        Reshape(plan.halfWidths, 0, Range(random, 1, 2), 1);
                    }
                    plan.centreWeaponDepth = level >= 7 ? 1 : 2;
                    // Either a side thruster pair or a centre stack.
                    if (Chance(random, 50))
                    {
                        plan.sideThrusterX = 1;
                        plan.sideThrusterDepth = 1;
                    }
                    else
                    {
                        plan.centreThrusterDepth = 2;
                    }
                    break;
                case ShipArchetype.Barge:
                    length = Math.Max(5, Range(random, 6, 8) - level / 3);
                    // A half width of 2 is possible only on levels 0 and 1. The && short-circuits,
                    // so later levels skip that draw.
                    half = level < 2 && Chance(random, 50) ? 2 : 1;
                    plan.halfWidths = Body(length, half);
                    plan.centreWeaponDepth = level >= 4 ? 2 : 3;
                    // Either a centre thruster, or a side pair with one less
                    // weapon block.
                    if (Chance(random, 50))
                    {
                        plan.centreThrusterDepth = 1;
                    }
                    else
                    {
                        // The side pair costs one centre weapon block, but the centre never drops
                        // below one.
                        plan.centreWeaponDepth = Math.Max(1, plan.centreWeaponDepth - 1);
                        plan.sideThrusterX = 1;
                        plan.sideThrusterDepth = 1;
                    }
                    break;
                case ShipArchetype.Manta:
                    length = 5;
                    int width = level < 2 ? 2 : 1;
                    // mid is the widest row, and widths fall by one for every two rows away from
                    // it. Example: width 2 and mid 2 give 1, 2, 2, 2, 1 for rows 0..4.
                    int mid = Range(random, 1, 3);
                    plan.halfWidths = new int[length];
                    for (int row = 0; row < length; row++)
                    {
                        plan.halfWidths[row] = Math.Max(1, width - Math.Abs(row - mid) / 2);
                    }
                    // Side mounts sit at the base width. PlaceStackPair moves inward if that
                    // column has no cells.
                    plan.sideWeaponX = width;
                    plan.sideWeaponDepth = 1;
                    if (Chance(random, 60))
                    {
                        plan.sideThrusterX = width;
                        plan.sideThrusterDepth = 1;
                    }
                    else
                    {
                        plan.centreThrusterDepth = 2;
                    }
                    break;
                case ShipArchetype.Bastion:
                    // A short bar, slightly wider only on the first level.
                    length = Range(random, 5, 6);
                    half = level < 1 ? 2 : 1;
                    plan.halfWidths = Body(length, half);
                    if (half > 1)
                    {
                        TaperNose(plan.halfWidths, 1);
                    }
                    // Either side weapons with a centre thruster stack, or
                    // centre weapons with side thrusters.
                    if (Chance(random, 50))
                    {
                        plan.sideWeaponX = 1;
                        plan.sideWeaponDepth = 1;
                        plan.centreThrusterDepth = 2;
                    }
                    else
                    {
                        plan.centreWeaponDepth = 2;
                        plan.sideThrusterX = 1;
                        plan.sideThrusterDepth = 1;
                    }
                    break;
                default: // Dart
                    length = Math.Max(5, Range(random, 5, 7) - level / 2);
                    plan.halfWidths = Body(length, half);
                    plan.centreWeaponDepth = 1;
                    if (Chance(random, 55))
                    {
                        plan.centreThrusterDepth = 3;
                    }
                    else
                    {
                        plan.sideThrusterX = 1;
                        plan.sideThrusterDepth = 1;
                        plan.centreThrusterDepth = 1;
                    }
                    break;
            }
            // Random width adjustments per row; widening only on early levels.
            for (int row = 0; row < length; row++)
            {
                // Draws 0..99 for each row. Below 22 widens the row on levels 0 to 3; otherwise,
                // below 40 narrows a row wider than 1. From level 4 on, draws below 22 also reach
                // the narrowing test, so rows narrow about 40% of the time and never widen.
                int roll = random.Next(100);
                if (roll < 22 && level < 4)
                {
                    plan.halfWidths[row] += 1;
                }
                else if (roll < 40 && plan.halfWidths[row] > 1)
                {
                    plan.halfWidths[row] -= 1;
                }
            }
            if (Chance(random, 40))
            {
                // The last row becomes a single centre cell.
                plan.halfWidths[length - 1] = 0;
            }
            plan.centreCrew = true;
            // Compact lengths run from 5 to 9, so crew land on 3..length-2; a 5-row hull always
            // puts crew on row 3.
            plan.crewY = Range(random, FirstCrewRow, length - 2);
            plan.thrusterInset = random.Next(3);
            plan.weaponInset = random.Next(3);
            // Restores width around the core and crew after the random narrowing and the last-row
            // cut above may have shrunk those rows.
            FitHullAroundCrew(plan);
            return plan;
        }

        /// <summary>
        /// Rolls a per-archetype recipe. As shrink (thrift plus attempt number) grows, hulls get
        /// shorter and optional features drop out, and several choices only draw when shrink allows
        /// them.
        /// </summary>
        static Plan RollPlan(ShipArchetype archetype, System.Random random, int shrink)
        {
            var plan = new Plan();
            int length;
            switch (archetype)
            {
                case ShipArchetype.Dart:
                    // Usually leave the nose row as a single centre cell.
                    length = Math.Max(5, Range(random, 5, 8) - shrink);
                    plan.halfWidths = Body(length, 1);
                    // The last row is cut to 0 when this 30% chance fails, so 70% of Darts end in
                    // a single centre cell.
                    if (!Chance(random, 30))
                    {
                        plan.halfWidths[length - 1] = 0;
                    }
                    // With shrink below 2, three of the four values widen rows: the first two
                    // rows, one or two rows from row 1, or the lower half (at least two rows). 0
                    // keeps the plain body.
                    int assault = shrink >= 2 ? 0 : random.Next(4);
                    switch (assault)
                    {
                        case 1:
                            Reshape(plan.halfWidths, 0, 2, 1);
                            break;
                        case 2:
                            Reshape(plan.halfWidths, 1, Range(random, 1, 2), 1);
                            break;
                        case 3:
                            Reshape(plan.halfWidths, 0, Math.Max(2, length / 2), 1);
                            break;
                    }
                    plan.centreCrew = true;
                    plan.crewY = Range(random, FirstCrewRow, length - 2);
                    // Side weapons are possible only at shrink 0, and they replace the centre
                    // weapon.
                    bool sideMount = shrink == 0 && Chance(random, 25);
                    if (sideMount)
                    {
                        plan.sideWeaponX = 1;
                        plan.sideWeaponDepth = 1;
                    }
                    else
                    {
                        plan.centreWeaponDepth = 1;
                    }
                    // 3 blocks normally, or 2 with side weapons or shrink 3 and up. In the
                    // side-pair branch the centre keeps thrustDepth - 2, which is 1 or 0 blocks.
                    int thrustDepth = sideMount || shrink >= 3 ? 2 : 3;
                    if (Chance(random, 55))
                    {
                        plan.centreThrusterDepth = thrustDepth;
                    }
                    else
                    {
                        plan.sideThrusterX = 1;
                        plan.sideThrusterDepth = 1;
                        plan.centreThrusterDepth = thrustDepth - 2;
                    }
                    plan.thrusterInset = random.Next(2);
                    break;
                case ShipArchetype.Lance:
                    // 9..15 rows minus shrink, floored at 8, so a shrink of 7 or more always gives
                    // 8 rows.
                    int totalLength = Math.Max(8, Range(random, 9, 15) - shrink);
                    plan.halfWidths = Body(totalLength, 1);
                    if (Chance(random, 50))
                    {
                        plan.halfWidths[totalLength - 1] = 0;
                    }
                    // Fins also push any side thrusters out to x 2, beneath the widened rows.
                    bool segmentFins = Chance(random, 40);
                    if (segmentFins)
                    {
                        Reshape(plan.halfWidths, 0, Range(random, 2, 3), 1);
                    }
                    // Occasionally a mid-length bulge on longer hulls.
                    if (totalLength >= 10 && Chance(random, 35))
                    {
                        // The bulge starts between row 3 and totalLength - 5. A 10-row hull bulges
                        // from row 3, 4 or 5 for two or three rows.
                        Reshape(plan.halfWidths, Range(random, 3, totalLength - 5), Range(random, 2, 3), 1);
                    }
                    plan.centreCrew = true;
                    // Crew stop at totalLength - 3, one row lower than the other recipes allow.
                    plan.crewY = Range(random, FirstCrewRow, totalLength - 3);
                    plan.centreWeaponDepth = shrink >= 4 ? 2 : Range(random, 2, 4);
                    // Side weapons only on unshrunk rolls.
                    if (shrink == 0 && Chance(random, 25))
                    {
                        plan.sideWeaponX = 1;
                        plan.sideWeaponDepth = 1;
                    }
                    // With shrink 3 or more this is 0, which forces the side thruster branch at
                    // depth 2.
                    int thrusters = shrink >= 3 ? 0 : random.Next(100);
                    if (thrusters < 60)
                    {
                        plan.sideThrusterX = segmentFins ? 2 : 1;
                        plan.sideThrusterDepth = shrink >= 3 ? 2 : Range(random, 2, 3);
                    }
                    else if (thrusters < 85)
                    {
                        plan.centreThrusterDepth = Range(random, 2, 4);
                    }
                    else
                    {
                        // Centre and side thrusters together.
                        plan.centreThrusterDepth = Range(random, 1, 2);
                        plan.sideThrusterX = segmentFins ? 2 : 1;
                        plan.sideThrusterDepth = Range(random, 1, 2);
                    }
                    plan.thrusterInset = random.Next(3);
                    break;
                case ShipArchetype.Barge:
                    int bargeLength = Math.Max(5, Range(random, 6, 9) - shrink);
                    int wide = shrink >= 2 ? 2 : Range(random, 2, 3);
                    plan.halfWidths = Body(bargeLength, wide);
                    // The last row is one narrower, and row 0 also becomes one narrower 40% of the
                    // time.
                    plan.halfWidths[bargeLength - 1] = wide - 1;
                    if (Chance(random, 40))
                    {
                        plan.halfWidths[0] = wide - 1;
                    }
                    if (shrink == 0 && bargeLength >= 7 && Chance(random, 30))
                    {
                        // Widens rows bargeLength - 3 and bargeLength - 2 on unshrunk hulls of 7
                        // or more rows.
                        Reshape(plan.halfWidths, bargeLength - 3, 2, 1);
                    }
                    plan.centreCrew = true;
                    plan.crewY = Range(random, FirstCrewRow, bargeLength - 2);
                    // Occasionally a very deep weapon stack.
                    plan.centreWeaponDepth = shrink >= 5 ? 4 : shrink == 0 && Chance(random, 15) ? 6 : Range(random, 4, 5);
                    plan.weaponInset = random.Next(3);
                    int thruster = random.Next(100);
                    if (thruster < 45)
                    {
                        plan.centreThrusterDepth = Range(random, 1, 2);
                    }
                    else
                    {
                        // The side column runs from 1 to wide, so the pair can sit under the
                        // outermost hull column.
                        plan.sideThrusterX = Range(random, 1, wide);
                        plan.sideThrusterDepth = 1;
                        if (thruster >= 80 && shrink == 0)
                        {
                            plan.centreThrusterDepth = 1;
                        }
                    }
                    plan.thrusterInset = random.Next(2);
                    break;
                case ShipArchetype.Manta:
                    int mantaLength = shrink >= 2 ? 5 : Range(random, 5, 7);
                    // 4..7 minus half the shrink, floored at 4.
                    int peak = Math.Max(4, Range(random, 4, 7) - shrink / 2);
                    // Longer mantas get at least proportionally wider wings.
                    peak = Math.Max(peak, (mantaLength + 5) / 2);
                    // The widest row. Rows after it lose growDecay per row, rows before it lose
                    // shrinkDecay, and no row drops under 1. Example: peak 5, mantaPeak 2,
                    // growDecay 2 and shrinkDecay 1 give 3, 4, 5, 3, 1.
                    int mantaPeak = Range(random, 1, mantaLength - 2);
                    int growDecay = Range(random, 1, 2);
                    int shrinkDecay = Range(random, 0, 2);
                    plan.halfWidths = new int[mantaLength];
                    for (int row = 0; row < mantaLength; row++)
                    {
                        int decay = row > mantaPeak ? (row - mantaPeak) * growDecay : (mantaPeak - row) * shrinkDecay;
                        plan.halfWidths[row] = Math.Max(1, peak - decay);
                    }
                    plan.centreCrew = true;
                    plan.crewY = Range(random, FirstCrewRow, mantaLength - 2);
                    // 2..peak-1 stays inside the widest row, since peak is at least 5.
                    plan.sideWeaponX = Range(random, 2, peak - 1);
                    plan.sideWeaponDepth = shrink >= 2 ? 1 : Range(random, 1, 2);
                    // An extra weapon pair, inside the side pair where there is
                    // room, otherwise further out.
                    if (shrink == 0 && Chance(random, 30))
                    {
                        // A side pair further than 2 out gets the extra pair inside it, at
                        // 1..sideWeaponX - 2; a pair at 2 gets it at 4.
                        plan.outerWeaponX = plan.sideWeaponX > 2 ? Range(random, 1, plan.sideWeaponX - 2) : plan.sideWeaponX + 2;
                        plan.outerWeaponDepth = 1;
                    }
                    // With shrink 2 or more this is 0, which keeps thrusters under the wingtips at
                    // depth 2. Values 55 to 79 move them to x 1 or 2, and 80 and up add an outer
                    // pair at x 1 or 2 with the side depth fixed at 2.
                    int mantaThruster = shrink >= 2 ? 0 : random.Next(100);
                    plan.sideThrusterX = peak;
                    plan.sideThrusterDepth = shrink >= 2 ? 2 : Range(random, 2, 3);
                    if (mantaThruster >= 55 && mantaThruster < 80)
                    {
                        plan.sideThrusterX = Range(random, 1, 2);
                    }
                    else if (mantaThruster >= 80)
                    {
                        plan.sideThrusterDepth = 2;
                        plan.outerThrusterX = Range(random, 1, 2);
                        plan.outerThrusterDepth = 1;
                    }
                    plan.thrusterInset = 1;
                    break;
                default: // Bastion
                    // At least 7 rows, and shrink counts half here: shrink 4 takes 2 off the 8..11
                    // roll.
                    int bastionLength = Math.Max(7, Range(random, 8, 11) - shrink / 2);
                    int bastionHalfWidth = shrink >= 3 ? 3 : Range(random, 3, 5);
                    plan.halfWidths = Body(bastionLength, bastionHalfWidth);
                    plan.halfWidths[bastionLength - 1] = bastionHalfWidth - 1;
                    plan.halfWidths[0] = bastionHalfWidth - 1;
                    if (Chance(random, 30))
                    {
                        TaperNose(plan.halfWidths, 2);
                    }
                    if (shrink < 4 && Chance(random, 30))
                    {
                        Reshape(plan.halfWidths, Range(random, 2, bastionLength - 4), Range(random, 2, 3), 1);
                    }
                    // Bastion is the only recipe with side crew, at x ±2. A centre crew joins them
                    // only on unshrunk rolls, one time in three, and FitHullAroundCrew widens the
                    // crew rows to fit.
                    plan.sideCrewX = 2;
                    plan.centreCrew = shrink == 0 && random.Next(3) == 0;
                    plan.crewY = Range(random, FirstCrewRow, bastionLength - 3);
                    plan.centreWeaponDepth = shrink >= 4 ? 2 : Range(random, 2, 3);
                    plan.sideWeaponX = Range(random, 2, bastionHalfWidth);
                    plan.sideWeaponDepth = shrink >= 2 ? 1 : Range(random, 1, 2);
                    if (shrink == 0 && Chance(random, 35))
                    {
                        // The extra pair sits one column inside a side pair further than 2 out, or
                        // one column outside a pair at 2.
                        plan.outerWeaponX = plan.sideWeaponX > 2 ? plan.sideWeaponX - 1 : plan.sideWeaponX + 1;
                        plan.outerWeaponDepth = 1;
                    }
                    // Side thrusters stay inside the half width, at 1..half - 1.
                    plan.sideThrusterX = Range(random, 1, bastionHalfWidth - 1);
                    plan.sideThrusterDepth = shrink >= 4 ? 2 : Range(random, 2, 3);
                    if (shrink == 0 && Chance(random, 30))
                    {
                        plan.centreThrusterDepth = Range(random, 1, 2);
                    }
                    plan.thrusterInset = Range(random, 0, 2);
                    break;
            }
            FitHullAroundCrew(plan);
            return plan;
        }

        /// <summary>
        /// Keeps the core row at least one block wide, clamps the crew row into
        /// range, and widens the rows above, at and below it so the side crew,
        /// plus one block beside them on the crew row, fit inside the hull.
        /// </summary>
        static void FitHullAroundCrew(Plan plan)
        {
            plan.halfWidths[CoreRow] = Math.Max(plan.halfWidths[CoreRow], 1);
            // The clamp needs Length of at least 5 so that crewY + 1 is a valid row. Every plan
            // rolled here has 5 or more rows.
            plan.crewY = Mathf.Clamp(plan.crewY, FirstCrewRow, plan.Length - 2);
            for (int dy = -1; dy <= 1; dy++)
            {
                // Example: sideCrewX 2 needs a half width of 3 on the crew row and 2 on the rows
                // next to it. With no side crew, the crew row needs 1 and its neighbours 0.
                int required = plan.sideCrewX + (dy == 0 ? 1 : 0);
                int row = plan.crewY + dy;
                plan.halfWidths[row] = Math.Max(plan.halfWidths[row], required);
            }
        }

        /// <summary>
        /// Steps run in an order later steps rely on. Core and crew come first so the hull fills
        /// around them, and the hull comes before mounts because stacks grow from column ends.
        /// Mounts come before reactors because reactors are counted from mounted blocks, and extra
        /// crew come before reactors so reactor slots are chosen with all crew in place.
        /// </summary>
        static ShipBlueprint Build(Plan plan, System.Random random)
        {
            var blueprint = new ShipBlueprint();
            PlaceCoreAndCrew(blueprint, plan);
            GrowHull(blueprint, plan);
            int mounted = PlaceThrustersAndWeapons(blueprint, plan, random);
            // Example: 5 mounted blocks need 3 reactors.
            int needed = PowerNeeded(mounted);
            // Add crew enough for the reactors the mounted systems need.
            AddCrewForEnergy(blueprint, plan, needed);
            // Reactors are ranked around half the plan length, and only symmetric plans place them
            // in mirrored pairs.
            PlaceEnergy(blueprint, needed, plan.Length * 0.5f, random, !plan.wildcard);
            // Independent sides can still produce a perfect mirror; add one
            // outrigger block so the name and ship shape always match.
            if (plan.wildcard && IsMirrorSymmetric(blueprint))
            {
                AddOutrigger(blueprint);
            }
            return blueprint;
        }

        /// <summary>
        /// Adds one shell block to the right of the lowest row that reaches the
        /// rightmost column, breaking the mirror.
        /// </summary>
        static void AddOutrigger(ShipBlueprint blueprint)
        {
            blueprint.TryGetBounds(out Vector2Int min, out Vector2Int max);
            // Scans from the lowest row. The first row with a cell in the rightmost column gets
            // the new block one column further right.
            for (int y = min.y; y <= max.y; y++)
            {
                if (blueprint.TypeAt(new Vector2Int(max.x, y)) == VoxelType.Empty)
                {
                    continue;
                }
                blueprint.Set(new Vector2Int(max.x + 1, y), VoxelType.Shell);
                return;
            }
        }

        /// <summary>
        /// The fallback ship for wildcards: the smallest ship with one extra
        /// block on the right, so it is not mirror symmetric.
        /// </summary>
        public static ShipBlueprint SmallestWildcard()
        {
            // The same rows as Smallest, except for one extra character on the third row.
            var blueprint = ShipBlueprint.FromRows("Smallest", new[]
            {
                ".W..",
                "SSS.",
                "SCSS",
                "SSS.",
                "ERE.",
                ".T.."
            });
            blueprint.Recenter();
            return blueprint;
        }

        public static int PowerNeeded(int systems)
        {
            // One reactor per two mounted blocks, rounded up, with negative counts treated as 0.
            // Example: 5 gives 3, 4 gives 2 and 0 gives 0.
            return (Mathf.Max(0, systems) + 1) / 2;
        }

        static void PlaceCoreAndCrew(ShipBlueprint blueprint, Plan plan)
        {
            // crewY is at least 3, so neither crew nor their shell ring can overwrite this cell.
            blueprint.Set(new Vector2Int(0, CoreRow), VoxelType.Core);
            if (plan.centreCrew)
            {
                blueprint.Set(new Vector2Int(0, plan.crewY), VoxelType.Crew);
            }
            // Side crew go at both +sideCrewX and -sideCrewX even on wildcards, so the crew stay
            // mirrored.
            if (plan.sideCrewX > 0)
            {
                blueprint.Set(new Vector2Int(plan.sideCrewX, plan.crewY), VoxelType.Crew);
                blueprint.Set(new Vector2Int(-plan.sideCrewX, plan.crewY), VoxelType.Crew);
            }
            // Surround every crew cell with shell.
            var crewCells = new List<Vector2Int>();
            // Crew are collected first and ringed afterwards, so the blueprint is not changed
            // while Cells is being iterated.
            foreach (var cell in blueprint.Cells)
            {
                if (cell.Value == VoxelType.Crew)
                {
                    crewCells.Add(cell.Key);
                }
            }
            for (int i = 0; i < crewCells.Count; i++)
            {
                for (int n = 0; n < Neighbours.Length; n++)
                {
                    var shellCell = crewCells[i] + Neighbours[n];
                    // Only empty neighbours become shell. When a centre crew and side crew two
                    // apart share a neighbour at x ±1, that cell is set once and no crew is
                    // overwritten.
                    if (blueprint.TypeAt(shellCell) == VoxelType.Empty)
                    {
                        blueprint.Set(shellCell, VoxelType.Shell);
                    }
                }
            }
        }

        static void AddCrewForEnergy(ShipBlueprint blueprint, Plan plan, int energy)
        {
            // The crew RequiredCrew asks for at this reactor count, minus the crew already placed;
            // zero or less adds nothing.
            int deficit = VoxelValidator.RequiredCrew(energy) - blueprint.CountOf(VoxelType.Crew);
            if (deficit <= 0)
            {
                return;
            }
            var slots = new List<Vector2Int>();
            foreach (var cell in blueprint.Cells)
            {
                // Candidates are shell cells whose four neighbours are all shell or crew.
                // Symmetric ships list only x >= 0 and add the left twin with each pick.
                if (cell.Value != VoxelType.Shell || (!plan.wildcard && cell.Key.x < 0) ||
                    !CanHoldCrew(blueprint, cell.Key))
                {
                    continue;
                }
                slots.Add(cell.Key);
            }
            // Crew gather nearest the crew row, then nearest the centre line.
            int crewY = plan.crewY;
            // Sorted by row distance from crewY, then by distance from x 0, with exact ties going
            // to smaller x and then the lower row. On a wildcard, x -1 comes before x 1 at equal
            // distance.
            slots.Sort((a, b) =>
            {
                int byRow = Math.Abs(a.y - crewY).CompareTo(Math.Abs(b.y - crewY));
                if (byRow != 0)
                {
                    return byRow;
                }
                int byCentre = Math.Abs(a.x).CompareTo(Math.Abs(b.x));
                return byCentre == 0 ? (a.x == b.x ? a.y.CompareTo(b.y) : a.x.CompareTo(b.x)) : byCentre;
            });
            for (int i = 0; i < slots.Count && deficit > 0; i++)
            {
                var position = slots[i];
                // Checked again because crew placed earlier, including left twins, change which
                // cells are still shell.
                if (blueprint.TypeAt(position) != VoxelType.Shell || !CanHoldCrew(blueprint, position))
                {
                    continue;
                }
                var twin = new Vector2Int(-position.x, position.y);
                // x 0 has no separate twin, so a centre cell costs one crew. An off-centre pair
                // costs two and is skipped whole if the twin cannot take crew.
                bool mirrored = !plan.wildcard && position.x != 0;
                if (mirrored && (blueprint.TypeAt(twin) != VoxelType.Shell || !CanHoldCrew(blueprint, twin)))
                {
                    continue;
                }
                blueprint.Set(position, VoxelType.Crew);
                deficit--;
                if (mirrored)
                {
                    blueprint.Set(twin, VoxelType.Crew);
                    deficit--;
                }
            }
        }

        /// <summary>
        /// True when all four neighbours are shell or crew, so a new crew cell stays enclosed like
        /// the ringed ones.
        /// </summary>
        static bool CanHoldCrew(ShipBlueprint blueprint, Vector2Int cell)
        {
            for (int n = 0; n < Neighbours.Length; n++)
            {
                var type = blueprint.TypeAt(cell + Neighbours[n]);
                if (type != VoxelType.Shell && type != VoxelType.Crew)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Fills each plan row with shell from the left width to the right width, leaving core and
        /// crew in place. A width of 0 still fills x 0, so every row from 0 to Length - 1 has its
        /// centre cell and the centre column is unbroken.
        /// </summary>
        static void GrowHull(ShipBlueprint blueprint, Plan plan)
        {
            for (int row = 0; row < plan.Length; row++)
            {
                for (int x = -plan.Width(row, -1); x <= plan.Width(row, 1); x++)
                {
                    var cell = new Vector2Int(x, row);
                    if (blueprint.TypeAt(cell) == VoxelType.Empty)
                    {
                        blueprint.Set(cell, VoxelType.Shell);
                    }
                }
            }
        }

        /// <summary>
        /// Returns how many system blocks were mounted.
        /// </summary>
        static int PlaceThrustersAndWeapons(ShipBlueprint blueprint, Plan plan, System.Random random)
        {
            // Only wildcards roll sides independently: a symmetric ship's
            // pairs are placed on both sides alike.
            System.Random lopsided = plan.wildcard ? random : null;
            int mounted = 0;
            // Thrusters go first, centre then side then outer, followed by weapons in the same
            // order. A later pair whose column already holds that type moves inward, so this order
            // decides which mount keeps the outer columns.
            mounted += PlaceStackPair(blueprint, 0, plan.centreThrusterDepth, VoxelType.Thruster, -1, plan.thrusterInset, lopsided);
            mounted += PlaceStackPair(blueprint, plan.sideThrusterX, plan.sideThrusterDepth, VoxelType.Thruster, -1, plan.thrusterInset, lopsided);
            mounted += PlaceStackPair(blueprint, plan.outerThrusterX, plan.outerThrusterDepth, VoxelType.Thruster, -1, plan.thrusterInset, lopsided);
            mounted += PlaceStackPair(blueprint, 0, plan.centreWeaponDepth, VoxelType.Weapon, 1, plan.weaponInset, lopsided);
            mounted += PlaceStackPair(blueprint, plan.sideWeaponX, plan.sideWeaponDepth, VoxelType.Weapon, 1, plan.weaponInset, lopsided);
            mounted += PlaceStackPair(blueprint, plan.outerWeaponX, plan.outerWeaponDepth, VoxelType.Weapon, 1, plan.weaponInset, lopsided);
            return mounted;
        }

        /// <summary>
        /// Returns the number of blocks placed. A depth of 0 adds nothing and draws nothing.
        /// </summary>
        static int PlaceStackPair(ShipBlueprint blueprint, int x, int depth, VoxelType type, int direction,
            int inset, System.Random lopsided)
        {
            if (depth <= 0)
            {
                return 0;
            }
            // Draws, in order: the side, a depth bonus of 0 or 1, whether the second side gets a
            // stack (two times in three), and that stack's column, x or x - 1 but at least 1, at
            // depth - 1 but at least 1. Example: x 2 and depth 2 may give 3 blocks at -2 and 1
            // block at 1.
            if (lopsided != null && x > 0)
            {
                // One full-depth stack, one shallower; which side rolls.
                int sign = lopsided.Next(2) == 0 ? -1 : 1;
                int placed = PlaceSideStack(blueprint, sign * x, depth + lopsided.Next(2), type, direction, inset);
                if (lopsided.Next(3) != 0)
                {
                    int other = Math.Max(1, x - lopsided.Next(2));
                    placed += PlaceSideStack(blueprint, -sign * other, Math.Max(1, depth - 1), type, direction, inset);
                }
                return placed;
            }
            // x moves inward while its column has no cells or already holds this type. Only the
            // positive column is checked, and then both x and -x are filled.
            while (x > 0 && (!TryFindColumnEnd(blueprint, x, direction, out _) || HasStack(blueprint, x, type)))
            {
                x--;
            }
            // When every side column is taken, the pair collapses to a single centre stack, or to
            // nothing if the centre already has one.
            if (x == 0)
            {
                return HasStack(blueprint, 0, type) ? 0 : PlaceStack(blueprint, 0, depth, type, direction, inset);
            }
            return PlaceStack(blueprint, x, depth, type, direction, inset)
                + PlaceStack(blueprint, -x, depth, type, direction, inset);
        }

        /// <summary>
        /// One side stack growing outwards from its hull end - or the centre
        /// column when the side has no column left to grow from.
        /// </summary>
        static int PlaceSideStack(ShipBlueprint blueprint, int x, int depth, VoxelType type, int direction, int inset)
        {
            // The same inward walk as the symmetric path, but on one side only, so the two sides
            // of a wildcard pair may end up in different columns.
            int sign = x < 0 ? -1 : 1;
            int magnitude = Math.Abs(x);
            while (magnitude > 0 && (!TryFindColumnEnd(blueprint, sign * magnitude, direction, out _)
                || HasStack(blueprint, sign * magnitude, type)))
            {
                magnitude--;
            }
            if (magnitude == 0)
            {
                return HasStack(blueprint, 0, type) ? 0 : PlaceStack(blueprint, 0, depth, type, direction, inset);
            }
            return PlaceStack(blueprint, sign * magnitude, depth, type, direction, inset);
        }

        /// <summary>
        /// Scans every cell; a block of this type anywhere in the column counts.
        /// </summary>
        static bool HasStack(ShipBlueprint blueprint, int x, VoxelType type)
        {
            foreach (var cell in blueprint.Cells)
            {
                if (cell.Key.x == x && cell.Value == type)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A mount shifted inwards by up to <paramref name="inset"/> blocks, off
        /// the last hull block of its column. The shift stops at any cell that
        /// is not shell or touches crew, then the rest of the column grows from
        /// there. A column with no hull in it returns 0, mounting nothing.
        /// </summary>
        static int PlaceStack(ShipBlueprint blueprint, int x, int depth, VoxelType type, int direction, int inset)
        {
            if (!TryFindColumnEnd(blueprint, x, direction, out int end))
            {
                return 0;
            }
            // Example: thrusters (direction -1) with the column's lowest cell at row 0, inset 1
            // and depth 3. The shell at row 0 becomes a thruster, then rows -1 and -2 are added,
            // three blocks in all.
            int shifted = 0;
            int row = end;
            // Shifting also stops at depth, so an inset never converts more cells than the stack
            // has.
            while (shifted < inset && shifted < depth)
            {
                var cell = new Vector2Int(x, row);
                if (blueprint.TypeAt(cell) != VoxelType.Shell || SealsCrew(blueprint, cell))
                {
                    break;
                }
                blueprint.Set(cell, type);
                shifted++;
                row -= direction;
            }
            // Shifted cells count toward depth, so new cells beyond the end only make up the rest.
            // Once the column exists, the return value is always depth.
            for (int i = 1; i <= depth - shifted; i++)
            {
                blueprint.Set(new Vector2Int(x, end + direction * i), type);
            }
            return depth;
        }

        /// <summary>
        /// Finds the highest y in column x for a positive direction and the lowest otherwise. When
        /// the column is empty, end stays 0 and the result is false.
        /// </summary>
        static bool TryFindColumnEnd(ShipBlueprint blueprint, int x, int direction, out int end)
        {
            bool found = false;
            end = 0;
            foreach (var cell in blueprint.Cells)
            {
                if (cell.Key.x != x)
                {
                    continue;
                }
                if (!found || (direction > 0 ? cell.Key.y > end : cell.Key.y < end))
                {
                    end = cell.Key.y;
                }
                found = true;
            }
            return found;
        }

        /// <summary>
        /// True when any edge neighbour is crew. Such shell stays part of the crew's enclosure
        /// instead of becoming a mount or reactor.
        /// </summary>
        static bool SealsCrew(ShipBlueprint blueprint, Vector2Int cell)
        {
            for (int n = 0; n < Neighbours.Length; n++)
            {
                if (blueprint.TypeAt(cell + Neighbours[n]) == VoxelType.Crew)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when no edge neighbour is empty.
        /// </summary>
        static bool IsInterior(ShipBlueprint blueprint, Vector2Int cell)
        {
            for (int n = 0; n < Neighbours.Length; n++)
            {
                if (blueprint.TypeAt(cell + Neighbours[n]) == VoxelType.Empty)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Turns <paramref name="needed"/> shell blocks into reactors, preferring
        /// slots that do not touch crew. Mirrored ships place reactors in pairs.
        /// </summary>
        static void PlaceEnergy(
            ShipBlueprint blueprint,
            int needed,
            float middleRow,
            System.Random random,
            bool mirrored
        )
        {
            var slots = new List<EnergySlot>();
            foreach (var cell in blueprint.Cells)
            {
                // Symmetric ships list only x >= 0, and each pick there places its mirror as well.
                if (cell.Value != VoxelType.Shell || (mirrored && cell.Key.x < 0))
                {
                    continue;
                }
                if (SealsCrew(blueprint, cell.Key))
                {
                    continue;
                }
                // Rank: interior cells first, then rows nearest the middle,
                // then columns nearest the centre line, with a little jitter.
                float score = (IsInterior(blueprint, cell.Key) ? 0f : 100f)
                    + Mathf.Abs(cell.Key.y - middleRow)
                    + Mathf.Abs(cell.Key.x) * 0.5f
                    + (float)random.NextDouble() * 0.5f;
                // Example: an interior cell at (1, 4) on a 10-row plan scores 1 + 0.5 plus under
                // 0.5 of jitter, while every edge cell starts at 100, so on hulls of these sizes
                // edge cells come after interior ones.
                slots.Add(new EnergySlot { cell = cell.Key, score = score });
            }
            slots.Sort((a, b) =>
            {
                int byScore = a.score.CompareTo(b.score);
                // Equal scores break by x, then y, so the order is fixed for a given Random.
                return byScore == 0 ? (a.cell.x == b.cell.x ? a.cell.y.CompareTo(b.cell.y) : a.cell.x.CompareTo(b.cell.x)) : byScore;
            });
            int remaining = needed;
            // Ends when slots run out, even if fewer reactors than needed were placed; the ship is
            // then validated as it is.
            while (remaining > 0 && slots.Count > 0)
            {
                int pick = 0;
                // With one reactor left on a symmetric ship, the first centre-line slot is
                // preferred, since an off-centre pick places two.
                if (remaining == 1 && mirrored)
                {
                    // Odd remainder on a mirrored ship: prefer a centre-line slot.
                    int midline = slots.FindIndex(s => s.cell.x == 0);
                    if (midline >= 0)
                    {
                        pick = midline;
                    }
                }
                var position = slots[pick].cell;
                slots.RemoveAt(pick);
                blueprint.Set(position, VoxelType.Energy);
                remaining--;
                // An off-centre pick also sets its mirrored cell and counts it. That cell is never
                // in slots, which hold only x >= 0 here.
                if (position.x != 0 && mirrored)
                {
                    blueprint.Set(new Vector2Int(-position.x, position.y), VoxelType.Energy);
                    remaining--;
                }
            }
        }
    }
}
