using System.Collections.Generic;
using SpaceVox.Core;
using SpaceVox.VoxelSystem;
using UnityEngine;

namespace SpaceVox.Dynamics
{
    /// <summary>
    /// Exhaust plumes for a ship, one per exposed thruster stack, driven by the controller's thrust level.
    ///
    /// A ship with no functioning Energy Core gets no plumes at all.
    ///
    /// The ramp is a single shared level for all plumes. Each plume's length scales with its
    /// thruster stack multiplier, and its width is a fraction of one voxel cell.
    /// </summary>
    [RequireComponent(typeof(ShipVoxelBody), typeof(ShipController))]
    public class ThrusterGlow : MonoBehaviour
    {
        /// <summary>The shader the plumes use for their runtime material when none is assigned.</summary>
        public const string GlowShaderName = "SpaceVox/AdditiveGlow";

        private static Mesh plumeMesh;

        [SerializeField] Material material;
        [SerializeField] Color idleColor = new(0.3f, 0.08f, 0.62f);
        [SerializeField] Color fullColor = new(0.58f, 0.18f, 1f);
        [Tooltip("HDR brightness of the exhaust. Values above 1 are picked up by the camera's bloom.")]
        [SerializeField] float idleIntensity = 1.4f;
        [SerializeField] float fullIntensity = 4.5f;
        [Range(0.1f, 1.5f)]
        [SerializeField] float width = 0.95f;
        [SerializeField] float idleLength = 0.35f;
        [SerializeField] float lengthPerMultiplier = 0.6f;
        [SerializeField] float rampSpeed = 6f;

        /// <summary>The exhaust colour as last applied to the plumes.</summary>
        public Color CurrentColor { get; private set; }

        /// <summary>The brightness as last applied to the plumes.</summary>
        public float CurrentIntensity { get; private set; }

        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int IntensityId = Shader.PropertyToID("_Intensity");

        class Plume
        {
            public GameObject gameObject;
            public Transform transform;
            public MeshRenderer renderer;
            public float multiplier;
            public float length;
        }

        readonly List<Plume> plumes = new();
        ShipVoxelBody voxelBody;
        ShipController controller;
        MaterialPropertyBlock block;
        Material runtimeMaterial;

        /// <summary>Number of plumes currently shown.</summary>
        public int ActivePlumeCount => activeCount;
        int activeCount;

        bool dirty = true;
        float level;

        /// <summary>The shared ramp, the same scalar every plume was sized from.</summary>
        public float Level => level;

        /// <summary>Plume width as a fraction of one cell, as set in the Inspector.</summary>
        public float Width => width;

        /// <summary>Exhaust length of plume <paramref name="index"/> at the ramp's present level, or 0 when out of range.</summary>
        public float GetPlumeLength(int index)
        {
            // The unsigned cast makes a negative index fail the same bounds test as one past the
            // end.
            if ((uint)index >= (uint)activeCount) return 0f;
            return plumes[index].length;
        }

        /// <summary>The material the plumes share, or null when no plume is active.</summary>
        public Material GlowMaterial => activeCount > 0 ? plumes[0].renderer.sharedMaterial : null;

        /// <summary>The transform of plume <paramref name="index"/>, placed at the nozzle of its thruster stack, or null when out of range.</summary>
        public Transform GetPlume(int index)
        {
            if ((uint)index >= (uint)activeCount) return null;
            return plumes[index].transform;
        }

        /// <summary>Exhaust length in world units at <paramref name="thrustLevel"/> for a thruster with the given stack multiplier.</summary>
        public float LengthFor(float multiplier, float thrustLevel) =>
            voxelBody.VoxelSize * (idleLength + lengthPerMultiplier * multiplier * Mathf.Clamp01(thrustLevel));

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            plumeMesh = null;
        }

        void Awake()
        {
            voxelBody = GetComponent<ShipVoxelBody>();
            controller = GetComponent<ShipController>();
            block = new MaterialPropertyBlock();
        }

        void OnEnable()
        {
            voxelBody.OnGridRebuilt += RebuildPlumes;
            if (voxelBody.Grid != null) RebuildPlumes();
        }

        void OnDisable() => voxelBody.OnGridRebuilt -= RebuildPlumes;

        void OnDestroy()
        {
            if (runtimeMaterial != null) Destroy(runtimeMaterial);
        }

        void Update()
        {
            float target = controller.ThrustLevel;
            float next = Mathf.MoveTowards(level, target, rampSpeed * Time.deltaTime);
            // The dirty flag forces one apply after a rebuild even when the level has settled, so
            // new plumes get their scale and colour.
            if (!dirty && Mathf.Approximately(next, level)) return;
            level = next;
            dirty = false;
            ApplyLevel();
        }

