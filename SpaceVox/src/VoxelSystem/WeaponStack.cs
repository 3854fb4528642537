/*
 * Describes a weapon stack by depth, end cells and exposed flag.
 */
using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    public struct WeaponStack
    {
        public int depth;
        public Vector3Int rearCell;
        public Vector3Int frontCell;
        public bool exposed;
    }
}
