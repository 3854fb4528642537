/*
 * Weapons, the shield, debris scooping and the specials are tested here in a two-ship round. Each
 * test builds the round through Arena, mostly via FaceOff, and then drives input with Arena.Hold
 * or the keyboard. It advances time with Engine.Run and then reads the result from ShipWeapons,
 * ProjectilePool, the ship grids or the special components. Damage shows up in two ways: as cells
 * lost from a grid or, through TotalHealth, as health drained from cells that are still there.
 */
using System.Linq;
using SpaceVox.Core;
using SpaceVox.Dynamics;
using SpaceVox.VoxelSystem;
using UnityEngine;
using Xunit;

namespace SpaceVox.Tests.Duel
{
    public class CombatTests
    {
        /// <summary>A round with the first ship's nose six units under the second's, the two facing.</summary>
        static MatchManager FaceOff(ShipArmament first, ShipArmament second = default)
        {
            // The same fixed seed is used by every call, so each FaceOff round starts from the
            // same prepared arena.
            MatchManager match = Arena.Prepare(seed: 3);
            match.SetArmament(0, first);
            // When no second armament is passed, the second ship gets default(ShipArmament); both
            // armaments are set before StartMatch.
            match.SetArmament(1, second);
            match.StartMatch();
            // One frame is run after the start and before the ships are placed.
            Engine.Frame(Arena.Frame);
            // Both ships sit at x -30, 12 units apart along y; headings 0 and 180 point them
            // opposite ways.
            Arena.Place(match.Ships[0], new Vector2(-30f, 10f), 0f);
            Arena.Place(match.Ships[1], new Vector2(-30f, 22f), 180f);
            return match;
        }

        [Fact]
        public void EveryPrimaryFiresAndItsShotsEatTheEnemyHull()
        {
            // A fresh match for each primary keeps damage and pool state from one weapon out of
            // the next one's checks.
            foreach (PrimaryWeapon primary in Armaments.Primaries)
            {
                MatchManager match = FaceOff(new ShipArmament(primary, SpecialAbility.None));
                ShipWeapons weapons = match.Ships[0].GetComponent<ShipWeapons>();
                // The cell count before firing is the baseline; losing even one cell counts as the
                // shots landing.
                int before = match.Ships[1].Grid.Count;

                Arena.Hold("space", 1.2f);
                // Firing is held for 1.2 s, and the extra 0.5 s lets shots still in flight reach
                // the hull.
                Engine.Run(0.5f, Arena.Frame);

                // This fails if the ship falls back to another weapon, as the Blaster fallback
                // test below shows can happen.
                Assert.Equal(primary, weapons.ActivePrimary);
                Assert.True(weapons.ShotsSpent > 0, primary.ToString());
                // The message carries the weapon and the count left, so a failure names the
                // primary that missed.
                Assert.True(match.Ships[1].Grid.Count < before, primary + ": " + match.Ships[1].Grid.Count);
            }
        }

        [Fact]
        public void AHeldFusionOrbBurstsIntoShrapnelOnRelease()
        {
            MatchManager match = FaceOff(new ShipArmament(PrimaryWeapon.FusionOrb, SpecialAbility.None));
            // Turned away, so the orb meets nothing before the release.
            Arena.Place(match.Ships[0], new Vector2(-30f, 10f), 90f);
            ShipWeapons weapons = match.Ships[0].GetComponent<ShipWeapons>();

            // The key stays pressed across the run, so after 0.3 s exactly one orb is held and not
            // yet loosed.
            UnityEngine.InputSystem.Keyboard.current.Press("space");
            Engine.Run(0.3f, Arena.Frame);
            Assert.Equal(1, weapons.HeldShots);
            // This count still includes the held orb.
            int live = ProjectilePool.Instance.ActiveCount;
            UnityEngine.InputSystem.Keyboard.current.Release("space");
            Engine.Run(0.1f, Arena.Frame);

            Assert.Equal(0, weapons.HeldShots);
            // The orb itself leaves the pool (the -1) and at least its shrapnel count takes its
            // place; with live = 1 the pool must then hold at least the shrapnel value.
            Assert.True(ProjectilePool.Instance.ActiveCount >= live - 1 + Armaments.Primary(PrimaryWeapon.FusionOrb).shrapnel);
        }

