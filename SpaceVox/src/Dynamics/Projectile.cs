using System.Collections.Generic;
using SpaceVox.Core;
using SpaceVox.VoxelSystem;
using UnityEngine;
using UnityEngine.Rendering;

namespace SpaceVox.Dynamics
{
    /// <summary>
    /// One pooled round. Moves on its own velocity, not on transform.up: weapons
    /// fire from many muzzles at once, and a bolt spawned under one of those has to
    /// keep the velocity it was given rather than turn into the muzzle's heading.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class Projectile : MonoBehaviour
    {
        public const string BoltShaderName = "SpaceVox/Bolt";

        /// <summary>The geometry the glow falloffs below are authored against.</summary>
        public const float ReferenceRadius = 0.12f;
        public const float BoltLength = 1.8f;
        public const float BoltWidth = 0.9f;

        /// <summary>
        /// The most glow layers a bolt ever draws, including its core.
        /// </summary>
        public const int MaxGlowLayers = 3;

        /// <summary>
        /// Each glow layer is this fraction of the core's size larger than the one under it,
        /// and <see cref="LayerDim"/> times as bright.
        /// </summary>
        public const float LayerGrowth = 0.60f;
        public const float LayerDim = 0.5f;

        public const float ShrapnelSpeed = 18f;
        public const float ShrapnelLifetime = 0.45f;

        private static readonly RaycastHit[] Hits = new RaycastHit[16];
        private static readonly int IntensityId = Shader.PropertyToID("_Intensity");
        private static readonly int PhaseId = Shader.PropertyToID("_Phase");

        private ProjectilePool pool;
        private Rigidbody ownerBody;

        public ProjectileSpec Spec => spec;
        private ProjectileSpec spec;
        private LayerMask hitMask;

        private Vector3 lastPosition;
        private float expireTime;
        private float graceUntil;

        private MeshRenderer meshRenderer;
        private MaterialPropertyBlock block;
        private float baseIntensity = 5f;

        public Rigidbody Body { get; private set; }
        public ShipVoxelBody Owner { get; private set; }
        public Rigidbody Target { get; set; }
        public int LaunchId { get; private set; }
        public bool IsLive => gameObject.activeSelf;

        /// <summary>
        /// The glow planes stacked over the core: one per layer above the core, so
        /// MaxGlowLayers - 1 of them.
        /// </summary>
        private readonly Transform[] layerTransforms = new Transform[MaxGlowLayers - 1];
        private readonly MeshRenderer[] layerRenderers = new MeshRenderer[MaxGlowLayers - 1];

        /// <summary>
        /// How many layers a bolt of this stack depth draws, counting the core: 1 at a single
        /// shot, one more per two points of depth, capped at <see cref="MaxGlowLayers"/>.
        /// </summary>
        public static int GlowLayersFor(int stackDepth) =>
            Mathf.Clamp(1 + Mathf.Max(1, stackDepth) / 2, 1, MaxGlowLayers);

        public int GlowLayers { get; private set; } = 1;

        /// <summary>
        /// The size of glow layer <paramref name="layer"/> as a multiple of the core's own scale:
        /// 1 for the core (layer 0), <see cref="LayerGrowth"/> more for each layer out.
        /// </summary>
        public static float LayerScale(int layer) => 1f + LayerGrowth * Mathf.Max(0, layer);

        /// <summary>
        /// How many halo layers above the core are switched on right now.
        /// </summary>
        public int ActiveLayerObjects
        {
            get
            {
                int count = 0;
                for (int i = 0; i < layerTransforms.Length; i++)
                    if (layerTransforms[i] != null && layerTransforms[i].gameObject.activeSelf) count++;
                return count;
            }
        }

        /// <summary>
        /// A slot index the owning pool may keep for this round; -1 when unassigned.
        /// </summary>
        public int ActiveIndex { get; set; } = -1;

        /// <summary>
        /// The size of this bolt's visible effect, derived from
        /// <see cref="ProjectileSpec.visualScale"/> or, failing that, from
        /// <see cref="ProjectileSpec.radius"/>.
        /// </summary>
        public float VisualLength { get; private set; }
        public float VisualWidth { get; private set; }
        public float GlowRadius { get; private set; }

        public void Initialize(ProjectilePool owningPool)
        {
            pool = owningPool;
            Body = GetComponent<Rigidbody>();
            Body.useGravity = false;
            Body.linearDamping = 0f;
            Body.angularDamping = 0f;
            // Movement is held to the play plane and the rigidbody never spins; heading is set
            // from velocity in FixedUpdate.
            Body.constraints = RigidbodyConstraints.FreezePositionZ
                               | RigidbodyConstraints.FreezeRotationX
                               | RigidbodyConstraints.FreezeRotationY
                               | RigidbodyConstraints.FreezeRotationZ;

            meshRenderer = GetComponent<MeshRenderer>();
            block = new MaterialPropertyBlock();

            Material material = meshRenderer != null ? meshRenderer.sharedMaterial : null;
            // The authored intensity becomes the baseline that spec.brightness scales, so the
            // material is left unchanged.
            if (material != null && material.HasProperty(IntensityId))
                baseIntensity = material.GetFloat(IntensityId);

            MeshFilter meshFilter = GetComponent<MeshFilter>();
            // Without a mesh filter and renderer on the round, no halo layers are made and the
            // slots stay null, which Launch and ActiveLayerObjects both tolerate.
            for (int i = 0; i < layerTransforms.Length && meshFilter != null && meshRenderer != null; i++)
            {
                GameObject layer = new GameObject("GlowLayer" + (i + 1));
                layer.layer = gameObject.layer;  // the bolt's own layer
                layer.transform.SetParent(transform, false);
                layer.AddComponent<MeshFilter>().sharedMesh = meshFilter.sharedMesh;
                MeshRenderer rendererForLayer = layer.AddComponent<MeshRenderer>();
                rendererForLayer.sharedMaterial = material;
                rendererForLayer.shadowCastingMode = ShadowCastingMode.Off;
                rendererForLayer.receiveShadows = false;
                // Each layer carries its own WrapGhost, matching the core.
                layer.AddComponent<WrapGhost>();
                layer.SetActive(false);
                layerTransforms[i] = layer.transform;
                layerRenderers[i] = rendererForLayer;
            }
        }

        public void Launch(ShipVoxelBody owner, Vector3 position, Vector3 velocity,
            in ProjectileSpec newSpec, LayerMask mask)
        {
            Owner = owner;
            ownerBody = owner != null ? owner.Body : null;
            Target = null;
            // LaunchId goes up on every launch so a holder of a pooled round can tell one flight
            // from the next.
            LaunchId++;
            spec = newSpec;
            hitMask = mask;

            // An explicit visualScale wins; otherwise the scale follows the hit radius, so radius
            // 0.24 draws the bolt at twice its reference size.
            float scale = spec.visualScale > 0f
                ? spec.visualScale
                : (spec.radius > 0f ? spec.radius / ReferenceRadius : 1f);
            VisualLength = BoltLength * scale;
            VisualWidth = BoltWidth * scale;

            Quaternion rotation = FacingFor(velocity, transform.rotation);
            transform.SetPositionAndRotation(position, rotation);
            // Width goes on x and length on y, because FacingFor points local up along the
            // velocity.
            transform.localScale = new Vector3(VisualWidth, VisualLength, 1f);

            if (meshRenderer != null)
            {
                block.SetFloat(IntensityId,
                    baseIntensity * (spec.brightness > 0f ? spec.brightness : 1f));
                block.SetFloat(PhaseId, Random.value * Mathf.PI * 2f);  // shimmer, so bolts do not pulse in lockstep
                meshRenderer.SetPropertyBlock(block);
            }

            GlowLayers = GlowLayersFor(spec.stackDepth);
            // With 3 layers the glow radius is VisualWidth * 0.5 * 2.2.
            GlowRadius = VisualWidth * 0.5f * LayerScale(GlowLayers - 1);  // the outermost layer this bolt draws

            for (int i = 0; i < layerTransforms.Length; i++)
            {
                if (layerTransforms[i] == null) continue;
                int layerNumber = i + 1;
                bool drawLayer = layerNumber < GlowLayers;  // a 1-deep shot shows no halo at all
                layerTransforms[i].gameObject.SetActive(drawLayer);
                if (!drawLayer) continue;

                float scaleForLayer = LayerScale(layerNumber);
                layerTransforms[i].localScale = new Vector3(scaleForLayer, scaleForLayer, 1f);
                // Centred on the core, and pushed back in z enough that it never z-fights.
                layerTransforms[i].localPosition = new Vector3(0f, 0f, 0.01f * layerNumber);

                // Each rung is dimmer than the one under it.
                block.SetFloat(IntensityId,
                    baseIntensity
                    * (spec.brightness > 0f ? spec.brightness : 1f)
                    * Mathf.Pow(LayerDim, layerNumber));
                block.SetFloat(PhaseId, Random.value * Mathf.PI * 2f);
                layerRenderers[i].SetPropertyBlock(block);
            }

            // The object is activated before its rigidbody state is written, so the body is live
            // when it takes its new position and velocity.
            gameObject.SetActive(true);
            Body.position = position;
            Body.rotation = rotation;
            Body.linearVelocity = velocity;
            // lastPosition starts at the muzzle, so the first sweep covers the whole first step.
            lastPosition = position;
            expireTime = Time.fixedTime + spec.lifetime;
            graceUntil = Time.fixedTime + spec.selfHitGrace;
            // Every launch registers the body with GravityWell, and Retire unregisters it, so
            // pooled rounds are not left registered.
            GravityWell.Register(Body);
        }

        /// <summary>Drops the round out of every world that knows it -- its pool calls this on release.</summary>
        public void Retire()
        {
            GravityWell.Unregister(Body);
            Body.linearVelocity = Vector3.zero;
            Owner = null;
            ownerBody = null;
            Target = null;
            gameObject.SetActive(false);
        }

        private static Quaternion FacingFor(Vector3 velocity, Quaternion fallback)
        {
            // Only the x and y components count, since the round moves in the play plane; at
            // near-zero speed the previous heading is kept.
            if (velocity.x * velocity.x + velocity.y * velocity.y < 1e-6f)
                return fallback;
            // Atan2(-x, y) measures the angle from local up, so a velocity of (1, 0) gives -90
            // degrees.
            float angle = Mathf.Atan2(-velocity.x, velocity.y) * Mathf.Rad2Deg;
            return Quaternion.Euler(0f, 0f, angle);
        }

        private void FixedUpdate()
        {
            float now = Time.fixedTime;
            if (now >= expireTime)
            {
                pool.Release(this);
                return;
            }

            if (spec.homing > 0f) Home();

            Vector3 current = Body.position;
            Vector3 travel = current - lastPosition;
            float distance = travel.magnitude;
            // The sweep runs from the previous position to the present one, so a fast round cannot
            // pass through a thin collider between steps.
            if (distance > 1e-5f && Sweep(lastPosition, travel / distance, distance, now))
                return;

            // Wrapping comes after the sweep, so the sweep never spans the jump across the arena.
            Vector3 wrapped = ToroidalWrap.WrapPosition(current, ToroidalWrap.ArenaHalfExtents);
            if (wrapped.x != current.x || wrapped.y != current.y) Body.position = wrapped;
            lastPosition = wrapped;

            // Keep the bolt's heading in step with its curving velocity.
            Body.rotation = FacingFor(Body.linearVelocity, Body.rotation);
        }

        private void Home()
        {
            if (Target == null || !Target.gameObject.activeInHierarchy) return;

            Vector3 velocity = Body.linearVelocity;
            float speed = velocity.magnitude;

            // Steer toward where the target wraps to, not where it sits in world coordinates.
            // The delta is flattened onto the play plane.
            Vector3 toTarget = ToroidalWrap.ShortestDelta(Body.position, Target.worldCenterOfMass, ToroidalWrap.ArenaHalfExtents);
            toTarget.z = 0f;
            // Speed is tested only here so that a target sitting on the round, or a stalled round,
            // leaves the velocity as it is.
            if (speed < 0.001f || toTarget.sqrMagnitude < 1e-4f) return;

            Vector3 direction = velocity / speed;
            Vector3 desired = toTarget.normalized;
            // spec.homing is a turn rate in degrees per second; at 90 and a 0.02 s step the round
            // turns at most 1.8 degrees.
            float turn = spec.homing * Mathf.Deg2Rad * Time.fixedDeltaTime;
            Vector3 steered = Vector3.RotateTowards(direction, desired, turn, 0f);

            // Homing only turns the velocity; the speed is kept.
            Body.linearVelocity = steered * speed;
        }

        /// <summary>
        /// Bursts the warhead from wherever the round is now and lets it go. The hit is reported
        /// even when nothing is struck.
        /// </summary>
        public void Detonate()
        {
            if (!IsLive) return;
            Vector3 at = Body.position;
            // A round at rest reports world up as its direction.
            Vector3 dir = Body.linearVelocity.sqrMagnitude > 1e-6f ? Body.linearVelocity.normalized : Vector3.up;
            Burst(at);
            pool.NotifyHit(at, dir);
            pool.Release(this);
        }

        /// <summary>
        /// Throws the warhead's fragments at <paramref name="at"/>, evenly spread around it.
        /// Each one is a fresh bolt with <see cref="ProjectileSpec.shrapnel"/> at 0, so they cannot
        /// burst in turn.
        /// </summary>
        private void Burst(Vector3 at)
        {
            // Shrapnel needs both a count and damage; if either is zero, no fragments are made.
            if (spec.shrapnel <= 0 || spec.shrapnelDamage <= 0f) return;

            // A fragment is small, cheap, and short-lived on purpose. It keeps its launcher as
            // owner and carries no shrapnel of its own, so it cannot chain.
            ProjectileSpec fragment = new ProjectileSpec
            {
                damage = spec.shrapnelDamage,
                splashFraction = 0f,
                lifetime = ShrapnelLifetime,
                selfHitGrace = 1.45f,
                radius = ReferenceRadius * 0.8f,
                visualScale = 0.55f,
                impactImpulse = 0.1f,
                brightness = 1.2f,
                stackDepth = 1,
                fromUfo = spec.fromUfo
            };

            ShipVoxelBody source = Owner;
            // A random starting angle keeps every burst from throwing its fragments along the same
            // axes.
            float offset = Random.value * Mathf.PI * 2f;
            for (int i = 0; i < spec.shrapnel; i++)
            {
                // Fragments are evenly spaced: six fragments lie 60 degrees apart.
                float angle = offset + i * Mathf.PI * 2f / spec.shrapnel;
                Vector3 dir = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);

                // A touch ahead of the burst point so the fragment is not born inside the round
                // that made it.
                pool.Fire(source, at + dir * 0.25f, dir * ShrapnelSpeed, fragment);
            }
        }

