using System.Collections.Generic;
using SpaceVox.Dynamics;
using UnityEngine;

namespace SpaceVox.Core
{
    /// <summary>
    /// A ship voxel <see cref="MeshFilter"/>/<see cref="MeshRenderer"/> tags itself. This renderer then
    /// duplicates that mesh with translations for its surrounding image tiles near the camera, even when
    /// the object is still on its true tile. The rendered ship mesh and materials stay the actual ones.
    /// </summary>
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class WrapGhost : MonoBehaviour
    {
        /// <summary>
        /// Static and shared by every camera renderer. Order is not stable, because removal swaps
        /// in the last entry.
        /// </summary>
        private static readonly List<WrapGhost> all = new List<WrapGhost>();
        public static IReadOnlyList<WrapGhost> All => all;

        /// <summary>Registry invariant: OnEnable registration and OnDisable removal must keep reset entries cleared.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => all.Clear();   // quit plus reentry must not carry destroyed entries through

        private MeshFilter filter;
        private int index = -1;

        /// <summary>The actual mesh renderer whose materials and property block source its mirrors.</summary>
        public MeshRenderer Renderer { get; private set; }

        /// <summary>The voxel mesh to mirror. Can be null until the builder runs.</summary>
        public Mesh Mesh => filter.sharedMesh;

        private void Awake()
        {
            filter = GetComponent<MeshFilter>();
            Renderer = GetComponent<MeshRenderer>();
        }

        private void OnEnable()
        {
            // This records the slot so removal is O(1). Each OnEnable appends once, so a double
            // enable without a disable would duplicate the entry.
            index = all.Count;
            all.Add(this);
        }

        private void OnDisable()
        {
            // The guard makes removal a no-op if statics were cleared or the slot no longer points
            // here.
            if (index < 0 || index >= all.Count || all[index] != this) return;
            int last = all.Count - 1;
            // Swap-remove: the last entry moves into this slot and its index is updated. When this
            // is the last entry, it is itself reassigned and then removed.
            all[index] = all[last];
            all[index].index = index;
            all.RemoveAt(last);
            index = -1;
        }
    }

    /// <summary>
    /// Renders image mirrors around the camera. This deliberately does not enable a real renderer at
    /// translated object positions, so only the one physical renderer and one body of semantic state exist.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    [DefaultExecutionOrder(1000)]
    public class WrapGhostRenderer : MonoBehaviour
    {
        [SerializeField] private float viewMargin = 1f;

        private MaterialPropertyBlock blockScratch;
        private Camera cam;
        private readonly List<Material> materialScratch = new List<Material>();

        /// <summary>Number of mirror image draws made during the last frame, for debugging.</summary>
        public int LastDrawCount { get; private set; }

        /// <summary>Rectangle overlap as measured from the camera centre, not the object's true image centre.</summary>
        public static bool IsImageVisible(Vector2 offsetFromCamera, Vector2 extents, Vector2 viewHalfSize)
            => Mathf.Abs(offsetFromCamera.x) <= viewHalfSize.x + extents.x
            && Mathf.Abs(offsetFromCamera.y) <= viewHalfSize.y + extents.y;

        private void Awake()
        {
            cam = GetComponent<Camera>();
            blockScratch = new MaterialPropertyBlock();
        }

        private void LateUpdate()
        {
            Vector2 half = ToroidalWrap.ArenaHalfExtents;
            float width = half.x * 2f, height = half.y * 2f;
            // The visible half-size in world units, padded by viewMargin so copies appear slightly
            // before they come into view.
            Vector2 view = new Vector2(cam.orthographicSize * cam.aspect + viewMargin, cam.orthographicSize + viewMargin);
            Vector2 camPos = transform.position;
            int drawn = 0;

            foreach (WrapGhost ghost in WrapGhost.All)
            {
                MeshRenderer renderer = ghost.Renderer;
                Mesh mesh = ghost.Mesh;
                if (!renderer.enabled || mesh == null || mesh.vertexCount == 0) continue;

                Bounds bounds = renderer.bounds;
                Vector2 extents = bounds.extents;
                // The centre is relative to the camera. A tile offset of plus or minus the arena
                // size gives each neighbouring copy's position.
                Vector2 center = (Vector2)bounds.center - camPos;
                bool materialsLoaded = false, hasBlock = false;

                // Only the 8 neighbouring tiles are drawn, so a view wider than the arena would
                // not show second-ring copies.
                for (int tx = -1; tx <= 1; tx++)
                for (int ty = -1; ty <= 1; ty++)
                {
                    if (tx == 0 && ty == 0) continue;   // the actual direct renderer handles its own image
                    var offset = new Vector2(tx * width, ty * height);
                    if (!IsImageVisible(center + offset, extents, view)) continue;

                    // Materials and the property block are fetched lazily, once per ship, and only
                    // if some copy is visible.
                    if (!materialsLoaded)
                    {
                        renderer.GetSharedMaterials(materialScratch);
                        hasBlock = renderer.HasPropertyBlock();
                        if (hasBlock) renderer.GetPropertyBlock(blockScratch);
                        materialsLoaded = true;
                    }

                    // The tile translation is applied in world space after the ship's own
                    // transform.
                    Matrix4x4 matrix = Matrix4x4.Translate(offset) * ghost.transform.localToWorldMatrix;
                    // Submeshes without a material, or materials beyond the submesh count, are
                    // skipped.
                    int drawableSlots = Mathf.Min(mesh.subMeshCount, materialScratch.Count);
                    for (int i = 0; i < drawableSlots; i++)
                    {
                        if (materialScratch[i] == null) continue;
                        var parameters = new RenderParams(materialScratch[i])
                        {
                            layer = ghost.gameObject.layer,
                            shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                            receiveShadows = false,
                        };
                        if (hasBlock) parameters.matProps = blockScratch;
                        Graphics.RenderMesh(parameters, mesh, i, matrix);
                    }
                    // This counts tile copies, not submesh draw calls.
                    drawn++;
                }
            }

            LastDrawCount = drawn;
        }
    }
}
