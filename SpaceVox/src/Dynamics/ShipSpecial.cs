/*
 * Gives a ship one special ability. Each physics step it reads the controller's special input, and
 * TryUse checks readiness and energy before dispatching to one of five abilities. When an ability
 * goes off, TryUse pays the power pool, starts the cooldown and raises the events. SetAbility
 * picks the ability and its stats, and SetTarget names a preferred enemy; ResolveTarget falls back
 * to the nearest live ship by wrapped distance. The hull radius is recached on every grid rebuild
 * and sizes spawn offsets, blink clearance, pulse reach and flashes.
 */
using UnityEngine;
using SpaceVox.Core;
using SpaceVox.VoxelSystem;

namespace SpaceVox.Dynamics
{
    /// <summary>
    /// Awake fetches both components and later code uses them without null checks, so the attribute
    /// keeps them present.
    /// </summary>
    [RequireComponent(typeof(ShipVoxelBody), typeof(ShipController))]
    public class ShipSpecial : MonoBehaviour
    {
        // ---- tuning --------------------------------------------------------

        public const float MissileSpeed = 24f;
        public const float TrackerSpeed = 17f;
        /// <summary>
        /// Also used as the homing value of the rear missile, not only the tracker.
        /// </summary>
        public const float TrackerTurnRate = 150f;
        /// <summary>How long a tracker has to lock on before the fuel runs out.</summary>
        public const float TrackerLifetime = 3.2f;

        /// <summary>
        /// Drones alternate sides by index parity, so an even count splits them evenly left and
        /// right.
        /// </summary>
        public const int DroneCount = 2;
        public const float DroneLifetime = 8f;

        static readonly Color BlinkColor = new Color(0.55f, 0.75f, 1f);
        static readonly Color AegisColor = new Color(0.35f, 0.95f, 1f);

        /// <summary>
        /// Starts with the None stats, so Stats, Charge and EnergyCost have values before
        /// SetAbility runs.
        /// </summary>
        SpecialStats stats = Armaments.Special(SpecialAbility.None);
        ShipVoxelBody voxelBody;
        ShipController controller;
        /// <summary>
        /// Stays 1 until CacheBounds first runs against a built grid.
        /// </summary>
        float hullRadius = 1f;
        /// <summary>
        /// May be null or stale; ResolveTarget rechecks it on every use.
        /// </summary>
        ShipVoxelBody target;

        SpecialAbility ability;
        /// <summary>
        /// In Time.fixedTime seconds; 0 means ready at once.
        /// </summary>
        float readyAt;

        public SpecialAbility Ability => ability;
        public SpecialStats Stats => stats;
        public ShipVoxelBody Target => target;
        public int Uses { get; private set; }
        public int LastCleared { get; private set; }
        public float HullRadius => hullRadius;

        public bool IsReady => ability != SpecialAbility.None
            && !voxelBody.IsDestroyed && Time.fixedTime >= readyAt
            // A dead reactor is a dead engine.
            && controller.Power.HasCore;

        /// <summary>0 just used, 1 ready.</summary>
        public float Charge
        {
            get
            {
                // With no ability the bar reads empty rather than full.
                if (ability == SpecialAbility.None) return 0f;
                // Example: cooldown 4 with 1 second left gives 1 - 1/4 = 0.75. The Max guard
                // avoids dividing by zero when the cooldown is 0.
                return Time.fixedTime >= readyAt
                    ? 1f
                    : 1f - Mathf.Clamp01((readyAt - Time.fixedTime) / Mathf.Max(stats.cooldown, 0.001f));
            }
        }

        public event System.Action<SpecialAbility, Vector3> OnUsed;
        /// <summary>
        /// Static, so one subscriber hears every ship's special; ResetStatics clears it at
        /// subsystem registration so handlers do not outlive a play session when domain reload is
        /// skipped.
        /// </summary>
        public static event System.Action<ShipSpecial, SpecialAbility, Vector3> OnAnyUsed;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => OnAnyUsed = null;