        /// <summary>
        /// The nearest shield, other than the firing ship's own, that this step's line crosses
        /// closer than <paramref name="limit"/>.
        /// </summary>
        private bool TryHitShield(Vector3 origin, Vector3 dir, float dist, float limit,
                                  out EnergyShield found, out float foundDistance)
        {
            found = null;
            foundDistance = limit;

            IReadOnlyList<EnergyShield> shields = EnergyShield.Active;
            for (int i = 0; i < shields.Count; i++)
            {
                // The firing ship's own shield never stops its rounds.
                if (shields[i].Ship == Owner) continue;
                if (!shields[i].Intersects(origin, dir, dist, spec.radius, out float distance)) continue;
                if (distance >= foundDistance) continue;

                found = shields[i];
                foundDistance = distance;
            }
            return found != null;
        }

        /// <summary>
        /// The nearest UFO this step's line crosses closer than <paramref name="limit"/>.
        /// A UFO's own rounds are never tested against UFOs (see <see cref="Sweep"/>).
        /// </summary>
        private bool TryHitUfo(Vector3 origin, Vector3 dir, float dist, float limit,
                               out AlienUfo found, out float foundDistance)
        {
            found = null;
            foundDistance = limit;

            IReadOnlyList<AlienUfo> ufos = AlienUfo.Active;
            for (int i = 0; i < ufos.Count; i++)
            {
                if (!ufos[i].Intersects(origin, dir, dist, spec.radius, out float distance)) continue;
                if (distance >= foundDistance) continue;

                found = ufos[i];
                foundDistance = distance;
            }
            return found != null;
        }

