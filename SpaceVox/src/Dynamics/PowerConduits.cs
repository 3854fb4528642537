using System;
using System.Collections.Generic;
using SpaceVox.Core;
using SpaceVox.VoxelSystem;
using UnityEngine;
using UnityEngine.Rendering;

namespace SpaceVox.Dynamics
{
    /// <summary>
    /// The little yellow lines between a ship's power sources and its consumers, drawn over the
    /// hull from where the plants and the consumers currently are.
    ///
    /// The lines are routed whenever the ship's grid is rebuilt. What is player-tunable is how
    /// they look.
    ///
    /// Everything here is cosmetic. Routing is shared with the power simulation
    /// (<see cref="PowerRouter.Assign"/>), but the lines themselves decide nothing.
    ///
    /// The lines are drawn with the SpaceVox/Conduit shader, falling back to the URP unlit
    /// shader when it cannot be found.
    /// </summary>
    [RequireComponent(typeof(ShipVoxelBody))]
    public class PowerConduits : MonoBehaviour
    {
        public const string ConduitShaderName = "SpaceVox/Conduit";

        private readonly PowerRouter router = new PowerRouter();
        private readonly PowerTraceRouter traceRouter = new PowerTraceRouter();

        private readonly List<PowerLink> links = new List<PowerLink>();
        private readonly List<PowerTrace> traces = new List<PowerTrace>();
        private readonly List<Vector3> verts = new List<Vector3>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        private readonly List<Vector2> kinds = new List<Vector2>();
        private readonly List<int> tris = new List<int>();

        [SerializeField] private Material material;
        [SerializeField] private Color color = new Color(1f, 0.85f, 0.25f);

        [SerializeField] private float width = 0.07f;

        /// <summary>HDR brightness at full power. Kept low so the lines stay subtle.</summary>
        [Tooltip("HDR brightness at full power. Kept low so the lines stay subtle.")]
        [SerializeField] private float intensity = 1.5f;

        /// <summary>Fraction of that brightness left when the power ratio is 0.</summary>
        [Tooltip("Fraction of that brightness left when the power ratio is 0.")]
        [SerializeField, Range(0f, 1f)] private float starvedBrightness = 0.3f;

        /// <summary>How far above the hull surface the lines are drawn.</summary>
        [Tooltip("How far above the hull surface the lines are drawn.")]
        [SerializeField] private float lift = 0.02f;

        [Tooltip("How far the power pulse dims the line between pulses: 0 is steady, 1 is dark.")]
        [SerializeField, Range(0f, 1f)] private float pulseDepth = 0.7f;

        [Header("Nodes: the vias at the ends and bends of a trace, as a multiple of the line width")]
        [SerializeField] private float sourceNodeScale = 3.6f;
        [SerializeField] private float sinkNodeScale = 2.8f;
        [SerializeField] private float bendNodeScale = 1.9f;

        private ShipVoxelBody voxelBody;
        private ShipPower power;
        private MeshRenderer lineRenderer;
        private Mesh mesh;
        private MaterialPropertyBlock block;
        private Material runtimeMaterial;

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int IntensityId = Shader.PropertyToID("_Intensity");
        private static readonly int PulseDepthId = Shader.PropertyToID("_PulseDepth");

        private float shownRatio = -1f;

        public int LinkCount => links.Count;
        public IReadOnlyList<PowerLink> Links => links;

        /// <summary>The routed traces -- the lines actually drawn.</summary>
        public IReadOnlyList<PowerTrace> Traces => traces;
        public int NodeCount { get; private set; }

        /// <summary>
        /// The rebuilt line mesh. Exposed so a test can read the conduit's actual geometry back
        /// instead of asserting that it exists.
        /// </summary>
        public Mesh LineMesh => mesh;

        public MeshRenderer LineRenderer => lineRenderer;

        /// <summary>Current intensity after the power-ratio dim is applied.</summary>
        public float CurrentIntensity { get; private set; }

        private void Awake()
        {
            voxelBody = GetComponent<ShipVoxelBody>();
            power = GetComponent<ShipPower>();
            block = new MaterialPropertyBlock();
        }

