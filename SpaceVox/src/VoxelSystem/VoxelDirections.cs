using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    /// <summary>
    /// The six face directions of a cell and the ship's nose, in cell space.
    /// </summary>
    public static class VoxelDirections
    {
        /// <summary>In <see cref="FaceMask"/> bit order, so index i is bit 1 &lt;&lt; i.</summary>
        public static readonly Vector3Int[] All =
        {
            Vector3Int.right, Vector3Int.left,
            Vector3Int.up, Vector3Int.down,
            Vector3Int.forward, Vector3Int.back,
        };

        /// <summary>The ship's nose: weapons grow and fire toward +y, as ShipVoxelBody.LocalForward.</summary>
        public static readonly Vector3Int Forward = Vector3Int.up;

        /// <summary>True for a single unit step along one axis; zero is not a direction.</summary>
        public static bool IsAxisAligned(Vector3Int direction)
            => Mathf.Abs(direction.x) + Mathf.Abs(direction.y) + Mathf.Abs(direction.z) == 1;

        /// <summary>The face bit of a unit direction; None for anything else.</summary>
        public static FaceMask ToMask(Vector3Int direction)
        {
            for (int i = 0; i < All.Length; i++)
            {
                if (All[i] == direction) { return (FaceMask)(1 << i); }
            }
            return FaceMask.None;
        }
    }
}