        /// <summary>Returns true if the round ended its life this fixed step.</summary>
        private bool Sweep(Vector3 origin, Vector3 dir, float dist, float now)
        {
            // Hits is a single static buffer shared by every round, so the results are read before
            // anything else can cast.
            int hitCount = Physics.SphereCastNonAlloc(origin, spec.radius, dir, Hits, dist,
                hitMask, QueryTriggerInteraction.Ignore);

            int best = -1;
            float bestDistance = float.MaxValue;
            bool graceActive = now < graceUntil;
            for (int i = 0; i < hitCount; i++)
            {
                // During the grace window the round ignores its own ship, so it cannot strike the
                // hull it was fired from.
                if (graceActive && ownerBody != null && Hits[i].rigidbody == ownerBody)
                    continue;
                // SphereCastNonAlloc does not sort its hits, so pick the nearest.
                if (Hits[i].distance >= bestDistance) continue;
                bestDistance = Hits[i].distance;
                best = i;
            }

            // UFOs and shields only count when they are nearer than the closest physics hit.
            float bound = best >= 0 ? bestDistance : float.MaxValue;

            AlienUfo ufoHit = null;
            float ufoDistance = bound;
            // A UFO's rounds skip every UFO, so aliens cannot hit each other.
            bool ufoFound = !spec.fromUfo &&
                TryHitUfo(origin, dir, dist, bound, out ufoHit, out ufoDistance);

            if (TryHitShield(origin, dir, dist, ufoDistance, out EnergyShield shield, out float shieldDistance))
            {
                Vector3 boltExitPoint = origin + dir * shieldDistance;
                float passed = shield.Absorb(boltExitPoint, spec.damage);
                if (passed <= 0f)
                {
                    // Stopped by the shield.
                    pool.NotifyHit(boltExitPoint, dir);
                    pool.Release(this);
                    return true;
                }

                // Punched through: the round goes on with whatever damage got past.
                spec.damage = passed;
            }

            if (ufoFound)
            {
                Vector3 ufoPoint = origin + dir * ufoDistance;
                ufoHit.TakeHit(spec.damage, ufoPoint);
                pool.NotifyHit(ufoPoint, dir);
                pool.Release(this);
                return true;
            }

            if (best < 0) return false;

            RaycastHit hit = Hits[best];
            // A cast that starts inside a collider reports distance 0 and no point; use the origin.
            Vector3 impactPoint = hit.distance > 0f ? hit.point : origin;

            ShipVoxelBody body = hit.rigidbody != null
                ? hit.rigidbody.GetComponent<ShipVoxelBody>()
                : null;

            if (body != null && body.TryGetCell(hit.collider, out Vector3Int cell))
            {
                body.ApplyBlast(cell, spec.damage, spec.splashFraction, impactPoint);

                // No hull left to carry an impulse.
                if (!body.IsDestroyed && spec.impactImpulse > 0f)
                    body.Body.AddForceAtPosition(dir * spec.impactImpulse,
                        impactPoint, ForceMode.Impulse);
            }
            else if (hit.rigidbody != null && hit.rigidbody.TryGetComponent<VoxelChunk>(out VoxelChunk chunk))
            {
                chunk.Shatter();
            }

            // The burst is pulled back along the path, so its fragments are not born inside the
            // struck collider.
            Burst(impactPoint - dir * 0.3f);

            // Every round that stops reports itself.
            pool.NotifyHit(impactPoint, dir);

            // A round that stops on a planet throws a flare.
            if (hit.collider != null && hit.collider.TryGetComponent(out PlanetContact _))
                PlanetFlares.TryRaise(impactPoint, dir, 1f, false, null);

            pool.Release(this);
            return true;
        }
    }
}
