using System;
using System.Collections.Generic;
using SpaceVox.VoxelSystem;
using UnityEngine;

namespace SpaceVox.Dynamics
{
    /// <summary>
    /// An interceptor drone: a projectile without a collider that flies beside its owner's
    /// enemy and stings it with short lasers until its lifetime runs out. The projectile pool
    /// never sees drones, so clearing them goes through <see cref="ClearAround"/> and
    /// <see cref="ClearAll"/>.
    /// </summary>
    public class MiniDrone : MonoBehaviour
    {
        /// <summary>Cruising speed, world units a second.</summary>
        public const float Speed = 13f;
        /// <summary>How far to the side of its target a drone holds.</summary>
        public const float StandOff = 3.5f;
        public const float FireInterval = 0.5f;
        public const float ShotSpeed = 26f;

        static readonly List<MiniDrone> live = new List<MiniDrone>();

        /// <summary>Fires on every drone's shot, with where it was fired from.</summary>
        public static event Action<MiniDrone, Vector3> OnAnyFired;

        ShipVoxelBody owner;
        ShipVoxelBody target;
        float damage;
        float range;
        float expiresAt;
        float side;
        float nextShot;
        Vector2 velocity;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            OnAnyFired = null;
            live.Clear();
        }

        /// <param name="side">+1 or -1: which side of the target the drone keeps to.</param>
        public static MiniDrone Launch(ShipVoxelBody owner, ShipVoxelBody target, Vector3 position,
            float damage, float range, float lifetime, float side)
        {
            var drone = new GameObject("MiniDrone").AddComponent<MiniDrone>();
            drone.transform.position = position;
            drone.owner = owner;
            drone.target = target;
            drone.damage = damage;
            drone.range = range;
            drone.side = side;
            drone.expiresAt = Time.time + lifetime;
            // The first sting waits one interval, so a launch is not an instant hit.
            drone.nextShot = Time.time + FireInterval;
            drone.velocity = owner != null && owner.Body != null ? (Vector2)owner.Body.linearVelocity : Vector2.zero;
            live.Add(drone);
            return drone;
        }

        /// <summary>Removes every drone within range of the centre but the owner's own; returns how many.</summary>
        public static int ClearAround(Vector3 centre, float range, ShipVoxelBody owner)
        {
            int cleared = 0;
            for (int i = live.Count - 1; i >= 0; i--)
            {
                MiniDrone drone = live[i];
                if (drone.owner == owner) continue;
                if (((Vector2)(drone.transform.position - centre)).sqrMagnitude > range * range) continue;
                drone.Expire();
                cleared++;
            }
            return cleared;
        }

        public static void ClearAll()
        {
            for (int i = live.Count - 1; i >= 0; i--) live[i].Expire();
        }

        void Expire()
        {
            live.Remove(this);
            Destroy(gameObject);
        }

        void OnDestroy() => live.Remove(this);

        void FixedUpdate()
        {
            if (Time.time >= expiresAt || target == null || target.IsDestroyed)
            {
                Expire();
                return;
            }

            Vector2 position = transform.position;
            Vector2 toTarget = ToroidalWrap.ShortestDelta(transform.position, target.Body.worldCenterOfMass,
                ToroidalWrap.ArenaHalfExtents);
            // It heads for a point beside the target rather than the target itself, so the two
            // drones flank it.
            Vector2 across = toTarget.sqrMagnitude > 1e-6f ? new Vector2(-toTarget.y, toTarget.x).normalized : Vector2.up;
            Vector2 goal = toTarget + across * (StandOff * side);
            velocity = Vector2.Lerp(velocity, (Vector2)target.Body.linearVelocity + Vector2.ClampMagnitude(goal * 3f, Speed),
                Time.fixedDeltaTime * 4f);
            position += velocity * Time.fixedDeltaTime;
            transform.position = ToroidalWrap.WrapPosition(new Vector3(position.x, position.y, 0f), ToroidalWrap.ArenaHalfExtents);

            if (Time.time >= nextShot && toTarget.magnitude <= range)
            {
                nextShot = Time.time + FireInterval;
                Fire(toTarget);
            }
        }

        void Fire(Vector2 toTarget)
        {
            Vector2 direction = toTarget.normalized;
            var sting = new ProjectileSpec
            {
                damage = damage,
                lifetime = range / ShotSpeed + 0.1f,
                radius = 0.06f,
                visualScale = 0.6f,
                brightness = 0.8f,
                stackDepth = 1,
            };
            ProjectilePool.GetOrCreate().Fire(owner, transform.position,
                new Vector3(direction.x, direction.y, 0f) * ShotSpeed, in sting);
            OnAnyFired?.Invoke(this, transform.position);
        }
    }
}
