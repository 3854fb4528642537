using System.Collections.Generic;
using UnityEngine;
using SpaceVox.VoxelSystem;

namespace SpaceVox.Dynamics
{
    [RequireComponent(typeof(ShipVoxelBody), typeof(ShipController))]
    public class ShipWeapons : MonoBehaviour
    {
        [SerializeField] float muzzleSpeed = 28f;
        [SerializeField] float cooldown = 0.35f;
        [SerializeField] float damage = 4f;
        [SerializeField, Range(0f, 1f)] float splashFraction = 0.5f;
        [SerializeField] float projectileLifetime = 1.5f;
        [SerializeField] float selfHitGrace = 0.25f;
        [SerializeField] float projectileRadius = 0.12f;
        [SerializeField] float impactImpulse = 0.3f;

        [Tooltip("Energy a plain one-voxel shot takes from the pool. Every shot costs " +
                 "in proportion to its damage and bolts.")]
        [SerializeField] float energyPerShot = 1.5f;

        /// <summary>
        /// Damage uses DiminishingScale; the other per-voxel values below add linearly through
        /// StackScale.
        /// </summary>
        [Header("Stacking: each extra Weapon voxel in line adds this fraction of the base value")]
        [Tooltip("Damage the second voxel of a stack adds, as a fraction of the base shot.")]
        [SerializeField] float damagePerExtraVoxel = 0.9f;

        [Tooltip("Each voxel after the second adds this fraction of what the one before it added, so deep stacks level off.")]
        [SerializeField, Range(0.3f, 1f)] float damageDecay = 0.8f;

        [Tooltip("Each extra voxel stretches the recharge by this fraction of the base cooldown.")]
        [SerializeField] float cooldownPerExtraVoxel = 0.3f;
        [SerializeField] float speedPerExtraVoxel = 0.25f;
        [SerializeField] float sizePerExtraVoxel = 0.35f;

        [Tooltip("How much bigger the bolt is drawn per extra voxel. The hit test still uses the radius above.")]
        [SerializeField] float visualPerExtraVoxel = 0.6f;
        [SerializeField] float brightnessPerExtraVoxel = 0.6f;
        [SerializeField] float impactPerExtraVoxel = 1f;

        [Tooltip("Kick on the firing ship for each shot, multiplied by the stack depth.")]
        [SerializeField] float recoilImpulse = 0.3f;

        PrimaryWeapon primary;
        PrimaryWeapon activePrimary;
        PrimaryStats primaryStats = Armaments.Primary(PrimaryWeapon.Blaster);
        ShipVoxelBody voxelBody;
        ShipController controller;
        float effectiveCooldown;
        float fireCharge = 1f;

        readonly List<Muzzle> muzzles = new List<Muzzle>();
        readonly List<LiveShot> burstable = new List<LiveShot>();

        public const float BoltSpacing = 0.34f;

        struct LiveShot
        {
            public Projectile shot;
            public int launchId;
        }

        public PrimaryWeapon Primary => primary;
        public PrimaryWeapon ActivePrimary => activePrimary;
        /// <summary>
        /// True when the exposed weapon voxels have forced a different weapon than the one chosen.
        /// </summary>
        public bool IsFallback => activePrimary != primary;
        public PrimaryStats PrimaryStats => primaryStats;
        public int HeldShots => burstable.Count;

        /// <summary>
        /// Either shipyard or the brain may pick a design, so both go through
        /// here rather than poking the field.
        /// </summary>
        public void SetPrimary(PrimaryWeapon weapon)
        {
            primary = weapon;
            activePrimary = weapon;
            primaryStats = Armaments.Primary(weapon);
            // Already built: recompute now instead of waiting for a grid edit.
            if (voxelBody != null && voxelBody.Grid != null) CacheMuzzles();
        }

        public float MuzzleSpeed => muzzleSpeed;
        public float Damage => damage;
        public float Cooldown => cooldown;

