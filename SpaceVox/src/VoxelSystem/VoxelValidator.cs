using System.Collections.Generic;
using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    /// <summary>
    /// Rules and derived systems read straight off a grid: crew, core, and the thruster and
    /// weapon stacks. Plain C#, like the grid itself.
    /// </summary>
    public static class VoxelValidator
    {
        /// <summary>The four sides in the ship's plane; a wire or a seal never counts ±z.</summary>
        static readonly Vector3Int[] InPlane =
        {
            Vector3Int.right, Vector3Int.left, Vector3Int.up, Vector3Int.down,
        };

        /// <summary>
        /// Cells are walked in position order, so the stack lists come out the same for the same
        /// grid however its cells were added.
        /// </summary>
        static readonly System.Comparison<Vector3Int> ByCell = (a, b) =>
        {
            if (a.x != b.x) return a.x.CompareTo(b.x);
            if (a.y != b.y) return a.y.CompareTo(b.y);
            return a.z.CompareTo(b.z);
        };

        /// <summary>1 Crew for every 2 Energy, rounded up, as reactors are per two systems.</summary>
        public static int RequiredCrew(int energy) => (Mathf.Max(0, energy) + 1) / 2;

        public static int CoreCount(VoxelGrid grid) => grid.CellsOfType(VoxelType.Core).Count;

        /// <summary>A working ship has exactly one Core.</summary>
        public static bool HasRequiredCore(VoxelGrid grid) => CoreCount(grid) == 1;

        /// <summary>
        /// True when every Crew cell is sealed by Shell or Crew on its four in-plane sides. The
        /// cells that are not are added to <paramref name="exposed"/> when it is given.
        /// </summary>
        public static bool ValidateCrew(VoxelGrid grid, List<Vector3Int> exposed)
        {
            bool sealedAll = true;
            foreach (var cell in grid.CellsOfType(VoxelType.Crew))
            {
                for (int i = 0; i < InPlane.Length; i++)
                {
                    VoxelType side = grid.TypeAt(cell + InPlane[i]);
                    if (side == VoxelType.Shell || side == VoxelType.Crew) { continue; }
                    sealedAll = false;
                    exposed?.Add(cell);
                    break;
                }
            }
            return sealedAll;
        }

        /// <summary>True when the ship has a Core and every Core is covered on all four in-plane sides.</summary>
        public static bool IsCoreProtected(VoxelGrid grid)
        {
            var cores = grid.CellsOfType(VoxelType.Core);
            if (cores.Count == 0) { return false; }
            foreach (var cell in cores)
            {
                for (int i = 0; i < InPlane.Length; i++)
                {
                    if (grid.TypeAt(cell + InPlane[i]) == VoxelType.Empty) { return false; }
                }
            }
            return true;
        }

        /// <summary>
        /// Every straight run of thrusters sharing a facing, from the innermost cell (root) out
        /// along the facing. Each cell past the first adds <paramref name="stackBonus"/> to the
        /// run's multiplier; the run pushes the ship against its facing.
        /// </summary>
        public static void FindThrusterStacks(VoxelGrid grid, List<ThrusterStack> results, float stackBonus)
        {
            float cellThrust = grid.GetTypeDef(VoxelType.Thruster).thrust;
            foreach (var root in SortedCells(grid, VoxelType.Thruster))
            {
                Vector3Int axis = grid.At(root).facing;
                // Only the innermost cell of a run starts it.
                if (IsThrusterFacing(grid, root - axis, axis)) { continue; }

                int depth = 1;
                Vector3Int outermost = root;
                while (IsThrusterFacing(grid, outermost + axis, axis))
                {
                    outermost += axis;
                    depth++;
                }
                var stack = new ThrusterStack
                {
                    axis = axis,
                    depth = depth,
                    rootCell = root,
                    outermostCell = outermost,
                    // A nozzle with a block behind it has nowhere to vent.
                    exposed = grid.TypeAt(outermost + axis) == VoxelType.Empty,
                    baseThrust = cellThrust * depth,
                    multiplier = 1f + stackBonus * (depth - 1),
                };
                stack.thrustVector = -(Vector3)axis * stack.TotalThrust;
                results.Add(stack);
            }
        }

        /// <summary>
        /// Every straight run of weapon cells along <paramref name="forward"/>, from its rear cell
        /// to its front cell; exposed when nothing stands in front of it.
        /// </summary>
        public static void FindWeaponStacks(VoxelGrid grid, Vector3Int forward, List<WeaponStack> results)
        {
            foreach (var rear in SortedCells(grid, VoxelType.Weapon))
            {
                if (grid.TypeAt(rear - forward) == VoxelType.Weapon) { continue; }

                int depth = 1;
                Vector3Int front = rear;
                while (grid.TypeAt(front + forward) == VoxelType.Weapon)
                {
                    front += forward;
                    depth++;
                }
                results.Add(new WeaponStack
                {
                    depth = depth,
                    rearCell = rear,
                    frontCell = front,
                    exposed = grid.TypeAt(front + forward) == VoxelType.Empty,
                });
            }
        }

        static bool IsThrusterFacing(VoxelGrid grid, Vector3Int cell, Vector3Int axis)
            => grid.TypeAt(cell) == VoxelType.Thruster && grid.At(cell).facing == axis;

        static List<Vector3Int> SortedCells(VoxelGrid grid, VoxelType type)
        {
            var cells = new List<Vector3Int>(grid.CellsOfType(type));
            cells.Sort(ByCell);
            return cells;
        }
    }
}
