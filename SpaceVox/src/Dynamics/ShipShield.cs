using SpaceVox.VoxelSystem;
using UnityEngine;

namespace SpaceVox.Dynamics
{
    /// <summary>
    /// Drives a ship's <see cref="EnergyShield"/> from its hull build. Its stats
    /// follow the weapon load; each raise costs power and starts a cool-down
    /// before it can be raised again.
    /// </summary>
    [RequireComponent(typeof(ShipVoxelBody), typeof(ShipController), typeof(EnergyShield))]
    public class ShipShield : MonoBehaviour
    {
        private ShipVoxelBody voxelBody;
        private ShipController controller;
        private EnergyShield barrier;

        private ShieldStats stats = Armaments.ShieldFor(0f);
        private PrimaryWeapon primary;
        private float cycle = 1f;
        private float readyAt;

        public ShieldStats Stats => stats;
        public PrimaryWeapon Primary => primary;

        /// <summary>Weapon load of the hull, which the shield stats are derived from.</summary>
        public float WeaponLoad { get; private set; }
        public EnergyShield Barrier => barrier;
        public int Activations { get; private set; }

        /// <summary>
        /// A surge counts as active on the barrier but not as the shield being up.
        /// </summary>
        public bool IsUp => barrier != null && barrier.IsActive && !barrier.IsSurge;
        public bool IsReady => !voxelBody.IsDestroyed && Time.fixedTime >= readyAt && controller.Power.HasCore
                               && !barrier.IsActive;

        /// <summary>
        /// Runs from 0 just after a raise to 1 when ready; cycle is floored to avoid dividing by
        /// zero.
        /// </summary>
        public float Charge => Time.fixedTime >= readyAt
            ? 1f
            : 1f - Mathf.Clamp01((readyAt - Time.fixedTime) / Mathf.Max(cycle, 0.001f));

        public float SecondsUntilReady => Mathf.Max(0f, readyAt - Time.fixedTime);

        public static event System.Action<ShipShield> OnAnyRaised;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Clears handlers left from an earlier play session when domain reload is off.
            OnAnyRaised = null;
        }

        /// <summary>Sets the primary weapon and re-reads the hull.</summary>
        public void SetPrimary(PrimaryWeapon weapon)
        {
            primary = weapon;
            if (voxelBody != null && voxelBody.Grid != null) Recompute();
        }

        private void Awake()
        {
            voxelBody = GetComponent<ShipVoxelBody>();
            controller = GetComponent<ShipController>();
            barrier = GetComponent<EnergyShield>();
        }

        private void OnEnable()
        {
            voxelBody.OnGridRebuilt += Recompute;
            if (voxelBody.Grid != null) Recompute();
        }

        private void OnDisable()
        {
            voxelBody.OnGridRebuilt -= Recompute;
        }

        private void Recompute()
        {
            // Stats follow the working weapon count, so they are redone on every grid rebuild.
            WeaponLoad = Armaments.WeaponLoad(voxelBody.Grid, Armaments.EffectivePrimary(primary, voxelBody.WorkingWeaponCount));
            stats = Armaments.ShieldFor(WeaponLoad);
        }

        private void FixedUpdate()
        {
            // Holding the key retries each fixed step; readiness and cost checks stop repeat
            // raises.
            if (!controller.CurrentInput.shield) return;
            TryRaise();
        }

        /// <summary>Pool energy one raise costs (see ShipPower.PoolPerPowerUnit).</summary>
        public float EnergyCost => stats.energyCost * ShipPower.PoolPerPowerUnit;

        /// <summary>Raises the barrier. Returns false if it isn't ready, the pool can't pay, or the barrier refuses the pulse.</summary>
        public bool TryRaise()
        {
            if (!IsReady) return false;
            if (!controller.Power.CanAfford(EnergyCost)) return false;
            // The pulse is attempted before paying, so a refused pulse costs nothing.
            if (!barrier.ActivatePulse(stats.duration, stats.capacity)) return false;

            controller.Power.TrySpend(EnergyCost);
            // The cool-down counts from the raise, covering the shield's time up plus its
            // cool-down.
            cycle = stats.duration + stats.cooldown;
            readyAt = Time.fixedTime + cycle;
            // Also draws on the power budget for the shield's duration.
            controller.Power.AddDrain(stats.energyCost, stats.duration);
            Activations++;
            OnAnyRaised?.Invoke(this);
            return true;
        }
    }
}