        private void OnEnable()
        {
            // Subscribing before the first build means a grid rebuilt later is always picked up;
            // the direct call covers a grid that already existed when the component was enabled.
            voxelBody.OnGridRebuilt += Rebuild;
            if (voxelBody.Grid != null) Rebuild();
        }

        /// <summary>
        /// Unsubscribing here keeps a disabled component from rebuilding its mesh while it is not
        /// shown.
        /// </summary>
        private void OnDisable() => voxelBody.OnGridRebuilt -= Rebuild;

        private void OnDestroy()
        {
            // The mesh and the fallback material are created at runtime by this component, so it
            // destroys them; a material assigned in the inspector is never destroyed here.
            if (mesh != null) Destroy(mesh);
            if (runtimeMaterial != null) Destroy(runtimeMaterial);
        }

        private void Update()
        {
            // Nothing has been built yet, so there is no renderer to push the brightness to.
            if (lineRenderer == null) return;
            // ShipPower is looked up again each frame while missing, since it may be added after
            // Awake; with none the line stays at full brightness.
            if (power == null) power = GetComponent<ShipPower>();

            // The line dims with how starved the ship is.
            float ratio = power != null ? power.PowerRatio : 1f;
            // The property block is only rewritten when the ratio moves, so a steady ship costs
            // nothing per frame.
            if (Mathf.Approximately(ratio, shownRatio)) return;
            shownRatio = ratio;

            // The ratio maps linearly onto brightness: with intensity 1.5 and starvedBrightness
            // 0.3, a ratio of 0.5 gives 1.5 * 0.65 = 0.975.
            CurrentIntensity = intensity * Mathf.Lerp(starvedBrightness, 1f, ratio);
            block.SetColor(BaseColorId, color);
            block.SetFloat(IntensityId, CurrentIntensity);
            block.SetFloat(PulseDepthId, pulseDepth);
            lineRenderer.SetPropertyBlock(block);
        }

        /// <summary>
        /// Routes the lines and rebuilds the line mesh around the ship's cells. Called whenever
        /// the ship's grid is rebuilt.
        /// </summary>
        private void Rebuild()
        {
            EnsureVisual();
            // Links must be assigned before routing, because the trace router reads the links this
            // call fills.
            router.Assign(voxelBody.Grid, links);
            traceRouter.Route(voxelBody.Grid, links, traces);

            verts.Clear();
            uvs.Clear();
            kinds.Clear();
            tris.Clear();
            // Every list is cleared first so a rebuild replaces the old geometry instead of
            // appending to it.
            NodeCount = 0;

            // Negative z sits toward the viewer: half a voxel lifts the line to the cell face, and
            // lift raises it a little further so it does not z-fight with the hull. With VoxelSize
            // 1 and lift 0.02, z is -0.52.
            float z = -(voxelBody.VoxelSize * 0.5f + lift);  // over the cells
            float half = width * 0.5f;

            for (int ti = 0; ti < traces.Count; ti++)
            {
                PowerTrace trace = traces[ti];
                // Run accumulates distance along the whole trace, so v stays continuous from
                // segment to segment and the shader's pulse flows without a jump at the bends.
                float run = 0f;

                for (int corner = 0; corner + 1 < trace.corners.Count; corner++)
                {
                    Vector3 from = voxelBody.CellToLocal(trace.corners[corner]);
                    Vector3 to = voxelBody.CellToLocal(trace.corners[corner + 1]);
                    from.z = to.z = z;
                    float length = (to - from).magnitude;

                    // A zero-length segment has no direction; any unit vector will do, since the
                    // strip then only covers the half-width overlap.
                    Vector3 along = length > 1e-5f ? (to - from) / length : Vector3.up;
                    Vector3 across = new Vector3(-along.y, along.x, 0f) * half;

                    // Each segment is its own strip. Overlapping its neighbours by half a width
                    // keeps successive strips' outer edges in step across a bend, so the line has no
                    // gap or step where it turns.
                    Vector3 a = from - along * half;
                    Vector3 b = to + along * half;
                    AddQuad(a - across, a + across, b + across, b - across,
                        new Vector2(0f, run - half), new Vector2(1f, run + length + half), 0f);
                    run += length;
                }

                // The nodes mark the ends and the bends: where current starts, where it ends,
                // and where it turns.
                for (int i = 0; i < trace.corners.Count; i++)
                {
                    bool isSource = i == 0;
                    bool isSink = i == trace.corners.Count - 1;
                    // A trace with one corner counts that corner as a source, because the source
                    // test comes first.
                    float nodeScale = isSource ? sourceNodeScale : isSink ? sinkNodeScale : bendNodeScale;

                    Vector3 at = voxelBody.CellToLocal(trace.corners[i]);
                    // Nodes sit a millimetre nearer the viewer than the lines, so they draw over
                    // the strips they cap.
                    at.z = z - 0.001f;
                    float nodeHalf = width * nodeScale * 0.5f;

                    AddQuad(at + new Vector3(-nodeHalf, -nodeHalf, 0f),
                            at + new Vector3(nodeHalf, -nodeHalf, 0f),
                            at + new Vector3(nodeHalf, nodeHalf, 0f),
                            at + new Vector3(-nodeHalf, nodeHalf, 0f),
                            Vector2.zero, Vector2.one, 1f);
                    NodeCount++;
                }
            }

            // Clear runs before the new arrays are set, so a smaller vertex count never leaves
            // triangles indexing vertices that are gone.
            mesh.Clear();
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetUVs(1, kinds);
            // Bounds are recalculated once, right after, so SetTriangles is told not to compute
            // them.
            mesh.SetTriangles(tris, 0, false);
            mesh.RecalculateBounds();

            // With no links there is nothing to draw, so the renderer is switched off instead of
            // drawing an empty mesh.
            lineRenderer.enabled = links.Count > 0;
            shownRatio = -1f;  // force the next Update to push the property block at the new mesh
        }