        [Fact]
        public void AStackedBoltsHaloSitsOnItAndAFullPoolFreesTheOldestShot()
        {
            MatchManager match = FaceOff(ShipArmament.Plain);
            // The lance's two-deep gun draws one halo layer around its bolt.
            Arena.Hold("space", 0.02f);
            // The match is new, so the first active shot is the bolt just fired by the hold.
            Projectile bolt = ProjectilePool.Instance.Active[0];
            Transform halo = bolt.transform.Find("GlowLayer1");
            Assert.True(halo.gameObject.activeSelf);
            // The cast to Vector2 drops z, so only the in-plane offset between halo and bolt has
            // to be near zero.
            Assert.True(((Vector2)(halo.position - bolt.transform.position)).magnitude < 0.001f);

            // Past the cap, each new shot frees the oldest; every shot is told apart by its x.
            ProjectilePool.Instance.ReleaseAll();
            // The pool has just been emptied, and the lifetime of 10 s keeps every test shot alive
            // through the loop.
            var spec = new ProjectileSpec { lifetime = 10f, radius = 0.1f, stackDepth = 1 };
            // The shots get x = 0 through 129; the expected survivors are x 2 through 129 (128
            // shots), so x 0 and x 1, the two oldest, must be the ones freed.
            for (int i = 0; i < 130; i++)
                ProjectilePool.Instance.Fire(match.Ships[0], new Vector3(i, 60f, 0f), Vector3.zero, spec);
            // Sorting by x makes the check independent of the order the pool keeps its shots in.
            Assert.Equal(Enumerable.Range(2, 128).Select(i => (float)i),
                ProjectilePool.Instance.Active.Select(p => p.Body.position.x).OrderBy(x => x));
        }

        [Fact]
        public void AShipWithTooFewGunsFiresTheBlaster()
        {
            MatchManager match = Arena.Prepare(seed: 3);
            match.SetLoadout(0, ShipPresets.Dart());
            // The armament is set after the Dart loadout; the fallback shows in the state read
            // after one frame.
            match.SetArmament(0, new ShipArmament(PrimaryWeapon.TwinCannons, SpecialAbility.None));
            match.StartMatch();
            Engine.Frame(Arena.Frame);
            ShipWeapons weapons = match.Ships[0].GetComponent<ShipWeapons>();
            Assert.Equal(PrimaryWeapon.Blaster, weapons.ActivePrimary);
            // IsFallback confirms the Blaster is a substitute and not the chosen primary.
            Assert.True(weapons.IsFallback);
        }

        [Fact]
        public void TheShieldKeyRaisesABarrierThatSoaksShots()
        {
            MatchManager match = FaceOff(ShipArmament.Plain);
            ShipShield shield = match.Ships[1].GetComponent<ShipShield>();
            int before = match.Ships[1].Grid.Count;

            // downArrow is released after 0.1 s, while space keeps the first ship firing for about
            // 0.6 s in all, so the shots arrive while the shield is up.
            UnityEngine.InputSystem.Keyboard.current.Press("downArrow");
            UnityEngine.InputSystem.Keyboard.current.Press("space");
            Engine.Run(0.1f, Arena.Frame);
            UnityEngine.InputSystem.Keyboard.current.Release("downArrow");
            Assert.True(shield.IsUp);
            Engine.Run(0.5f, Arena.Frame);
            UnityEngine.InputSystem.Keyboard.current.Release("space");
            Engine.Frame(Arena.Frame);

            Assert.True(shield.Barrier.Absorbed > 0);
            // An unchanged cell count means the barrier took every shot that reached the second
            // ship.
            Assert.Equal(before, match.Ships[1].Grid.Count);
            // A second raise straight after the first is refused.
            Assert.False(shield.TryRaise());
        }

        [Fact]
        public void FourEnergyCubesScoopedQuicklyRaiseTheSurge()
        {
            MatchManager match = FaceOff(ShipArmament.Plain);
            ShipVoxelBody ship = match.Ships[0];
            EnergyShield surge = ship.GetComponent<EnergyShield>();
            // One cube is placed per row, at y 3, 4, 5 and so on, half a unit off the ship's left
            // side (right times -0.5).
            for (int i = 0; i < EnergyShield.CubesToTrigger; i++)
            {
                Vector3 beside = ship.CellToWorld(new Vector3Int(0, 3 + i, 0)) + ship.transform.right * -0.5f;
                // The cubes are Energy type and have zero velocity, so they rest beside the hull
                // until scooped.
                DebrisPool.Instance.Spawn(beside, Quaternion.identity, 0.5f, null, Vector3.zero, Vector3.zero,
                    Vector3.zero, 0f, VoxelType.Energy);
            }
            // 1.5 s is the window in which all cubes must be scooped to count as quick.
            Engine.Run(1.5f, Arena.Frame);

            Assert.Equal(EnergyShield.CubesToTrigger, ship.GetComponent<DebrisScoop>().EnergyScooped);
            Assert.True(surge.IsActive && surge.IsSurge);
        }

