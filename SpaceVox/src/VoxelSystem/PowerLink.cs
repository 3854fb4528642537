/*
 * Pairs an energy cell with a system cell by grid coordinates.
 */
using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    public struct PowerLink
    {
        public Vector3Int energyCell;
        public Vector3Int systemCell;
    }
}
