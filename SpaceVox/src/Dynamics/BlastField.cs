using System;
using System.Collections.Generic;
using SpaceVox.Core;
using SpaceVox.VoxelSystem;
using UnityEngine;
using UnityEngine.Rendering;

namespace SpaceVox.Dynamics
{
    /// <summary>
    /// Explosions against voxel hulls.
    ///
    /// <b>Nothing here knows what a weapon is.</b> A sting blaster, a missile,
    /// a mining charge: anything that wants an explosion hands over a
    /// <see cref="BlastSpec"/> and this field does the rest — shoves the bodies
    /// in range and chips voxels away within the blast radius. A new weapon is
    /// a new set of numbers, not new code.
    ///
    /// Impulse falls off with distance, and bodies lighter than
    /// <c>lightBodyMass</c> take a proportionally smaller push.
    /// </summary>
    public class BlastField : MonoBehaviour
    {
        public static BlastField Instance { get; private set; }
        public int DetonationCount { get; private set; }
        public int PendingCount => pending.Count;
        public int ActiveFlashCount => activeFlashes.Count;
        public int FlashesShown { get; private set; }

        /// <summary>
        /// Bodies lighter than this take a proportionally smaller impulse, so
        /// debris is pushed rather than launched.
        /// </summary>
        [Tooltip("Bodies lighter than this take a proportionally smaller impulse, so debris is pushed rather than launched.")]
        [SerializeField] private float lightBodyMass = 0.5f;

        /// <summary>
        /// Flashes are drawn this far along Z, in front of the hulls.
        /// </summary>
        [Tooltip("Flashes are drawn this far along Z, in front of the hulls.")]
        [SerializeField] private float flashDepth = -0.6f;

        [SerializeField] private int prewarmFlashes = 6;

        [SerializeField] private Material flashMaterial;
        public Material FlashMaterial => ResolveMaterial();

        private readonly List<Pending> pending = new List<Pending>();
        private readonly List<Rigidbody> bodies = new List<Rigidbody>();
        private readonly List<Vector3> nearestPoints = new List<Vector3>();
        private readonly List<float> nearestSqr = new List<float>();

        private readonly List<Flash> activeFlashes = new List<Flash>();
        private readonly Stack<Flash> freeFlashes = new Stack<Flash>();
        private MaterialPropertyBlock block;
        private Material runtimeMaterial;
        private Mesh quad;

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int IntensityId = Shader.PropertyToID("_Intensity");
        private static readonly int ProgressId = Shader.PropertyToID("_Progress");
        private static readonly int RingId = Shader.PropertyToID("_Ring");
        private static readonly int RaysId = Shader.PropertyToID("_Rays");
        private static readonly int SeedId = Shader.PropertyToID("_Seed");

        private const int MaxBlastsPerStep = 16;
        /// <summary>
        /// Shared across instances and sized at 192; overlaps beyond that in one query are dropped,
        /// so a very large blast in a crowded area reaches only the first 192 colliders.
        /// </summary>
        private static readonly Collider[] Overlaps = new Collider[192];

        /// <summary>
        /// Fires for every detonation, with the spec that drove it.
        /// </summary>
        public event Action<Vector3, BlastSpec> OnDetonated;
        public const string FlashShaderName = "SpaceVox/Flash";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Instance = null;

        public static BlastField GetOrCreate()
        {
            if (Instance != null) return Instance;
            return new GameObject("BlastField").AddComponent<BlastField>();
        }

        /// <summary>
        /// An explosion at <paramref name="position"/>, queued and resolved in
        /// a later physics step.
        /// </summary>
        public void Detonate(Vector3 position, in BlastSpec spec)
        {
            // Blasts live on the Z = 0 play plane whatever depth the caller passes; the flash is
            // moved to flashDepth separately.
            position.z = 0f;
            DetonationCount++;
            pending.Add(new Pending { position = position, spec = spec });

            // The fireball. Damage and motion are resolved in the physics
            // step; this is what the blast looks like.
            ShowFlash(position, spec.flashColor, spec.flashIntensity,
                spec.flashSize, spec.flashDuration,
                spec.flashRing, spec.flashRays);

            // Listeners hear of the blast when it is queued, before any damage or impulse has been
            // resolved.
            OnDetonated?.Invoke(position, spec);
        }

        public void Clear()
        {
            pending.Clear();
            for (int i = activeFlashes.Count - 1; i >= 0; i--) ReleaseFlash(i);
        }

        private void Awake()
        {
            // A second BlastField would replace the singleton silently; GetOrCreate only makes one
            // when none exists.
            Instance = this;
            block = new MaterialPropertyBlock();
            quad = Resources.GetBuiltinResource<Mesh>("Quad.fbx");
            for (int i = 0; i < prewarmFlashes; i++)
                freeFlashes.Push(CreateFlash());
        }

