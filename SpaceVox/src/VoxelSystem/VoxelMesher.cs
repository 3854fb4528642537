using System.Collections.Generic;
using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    /// <summary>
    /// Builds one combined mesh per grid out of the voxel faces that are exposed to empty
    /// space, with one submesh per solid type. Faces between two solid voxels are skipped.
    /// </summary>
    public class VoxelMesher
    {
        /// <summary>Material slots, one per renderable type, in the order the prefab material array must list them.</summary>
        public static readonly VoxelType[] SolidTypes =
        {
            VoxelType.Shell,
            VoxelType.Crew,
            VoxelType.Energy,
            VoxelType.Weapon,
            VoxelType.Thruster,
            VoxelType.Core,
            VoxelType.SlaveCrew,
        };

        private readonly List<Vector3> verts = new List<Vector3>();
        private readonly List<Vector3> normals = new List<Vector3>();
        /// <summary>
        /// One triangle list per entry of SolidTypes, so submesh i draws type i.
        /// </summary>
        private readonly List<int>[] tris = new List<int>[SolidTypes.Length];

        public VoxelMesher()
        {
            for (int i = 0; i < tris.Length; i++) { tris[i] = new List<int>(); }
        }

        /// <summary>Local-space centre of a grid cell: the grid sits symmetric about its own origin.</summary>
        public static Vector3 CellToLocal(VoxelGrid grid, Vector3Int cell, float voxelSize)
        {
            // A size of 3 puts the centre at cell 1, so cells 0, 1, 2 land at -s, 0, +s.
            Vector3 centre = (Vector3)(grid.size - Vector3Int.one) * 0.5f;
            return ((Vector3)cell - centre) * voxelSize;
        }

        /// <summary>Rebuilds the given mesh in place.</summary>
        /// <param name="faceScale">
        /// Scale applied to each emitted face about its voxel's centre. At 1 only exposed faces
        /// are emitted; below 1 every face of every voxel is emitted, so the voxels read as
        /// separate blocks.
        /// </param>
        /// <param name="hidden">Cells left out of the mesh entirely.</param>
        public void Rebuild(VoxelGrid grid, float voxelSize, Mesh mesh, float faceScale = 1f, HashSet<Vector3Int> hidden = null)
        {
            // Tolerance keeps a scale just under 1 from switching to the every-face path.
            bool shrinking = faceScale < 0.999f;
            verts.Clear();
            normals.Clear();
            for (int i = 0; i < tris.Length; i++) { tris[i].Clear(); }

            // Shrunk faces are floored at 10 percent of the voxel, so a scale of 0 still draws
            // something.
            float half = voxelSize * 0.5f * (shrinking ? Mathf.Max(faceScale, 0.1f) : 1f);
            var dirs = VoxelDirections.All;

            for (int t = 0; t < SolidTypes.Length; t++)
            {
                foreach (var cell in grid.CellsOfType(SolidTypes[t]))
                {
                    if (hidden != null && hidden.Contains(cell)) { continue; }

                    Vector3 centre = CellToLocal(grid, cell, voxelSize);
                    // Reads the stored face flags, which Set and Remove keep current.
                    FaceMask exposed = grid.At(cell).exposedFaces;

                    for (int d = 0; d < dirs.Length; d++)
                    {
                        // Full-size faces between two solid voxels would be hidden anyway, so only
                        // exposed ones are emitted.
                        if (!shrinking && (exposed & VoxelDirections.ToMask(dirs[d])) == 0) { continue; }
                        AddQuad(centre, dirs[d], half, tris[t]);
                    }
                }
            }

            // Clearing first drops the old submesh layout before new counts are set.
            mesh.Clear();
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.subMeshCount = SolidTypes.Length;
            // Skipping bounds per submesh; bounds are computed once below.
            for (int i = 0; i < SolidTypes.Length; i++) { mesh.SetTriangles(tris[i], i, false); }
            mesh.RecalculateBounds();
        }

        private void AddQuad(Vector3 center, Vector3Int dir, float h, List<int> triangles)
        {
            Vector3 n = dir;
            Vector3 u, v;
            // u and v span the face plane; their order sets which winding faces outward.
            if (dir.x != 0) { u = Vector3.up; v = Vector3.forward; }
            else if (dir.y != 0) { u = Vector3.forward; v = Vector3.right; }
            else { u = Vector3.right; v = Vector3.up; }

            Vector3 c = center + n * h;
            int baseIndex = verts.Count;
            verts.Add(c - u * h - v * h);
            verts.Add(c + u * h - v * h);
            verts.Add(c + u * h + v * h);
            verts.Add(c - u * h + v * h);
            for (int i = 0; i < 4; i++) { normals.Add(n); }

            // Wind the quad so it faces outward.
            if (dir.x + dir.y + dir.z > 0)
            {
                triangles.Add(baseIndex);
                triangles.Add(baseIndex + 1);
                triangles.Add(baseIndex + 2);
                triangles.Add(baseIndex);
                triangles.Add(baseIndex + 2);
                triangles.Add(baseIndex + 3);
            }
            else
            {
                triangles.Add(baseIndex);
                triangles.Add(baseIndex + 2);
                triangles.Add(baseIndex + 1);
                triangles.Add(baseIndex);
                triangles.Add(baseIndex + 3);
                triangles.Add(baseIndex + 2);
            }
        }
    }
}
