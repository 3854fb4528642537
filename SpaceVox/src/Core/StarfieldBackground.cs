using SpaceVox.Dynamics;
using UnityEngine;

namespace SpaceVox.Core
{
    /// <summary>
    /// Keeps the endless starfield quad filling the current camera view and
    /// scrolls it with the camera's motion.
    ///
    /// Runs late in LateUpdate so it follows the camera's final position for
    /// the frame, and is sized for the arena camera's widest zoom.
    /// </summary>
    [RequireComponent(typeof(MeshRenderer))]
    [DefaultExecutionOrder(900)]
    public class StarfieldBackground : MonoBehaviour
    {
        static readonly int ScrollId = Shader.PropertyToID("_Scroll");
        static readonly int CenterId = Shader.PropertyToID("_Center");

        [SerializeField] Camera targetCamera;
        [SerializeField] ArenaCamera arenaCamera;
        [SerializeField] float depth = 60f;

        [SerializeField] float coverMargin = 1.1f;

        MeshRenderer meshRenderer;
        MaterialPropertyBlock block;

        Vector3 lastCameraPosition;
        Vector2 scroll;
        bool hasLast;

        /// <summary>Accumulated scroll, exposed for tests.</summary>
        public Vector2 Scroll => scroll;

        /// <summary>
        /// World-space size of a quad that covers a camera's view. Pure so the
        /// sizing is testable without a render.
        /// </summary>
        /// <param name="orthographicSize">Half the view height.</param>
        /// <param name="aspect">Width / height.</param>
        /// <param name="margin">Overshoot past the edges, e.g. 1.1.</param>
        public static Vector2 CoverSize(float orthographicSize, float aspect, float margin)
        {
            // orthographicSize is half the height, hence the doubling; for example size 10, aspect
            // 1.6 and margin 1.1 give 35.2 by 22.
            float height = orthographicSize * 2f * margin;
            return new Vector2(height * aspect, height);
        }

        void Awake()
        {
            meshRenderer = GetComponent<MeshRenderer>();
            block = new MaterialPropertyBlock();
        }

        void Start()
        {
            if (targetCamera == null) targetCamera = Camera.main;
            if (arenaCamera == null && targetCamera != null)
            {
                arenaCamera = targetCamera.GetComponent<ArenaCamera>();
            }
        }

        void LateUpdate()
        {
            if (targetCamera == null) return;

            Vector3 camPos = targetCamera.transform.position;

            if (hasLast)
            {
                // The shortest wrapped delta keeps a jump across the toroidal arena edge from
                // looking like a long flight and jerking the scroll.
                Vector2 delta = ToroidalWrap.ShortestDelta(lastCameraPosition, camPos, ToroidalWrap.ArenaHalfExtents);
                scroll += delta;
            }

            lastCameraPosition = camPos;
            // The first frame only records the position, so the scroll does not jump from the
            // origin to where the camera starts.
            hasLast = true;

            float cameraSize = targetCamera.orthographicSize;
            if (arenaCamera != null)
            {
                // Sizing for the widest zoom keeps the quad covering the view while the camera
                // zooms out.
                cameraSize = Mathf.Max(cameraSize, arenaCamera.MaxSize);
            }

            Vector2 cover = CoverSize(cameraSize, targetCamera.aspect, coverMargin);

            transform.SetPositionAndRotation(
                new Vector3(camPos.x, camPos.y, camPos.z + depth),
                Quaternion.identity);
            transform.localScale = new Vector3(cover.x, cover.y, 1f);

            // A property block sets per-renderer values without creating a copy of the shared
            // material.
            block.SetVector(ScrollId, new Vector4(scroll.x, scroll.y, 0f, 0f));
            block.SetVector(CenterId, new Vector4(camPos.x, camPos.y, camPos.z, 0f));
            meshRenderer.SetPropertyBlock(block);
        }
    }
}