        private void OnDestroy()
        {
            // Only clears the singleton if it still points here, so a newer instance is not unset
            // by an older one being destroyed.
            if (Instance == this) Instance = null;
            if (runtimeMaterial != null) Destroy(runtimeMaterial);
        }

        private void FixedUpdate()
        {
            if (pending.Count == 0) return;
            int count = 0;
            // At most 16 blasts resolve per physics step; the rest stay queued in order and are
            // taken from the front next step, so a burst of detonations spreads over several
            // steps.
            for (; count < pending.Count && count < MaxBlastsPerStep; count++)
            {
                Pending blast = pending[count];
                Resolve(in blast);
            }
            // Removing after the loop keeps indices stable while Resolve runs; any Detonate during
            // resolution appends behind the processed ones and survives.
            pending.RemoveRange(0, count);
        }

        void Update()
        {
            float now = Time.time;
            // Iterates backwards because ReleaseFlash swaps the last entry into the freed slot;
            // going forwards would skip the moved flash.
            for (int i = activeFlashes.Count - 1; i >= 0; i--)
            {
                Flash flash = activeFlashes[i];
                // A zero duration counts as finished at once. ShowFlash already rejects those, so
                // this only guards the division.
                float t = flash.duration > 0f ? (now - flash.startTime) / flash.duration : 1f;
                if (t >= 1f)
                {
                    ReleaseFlash(i);
                    continue;
                }
                flash.transform.position += flash.velocity * Time.deltaTime;
                ApplyFlash(flash, t);
            }
        }

        private void Resolve(in Pending blast)
        {
            Vector3 center = blast.position;
            float radius = blast.spec.radius;
            if (radius <= 0f) return;

            // One reaction per body. A hull is many colliders, so each body
            // keeps only its collider point nearest the blast.
            int count = Physics.OverlapSphereNonAlloc(center, radius, Overlaps,
                ~0, QueryTriggerInteraction.Ignore);
            bodies.Clear();
            nearestPoints.Clear();
            nearestSqr.Clear();

            for (int i = 0; i < count; i++)
            {
                Rigidbody body = Overlaps[i].attachedRigidbody;
                if (body == null || body.isKinematic) continue;
                Vector3 point = Overlaps[i].ClosestPoint(center);
                float sqr = (point - center).sqrMagnitude;
                // Linear search keeps one entry per rigidbody; the three lists stay index-aligned,
                // so any change must add, update and clear all of them together.
                int index = bodies.IndexOf(body);
                if (index < 0)
                {
                    bodies.Add(body);
                    nearestPoints.Add(point);
                    nearestSqr.Add(sqr);
                }
                else if (sqr < nearestSqr[index])
                {
                    nearestPoints[index] = point;
                    nearestSqr[index] = sqr;
                }
                // The shared static buffer is nulled as it is read so it holds no collider
                // references between blasts.
                Overlaps[i] = null;
            }

            for (int i = 0; i < bodies.Count; i++)
            {
                // Falloff is linear in distance from the body's nearest collider point, not its
                // centre: a point at 3 with radius 4 gives 1 - 0.75 = 0.25, and anything at or
                // past the radius gives 0 and is skipped.
                float falloff = 1f - Mathf.Clamp01(Mathf.Sqrt(nearestSqr[i]) / radius);
                if (falloff <= 0f || blast.spec.impulse <= 0f) continue;

                Rigidbody body = bodies[i];
                // Pushed along the line from the blast's centre to the body's
                // centre of mass.
                Vector3 direction = body.worldCenterOfMass - center;
                // Pushes stay in the XY plane; a Z component would lift bodies off the play plane.
                direction.z = 0f;
                // A body centred on the blast has no usable direction, so the nearest contact
                // point is tried next, and a random in-plane direction last, keeping normalized
                // from producing a zero push.
                if (direction.sqrMagnitude < 1e-6f)
                {
                    direction = nearestPoints[i] - center;
                    direction.z = 0f;
                }
                if (direction.sqrMagnitude < 1e-6f)
                    direction = (Vector3)UnityEngine.Random.insideUnitCircle.normalized;

                // Bodies at or above lightBodyMass take the full impulse; lighter ones scale by
                // mass ratio, so with the default 0.5 a 0.1-mass shard gets 0.2 of it. A
                // non-positive threshold turns the scaling off.
                float lightness = lightBodyMass > 0f
                    ? Mathf.Min(1f, body.mass / lightBodyMass)
                    : 1f;

                // Applied at the nearest point rather than the centre of mass, so an off-centre
                // hit spins the body as well as pushing it.
                body.AddForceAtPosition(
                    direction.normalized * (blast.spec.impulse * falloff * lightness),
                    nearestPoints[i],
                    ForceMode.Impulse);
            }

            // Impulse is applied before this check, so a zero-damage spec still shoves bodies but
            // chips nothing.
            if (blast.spec.damage <= 0f) return;

            // Voxels. A blast chips every block within its radius, and loose
            // chunks in range shatter.
            for (int i = 0; i < bodies.Count; i++)
            {
                Rigidbody body = bodies[i];
                // A body can be destroyed between the overlap query and this pass, since damaging
                // one hull can break others apart; Unity's null check covers destroyed objects.
                if (body == null) continue;

                if (body.TryGetComponent(out ShipVoxelBody hull))
                {
                    if (!hull.IsDestroyed)
                        hull.ApplyDamageInSphere(center, radius,
                            blast.spec.damage, falloff: true);
                }
                else if (body.TryGetComponent(out VoxelChunk shard))
                {
                    shard.Shatter();
                }
            }
        }

