using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    /// <summary>
    /// Turns voxel composition into rigidbody mass, centre of mass and inertia.
    /// The inertia tensor is summed per voxel by parallel axis about the grid's centre of
    /// mass, so asymmetric layouts get matching rotational behaviour.
    /// </summary>
    public static class VoxelMass
    {
        public static void Apply(Rigidbody body, VoxelGrid grid, float voxelSize)
        {
            float totalMass = grid.TotalMass();
            // A massless grid gets a small positive mass and keeps its old centre and inertia.
            if (totalMass <= 0f)
            {
                body.mass = 0.01f;
                return;
            }

            // Centre of mass in the body's local space.
            Vector3 origin = VoxelMesher.CellToLocal(grid, Vector3Int.zero, voxelSize);
            Vector3 centerMass = origin + grid.CenterOfMassCells() * voxelSize;

            // Each voxel's own inertia as a solid cube, per unit mass.
            float cell = voxelSize * voxelSize / 6f;
            float ixx = 0f, iyy = 0f, izz = 0f;
            foreach (VoxelType type in VoxelMesher.SolidTypes)
            {
                float mass = grid.GetTypeDef(type).mass;
                if (mass <= 0f) { continue; }

                foreach (Vector3Int c in grid.CellsOfType(type))
                {
                    // Parallel axis: each voxel adds m*d*d for its distance from the shared centre
                    // of mass.
                    Vector3 p = VoxelMesher.CellToLocal(grid, c, voxelSize) - centerMass;

                    ixx += mass * (p.y * p.y + p.z * p.z + cell);
                    iyy += mass * (p.x * p.x + p.z * p.z + cell);
                    izz += mass * (p.x * p.x + p.y * p.y + cell);
                }
            }

            body.mass = totalMass;
            body.centerOfMass = centerMass;

            // Floored above zero so the tensor is never degenerate.
            body.inertiaTensor = new Vector3(
                Mathf.Max(ixx, 1e-4f),
                Mathf.Max(iyy, 1e-4f),
                Mathf.Max(izz, 1e-4f));
            // Off-diagonal terms are dropped and the axes are taken as the body's local axes.
            body.inertiaTensorRotation = Quaternion.identity;
        }
    }
}
