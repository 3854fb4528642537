using System.Collections.Generic;
using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    /// <summary>
    /// Finds voxels that have been cut off from the living crew. Returns groups instead of
    /// mutating the grid so callers can decide whether to delete, detach, or preview damage.
    /// </summary>
    public class VoxelConnectivity
    {
        /// <summary>
        /// Fields reused across calls, so one instance must not run two searches at once.
        /// </summary>
        private readonly HashSet<Vector3Int> visited = new HashSet<Vector3Int>();
        private readonly Queue<Vector3Int> frontier = new Queue<Vector3Int>();
        private readonly Stack<List<Vector3Int>> spareLists = new Stack<List<Vector3Int>>();

        /// <summary>Fills <paramref name="islands"/> with every group disconnected from the living crew.</summary>
        public int FindSevered(VoxelGrid grid, List<List<Vector3Int>> islands)
        {
            // Hand last call's lists back for use again.
            for (int i = 0; i < islands.Count; i++)
            {
                islands[i].Clear();
                spareLists.Push(islands[i]);
            }
            islands.Clear();

            // With no crew there is no anchor, and the result is zero islands rather than the
            // whole grid as one severed island.
            if (grid.LivingCrewCount == 0)
            {
                return 0;
            }

            visited.Clear();
            frontier.Clear();

            // Both crew roles anchor the ship.
            foreach (var c in grid.CellsOfType(VoxelType.Crew))
            {
                if (visited.Add(c)) { frontier.Enqueue(c); }
            }
            foreach (var c in grid.CellsOfType(VoxelType.SlaveCrew))
            {
                if (visited.Add(c)) { frontier.Enqueue(c); }
            }

            // First pass floods from every crew cell at once without collecting, only marking what
            // stays attached.
            Flood(grid, null);

            // Every cell reached means nothing is severed, and the per-type scan is skipped.
            if (visited.Count == grid.Count)
            {
                return 0;
            }

            foreach (var type in VoxelMesher.SolidTypes)
            {
                foreach (var c in grid.CellsOfType(type))
                {
                    // Cells already seen, attached or in an earlier island, start no new island.
                    if (!visited.Add(c)) { continue; }

                    List<Vector3Int> island = spareLists.Count > 0 ? spareLists.Pop() : new List<Vector3Int>();
                    island.Add(c);
                    frontier.Enqueue(c);
                    // The island's seed is added here because Flood only collects the neighbours
                    // it enqueues.
                    Flood(grid, island);
                    islands.Add(island);
                }
            }

            return islands.Count;
        }

        private void Flood(VoxelGrid grid, List<Vector3Int> collect)
        {
            var dirs = VoxelDirections.All;
            while (frontier.Count > 0)
            {
                var c = frontier.Dequeue();
                for (int i = 0; i < dirs.Length; i++)
                {
                    // Out-of-bounds neighbours read as Empty through TypeAt, so the flood stays
                    // inside the grid.
                    var n = c + dirs[i];
                    if (grid.TypeAt(n) == VoxelType.Empty) { continue; }
                    if (!visited.Add(n)) { continue; }
                    frontier.Enqueue(n);
                    collect?.Add(n);
                }
            }
        }
    }
}