        /// <summary>
        /// A self-contained fireball — the same machinery a detonation uses,
        /// with no damage or impulse behind it, usable for other effects. It
        /// does not return the flash, so a caller cannot keep writing to it
        /// after it has gone back to the pool.
        ///
        /// <paramref name="velocity"/> drifts it across the plane while it plays.
        /// </summary>
        public void ShowFlash(Vector3 position, Color color, float intensity,
            float size, float duration, float ring = 0f, float rays = 0f,
            Vector3 velocity = default)
        {
            if (size <= 0f || duration <= 0f) return;
            // The pool grows on demand when the prewarmed flashes run out; released flashes return
            // to freeFlashes and are never destroyed.
            Flash flash = freeFlashes.Count > 0 ? freeFlashes.Pop() : CreateFlash();
            flash.color = color;
            flash.intensity = intensity;
            flash.size = size;
            flash.duration = duration;
            flash.ring = ring;
            flash.rays = rays;
            // A random phase in 0 to about 2π so flashes played together do not look identical.
            flash.seed = UnityEngine.Random.value * 6.2832f;
            velocity.z = 0f;
            flash.velocity = velocity;
            flash.startTime = Time.time;
            flash.transform.position = new Vector3(position.x, position.y, flashDepth);
            flash.transform.localScale = new Vector3(size, size, 1f);
            flash.gameObject.SetActive(true);
            activeFlashes.Add(flash);
            FlashesShown++;
            // Writes the starting state immediately so the first rendered frame does not show the
            // previous use's property block.
            ApplyFlash(flash, 0f);
        }

        private void ApplyFlash(Flash flash, float t)
        {
            // One property block is reused for every flash; SetPropertyBlock copies its values
            // into the renderer, so overwriting it for the next flash is fine.
            block.SetColor(BaseColorId, flash.color);
            block.SetFloat(IntensityId, flash.intensity);
            block.SetFloat(ProgressId, t);
            block.SetFloat(RingId, flash.ring);
            block.SetFloat(RaysId, flash.rays);
            block.SetFloat(SeedId, flash.seed);
            flash.renderer.SetPropertyBlock(block);
        }

        /// <summary>
        /// Swap-with-last removal is O(1) but does not keep activeFlashes in order; nothing here
        /// depends on that order.
        /// </summary>
        private void ReleaseFlash(int index)
        {
            Flash flash = activeFlashes[index];
            int last = activeFlashes.Count - 1;
            activeFlashes[index] = activeFlashes[last];
            activeFlashes.RemoveAt(last);
            flash.gameObject.SetActive(false);
            freeFlashes.Push(flash);
        }

        private Flash CreateFlash()
        {
            var go = new GameObject("BlastFlash");
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = quad;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = ResolveMaterial();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // A blast at the wrap edge still reads on both sides of the
            // join; without this it pops at whichever edge owns its origin.
            go.AddComponent<WrapGhost>();
            go.SetActive(false);
            return new Flash { gameObject = go, transform = go.transform, renderer = renderer };
        }

        /// <summary>
        /// An assigned material wins; otherwise one runtime material is built once, shared by all
        /// flashes, and destroyed in OnDestroy.
        /// </summary>
        private Material ResolveMaterial()
        {
            if (flashMaterial != null) return flashMaterial;
            if (runtimeMaterial == null)
            {
                Shader shader = Shader.Find(FlashShaderName);
                if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
                runtimeMaterial = new Material(shader) { name = "BlastFlash_Runtime" };
            }
            return runtimeMaterial;
        }

        private class Flash
        {
            public GameObject gameObject;
            public Transform transform;
            public MeshRenderer renderer;
            public Color color;
            public float intensity;
            public float size;
            public float startTime;
            public float duration;
            public float ring;
            public float rays;
            public float seed;
            public Vector3 velocity;
        }

        private struct Pending
        {
            public Vector3 position;
            public BlastSpec spec;
        }
    }
}
