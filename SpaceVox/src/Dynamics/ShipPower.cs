/*
 * Tracks a ship's energy. It keeps a spendable pool, sized and refilled by Energy block count, and
 * a PowerRatio from PowerBudget that reports how well powered the ship is. CacheSystems counts
 * blocks from the ShipVoxelBody grid on enable and after every rebuild. Recompute then derives
 * PowerRatio from effective energy, the systems currently drawing (set through SetDemand, plus
 * timed drains) and whether a core remains. FixedUpdate regenerates the pool, expires drains and
 * ends overcharge. Each absorbed Energy cube either restores a block lost since spawn or extends a
 * capped overcharge that multiplies PowerRatio.
 */
using SpaceVox.VoxelSystem;
using UnityEngine;

namespace SpaceVox.Dynamics
{
    [RequireComponent(typeof(ShipVoxelBody))]
    public class ShipPower : MonoBehaviour
    {
        public float PowerRatio { get; private set; } = 1f;
        public bool HasCore { get; private set; } = true;

        public const float PoolPerBlock = 10f;
        public const float RegenPerBlock = 1f;
        /// <summary>
        /// Converts power units to pool energy; ShipShield.EnergyCost multiplies by it, so a 2-unit
        /// shield costs 12 from the pool.
        /// </summary>
        public const float PoolPerPowerUnit = 6f;

        private ShipVoxelBody voxelBody;
        private float pool;
        /// <summary>
        /// Set by the first CacheSystems so that only the first count fills the pool, while later
        /// rebuilds merely clamp it.
        /// </summary>
        private bool poolStarted;

        private int energyCount;
        private float overchargeUntil;
        private int thrusterSystems;
        private int weaponSystems;
        private bool thrusting;
        private bool firing;

        public int EnergyCount => energyCount;
        /// <summary>
        /// For example, 3 blocks plus 1 restored gives 4, so the capacity is 40.
        /// </summary>
        public float PoolCapacity => EffectiveEnergy * PoolPerBlock;
        public float Pool => pool;
        public float PoolFraction => PoolCapacity > 0f ? Mathf.Clamp01(pool / PoolCapacity) : 0f;
        /// <summary>
        /// With 4 effective blocks and a ratio of 0.5, regen is 2 per second; it drops to zero once
        /// the core is gone.
        /// </summary>
        public float RegenPerSecond => HasCore ? EffectiveEnergy * RegenPerBlock * PowerRatio : 0f;

        /// <summary>Raised with the amount taken whenever the pool is spent.</summary>
        public event System.Action<float> OnEnergySpent;

        /// <summary>
        /// The small tolerance lets a pool within float error of the cost still pay. Costs of zero
        /// or less always pass.
        /// </summary>
        public bool CanAfford(float cost) => cost <= 0f || pool >= cost - 0.0001f;

        public bool TrySpend(float cost)
        {
            if (cost <= 0f) return true;
            if (!CanAfford(cost)) return false;
            // Clamps the tiny negative the tolerance in CanAfford can leave.
            pool = Mathf.Max(0f, pool - cost);
            OnEnergySpent?.Invoke(cost);
            return true;
        }

        public void FillPool() => pool = PoolCapacity;

        public int Capacity => PowerBudget.Capacity(EffectiveEnergy);
        public int StartingEnergy => Mathf.Max(0, startingEnergy);

        /// <summary>
        /// Energy cubes scooped up after spawn to replace energy blocks lost
        /// in battle.
        /// </summary>
        public int RestoredEnergy { get; private set; }

        /// <summary>What the power budget actually sees: current blocks plus restored.</summary>
        public int EffectiveEnergy => energyCount + RestoredEnergy;
        public bool IsOvercharged { get; private set; }
        public float OverchargeRemaining => IsOvercharged ? Mathf.Max(0f, overchargeUntil - Time.fixedTime) : 0f;

        public float OverchargeMultiplier => overchargeMultiplier;
        public float OverchargeSeconds { get => overchargeSeconds; set => overchargeSeconds = Mathf.Max(0f, value); }

        [Tooltip("Seconds of overcharge from an Energy cube scooped while nothing needs restoring.")]
        [SerializeField] private float overchargeSeconds = 6f;

        [SerializeField] private float maxOverchargeSeconds = 12f;

        [Tooltip("Thrust and weapon recharge are multiplied by this while overcharged.")]
        [SerializeField] private float overchargeMultiplier = 1.3f;

        /// <summary>
        /// A value of -1 means not yet counted. The first CacheSystems records the spawn block
        /// count, which AbsorbEnergyCube measures losses against.
        /// </summary>
        private int startingEnergy = -1;

        public int ThrusterSystems => thrusterSystems;
        public int WeaponSystems => weaponSystems;

        /// <summary>
        /// Thrusters count only while thrusting and weapons only while firing; timed drains always
        /// count.
        /// </summary>
        public int ActiveSystems => (thrusting ? thrusterSystems : 0) + (firing ? weaponSystems : 0) + DrainUnits;

        // Timed "other draws" not attributable to a specific voxel system.
        private const int MaxDrains = 4;
        private readonly int[] drainUnits = new int[MaxDrains];
        private readonly float[] drainUntil = new float[MaxDrains];
        public int DrainUnits { get; private set; }

