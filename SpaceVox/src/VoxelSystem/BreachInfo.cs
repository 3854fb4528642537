/*
 * One breach: grid cell, local-space normal, world position and voxel type.
 */
using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    public struct BreachInfo
    {
        public Vector3Int cell;
        public Vector3 localNormal;
        public Vector3 worldPosition;
        public VoxelType type;
    }
}
