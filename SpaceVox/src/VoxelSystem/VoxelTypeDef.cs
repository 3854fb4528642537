/*
 * Serializable stats for one voxel type: health, mass, thrust, energy capacity and material.
 */
using System;
using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    [Serializable]
    public struct VoxelTypeDef
    {
        public VoxelType type;
        public float maxHealth;
        public float mass;
        public float thrust;
        public float energyCapacity;
        public Material material;
    }
}
