/*
 * Builds a ship's voxel body when the object starts, from an assigned blueprint or else a fixed
 * sample grid, then sets the body's starting velocity. The sample grid is also a static helper
 * that callers can use on their own.
 */
using SpaceVox.VoxelSystem;
using UnityEngine;

namespace SpaceVox.Core
{
    [RequireComponent(typeof(ShipVoxelBody))]
    public class TestShipBuilder : MonoBehaviour
    {
        [SerializeField] private Vector3 initialVelocity;

        public Vector3 InitialVelocity { get => initialVelocity; set => initialVelocity = value; }

        /// <summary>
        /// A small hand-built ship: a 5x5 block of hull fitted with modules, and a pair of aft thrusters
        /// with backward-facing exhausts.
        /// </summary>
        public static VoxelGrid CreateSampleGrid(int extraWidth = 0)
        {
            // By default the grid is 7 wide, so the hull at x 1..5 leaves an empty column on each
            // side; a negative extraWidth counts as 0.
            var grid = new VoxelGrid(new Vector3Int(7 + Mathf.Max(0, extraWidth), 6, 1));

            for (int x = 1; x <= 5; x++)
                for (int y = 0; y <= 4; y++)
                    grid.Set(new Vector3Int(x, y, 0), VoxelType.Shell);

            // Modules overwrite cells of the hull block, so the 5x5 outline stays whole.
            grid.Set(new Vector3Int(3, 2, 0), VoxelType.Core);
            grid.Set(new Vector3Int(2, 3, 0), VoxelType.Crew);
            grid.Set(new Vector3Int(4, 3, 0), VoxelType.Crew);
            grid.Set(new Vector3Int(3, 4, 0), VoxelType.Weapon);
            grid.Set(new Vector3Int(3, 0, 0), VoxelType.Energy);

            // Two thruster columns at the rear, exhausting downwards.
            foreach (int x in new[] { 2, 4 })
            {
                grid.Set(new Vector3Int(x, 1, 0), VoxelType.Thruster, Vector3Int.down);
                grid.Set(new Vector3Int(x, 0, 0), VoxelType.Thruster, Vector3Int.down);
            }
            return grid;
        }

        public ShipBlueprint Blueprint { get; set; }

        private void Start()
        {
            var body = GetComponent<ShipVoxelBody>();
            // The blueprint only takes effect if it is assigned before Start runs.
            body.Build(Blueprint != null ? Blueprint.ToGrid() : CreateSampleGrid());
            body.Body.linearVelocity = initialVelocity;
        }
    }
}