        /// <summary>
        /// uv is (u = 0..1 across the strip, v = metres along the trace); uv1.x is the quad kind
        /// the shader reads (0 = line, 1 = node).
        /// </summary>
        private void AddQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
            Vector2 uvMin, Vector2 uvMax, float kind)
        {
            int start = verts.Count;
            verts.Add(a);
            verts.Add(b);
            verts.Add(c);
            verts.Add(d);
            uvs.Add(new Vector2(uvMin.x, uvMin.y));
            uvs.Add(new Vector2(uvMax.x, uvMin.y));
            uvs.Add(new Vector2(uvMax.x, uvMax.y));
            uvs.Add(new Vector2(uvMin.x, uvMax.y));
            for (int i = 0; i < 4; i++) kinds.Add(new Vector2(kind, 0f));

            // Both triangles share the a-c diagonal and wind a, b, c, d in the same order, so the
            // quad faces one way throughout.
            tris.Add(start); tris.Add(start + 1); tris.Add(start + 2);
            tris.Add(start); tris.Add(start + 2); tris.Add(start + 3);
        }

        /// <summary>
        /// Creates the child object that holds the line mesh and its renderer, once.
        /// </summary>
        private void EnsureVisual()
        {
            if (lineRenderer != null) return;

            GameObject lineObject = new GameObject("PowerConduits");
            // The child takes the ship's layer so cameras and culling treat the lines like the
            // hull.
            lineObject.layer = gameObject.layer;
            lineObject.transform.SetParent(transform, false);

            mesh = new Mesh { name = "PowerConduitMesh" };
            // The mesh is rewritten on every grid rebuild, so it is marked dynamic.
            mesh.MarkDynamic();

            lineObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            lineRenderer = lineObject.AddComponent<MeshRenderer>();
            lineRenderer.sharedMaterial = ResolveMaterial();
            lineRenderer.shadowCastingMode = ShadowCastingMode.Off;
            lineRenderer.receiveShadows = false;
            lineObject.AddComponent<WrapGhost>();
        }

        private Material ResolveMaterial()
        {
            if (material != null) return material;

            if (runtimeMaterial == null)
            {
                Shader shader = Shader.Find(ConduitShaderName);
                // If neither shader is found, the material is built from a null shader; this is
                // only a fallback.
                if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
                // The runtime material is made once and reused across rebuilds, and OnDestroy
                // destroys it.
                runtimeMaterial = new Material(shader) { name = "PowerConduit_Runtime" };
            }
            return runtimeMaterial;
        }
    }
}
