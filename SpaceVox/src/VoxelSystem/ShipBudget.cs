using System;
using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    /// <summary>
    /// The authoring sandbox: a fixed cost per voxel type and the global limits.
    /// </summary>
    [Serializable]
    public class ShipBudget
    {
        /// <summary>
        /// Edits that would push the total cost above this are refused. See ShipAssembly.Place.
        /// </summary>
        public int credits = 1000;
        public int maxVoxels = 150;
        // Odd, so the grid has a true centre stripe (see ShipAssembly.GridSpan).
        public int maxSpan = 21;
        // The core is free: all credits go to armour, weapons, crew, energy and thrusters.
        public int coreCost;
        public int crewCost = 80;
        public int energyCost = 50;
        public int weaponCost = 40;
        public int thrusterCost = 30;
        public int shellCost = 5;

        /// <summary>
        /// A fresh instance is returned on every call, so changing one caller's default never
        /// changes anyone else's.
        /// </summary>
        public static ShipBudget Default
        {
            get
            {
                return new ShipBudget();
            }
        }

        public ShipBudget Copy()
        {
            // This is a shallow copy. All fields are ints, so the copy is fully independent.
            return (ShipBudget)MemberwiseClone();
        }

        public int CostOf(VoxelType type)
        {
            switch (type)
            {
                case VoxelType.Core:
                {
                    return coreCost;
                }

                case VoxelType.Crew:
                {
                    return crewCost;
                }

                case VoxelType.Energy:
                {
                    return energyCost;
                }

                case VoxelType.Weapon:
                {
                    return weaponCost;
                }

                case VoxelType.Thruster:
                {
                    return thrusterCost;
                }

                case VoxelType.Shell:
                {
                    return shellCost;
                }

                default:
                {
                    // Empty and any unlisted type cost nothing.
                    return 0;
                }
            }
        }

        /// <summary>
        /// Sums the blueprint's cells at this budget's prices. Since the core is free, a blueprint
        /// with only a core costs 0.
        /// </summary>
        public int CostOf(ShipBlueprint blueprint)
        {
            int total = 0;
            foreach (System.Collections.Generic.KeyValuePair<Vector2Int, VoxelType> kv in blueprint.Cells)
            {
                total += CostOf(kv.Value);
            }
            return total;
        }
    }
}