        [Fact]
        public void MissilesLeaveFromTheirEndsAndHome()
        {
            MatchManager match = FaceOff(new ShipArmament(PrimaryWeapon.Blaster, SpecialAbility.RearMissile));
            Arena.Hold("leftShift", 0.05f);
            // Single also shows that leftShift fires only the special and not the Blaster.
            Projectile rear = ProjectilePool.Instance.Active.Single();
            // The ship faces +y at heading 0, so a negative y velocity means the missile left from
            // the rear, yet it still targets the enemy body.
            Assert.True(rear.Body.linearVelocity.y < 0f);
            Assert.Equal(match.Ships[1].Body, rear.Target);

            // A whole new round replaces the first, so the pool starts over for the tracker.
            match = FaceOff(new ShipArmament(PrimaryWeapon.Blaster, SpecialAbility.TrackerMissile));
            ShipSpecial special = match.Ships[0].GetComponent<ShipSpecial>();
            Arena.Hold("leftShift", 0.05f);
            Projectile tracker = ProjectilePool.Instance.Active.Single();
            Assert.True(tracker.Body.linearVelocity.y > 0f);
            // Once the tracker is fired, the special stays unavailable.
            Assert.False(special.IsReady);
            int before = match.Ships[1].Grid.Count;
            // The tracker gets 1.5 s to home in and cost the enemy cells.
            Engine.Run(1.5f, Arena.Frame);
            Assert.True(match.Ships[1].Grid.Count < before);
        }

        [Fact]
        public void ABlinkJumpsAheadKeepingItsSpeed()
        {
            MatchManager match = FaceOff(new ShipArmament(PrimaryWeapon.Blaster, SpecialAbility.MicroBlink));
            ShipVoxelBody ship = match.Ships[0];
            // Heading -90 turns the nose from +y to +x, which is the axis the velocity is set
            // along.
            Arena.Place(ship, new Vector2(-30f, 10f), -90f);
            ship.Body.linearVelocity = new Vector3(3f, 0f, 0f);
            Vector3 from = ship.transform.position;

            Arena.Hold("leftShift", 0.02f);

            float moved = ship.transform.position.x - from.x;
            // The jump must cover at least the special's range and overshoot it by no more than
            // one unit.
            Assert.InRange(moved, Armaments.Special(SpecialAbility.MicroBlink).range, Armaments.Special(SpecialAbility.MicroBlink).range + 1f);
            // The velocity before the blink was 3, so 2.8 to 3.3 shows the speed survived the
            // jump.
            Assert.InRange(ship.Body.linearVelocity.x, 2.8f, 3.3f);
        }

        [Fact]
        public void AnAegisPulseWipesNearbyEnemyShotsAndDrones()
        {
            MatchManager match = FaceOff(new ShipArmament(PrimaryWeapon.Blaster, SpecialAbility.AegisPulse),
                new ShipArmament(PrimaryWeapon.Blaster, SpecialAbility.MiniDrones));
            // The second ship looses its drones, then a volley; the first pulses once they are close.
            Arena.Hold("rightShift", 0.05f);
            // The drones get 1.2 s to close in before the volley is fired.
            Engine.Run(1.2f, Arena.Frame);
            Arena.Hold("rightCtrl", 0.1f);
            ShipSpecial aegis = match.Ships[0].GetComponent<ShipSpecial>();

            Arena.Hold("leftShift", 0.05f);

            // The count is the message, so a failure shows how many were cleared.
            Assert.True(aegis.LastCleared >= 3, aegis.LastCleared.ToString());
            Assert.Null(Object.FindFirstObjectByType<MiniDrone>());
            // Only shots owned by the second ship must be gone, so the first ship's own shots may
            // remain.
            Assert.DoesNotContain(ProjectilePool.Instance.Active, p => p.Owner == match.Ships[1]);
        }

        [Fact]
        public void DronesChaseAndStingTheEnemy()
        {
            MatchManager match = FaceOff(new ShipArmament(PrimaryWeapon.Blaster, SpecialAbility.MiniDrones));
            int stings = 0;
            // The handler counts every drone shot fired while the test runs.
            MiniDrone.OnAnyFired += (drone, at) => stings++;
            ShipVoxelBody enemy = match.Ships[1];
            // The enemy moves to 8 units right of and 6 up from the first ship, 10 units away.
            Arena.Place(enemy, new Vector2(-22f, 16f), 180f);
            // Stings may wear cells down without destroying them, so damage is measured by summed
            // health and not by cell count.
            float health = TotalHealth(enemy);

            Arena.Hold("leftShift", 0.05f);
            Assert.NotNull(Object.FindFirstObjectByType<MiniDrone>());
            Engine.Run(3f, Arena.Frame);

            Assert.True(stings > 0);
            Assert.True(TotalHealth(enemy) < health);
            // After a further DroneLifetime seconds, no drone may remain.
            Engine.Run(ShipSpecial.DroneLifetime, Arena.Frame);
            Assert.Null(Object.FindFirstObjectByType<MiniDrone>());
        }

        /// <summary>
        /// Health is summed cell by cell over every type in SolidTypes, using CellsOfType to find
        /// the cells.
        /// </summary>
        static float TotalHealth(ShipVoxelBody ship)
        {
            float total = 0f;
            foreach (VoxelType type in VoxelMesher.SolidTypes)
                foreach (Vector3Int cell in ship.Grid.CellsOfType(type)) total += ship.Grid.At(cell).health;
            return total;
        }
    }
}
