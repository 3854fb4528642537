// Stand-in for UnityEngine.Mesh, written for this project: a holder that keeps its geometry and draws nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
        readonly List<Vector3> vertexList = new List<Vector3>();
        readonly List<Vector3> normalList = new List<Vector3>();
        readonly List<Color> colorList = new List<Color>();
        readonly List<Vector2> uvList = new List<Vector2>();
        readonly List<Vector2> uv2List = new List<Vector2>();
        readonly List<List<int>> submeshes = new List<List<int>> { new List<int>() };

        public int vertexCount => vertexList.Count;
        public Vector3[] vertices
        {
            get => vertexList.ToArray();
            set { vertexList.Clear(); vertexList.AddRange(value); }
        }

        public Color[] colors
        {
            get => colorList.ToArray();
            set { colorList.Clear(); colorList.AddRange(value); }
        }

        public Vector2[] uv
        {
            get => uvList.ToArray();
            set { uvList.Clear(); uvList.AddRange(value); }
        }

        public Vector2[] uv2
        {
            get => uv2List.ToArray();
            set { uv2List.Clear(); uv2List.AddRange(value); }
        }

        public int[] triangles
        {
            get => submeshes[0].ToArray();
            set { submeshes[0].Clear(); submeshes[0].AddRange(value); }
        }

        public Bounds bounds { get; set; }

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
            colorList.Clear();
            uvList.Clear();
            uv2List.Clear();
            foreach (List<int> submesh in submeshes) submesh.Clear();
        }

        public void SetVertices(IList<Vector3> values) { vertexList.Clear(); vertexList.AddRange(values); }
        public void SetNormals(IList<Vector3> values) { normalList.Clear(); normalList.AddRange(values); }
        public void SetColors(IList<Color> values) { colorList.Clear(); colorList.AddRange(values); }
        public void SetUVs(int channel, IList<Vector2> values)
        {
            List<Vector2> target = channel == 1 ? uv2List : uvList;
            target.Clear();
            target.AddRange(values);
        }
        public void MarkDynamic() { }
        /// <summary>
        /// Does nothing here, while Unity's RecalculateNormals computes the normals from the
        /// triangles and vertices.
        /// </summary>
        public void RecalculateNormals() { }

        /// <summary>
        /// The calculateBounds argument is ignored here; in Unity, true (the default) makes the
        /// mesh recompute its bounds after the triangles are set.
        /// </summary>
        public void SetTriangles(IList<int> triangles, int submesh, bool calculateBounds = true)
        {
            submeshes[submesh].Clear();
            submeshes[submesh].AddRange(triangles);
        }

        public void RecalculateBounds()
        {
            if (vertexList.Count == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = vertexList[0], max = vertexList[0];
            foreach (Vector3 v in vertexList)
            {
                min = new Vector3(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y), Mathf.Min(min.z, v.z));
                max = new Vector3(Mathf.Max(max.x, v.x), Mathf.Max(max.y, v.y), Mathf.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }
}