        public void SetAbility(SpecialAbility special)
        {
            ability = special;
            stats = Armaments.Special(special);
            // Zeroing readyAt makes a newly chosen ability usable immediately.
            readyAt = 0f;
        }

        public void SetTarget(ShipVoxelBody enemy) => target = enemy;

        // ---- life ----------------------------------------------------------

        void Awake()
        {
            voxelBody = GetComponent<ShipVoxelBody>();
            controller = GetComponent<ShipController>();
        }

        void OnEnable()
        {
            voxelBody.OnGridRebuilt += CacheBounds;
            // The grid may already exist before the subscription, so the bounds are computed now
            // as well.
            if (voxelBody.Grid != null) CacheBounds();
        }

        void OnDisable() => voxelBody.OnGridRebuilt -= CacheBounds;

        void CacheBounds()
        {
            Vector3Int s = voxelBody.Grid.size;
            // Half the diagonal of the x-y footprint in world units. Example: 6 by 8 voxels of
            // size 0.5 gives sqrt(100) * 0.5 * 0.5 = 2.5.
            hullRadius = new Vector2(s.x, s.y).magnitude * 0.5f * voxelBody.VoxelSize;
        }

        void FixedUpdate()
        {
            // Input is polled every step; TryUse itself enforces cooldown, power and cost.
            if (controller.CurrentInput.special) TryUse();
        }

        /// <summary>
        /// A special comes off the same pool as a shot does, at six times its
        /// listed cost. The cooldown is unchanged.
        /// </summary>
        public float EnergyCost => stats.energyCost * ShipPower.PoolPerPowerUnit;

        /// <summary>Direct, and for the AI. Returns whether it went off.</summary>
        public bool TryUse()
        {
            if (!IsReady) return false;
            // Both gates run before anything is spawned, so a refused use costs nothing.
            if (!controller.Power.CanAfford(EnergyCost)) return false;
            Vector3 centre = voxelBody.Body.worldCenterOfMass;
            Vector3 forward = transform.TransformDirection(ShipVoxelBody.LocalForward);

            bool fired;
            switch (ability)
            {
                case SpecialAbility.RearMissile:   fired = FireRearMissile(centre, forward); break;
                case SpecialAbility.TrackerMissile:fired = FireTracker(centre, forward); break;
                case SpecialAbility.MicroBlink:    fired = Blink(forward); break;
                case SpecialAbility.AegisPulse:    fired = AegisPulse(centre); break;
                case SpecialAbility.MiniDrones:    fired = LaunchDrones(centre); break;
                default: fired = false; break;
            }
            // Only a false result skips payment and cooldown; the default case (no ability) ends
            // here.
            if (!fired) return false;

            // Payment comes after the effect, using the same EnergyCost that CanAfford checked
            // above.
            controller.Power.TrySpend(EnergyCost);
            // The cooldown counts from this step.
            readyAt = Time.fixedTime + stats.cooldown;
            // The special's own draw, over its short charge window.
            controller.Power.AddDrain(stats.energyCost, stats.drawSeconds);
            Uses++;
            OnUsed?.Invoke(ability, centre);
            OnAnyUsed?.Invoke(this, ability, centre);
            return true;
        }

        ShipVoxelBody ResolveTarget()
        {
            // An explicit target is kept only while it is alive and active in the hierarchy.
            if (target != null && !target.IsDestroyed && target.gameObject.activeInHierarchy)
                return target;
            MatchManager match = MatchManager.Instance;
            if (match == null) return null;

            ShipVoxelBody best = null;
            float bestD = float.MaxValue;
            System.Collections.Generic.IReadOnlyList<ShipVoxelBody> ships = match.Ships;
            for (int i = 0; i < ships.Count; i++)
            {
                ShipVoxelBody s = ships[i];
                // Self, null and destroyed ships are skipped; with no candidate the result is
                // null.
                if (s == null || s == voxelBody || s.IsDestroyed) continue;
                // The arena wraps, so distance uses the shortest wrapped delta and compares
                // squared lengths.
                float d = ToroidalWrap.ShortestDelta(transform.position, s.transform.position,
                    ToroidalWrap.ArenaHalfExtents).sqrMagnitude;
                if (d < bestD) { bestD = d; best = s; }
            }
            return best;
        }

