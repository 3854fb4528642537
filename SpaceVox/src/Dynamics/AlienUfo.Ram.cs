using SpaceVox.VoxelSystem;
using UnityEngine;

namespace SpaceVox.Dynamics
{
    public partial class AlienUfo
    {
        /// <summary>
        /// A ship whose hull reaches the saucer is destroyed by it, and the saucer goes down
        /// with it, without a shove. True when a ram ended this step.
        /// </summary>
        private bool CheckRam()
        {
            if (ships == null)
            {
                return false;
            }

            var centre = new Vector3(position.x, position.y, 0f);
            for (int i = 0; i < ships.Count; i++)
            {
                ShipVoxelBody ship = ships[i];
                if (!IsInPlay(ship) || !HullTouches(ship, centre))
                {
                    continue;
                }

                ship.Kill();
                Rams++;
                OnRammed?.Invoke(ship);
                Die(false);
                return true;
            }
            return false;
        }

        /// <summary>Whether any of the ship's cells lies within the saucer's hit radius.</summary>
        private bool HullTouches(ShipVoxelBody ship, Vector3 centre)
        {
            float voxel = ship.VoxelSize;
            float reach = hitRadius + voxel * 0.5f;
            ship.WorldToCell(centre, out Vector3Int middle);
            int cells = Mathf.CeilToInt(reach / voxel);
            for (int dx = -cells; dx <= cells; dx++)
            {
                for (int dy = -cells; dy <= cells; dy++)
                {
                    var cell = new Vector3Int(middle.x + dx, middle.y + dy, 0);
                    if (ship.Grid.TypeAt(cell) == VoxelType.Empty)
                    {
                        continue;
                    }
                    if (((Vector2)(ship.CellToWorld(cell) - centre)).sqrMagnitude <= reach * reach)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
