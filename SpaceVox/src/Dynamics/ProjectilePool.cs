using System;
using System.Collections.Generic;
using SpaceVox.Core;
using SpaceVox.VoxelSystem;
using UnityEngine;

namespace SpaceVox.Dynamics
{
    /// <summary>
    /// Owns the shots in flight. Firing takes a piece from the free list rather than
    /// instantiating one, and the pieces share a single mesh and material. A shot that
    /// has to expire is handed back rather than destroyed, so a warm pool fires without
    /// allocating. When too many shots are in flight, the oldest is handed back first.
    /// </summary>
    public class ProjectilePool : MonoBehaviour
    {
        public static ProjectilePool Instance { get; private set; }

        [SerializeField] int prewarm = 32;
        [SerializeField] int maxActive = 128;
        [SerializeField] float projectileMass = 0.02f;
        [SerializeField] string projectileLayerName = "Projectile";
        [SerializeField] string[] hitLayerNames = { "Ship", "Planet" };
        [SerializeField] Material material;

        readonly Stack<Projectile> free = new Stack<Projectile>();
        readonly List<Projectile> active = new List<Projectile>();
        int projectileLayer = -1;
        Mesh boltMesh;
        Material runtimeMaterial;
        LayerMask hitMask;

        public IReadOnlyList<Projectile> Active => active;
        public int ActiveCount => active.Count;

        public event Action<Vector3, Vector3> OnProjectileFired;
        public event Action<Vector3, Vector3> OnProjectileHit;

        /// <summary>
        /// With domain reload disabled, a static field keeps its value between Play Mode
        /// sessions. Clearing it here drops a stale instance before the next session starts.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Instance = null;
        }

        /// <summary>Returns the pool, creating one when none exists yet.</summary>
        public static ProjectilePool GetOrCreate()
        {
            if (Instance != null)
                return Instance;

            return new GameObject("ProjectilePool").AddComponent<ProjectilePool>();
        }

        void Awake()
        {
            Instance = this;
            projectileLayer = LayerMask.NameToLayer(projectileLayerName);
            hitMask = LayerMask.GetMask(hitLayerNames);
            // An empty mask would let shots hit nothing, so fall back to every layer except layer
            // 2, Unity's built-in Ignore Raycast layer.
            if (hitMask == 0) hitMask = Physics.DefaultRaycastLayers;
            boltMesh = CreateBoltMesh();
            for (int i = 0; i < prewarm; i++)
                free.Push(CreatePiece());
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (runtimeMaterial != null) Destroy(runtimeMaterial);
            if (boltMesh != null) Destroy(boltMesh);
        }

        public Projectile Fire(ShipVoxelBody owner, Vector3 position, Vector3 velocity, in ProjectileSpec spec)
        {
            // At the cap the oldest shot is freed first. Release keeps the list in firing order,
            // so index 0 is always the oldest.
            if (active.Count >= maxActive)
                Release(active[0]);

            // An empty free list grows the pool instead of failing, so maxActive caps shots in
            // flight, not pieces created.
            var piece = free.Count > 0 ? free.Pop() : CreatePiece();
            // ActiveIndex must match the slot the piece takes, since Release looks the piece up by
            // it.
            piece.ActiveIndex = active.Count;
            active.Add(piece);
            piece.Launch(owner, position, velocity, spec, hitMask);
            OnProjectileFired?.Invoke(position, velocity);
            return piece;
        }

        public void Release(Projectile piece)
        {
            int index = piece.ActiveIndex;
            // A piece already released, or never fired from this pool, fails this check, so a
            // double release is ignored and never pushes the piece onto the free list twice.
            if (index < 0 || index >= active.Count || active[index] != piece)
                return;

            // The later shots close up and take their new indices, so the list stays in firing
            // order. With three shots, releasing index 0 moves the shots at 1 and 2 to 0 and 1.
            active.RemoveAt(index);
            for (int i = index; i < active.Count; i++)
                active[i].ActiveIndex = i;
            piece.ActiveIndex = -1;
            piece.Retire();
            free.Push(piece);
        }

        public void ReleaseAll()
        {
            // Walking backwards releases the last shot each time, so no index still to visit
            // moves.
            for (int i = active.Count - 1; i >= 0; i--)
                Release(active[i]);
        }

        public void NotifyHit(Vector3 point, Vector3 direction)
            => OnProjectileHit?.Invoke(point, direction);

        Projectile CreatePiece()
        {
            var child = new GameObject("Projectile");
            child.transform.SetParent(transform, false);
            // A missing layer name gives -1, and the piece then stays on the default layer.
            if (projectileLayer >= 0) child.layer = projectileLayer;

            var filter = child.AddComponent<MeshFilter>();
            filter.sharedMesh = boltMesh;

            var renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = ResolveMaterial();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            child.AddComponent<WrapGhost>();

            var body = child.AddComponent<Rigidbody>();
            body.mass = projectileMass;

            var shot = child.AddComponent<Projectile>();
            shot.Initialize(this);
            // Pieces start inactive, so a prewarmed piece does nothing until Launch.
            child.SetActive(false);
            return shot;
        }

        Material ResolveMaterial()
        {
            if (material != null)
                return material;

            // Built once and shared by every piece, then destroyed in OnDestroy, because a runtime
            // Material is not freed with the scene.
            if (runtimeMaterial == null)
            {
                var shader = Shader.Find(Projectile.BoltShaderName);
                if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
                runtimeMaterial = new Material(shader) { name = "Projectile_Runtime" };
            }
            return runtimeMaterial;
        }

        /// <summary>
        /// A unit quad hanging below the pivot, centred across it. The piece's local scale
        /// sizes it, so no mesh rebuild is needed.
        /// </summary>
        static Mesh CreateBoltMesh()
        {
            var mesh = new Mesh { name = "ProjectileBolt" };
            mesh.SetVertices(new[]
            {
                new Vector3(-0.5f, -1f, 0f),
                new Vector3( 0.5f, -1f, 0f),
                new Vector3( 0.5f,  0f, 0f),
                new Vector3(-0.5f,  0f, 0f),
            });
            mesh.SetUVs(0, new[]
            {
                new Vector2(0f, 0f),
                new Vector2(1f, 0f),
                new Vector2(1f, 1f),
                new Vector2(0f, 1f),
            });
            // Winding order sets which face is front-facing; swapping the order would hide the
            // quad from the camera.
            mesh.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