        // ---- abilities -----------------------------------------------------

        bool FireRearMissile(Vector3 centre, Vector3 forward)
        {
            // Lifetime is range over speed, so the missile travels about its range: range 36 gives
            // 1.5 seconds.
            ProjectileSpec spec = new ProjectileSpec
            {
                damage = stats.damage,
                splashFraction = 0.5f,
                lifetime = stats.range / MissileSpeed,
                selfHitGrace = 0.4f,
                radius = 0.16f,
                visualScale = 1.3f,
                impactImpulse = 0.4f,
                brightness = 1.3f,
                stackDepth = 1,
                homing = TrackerTurnRate
            };
            // Spawned behind the hull at hullRadius + 0.3 and fired backwards.
            Projectile p = ProjectilePool.GetOrCreate().Fire(voxelBody,
                centre - forward * (hullRadius + 0.3f), -forward * MissileSpeed, in spec);
            ShipVoxelBody t = ResolveTarget();
            // Homing is assigned only when both the projectile and a target exist.
            if (p != null && t != null) p.Target = t.Body;
            return true;
        }

        bool FireTracker(Vector3 centre, Vector3 forward)
        {
            // Fixed lifetime instead of range-based, launched forward at a slower speed.
            ProjectileSpec spec = new ProjectileSpec
            {
                damage = stats.damage,
                splashFraction = 0.5f,
                lifetime = TrackerLifetime,
                selfHitGrace = 0.5f,
                radius = 0.18f,
                visualScale = 1.5f,
                impactImpulse = 0.5f,
                brightness = 1.5f,
                stackDepth = 2,
                homing = TrackerTurnRate
            };
            Projectile p = ProjectilePool.GetOrCreate().Fire(voxelBody,
                centre + forward * (hullRadius + 0.3f), forward * TrackerSpeed, in spec);
            ShipVoxelBody t = ResolveTarget();
            if (p != null && t != null) p.Target = t.Body;
            return true;
        }

        /// <summary>
        /// A blink can emerge inside the planet's disc if the far wall of it
        /// is closer than a full jump. Slide it out along the heading until
        /// it is clear, so a ship can never end up welded to the rock.
        /// </summary>
        public static Vector3 BlinkDestination(Vector3 from, Vector3 forward, float distance,
            Vector3 planetCentre, float keepOut, Vector2 halfExtents)
        {
            // Caps the slide at 24 one-unit steps; a destination still inside after that is
            // returned anyway.
            const int maxSteps = 24;
            const float stepOut = 1f;

            Vector3 dest = from + forward * distance;
            // A keepOut of zero or less skips the loop entirely.
            for (int i = 0; i < maxSteps && keepOut > 0f; i++)
            {
                // Wrapped first so the planet test uses the arena position the ship will really
                // occupy; the Vector2 conversion drops z.
                Vector3 wrapped = ToroidalWrap.WrapPosition(dest, halfExtents);
                Vector2 delta = wrapped - planetCentre;
                if (delta.sqrMagnitude >= keepOut * keepOut) break;
                dest += forward * stepOut;
            }
            dest = ToroidalWrap.WrapPosition(dest, halfExtents);
            // Z is restored so the ship stays on its plane.
            dest.z = from.z;
            return dest;
        }

