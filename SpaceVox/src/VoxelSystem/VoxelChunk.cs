using System.Collections.Generic;
using SpaceVox.Core;
using SpaceVox.Dynamics;
using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    /// <summary>Tunable break-up behaviour, shown as fields on the chunk prefab.</summary>
    [System.Serializable]
    public struct ChunkSettings
    {
        /// <summary>
        /// Compared against the collision's relative velocity magnitude, in world units per second;
        /// equal to the threshold also shatters.
        /// </summary>
        [Tooltip("A collision at or above this relative speed breaks the chunk into debris.")]
        public float shatterSpeed;

        [Tooltip("Seconds before a drifting chunk breaks up on its own. 0 keeps it forever.")]
        public float lifetime;

        [Tooltip("Seconds after detaching during which collisions cannot shatter the chunk.")]
        public float spawnGrace;

        /// <summary>
        /// Passed to each debris fragment as it spawns on shatter.
        /// </summary>
        public float debrisScatter;

        public static ChunkSettings Default => new ChunkSettings
        {
            shatterSpeed = 3f,
            lifetime = 0f,
            spawnGrace = 0.3f,
            debrisScatter = 1.5f,
        };
    }

    /// <summary>
    /// A detached piece of a ship's grid, simulated as its own rigidbody. Mass and inertia
    /// come from VoxelMass, colliders are one box per solid voxel, and the visual is a
    /// static mesh built once.
    ///
    /// A hard enough collision, or an expired lifetime, shatters the chunk into pooled debris.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class VoxelChunk : MonoBehaviour
    {
        // Shared by all chunks, so its scratch lists are reused on every initialize.
        private static readonly VoxelMesher mesher = new VoxelMesher();

        /// <summary>Cached so colour lookups skip the string-to-id conversion.</summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        // Live chunks, so callers can enumerate them without a scene search.
        private static readonly List<VoxelChunk> all = new List<VoxelChunk>();

        /// <summary>
        /// Copied by value on Initialize, so later edits to the caller's settings do not reach this
        /// chunk.
        /// </summary>
        private ChunkSettings settings;

        /// <summary>
        /// Indexed in SolidTypes order; a missing or short array falls back to palette colours and
        /// null materials on shatter.
        /// </summary>
        private Material[] materials;
        /// <summary>
        /// May be null; Shatter then falls back to the shared DebrisPool instance.
        /// </summary>
        private DebrisPool debrisPool;
        private Mesh mesh;
        private float voxelSize;
        /// <summary>
        /// Physics time of Initialize; both lifetime and spawn grace are measured from it.
        /// </summary>
        private float spawnTime;
        /// <summary>
        /// Guards Shatter so a collision and an expired lifetime in the same step spawn debris
        /// once.
        /// </summary>
        private bool shattered;

        public static IReadOnlyList<VoxelChunk> All => all;

        public VoxelGrid Grid { get; private set; }
        public Rigidbody Body { get; private set; }
        public int VoxelCount => Grid == null ? 0 : Grid.Count;

        // With domain reload disabled statics survive between play sessions.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => all.Clear();

        public static void ClearAll()
        {
            // Walks backwards because destroying a chunk can run OnDisable, which removes it from
            // the list during the loop.
            for (var i = all.Count - 1; i >= 0; i--)
            {
                // Entries can already be destroyed objects, which Unity's null check catches.
                if (all[i] != null) { Destroy(all[i].gameObject); }
            }
            all.Clear();
        }

        /// <summary>Builds the chunk's colliders, mass, visual and wrap wiring.</summary>
        public void Initialize(
            VoxelGrid grid,
            float size,
            float visualScale,
            Material[] typeMaterials,
            DebrisPool pool,
            ChunkSettings chunkSettings)
        {
            Grid = grid;
            voxelSize = size;
            materials = typeMaterials;
            debrisPool = pool;
            settings = chunkSettings;
            // Fixed time rather than frame time, because the checks that read this run in
            // FixedUpdate and OnCollisionEnter.
            spawnTime = Time.fixedTime;

            // A box collider where each solid voxel is, and nowhere else, so a chunk's
            // hit shape matches its look.
            foreach (var type in VoxelMesher.SolidTypes)
            {
                foreach (var cell in grid.CellsOfType(type))
                {
                    // One collider per voxel: a chunk of 40 voxels gets 40 boxes.
                    var box = gameObject.AddComponent<BoxCollider>();
                    box.center = VoxelMesher.CellToLocal(grid, cell, size);
                    box.size = Vector3.one * size;
                }
            }

            // Runs after the colliders are added; it sets mass, centre and inertia explicitly from
            // the voxels.
            VoxelMass.Apply(Body, grid, size);

            // A child object carries the mesh so it keeps the chunk's layer while the chunk itself
            // holds the colliders.
            var visual = new GameObject("ChunkVisual") { layer = gameObject.layer };
            visual.transform.SetParent(transform, false);
            mesh = new Mesh { name = "ChunkVoxelMesh" };
            // A visualScale below 1 emits every face and draws the voxels as separate blocks.
            mesher.Rebuild(grid, size, mesh, visualScale);
            visual.AddComponent<MeshFilter>().sharedMesh = mesh;
            visual.AddComponent<MeshRenderer>().sharedMaterials = materials;

            // A ghost copy keeps the chunk visible across the world's wrap edge.
            visual.AddComponent<WrapGhost>();

            // Skipped when the prefab already has one, so there is never a second wrap component.
            if (GetComponent<ToroidalWrap>() == null) { gameObject.AddComponent<ToroidalWrap>(); }
        }

        /// <summary>
        /// Breaks the chunk into debris, one pooled fragment per solid voxel, then destroys it.
        /// Runs only once even if several break conditions fire together.
        /// </summary>
        public void Shatter()
        {
            if (shattered) { return; }
            shattered = true;

            // A pooled fragment needs a pool; with none at all the chunk is destroyed without
            // debris.
            DebrisPool pool = debrisPool != null ? debrisPool : DebrisPool.Instance;
            if (pool != null && Grid != null)
            {
                // Read before any destroy, because each fragment's velocity and offset come from
                // the body's current motion.
                Vector3 pivot = Body.worldCenterOfMass;
                Vector3 spin = Body.angularVelocity;

                VoxelType[] types = VoxelMesher.SolidTypes;
                for (int t = 0; t < types.Length; t++)
                {
                    VoxelType type = types[t];
                    // Material slot t matches SolidTypes[t], the same order the mesher uses for
                    // submeshes.
                    Material material = materials != null && t < materials.Length
                        ? materials[t] : null;
                    // Prefers the material's own colour so debris matches what was drawn, else the
                    // palette colour.
                    Color color = material != null && material.HasProperty(BaseColorId)
                        ? material.GetColor(BaseColorId) : VoxelPalette.ColorOf(type);

                    foreach (var cell in Grid.CellsOfType(type))
                    {
                        Vector3 point = transform.TransformPoint(
                            VoxelMesher.CellToLocal(Grid, cell, voxelSize));
                        ShipVoxelBody.RaiseVoxelPopped(point, type, color);
                        // GetPointVelocity includes spin, so fragments far from the pivot leave
                        // faster.
                        pool.Spawn(
                            point,
                            transform.rotation,
                            voxelSize,
                            material,
                            Body.GetPointVelocity(point),
                            spin,
                            point - pivot,
                            settings.debrisScatter,
                            type);
                    }
                }
            }

            // Destroy is deferred to the end of the frame, so the loop above still reads a live
            // transform and body.
            Destroy(gameObject);
        }

        private void Awake()
        {
            Body = GetComponent<Rigidbody>();
            // Drag and gravity are off; any pull comes through GravityWell registration.
            Body.useGravity = false;
            Body.linearDamping = 0f;
            Body.angularDamping = 0f;
            // Keeps motion in the XY plane, spinning only about Z.
            Body.constraints = RigidbodyConstraints.FreezePositionZ | RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationY;
        }

        private void OnEnable()
        {
            all.Add(this);
            // Paired with OnDisable so pooled or disabled chunks drop out of both lists.
            GravityWell.Register(Body);
        }

        private void OnDisable()
        {
            all.Remove(this);
            GravityWell.Unregister(Body);
        }

        private void OnDestroy()
        {
            // The mesh is created in code, not an asset, so it is freed here or it leaks.
            if (mesh != null) { Destroy(mesh); }
        }

        // ---- break-up ---------------------------------------------------------------

        private void FixedUpdate()
        {
            // A lifetime of 0 or less never expires.
            if (settings.lifetime > 0f && Time.fixedTime - spawnTime >= settings.lifetime)
            {
                Shatter();
            }
        }

        private void OnCollisionEnter(Collision collision)
        {
            // Collisions during the grace window after detaching, such as with the ship the chunk
            // came from, are ignored.
            if (Time.fixedTime - spawnTime < settings.spawnGrace) { return; }

            if (collision.relativeVelocity.magnitude >= settings.shatterSpeed) { Shatter(); }
        }
    }
}