        /// <summary>
        /// The interval actually in play, i.e. the base cooldown stretched by
        /// the deepest unobstructed stack. The HUD bar refills at this rate.
        /// </summary>
        public float EffectiveCooldown
        {
            get
            {
                // Before the first grid build there are no muzzles, but the
                // HUD may ask; fall back to the configured rate.
                if (!(effectiveCooldown > 0f)) return cooldown * primaryStats.cooldown;
                return effectiveCooldown;
            }
        }
        public float ProjectileLifetime => projectileLifetime;
        public float RecoilImpulse => recoilImpulse;
        public int MuzzleCount => muzzles.Count;
        public float FireCharge => fireCharge;

        /// <summary>
        /// Shooting draws on the reactor, so starving it starves the guns.
        /// It does so twice: the recharge slows with the reactor's output,
        /// and a volley the pool cannot cover does not fire at all.
        /// </summary>
        public float EnergyPerShot => energyPerShot;
        public bool IsStarved { get; private set; }
        public int ShotsSpent { get; private set; }

        /// <summary>What one voxel of the given stack costs to fire.</summary>
        public float EnergyCostFor(int depth)
        {
            float boltsGun = Mathf.Max(1, primaryStats.bolts);
            // Cost scales with damage relative to the base and with bolts per muzzle, floored at
            // 0.25: a depth-2 stack with blaster multipliers of 1 deals 4 * 1.9 = 7.6, costing 1.5
            // * 7.6 / 4 = 2.85 per bolt.
            return Mathf.Max(0.25f, energyPerShot * DamageFor(depth) / Mathf.Max(damage, 0.0001f) * boltsGun);
        }

        /// <summary>What the whole loadout costs to fire at once.</summary>
        public float VolleyCost
        {
            get
            {
                float total = 0f;
                for (int i = 0; i < muzzles.Count; i++) total += EnergyCostFor(muzzles[i].depth);
                return total;
            }
        }

        public event System.Action<Vector3, Vector3> OnFired;

        /// <summary>
        /// Fired alongside OnFired with the depth of the stack that fired. Kept
        /// separate so nothing already subscribed to the three-argument event
        /// changes shape; the viewer reads this one to size its muzzle flash.
        /// </summary>
        public event System.Action<Vector3, Vector3, int> OnStackFired;

        // ---- stacking ------------------------------------------------------

        /// <summary>
        /// Scale factor for a stat at a given stack depth. A depth of 1 is the
        /// base value, so a lone Weapon voxel is unchanged. Linear in depth.
        /// </summary>
        public static float StackScale(int depth, float perExtraVoxel)
        {
            // Depth 1 or less gives exactly 1: depth 3 with 0.3 per voxel gives 1.6.
            return 1f + perExtraVoxel * Mathf.Max(0, depth - 1);
        }

        // Diminishing returns for the levelled stats. The i-th extra voxel adds
        // step * decay^(i-1), so deep stacks level off.

        /// <summary>
        /// Multiplier for damage and shot rate at a given depth. The first
        /// extra voxel adds step as a fraction of the base; each one after
        /// that adds decay times the one before it.
        /// </summary>
        public static float DiminishingScale(int depth, float step, float decay)
        {
            float scale = 1f;
            float add = step;
            // With step 0.9 and decay 0.8, depth 3 gives 1 + 0.9 + 0.72 = 2.62; depths of 1 or
            // less give 1.
            for (int i = 1; i < depth; i++)
            {
                scale += add;
                add *= decay;
            }
            return scale;
        }

        /// <summary>Stack depth of the given muzzle, for subscribers that need it.</summary>
        public int GetMuzzleDepth(int index) =>
            (index >= 0 && index < muzzles.Count) ? muzzles[index].depth : 0;

        /// <summary>Local (ship-space) position of a muzzle, for subscribers.</summary>
        public Vector3 GetMuzzleLocalPosition(int index) =>
            (index >= 0 && index < muzzles.Count) ? muzzles[index].localPosition : Vector3.zero;

        public float DamageFor(int depth) =>
            damage * DiminishingScale(depth, damagePerExtraVoxel, damageDecay) * primaryStats.damage;

        public float CooldownFor(int depth) =>
            cooldown * StackScale(depth, cooldownPerExtraVoxel) * primaryStats.cooldown;

