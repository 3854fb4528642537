using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    public partial class VoxelGrid
    {
        public bool InBounds(Vector3Int c)
            => c.x >= 0 && c.y >= 0 && c.z >= 0 && c.x < size.x && c.y < size.y && c.z < size.z;

        /// <summary>
        /// A larger copy: every cell moves by <paramref name="padLow"/>, keeping its type, health
        /// and facing; type defs and the stack bonus carry over.
        /// </summary>
        public VoxelGrid Expanded(Vector3Int padLow, Vector3Int padHigh)
        {
            var copy = new VoxelGrid(size + padLow + padHigh);
            copy.SetTypeDefs(defs);
            copy.stackBonus = stackBonus;
            foreach (var pair in byType)
            {
                foreach (var c in pair.Value)
                {
                    Voxel v = cells[c.x, c.y, c.z];
                    Vector3Int moved = c + padLow;
                    copy.Set(moved, v.type, v.facing);
                    copy.At(moved).health = v.health;
                }
            }
            return copy;
        }
    }
}
