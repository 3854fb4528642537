/*
 * These tests cover building a ship from a blueprint, keyboard flight limited by available power,
 * and what damage does to a ship. On the damage side they check crew breaches, parts cut off as
 * drifting chunks, chunks shattering on impact, and energy cells blasting their neighbours. Each
 * test starts a round through Arena.StartRound, with or without presets, and then advances time
 * with Engine.Run, Engine.Frame or Arena.Hold. Results are read from the ship's grid, its
 * rigidbody, its components and the events it raises.
 */
using System.Collections.Generic;
using System.Linq;
using SpaceVox.Core;
using SpaceVox.Dynamics;
using SpaceVox.VoxelSystem;
using UnityEngine;
using Xunit;

namespace SpaceVox.Tests.Duel
{
    public class ShipTests
    {
        [Fact]
        public void ASpawnedShipIsBuiltFromItsBlueprint()
        {
            MatchManager match = Arena.StartRound(ShipPresets.Bastion(), ShipPresets.Dart());
            ShipVoxelBody ship = match.Ships[0];

            Assert.Equal(ShipPresets.Bastion().Count, ship.Grid.Count);
            // Every cell must have exactly one enabled BoxCollider.
            Assert.Equal(ship.Grid.Count, ship.GetComponents<BoxCollider>().Count(b => b.enabled));
            // The body's mass must match the grid's total mass to three decimal places.
            Assert.Equal(ship.Grid.TotalMass(), ship.Body.mass, 3);
            Assert.Equal(ShipPresets.Dart().Count, match.Ships[1].Grid.Count);
            Assert.Equal(MatchState.Running, match.State);
        }

        [Fact]
        public void TheKeysThrustAndTurnTheShipOnItsPower()
        {
            MatchManager match = Arena.StartRound();
            ShipVoxelBody ship = match.Ships[0];
            // The ships are placed at opposite corners so neither one affects the other's flight.
            Arena.Place(ship, new Vector2(-40f, 25f), 0f);
            Arena.Place(match.Ships[1], new Vector2(40f, -25f), 0f);

            Arena.Hold("w", 0.5f);
            // Heading 0 faces +y; after 0.5 s of thrust the upward speed must exceed 1.
            Assert.True(ship.Body.linearVelocity.y > 1f, ship.Body.linearVelocity.ToString());
            // ThrustLevel returns to zero once Hold has released the key.
            Assert.True(ship.GetComponent<ShipController>().ThrustLevel == 0f);

            // Power and thrust are read while the key is still pressed; they are only meaningful
            // during thrust.
            Keyboard().Press("w");
            Engine.Run(0.1f, Arena.Frame);
            // This ship's supply meets its full demand, so the ratio is exactly 1.
            Assert.Equal(1f, ship.GetComponent<ShipPower>().PowerRatio);
            Assert.True(ship.GetComponent<ShipController>().ThrustLevel > 0f);
            Keyboard().Release("w");

            float heading = ship.transform.eulerAngles.z;
            Arena.Hold("d", 0.3f);
            // Holding d for 0.3 s lowers the heading by 20 to 120 degrees.
            Assert.InRange(Mathf.DeltaAngle(heading, ship.transform.eulerAngles.z), -120f, -20f);
            Arena.Hold("a", 0.3f);
            // Holding a for 0.3 s brings the heading back to within 40 degrees of where it
            // started.
            Assert.InRange(Mathf.DeltaAngle(heading, ship.transform.eulerAngles.z), -40f, 40f);
        }

        [Fact]
        public void AShipStarvedOfEnergyThrustsAtPartPower()
        {
            // Six thruster cells on one Energy: capacity 2, demand 6.
            var hungry = ShipBlueprint.FromRows("Hungry", ".W.", "SSS", "SCS", "SSS", "ERS", "TTT", "TTT");
            MatchManager match = Arena.StartRound(hungry);
            ShipPower power = match.Ships[0].GetComponent<ShipPower>();
            Keyboard().Press("w");
            Engine.Run(0.1f, Arena.Frame);
            Keyboard().Release("w");
            // Capacity 2 against demand 6 gives 2/6, about 0.333, checked to three places.
            Assert.Equal(2f / 6f, power.PowerRatio, 3);
        }