        public float MuzzleSpeedFor(int depth) =>
            muzzleSpeed * StackScale(depth, speedPerExtraVoxel) * primaryStats.speed;

        /// <summary>
        /// Physical hit radius at a given depth. Keeping this separate from the
        /// visual scale is what preserves the overlap fix: the corridor the
        /// firing ship must clear is based on this, not on how large the bolt
        /// happens to be drawn.
        /// </summary>
        public float RadiusFor(int depth) =>
            projectileRadius * StackScale(depth, sizePerExtraVoxel) * primaryStats.radius;

        public float VisualScaleFor(int depth) =>
            StackScale(depth, visualPerExtraVoxel) * primaryStats.radius;

        /// <summary>
        /// Zero or negative depth still kicks as a single voxel.
        /// </summary>
        public float RecoilFor(int depth) => recoilImpulse * Mathf.Max(1, depth);

        public ProjectileSpec SpecFor(int depth) => new ProjectileSpec
        {
            damage = DamageFor(depth),
            splashFraction = splashFraction,
            lifetime = projectileLifetime * primaryStats.lifetime,
            selfHitGrace = selfHitGrace,
            shrapnel = primaryStats.shrapnel,
            shrapnelDamage = damage * primaryStats.shrapnelDamage,
            radius = RadiusFor(depth),
            visualScale = VisualScaleFor(depth),
            impactImpulse = impactImpulse * StackScale(depth, impactPerExtraVoxel),
            brightness = StackScale(depth, brightnessPerExtraVoxel) * primaryStats.brightness,
            stackDepth = depth
        };

        void Awake()
        {
            voxelBody = GetComponent<ShipVoxelBody>();
            controller = GetComponent<ShipController>();
        }

        void OnEnable()
        {
            voxelBody.OnGridRebuilt += CacheMuzzles;
            if (voxelBody.Grid != null) CacheMuzzles();
        }

        void OnDisable() => voxelBody.OnGridRebuilt -= CacheMuzzles;

        void FixedUpdate()
        {
            // The reactor's output paces the recharge, so a half-powered
            // ship fires at half rate.
            float power = controller.Power != null ? controller.Power.PowerRatio : 1f;
            if (fireCharge < 1f)
            {
                // Charge rises by elapsed time over the cooldown, scaled by reactor output: at 0.5
                // power with a 0.35 s cooldown, a full charge takes 0.7 s.
                fireCharge = Mathf.Min(
                    1f, fireCharge + Time.fixedDeltaTime * power / Mathf.Max(EffectiveCooldown, 0.0001f));
            }

            // Release on button-up: any held shots burst where they are.
            if (burstable.Count > 0 && !controller.CurrentInput.fire)
                DetonateHeld();

            IsStarved = false;
            if (!controller.CurrentInput.fire || muzzles.Count == 0 || voxelBody.IsDestroyed) return;

            // Charge is also the rate limiter, so a held button, a remote and
            // a network input all respect the same interval.
            if (fireCharge < 1f || power <= 0f) return;

            // The volley is paid whole: if the pool cannot cover every stack,
            // nothing fires rather than a reduced arrangement moving cost around.
            ShipPower pool = controller.Power;
            // With no power component the volley fires free.
            if (pool != null && !pool.TrySpend(VolleyCost))
            {
                IsStarved = true;
                return;
            }

            // Charge resets only after payment succeeds, so a starved press retries next step
            // without waiting a cooldown.
            ShotsSpent++;
            fireCharge = 0f;
            Fire();
        }

