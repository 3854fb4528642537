using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    /// <summary>
    /// Energy as a budget of active systems.
    ///
    /// Each Energy voxel keeps <see cref="SystemsPerEnergy"/> exposed thruster
    /// or weapon systems running. When more systems are active than that, the
    /// ratio drops below one. A ship without a Core has no power at all.
    /// </summary>
    public static class PowerBudget
    {
        /// <summary>Active systems one Energy voxel can keep running.</summary>
        public const int SystemsPerEnergy = 2;

        /// <summary>Number of systems that many energy cells can run.</summary>
        public static int Capacity(int energyCount)
            => Mathf.Max(0, energyCount) * SystemsPerEnergy;

        /// <summary>Fraction of the demand met, for that many energy cells.</summary>
        public static float Ratio(int energyCount, int activeSystems)
        {
            // No demand means full power, even with zero Energy.
            if (activeSystems <= 0) return 1f;
            // Example: 3 Energy run 6 systems; with 8 active the ratio is 6 / 8 = 0.75. Surplus is
            // clamped to 1.
            return Mathf.Clamp01(energyCount * (float)SystemsPerEnergy / activeSystems);
        }

        /// <summary>
        /// A ship without a Core gets 0 whatever its Energy.
        /// </summary>
        public static float Ratio(int energyCount, int activeSystems, bool hasCore)
            => hasCore ? Ratio(energyCount, activeSystems) : 0f;

        public static bool HasCore(VoxelGrid grid)
            => grid.CellsOfType(VoxelType.Core).Count > 0;

        public static int EnergyCount(VoxelGrid grid)
            => grid.CellsOfType(VoxelType.Energy).Count;

        public static int ThrusterSystems(VoxelGrid grid)
        {
            int systems = 0;
            var stacks = grid.ThrusterStacks;
            for (int i = 0; i < stacks.Count; i++)
                if (stacks[i].exposed) systems += stacks[i].depth;
            return systems;
        }

        public static int WeaponSystems(VoxelGrid grid)
        {
            int systems = 0;
            var stacks = grid.WeaponStacks;
            for (int i = 0; i < stacks.Count; i++)
                if (stacks[i].exposed) systems += stacks[i].depth;
            return systems;
        }

        public static int ActiveSystems(VoxelGrid grid, bool thrusting, bool firing)
            => (thrusting ? ThrusterSystems(grid) : 0)
             + (firing ? WeaponSystems(grid) : 0);

        public static float Ratio(VoxelGrid grid, bool thrusting, bool firing)
            => Ratio(EnergyCount(grid), ActiveSystems(grid, thrusting, firing), HasCore(grid));
    }
}