        /// <summary>Adds ad-hoc power draw (e.g. shield surge) that lasts up to <paramref name="seconds"/>.</summary>
        public void AddDrain(int units, float seconds)
        {
            if (units <= 0 || seconds <= 0f) return;
            // Find a free slot, or replace the draw expiring soonest.
            int slot = 0;
            // Stops at the first empty slot; otherwise keeps the slot ending soonest. With four
            // draws ending at 5, 3, 7 and 4, slot 1 is replaced.
            for (int i = 0; i < MaxDrains; i++)
            {
                if (drainUnits[i] == 0) { slot = i; break; }
                if (drainUntil[i] < drainUntil[slot]) slot = i;
            }
            drainUnits[slot] = units;
            drainUntil[slot] = Time.fixedTime + seconds;
            RefreshDrains();
        }

        private void RefreshDrains()
        {
            int total = 0;
            for (int i = 0; i < MaxDrains; i++)
            {
                // Expired slots are zeroed only here, so they become free for AddDrain after a
                // refresh.
                if (drainUnits[i] > 0 && Time.fixedTime >= drainUntil[i]) drainUnits[i] = 0;
                total += drainUnits[i];
            }
            // Recomputes only on change, so brownout events do not repeat.
            if (total != DrainUnits)
            {
                DrainUnits = total;
                Recompute();
            }
        }

        public bool IsBrownedOut => PowerRatio < 1f;

        public event System.Action<bool> OnBrownoutChanged;
        public event System.Action OnCoreLost;
        public event System.Action<bool> OnEnergyAbsorbed;

        /// <summary>
        /// Scoops an Energy cube into the ship. Restores a block lost to
        /// battle first; otherwise the engines overcharge. True if the scoop
        /// restored a block.
        /// </summary>
        public bool AbsorbEnergyCube()
        {
            // If the ship spawned with 5 blocks and now has 3 plus 1 restored, 4 is less than 5,
            // so the cube restores to 5. The next cube overcharges instead.
            bool restored = EffectiveEnergy < StartingEnergy;
            if (restored)
            {
                RestoredEnergy++;
            }
            else
            {
                // Extends rather than resets, and never past the cap.
                float now = Time.fixedTime;
                float anchor = IsOvercharged ? overchargeUntil : now;
                // With 6 seconds and a cap of 12: a cube at t=10 sets the end to 16. Another at
                // t=12 gives min(22, 24) = 22, and one at t=13 gives min(28, 25) = 25.
                overchargeUntil = Mathf.Min(anchor + overchargeSeconds, now + maxOverchargeSeconds);
                IsOvercharged = overchargeUntil > now;
            }
            Recompute();
            OnEnergyAbsorbed?.Invoke(restored);
            return restored;
        }

        private void FixedUpdate()
        {
            float capacity = PoolCapacity;
            if (pool < capacity)
            {
                // A pool already above capacity is left as it is here.
                pool = Mathf.Min(capacity, pool + RegenPerSecond * Time.fixedDeltaTime);
            }

            // DrainUnits above zero means at least one slot may expire.
            if (DrainUnits > 0) RefreshDrains();

            // Overcharge ends on the first fixed step at or past overchargeUntil, and Recompute
            // then drops the multiplier.
            if (!IsOvercharged || Time.fixedTime < overchargeUntil) return;
            IsOvercharged = false;
            Recompute();
        }

        /// <summary>Tells the budget which systems are drawing power.</summary>
        public void SetDemand(bool isThrusting, bool isFiring)
        {
            // Repeated calls with the same flags skip Recompute.
            if (isThrusting == thrusting && isFiring == firing) return;
            thrusting = isThrusting;
            firing = isFiring;
            Recompute();
        }

        private void Awake()
        {
            voxelBody = GetComponent<ShipVoxelBody>();
        }

        private void OnEnable()
        {
            voxelBody.OnGridRebuilt += CacheSystems;
            // Covers a grid built before enabling, whose OnGridRebuilt event has already fired.
            if (voxelBody.Grid != null) CacheSystems();
        }

        private void OnDisable()
        {
            voxelBody.OnGridRebuilt -= CacheSystems;
        }

        private void CacheSystems()
        {
            VoxelGrid grid = voxelBody.Grid;
            energyCount = PowerBudget.EnergyCount(grid);
            if (startingEnergy < 0) startingEnergy = energyCount;

            thrusterSystems = PowerBudget.ThrusterSystems(grid);
            weaponSystems = PowerBudget.WeaponSystems(grid);

            // A fresh spawn carries a full tank.
            if (!poolStarted)
            {
                poolStarted = true;
                pool = PoolCapacity;
            }
            // Trims the pool after blocks are lost.
            pool = Mathf.Min(pool, PoolCapacity);

            bool hadCore = HasCore;
            HasCore = PowerBudget.HasCore(grid);
            Recompute();

            // HasCore starts true, so this fires once on the first count without a core, including
            // at spawn.
            if (hadCore && !HasCore) OnCoreLost?.Invoke();
        }

        private void Recompute()
        {
            bool wasOut = IsBrownedOut;
            PowerRatio = PowerBudget.Ratio(EffectiveEnergy, ActiveSystems, HasCore);

            // Applied after the budget ratio, so overcharge can end a brownout: 0.9 × 1.3 = 1.17.
            if (IsOvercharged) PowerRatio *= overchargeMultiplier;

            if (IsBrownedOut != wasOut) OnBrownoutChanged?.Invoke(IsBrownedOut);
        }
    }
}
