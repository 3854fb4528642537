/*
 * Links energy cells to active systems by greedy nearest matching. Assign gathers the Energy cells
 * and one system per cell of each exposed thruster or weapon stack, and sorts both by coordinate.
 * It then pairs every energy cell with every system, sorts the pairs by squared distance, and
 * takes each pair whose system is still unfed and whose energy cell has spare capacity. The lists
 * are instance fields reused across calls and cleared at the start of each one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    /// <summary>
    /// Links every active system to the nearest energy cell that still has
    /// capacity. Each energy cell feeds at most
    /// <see cref="PowerBudget.SystemsPerEnergy"/> systems; systems left over
    /// stay unfed.
    /// </summary>
    public class PowerRouter
    {
        /// <summary>
        /// Sorting by x, then y, then z fixes the list indices, so the tie-breaks in ByDistance do
        /// not depend on the order CellsOfType returns cells in.
        /// </summary>
        static readonly System.Comparison<Vector3Int> ByCell = (a, b) =>
        {
            if (a.x != b.x) return a.x.CompareTo(b.x);
            if (a.y != b.y) return a.y.CompareTo(b.y);
            return a.z.CompareTo(b.z);
        };

        /// <summary>
        /// Equal distances fall back to the lower energy index, then the lower system index, so a
        /// tie always gives the same link.
        /// </summary>
        static readonly System.Comparison<Candidate> ByDistance = (a, b) =>
        {
            if (a.sqrDistance != b.sqrDistance) return a.sqrDistance.CompareTo(b.sqrDistance);
            if (a.energy != b.energy) return a.energy.CompareTo(b.energy);
            return a.system.CompareTo(b.system);
        };

        readonly List<Vector3Int> energies = new List<Vector3Int>();
        readonly List<Vector3Int> systems = new List<Vector3Int>();
        readonly List<Candidate> candidates = new List<Candidate>();
        readonly List<int> energyLoad = new List<int>();
        readonly List<bool> systemFed = new List<bool>();

        public int SystemCount => systems.Count;

        public void Assign(VoxelGrid grid, List<PowerLink> results)
        {
            results.Clear();
            energies.Clear();
            systems.Clear();
            candidates.Clear();
            energyLoad.Clear();
            systemFed.Clear();
            // The lists are cleared before this early return, so SystemCount reads 0 when there is
            // no grid or no Core.
            if (grid == null || !PowerBudget.HasCore(grid)) return;

            foreach (var cell in grid.CellsOfType(VoxelType.Energy)) energies.Add(cell);
            energies.Sort(ByCell);

            // Every cell of an exposed thruster or weapon stack is one system.
            var thrusters = grid.ThrusterStacks;
            for (int i = 0; i < thrusters.Count; i++)
            {
                if (!thrusters[i].exposed) continue;
                for (int depth = 0; depth < thrusters[i].depth; depth++)
                    systems.Add(thrusters[i].rootCell + thrusters[i].axis * depth);
            }
            var weapons = grid.WeaponStacks;
            for (int i = 0; i < weapons.Count; i++)
            {
                if (!weapons[i].exposed) continue;
                for (int depth = 0; depth < weapons[i].depth; depth++)
                    systems.Add(weapons[i].rearCell + VoxelDirections.Forward * depth);
            }
            systems.Sort(ByCell);

            // Builds energies × systems pairs: for example, 3 energy cells and 4 systems give 12
            // candidates.
            for (int e = 0; e < energies.Count; e++)
            {
                energyLoad.Add(0);
                for (int s = 0; s < systems.Count; s++)
                    candidates.Add(new Candidate
                    {
                        energy = e,
                        system = s,
                        sqrDistance = (systems[s] - energies[e]).sqrMagnitude,
                    });
            }
            for (int i = 0; i < systems.Count; i++) systemFed.Add(false);

            candidates.Sort(ByDistance);
            for (int c = 0; c < candidates.Count; c++)
            {
                Candidate candidate = candidates[c];
                if (systemFed[candidate.system]) continue;
                // A full energy cell skips the pair, and the system may then match a farther cell.
                // With 2 energy cells and 5 systems, 4 are fed and 1 stays unfed.
                if (energyLoad[candidate.energy] >= PowerBudget.SystemsPerEnergy) continue;

                systemFed[candidate.system] = true;
                energyLoad[candidate.energy]++;
                results.Add(new PowerLink
                {
                    energyCell = energies[candidate.energy],
                    systemCell = systems[candidate.system],
                });
            }
        }

        struct Candidate
        {
            public int energy;
            public int system;
            /// <summary>
            /// The squared length stays an exact integer: an offset of (3,4,0) gives 25.
            /// </summary>
            public int sqrDistance;
        }
    }
}