        /// <summary>
        /// Raises a plume at every exposed thruster stack, and hides any left over from a previous grid.
        /// A ship with no functioning Energy Core gets no plumes.
        /// </summary>
        void RebuildPlumes()
        {
            IReadOnlyList<ThrusterStack> stacks = voxelBody.Grid.ThrusterStacks;
            float voxel = voxelBody.VoxelSize;
            bool hasCore = PowerBudget.HasCore(voxelBody.Grid);

            activeCount = 0;
            for (int i = 0; i < stacks.Count; i++)
            {
                // Only exposed stacks get a plume; with no core none do, yet the loop still runs
                // so activeCount ends at zero and all plumes are hidden below.
                if (!stacks[i].exposed) continue;
                if (!hasCore) continue;

                // Plumes are pooled: existing ones are reused in order and only the shortfall is
                // created, so a rebuild never destroys objects.
                Plume plume = activeCount < plumes.Count ? plumes[activeCount] : CreatePlume();
                var axis = (Vector3)stacks[i].axis;

                plume.multiplier = stacks[i].multiplier;
                // The plume base sits half a cell past the outermost cell's centre, on the cell
                // face, pointing along the stack axis.
                plume.transform.localPosition = voxelBody.CellToLocal(stacks[i].outermostCell) + axis * (voxel * 0.5f);
                // The mesh grows along +Y, so rotating Y onto the axis makes the plume extend
                // outward from the nozzle.
                plume.transform.localRotation = Quaternion.FromToRotation(Vector3.up, axis);
                if (!plume.gameObject.activeSelf) plume.gameObject.SetActive(true);
                activeCount++;
            }

            // Plumes beyond the active count are kept for later grids but hidden.
            for (int i = activeCount; i < plumes.Count; i++)
            {
                if (plumes[i].gameObject.activeSelf) plumes[i].gameObject.SetActive(false);
            }

            dirty = true;
            ApplyLevel();
        }

        void ApplyLevel()
        {
            float voxel = voxelBody.VoxelSize;
            // With voxel size 1 and width 0.95, the plume base is 0.95 units across.
            float diameter = voxel * width;

            CurrentColor = Color.Lerp(idleColor, fullColor, level);
            CurrentIntensity = Mathf.Lerp(idleIntensity, fullIntensity, level);
            block.SetColor(BaseColorId, CurrentColor);
            block.SetFloat(IntensityId, CurrentIntensity);

            for (int i = 0; i < activeCount; i++)
            {
                Plume plume = plumes[i];
                // With voxel 1, idle 0.35, 0.6 per multiplier, multiplier 2 and level 1, the
                // length is 1 * (0.35 + 1.2) = 1.55.
                plume.length = LengthFor(plume.multiplier, level);
                plume.transform.localScale = new Vector3(diameter, plume.length, diameter);
                // A property block sets colour and intensity per renderer without copying the
                // shared material.
                plume.renderer.SetPropertyBlock(block);
            }
        }

        Plume CreatePlume()
        {
            var go = new GameObject("ThrusterGlow");
            go.layer = gameObject.layer;
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = GetPlumeMesh();
            var renderer = go.AddComponent<MeshRenderer>();
            // One material is shared by every plume of this ship; the runtime one is owned here
            // and destroyed in OnDestroy.
            renderer.sharedMaterial = ResolveMaterial();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Each plume gets its own WrapGhost.
            go.AddComponent<WrapGhost>();

            var plume = new Plume { gameObject = go, transform = go.transform, renderer = renderer };
            plumes.Add(plume);
            return plume;
        }

        Material ResolveMaterial()
        {
            if (material != null) return material;
            if (runtimeMaterial == null)
            {
                Shader shader = Shader.Find(GlowShaderName);
                // If the glow shader is not in the build, the URP unlit shader is used instead.
                if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
                runtimeMaterial = new Material(shader) { name = "ThrusterGlow_Runtime" };
                runtimeMaterial.SetColor(BaseColorId, fullColor);
            }
            return runtimeMaterial;
        }

        static Mesh GetPlumeMesh()
        {
            // The mesh is built once and shared by all ships; ResetStatics clears it when the
            // domain reloads.
            if (plumeMesh != null) return plumeMesh;

            // A quad pyramid spanning 0..1 in Y, one unit across at the base, so scale is (width, length, width).
            // Each face has its own vertices, so the faces are flat shaded.
            Vector3 apex = new(0f, 1f, 0f);
            var corners = new[]
            {
                new Vector3(-0.5f, 0f, -0.5f),
                new Vector3( 0.5f, 0f, -0.5f),
                new Vector3( 0.5f, 0f,  0.5f),
                new Vector3(-0.5f, 0f,  0.5f),
            };

            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            for (int i = 0; i < 4; i++)
            {
                int start = vertices.Count;
                vertices.Add(corners[i]);
                vertices.Add(apex);
                vertices.Add(corners[(i + 1) % 4]);
                uvs.Add(new Vector2(0f, 0f));
                uvs.Add(new Vector2(0.5f, 1f));
                uvs.Add(new Vector2(1f, 0f));
                triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
            }

            // HideAndDontSave keeps the shared mesh out of the scene and alive across scene loads.
            plumeMesh = new Mesh { name = "ThrusterPlume", hideFlags = HideFlags.HideAndDontSave };
            plumeMesh.SetVertices(vertices);
            plumeMesh.SetUVs(0, uvs);
            plumeMesh.SetTriangles(triangles, 0);
            plumeMesh.RecalculateNormals();
            plumeMesh.RecalculateBounds();
            return plumeMesh;
        }
    }
}
