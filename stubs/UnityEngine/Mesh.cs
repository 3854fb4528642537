// Stand-in for UnityEngine.Mesh, written for this project: a holder that keeps its geometry and draws nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
        readonly List<Vector3> vertexList = new List<Vector3>();
        readonly List<Vector3> normalList = new List<Vector3>();
        readonly List<List<int>> submeshes = new List<List<int>> { new List<int>() };

        public int vertexCount => vertexList.Count;
        public Vector3[] vertices
        {
            get => vertexList.ToArray();
            set { vertexList.Clear(); vertexList.AddRange(value); }
        }

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count < value) submeshes.Add(new List<int>());
                while (submeshes.Count > value && submeshes.Count > 1) submeshes.RemoveAt(submeshes.Count - 1);
            }
        }

        public void Clear()
        {
            vertexList.Clear();
            normalList.Clear();
            foreach (List<int> submesh in submeshes) submesh.Clear();
        }

        public void SetVertices(List<Vector3> values) { vertexList.Clear(); vertexList.AddRange(values); }
        public void SetNormals(List<Vector3> values) { normalList.Clear(); normalList.AddRange(values); }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            submeshes[submesh].Clear();
            submeshes[submesh].AddRange(triangles);
        }

        public int[] GetTriangles(int submesh) => submeshes[submesh].ToArray();

        public void RecalculateBounds() { }
    }
}
