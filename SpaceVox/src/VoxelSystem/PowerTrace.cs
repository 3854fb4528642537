using System.Collections.Generic;
using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    /// <summary>
    /// One wire from an energy cell to the system it feeds, stored as the
    /// corners it travels between.
    /// </summary>
    public class PowerTrace
    {
        public PowerLink link;

        /// <summary>
        /// Ordered corners from the energy cell to the demanding cell.
        /// </summary>
        public readonly List<Vector3Int> corners = new List<Vector3Int>();

        /// <summary>
        /// True when the wire was routed through the hull's cells; the straight
        /// fallback sets it to false.
        /// </summary>
        public bool insideHull = true;

        /// <summary>
        /// Number of segments = corners - 1. A straight wire has 1 segment, a wire
        /// with one bend has 2.
        /// </summary>
        public int SegmentCount => Mathf.Max(0, corners.Count - 1);

        /// <summary>
        /// True when every segment runs along a single grid axis rather than
        /// cutting diagonally across cells.
        /// </summary>
        public bool IsOrthogonal
        {
            get
            {
                for (int i = 0; i + 1 < corners.Count; i++)
                {
                    Vector3Int delta = corners[i + 1] - corners[i];
                    // Wires lie in one plane, so z is never checked.
                    bool horizontal = delta.y == 0 && delta.x != 0;
                    bool vertical = delta.x == 0 && delta.y != 0;
                    if (!horizontal && !vertical) return false;
                }
                return true;
            }
        }

        /// <summary>Number of turns = corners - 2, clamped at 0 for a straight wire.</summary>
        public int BendCount => Mathf.Max(0, corners.Count - 2);
    }
}