        bool Blink(Vector3 forward)
        {
            Rigidbody body = voxelBody.Body;
            Vector3 from = body.position;

            GravityWell well = GravityWell.Instance;
            // Surface radius plus hull radius plus a 1.5 margin; with no gravity well it is 0,
            // which disables the slide.
            float keepOut = well != null ? well.SurfaceRadius + hullRadius + 1.5f : 0f;

            Vector3 dest = BlinkDestination(from, forward, stats.range,
                well != null ? well.Center : Vector3.zero, keepOut, ToroidalWrap.ArenaHalfExtents);

            // Through the Rigidbody, so the physics world and the transform
            // agree. Velocity is untouched: the burst keeps its momentum.
            body.position = dest;
            // The transform is set in the same step as the body.
            transform.position = dest;

            BlastField fx = BlastField.GetOrCreate();
            fx.ShowFlash(from, BlinkColor, 3f, hullRadius * 2.4f, 0.28f);
            // Departure and arrival flashes; the arrival one is larger and moves with the ship's
            // velocity.
            fx.ShowFlash(dest, BlinkColor, 3.5f, hullRadius * 2.8f, 0.3f, 1f, 0f, body.linearVelocity);
            return true;
        }

        bool AegisPulse(Vector3 centre)
        {
            // Reach is measured from the centre, so the hull radius is added to the listed range.
            float range = stats.range + hullRadius;
            float rangeSq = range * range;
            int cleared = 0;

            ProjectilePool pool = ProjectilePool.Instance;
            if (pool != null)
            {
                System.Collections.Generic.IReadOnlyList<Projectile> live = pool.Active;
                // Iterates from the end, so remaining indices stay valid if releasing removes
                // entries from Active.
                for (int i = live.Count - 1; i >= 0; i--)
                {
                    Projectile p = live[i];
                    // The ship's own shots survive its pulse.
                    if (p.Owner == voxelBody) continue;
                    if (((Vector2)(p.Body.position - centre)).sqrMagnitude > rangeSq) continue;
                    // The hit effect is shown before the projectile goes back to the pool.
                    pool.NotifyHit(p.Body.position, Vector3.up);
                    pool.Release(p);
                    cleared++;
                }
            }

            DebrisPool debris = DebrisPool.Instance;
            if (debris != null)
            {
                System.Collections.Generic.IReadOnlyList<DebrisPiece> pieces = debris.Active;
                for (int i = 0; i < pieces.Count; i++)
                {
                    DebrisPiece d = pieces[i];
                    // Dead or scoopable debris is left alone, and a piece is counted only if
                    // ignition succeeds.
                    if (!d.live || DebrisScoop.IsScoopable(d.type)) continue;
                    if (((Vector2)(d.body.position - centre)).sqrMagnitude > rangeSq) continue;
                    // Stagger the burn-off so the pulse does not flash the
                    // whole field to embers on a single frame.
                    if (debris.TryIgnite(d.body, 0.02f + 0.01f * (cleared % 8))) cleared++;
                }
            }

            // Mini drones are projectiles without a collider, so the loop over
            // the pool never sees them; they get cleared here instead.
            cleared += MiniDrone.ClearAround(centre, range, voxelBody);

            // Total of released projectiles, ignited debris and cleared drones.
            LastCleared = cleared;
            // Flash diameter is twice the reach, matching the cleared circle.
            BlastField.GetOrCreate().ShowFlash(centre, AegisColor, 2.6f, range * 2f, 0.4f, 1f, 0f,
                voxelBody.Body.linearVelocity);
            return true;
        }

        bool LaunchDrones(Vector3 centre)
        {
            ShipVoxelBody t = ResolveTarget();
            Vector3 side = transform.right * (hullRadius + 0.5f);
            for (int i = 0; i < DroneCount; i++)
            {
                // Even indices spawn on the right with side sign 1, odd ones on the left with -1;
                // a null target is passed through as is.
                Vector3 end = i % 2 == 0 ? side : -side;
                MiniDrone.Launch(voxelBody, t, centre + end, stats.damage, stats.range,
                    DroneLifetime, i % 2 == 0 ? 1f : -1f);
            }
            return true;
        }
    }
}
