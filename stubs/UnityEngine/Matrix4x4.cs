// Stand-in for UnityEngine.Matrix4x4, written for this project: the transforms the renderer is handed.
namespace UnityEngine
{
    public struct Matrix4x4
    {
        // Row-major: m[row * 4 + column].
        readonly float[] m;

        Matrix4x4(float[] values) { m = values; }

        /// <summary>
        /// The indexer is private here, while Unity's Matrix4x4 exposes a public this[row, column]
        /// indexer and the fields m00 to m33.
        /// </summary>
        float this[int row, int column] => m[row * 4 + column];

        public static Matrix4x4 Translate(Vector3 v)
            => new Matrix4x4(new float[] { 1, 0, 0, v.x, 0, 1, 0, v.y, 0, 0, 1, v.z, 0, 0, 0, 1 });

        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            Vector3 x = rotation * new Vector3(scale.x, 0f, 0f);
            Vector3 y = rotation * new Vector3(0f, scale.y, 0f);
            Vector3 z = rotation * new Vector3(0f, 0f, scale.z);
            return new Matrix4x4(new[] { x.x, y.x, z.x, position.x, x.y, y.y, z.y, position.y, x.z, y.z, z.z, position.z, 0f, 0f, 0f, 1f });
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new float[16];
            for (int row = 0; row < 4; row++)
                for (int column = 0; column < 4; column++)
                    for (int k = 0; k < 4; k++)
                        r[row * 4 + column] += a[row, k] * b[k, column];
            return new Matrix4x4(r);
        }
    }
}