        [Fact]
        public void DamageBreachesCrewAndCutsOffParts()
        {
            MatchManager match = Arena.StartRound(ShipPresets.Bastion());
            ShipVoxelBody ship = match.Ships[0];
            var breaches = new List<BreachInfo>();
            var chunks = new List<VoxelChunk>();
            // Both events are collected into lists so later steps can inspect what was raised.
            ship.OnDecompression += breaches.Add;
            ship.OnChunkSevered += chunks.Add;
            int debrisBefore = DebrisPool.Instance.Active.Count;
            int before = ship.Grid.Count;

            // Bastion: the hull cell beside the upper crew member (grid x 1, y 6).
            ship.DestroyVoxel(new Vector3Int(1, 6, 0), ship.CellToWorld(new Vector3Int(1, 6, 0)));
            // The crew cell at x 2 is emptied as well, and a breach of Crew type is reported.
            Assert.Equal(VoxelType.Empty, ship.Grid.TypeAt(new Vector3Int(2, 6, 0)));
            Assert.Contains(breaches, b => b.type == VoxelType.Crew);

            // Cutting the nose's row: the weapons above it break away as a chunk.
            for (int x = 0; x < 5; x++) ship.DestroyVoxel(new Vector3Int(x, 7, 0), Vector3.zero);
            // One frame lets the severed part be detected and broken off.
            Engine.Frame(Arena.Frame);
            Assert.NotEmpty(chunks);
            Assert.True(DebrisPool.Instance.Active.Count > debrisBefore);
            // The count must drop by at least seven cells compared with the start.
            Assert.True(ship.Grid.Count < before - 6);

            // A round fired into the drifting chunk breaks it up.
            VoxelChunk chunk = chunks[0];
            // The chunk drifts for half a second before it is aimed at.
            Engine.Run(0.5f, Arena.Frame);
            Vector3 target = chunk.Body.worldCenterOfMass;
            var spec = new ProjectileSpec { damage = 4f, lifetime = 1f, radius = 0.12f, stackDepth = 1 };
            // The shot starts 4 units left of the chunk's centre of mass at 30 units/s, so it
            // arrives after about 0.13 s, well within its 1 s lifetime and the 0.3 s run.
            ProjectilePool.GetOrCreate().Fire(match.Ships[1], target + Vector3.left * 4f, Vector3.right * 30f, in spec);
            Engine.Run(0.3f, Arena.Frame);
            // A destroyed Unity object compares equal to null, which is how the break-up is
            // detected.
            Assert.True(chunk == null);
        }

        [Fact]
        public void AChunkShattersWhenItStrikesAtSpeed()
        {
            MatchManager match = Arena.StartRound(ShipPresets.Bastion());
            ShipVoxelBody ship = match.Ships[0];
            VoxelChunk severed = null;
            ship.OnChunkSevered += c => severed = c;
            for (int x = 0; x < 5; x++) ship.DestroyVoxel(new Vector3Int(x, 7, 0), Vector3.zero);
            Assert.NotNull(severed);

            // Flung at the other ship after its grace has run.
            Engine.Run(1f, Arena.Frame);
            ShipVoxelBody other = match.Ships[1];
            severed.transform.position = other.Body.worldCenterOfMass + Vector3.up * 4f;
            // From 4 units above at 30 units/s, the chunk reaches the other ship in about 0.13 s.
            severed.Body.linearVelocity = Vector3.down * 30f;
            Engine.Run(0.5f, Arena.Frame);
            Assert.True(severed == null);
        }

        [Fact]
        public void AShotEnergyCellBlastsTheHullAroundIt()
        {
            MatchManager match = Arena.StartRound(ShipPresets.Bastion());
            ShipVoxelBody ship = match.Ships[0];
            ShipReactor reactor = ship.GetComponent<ShipReactor>();
            int pops = 0;
            // Every pop is counted, so exactly one pop is expected from this blast.
            reactor.OnEnergyPopped += _ => pops++;
            // Bastion's lower-left Energy cell (grid x 1, y 2), with Hull above it.
            var energy = new Vector3Int(1, 2, 0);
            var above = new Vector3Int(1, 3, 0);

            // The blast is centred on the Energy cell's world position.
            ship.ApplyBlast(energy, 5f, 0f, ship.CellToWorld(energy));
            Engine.Run(0.1f, Arena.Frame);

            Assert.Equal(1, pops);
            Assert.Equal(VoxelType.Empty, ship.Grid.TypeAt(energy));
            // The hull cell above survives but is left below full shell health.
            Assert.True(ship.Grid.At(above).health < VoxelTypeDefaults.ShellHealth);
        }

        /// <summary>
        /// Shorthand for the current keyboard device.
        /// </summary>
        static UnityEngine.InputSystem.Keyboard Keyboard() => UnityEngine.InputSystem.Keyboard.current;
    }
}