        void Fire()
        {
            ProjectilePool pool = ProjectilePool.GetOrCreate();
            Vector3 forward = transform.TransformDirection(ShipVoxelBody.LocalForward);
            Vector3 inherited = Vector3.zero; // the ship's own momentum is not inherited
            for (int i = 0; i < muzzles.Count; i++)
            {
                int depth = muzzles[i].depth;
                Vector3 origin = transform.TransformPoint(muzzles[i].localPosition);
                ProjectileSpec spec = SpecFor(depth);

                int bolts = Mathf.Max(1, primaryStats.bolts);
                Vector3 across = transform.right * BoltSpacing;
                for (int b = 0; b < bolts; b++)
                {
                    // Bolts are centred across the muzzle: three bolts sit at -0.34, 0 and +0.34
                    // along the ship's right.
                    Vector3 boltOrigin = origin + across * (b - (bolts - 1) * 0.5f);
                    Projectile fired = pool.Fire(voxelBody, boltOrigin, inherited + forward * MuzzleSpeedFor(depth), in spec);
                    // Only shrapnel shots are held for a burst on release.
                    if (fired != null && spec.shrapnel > 0)
                        burstable.Add(new LiveShot { shot = fired, launchId = fired.LaunchId });
                }

                // Recoil scales with the stack so deep lines kick harder.
                float recoil = RecoilFor(depth);
                if (recoil > 0f)
                    voxelBody.Body.AddForceAtPosition(-forward * recoil, origin, ForceMode.Impulse);

                OnFired?.Invoke(origin, forward);
                OnStackFired?.Invoke(origin, forward, depth);
            }
        }

        /// <summary>
        /// Burst every held shot: each one pops where it is, hurting whatever
        /// is near. Returns how many went off. Called on release, but also
        /// usable directly by the brain or a remote.
        /// </summary>
        public int DetonateHeld()
        {
            int burst = 0;
            for (int i = 0; i < burstable.Count; i++)
            {
                Projectile shot = burstable[i].shot;
                // Shots that have already hit, expired or been reused for another launch are
                // skipped.
                if (shot == null || !shot.IsLive || shot.LaunchId != burstable[i].launchId) continue;
                shot.Detonate();
                burst++;
            }
            // Cleared even when nothing burst, so stale entries never build up.
            burstable.Clear();
            return burst;
        }

        /// <summary>
        /// Rebuilt on every assembly edit. Local positions are stored, not
        /// world ones, so they stay valid when the hull drifts or turns.
        /// </summary>
        void CacheMuzzles()
        {
            muzzles.Clear();

            IReadOnlyList<WeaponStack> stacks = voxelBody.Grid.WeaponStacks;

            // The exposed Weapon voxels decide which weapon is actually in
            // play; on a switch, held shots of the old one are burst rather
            // than left sitting in the air.
            int exposed = 0;
            for (int i = 0; i < stacks.Count; i++) if (stacks[i].exposed) exposed += stacks[i].depth;
            // The weapon in play depends on the total depth of exposed stacks, so losing exposed
            // voxels can switch it.
            PrimaryWeapon next = Armaments.EffectivePrimary(primary, exposed);
            if (next != activePrimary)
            {
                // Held shots are burst before primaryStats changes, while they still belong to the
                // old weapon.
                if (burstable.Count > 0) DetonateHeld();
                activePrimary = next;
                primaryStats = Armaments.Primary(next);
            }

            // Recharge is stretched by the deepest line, not an average, so
            // the HUD bar still means "ready" when the muzzle light comes on.
            effectiveCooldown = 0f;
            IReadOnlyList<WeaponStack> all = voxelBody.Grid.WeaponStacks;
            float half = voxelBody.VoxelSize * 0.5f;
            for (int i = 0; i < all.Count; i++)
            {
                // Covered stacks neither fire nor slow the recharge.
                if (!all[i].exposed) continue;
                effectiveCooldown = Mathf.Max(effectiveCooldown, CooldownFor(all[i].depth));
                // Origin sits just ahead of the stack's own forward face, so a
                // deep stack muzzles further out than a single voxel would —
                // and further again for a fat bolt, so it never scrapes its own
                // hull. The clearance uses RadiusFor, not the visual scale.
                float surfaceOffset = half + RadiusFor(all[i].depth) + 0.02f;
                muzzles.Add(new Muzzle
                {
                    localPosition = voxelBody.CellToLocal(all[i].frontCell) + ShipVoxelBody.LocalForward * surfaceOffset,
                    depth = all[i].depth
                });
            }
        }

        struct Muzzle
        {
            public Vector3 localPosition;
            public int depth;
        }
    }
}
