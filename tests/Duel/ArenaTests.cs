/*
 * Plays whole rounds in the arena the start program builds, stepping the engine in fixed frames,
 * and checks planet gravity, edge wrap, debris popping and scooping, the saucer, the computer
 * pilots and how rounds run on into a settled set. Each test builds a fresh scene and seeds the
 * random generator, so its outcome depends on that seed and on the frame step passed to Engine.
 */
using System.Collections.Generic;
using SpaceVox.Core;
using SpaceVox.Dynamics;
using SpaceVox.VoxelSystem;
using UnityEngine;
using Xunit;

namespace SpaceVox.Tests.Duel
{
    public class ArenaTests
    {
        [Fact]
        public void ThePlanetPullsAndKillsAndTheEdgesWrap()
        {
            MatchManager match = Arena.StartRound();
            ShipVoxelBody falling = match.Ships[0], drifting = match.Ships[1];
            // Arena.StartRound gives two Lance ships, no saucer and seed 7; ship 0 is then set at
            // rest 15 units straight above the origin.
            Arena.Place(falling, new Vector2(0f, 15f), 0f);
            Arena.Place(drifting, new Vector2(59.6f, 30f), 0f);
            // At 6 units per second for 0.5 s it would go from x 59.6 to 62.6, so the x < -55
            // check below passes only if it crossed the right edge and came back in on the left.
            drifting.Body.linearVelocity = new Vector3(6f, 0f, 0f);

            Engine.Run(0.5f, Arena.Frame);
            // It started at rest with no keys held, so this downward speed of more than 1 unit per
            // second comes from the planet's pull.
            Assert.True(falling.Body.linearVelocity.y < -1f);
            Assert.True(drifting.transform.position.x < -55f, drifting.transform.position.ToString());

            // RunUntil is expected to report true once the ship is destroyed within 5 s; one more
            // frame then lets the match end the round with ship 1 as winner.
            Assert.True(Engine.RunUntil(() => falling.IsDestroyed, 5f));
            Engine.Frame(Arena.Frame);
            Assert.Equal(MatchState.RoundOver, match.State);
            Assert.Equal(1, match.LastWinner);
        }

        [Fact]
        public void DebrisThatReachesThePlanetPops()
        {
            Arena.StartRound();
            int popped = DebrisPool.Instance.PoppedCount;
            // The cube is spawned 2.6 units above the origin with a downward vector of 2, so it
            // covers about 2 units in the one-second run; the pop count must rise by exactly one
            // from its value before the spawn.
            DebrisPool.Instance.Spawn(new Vector3(0f, 2.6f, 0f), Quaternion.identity, 0.5f, null,
                new Vector3(0f, -2f, 0f), Vector3.zero, Vector3.zero, 0f, VoxelType.Shell);
            Engine.Run(1f, Arena.Frame);
            Assert.Equal(popped + 1, DebrisPool.Instance.PoppedCount);
        }

        [Fact]
        public void ScoopedCubesAreGraftedOrAbsorbedAndCredited()
        {
            MatchManager match = Arena.StartRound();
            // Tier1 is set as in the progression tests, where a gun pays 40 and slave crew 80,
            // values summed in the salvage check below.
            match.Progression.SetTier(StartTier.Tier1);
            ShipVoxelBody ship = match.Ships[0];
            Arena.Place(ship, new Vector2(-30f, 20f), 0f);
            var salvaged = new List<(int, VoxelType, int)>();
            match.OnSalvaged += (player, type, worth) => salvaged.Add((player, type, worth));
            // Cell count and grid size are taken before any cube arrives, so the growth can be
            // measured against them.
            int cells = ship.Grid.Count;
            Vector3Int size = ship.Grid.size;

            // A gun caught beside the hull's left edge, outside the grid: the grid grows to take it.
            Vector3 left = ship.CellToWorld(new Vector3Int(-1, 6, 0));
            DebrisPool.Instance.Spawn(left, Quaternion.identity, 0.5f, null, Vector3.zero, Vector3.zero, Vector3.zero, 0f, VoxelType.Weapon);
            // Crew come aboard as slave crew; Energy feeds the reactor.
            Vector3 right = ship.CellToWorld(new Vector3Int(3, 4, 0));
            DebrisPool.Instance.Spawn(right, Quaternion.identity, 0.5f, null, Vector3.zero, Vector3.zero, Vector3.zero, 0f, VoxelType.Crew);
            DebrisPool.Instance.Spawn(ship.CellToWorld(new Vector3Int(3, 8, 0)), Quaternion.identity, 0.5f, null,
                Vector3.zero, Vector3.zero, Vector3.zero, 0f, VoxelType.Energy);
            // The three cubes are spawned at rest at cell positions beside the resting hull, and
            // 1.2 s is the time allowed for all of them to be taken in.
            Engine.Run(1.2f, Arena.Frame);

            DebrisScoop scoop = ship.GetComponent<DebrisScoop>();
            // The two grafts are the gun and the crew cube, which lands as SlaveCrew; Energy
            // counts as scooped, not grafted, so the grid gains two cells and exactly one
            // SlaveCrew cell.
            Assert.Equal(2, scoop.VoxelsGrafted);
            Assert.Equal(1, scoop.SlaveCrewTaken);
            Assert.Equal(1, scoop.EnergyScooped);
            Assert.Equal(cells + 2, ship.Grid.Count);
            // A gun one column left of the grid is expected to widen it by two cells, not one.
            Assert.Equal(size.x + 2, ship.Grid.size.x);
            Assert.Equal(1, ship.Grid.CellsOfType(VoxelType.SlaveCrew).Count);
            Assert.Equal(2, ship.GraftedCount);
            // Salvage is 40 for the gun, 80 for slave crew and 50 for Energy; each scoop also
            // raises one OnSalvaged event, three in all.
            Assert.Equal(40 + 80 + 50, match.Progression.GetSalvage(0));
            Assert.Equal(3, salvaged.Count);
        }

        [Fact]
        public void TheSaucerHuntsTheLeaderFiresDropsACubeAndRams()
        {
            // Dart faces Bastion with the saucer on; after the ships are placed on opposite sides,
            // the saucer is expected to pick ship 1 as its target.
            MatchManager match = Arena.StartRound(ShipPresets.Dart(), ShipPresets.Bastion(), ufo: true);
            AlienUfo ufo = match.Ufo;
            ufo.SetTimings(0f, 0f, 30f, 30f);
            ufo.BeginRound();
            Arena.Place(match.Ships[0], new Vector2(-40f, 20f), 0f);
            Arena.Place(match.Ships[1], new Vector2(40f, 20f), 0f);
            Engine.Run(0.1f, Arena.Frame);
            Assert.True(ufo.IsAlive);
            Assert.Equal(1, ufo.TargetIndex);

            // Moved 10 units above ship 1, the saucer gets up to 6 s to fire a laser.
            ufo.Teleport(new Vector2(40f, 30f));
            Assert.True(Engine.RunUntil(() => ufo.LasersFired > 0, 6f));

            // Shot down by a round from the first ship.
            int debris = DebrisPool.Instance.Active.Count;
            var spec = new ProjectileSpec { damage = 10f, lifetime = 1f, radius = 0.1f, stackDepth = 1 };
            Vector3 from = (Vector3)ufo.Position + Vector3.left * 3f;
            // The round starts 3 units left of the saucer and moves right at 60 units per second,
            // so it should reach the saucer in about 0.05 s, well within the 0.2 s run and its 1 s
            // lifetime.
            ProjectilePool.GetOrCreate().Fire(match.Ships[0], from, Vector3.right * 60f, in spec);
            Engine.Run(0.2f, Arena.Frame);
            Assert.Equal(1, ufo.Kills);
            Assert.False(ufo.IsAlive);
            // The cube type the saucer dropped when it was shot down must be among the live
            // debris.
            Assert.Contains(DebrisPool.Instance.Active, p => p.type == ufo.LastDrop);

            // Back again, it flies into a ship: both go.
            ufo.SetTimings(0f, 0f, 0f, 0f);
            // With all timings zero, the saucer is called back; 0.1 s plus AppearDuration lets it
            // appear fully before it is moved onto ship 1's centre of mass to ram it.
            ufo.BeginRound();
            Engine.Run(0.1f, Arena.Frame);
            Engine.Run(ufo.AppearDuration, Arena.Frame);
            ufo.Teleport(match.Ships[1].Body.worldCenterOfMass);
            Engine.Run(0.05f, Arena.Frame);
            Assert.Equal(1, ufo.Rams);
            Assert.True(match.Ships[1].IsDestroyed);
        }

        [Fact]
        public void ComputerPilotsFightAtEveryLevel()
        {
            // Each level gets its own fresh arena seeded with 11 and both ships under computer
            // control, and one frame is stepped before the pilot is read.
            foreach (AiDifficulty level in new[] { AiDifficulty.Easy, AiDifficulty.Normal, AiDifficulty.Hard })
            {
                MatchManager match = SpaceVox.Play.GameScene.BuildArena();
                UnityEngine.Random.InitState(11);
                match.UfoEnabled = false;
                match.AiDifficulty = level;
                match.SetAiControlled(0, true);
                match.SetAiControlled(1, true);
                match.StartMatch();
                Engine.Frame(Arena.Frame);
                ShipAiPilot pilot = match.Ships[0].GetComponent<ShipAiPilot>();
                Assert.Equal(level, pilot.Difficulty);
                // While the computer flies, the ship's key reader is expected to be switched off.
                Assert.False(match.Ships[0].GetComponent<ShipInputReader>().enabled);

                bool thrusted = false, turned = false;
                // The loop runs at most 480 frames, 8 s at 60 per second, and stops early if the
                // round ends; thrust and turn need to be seen only once each.
                for (int i = 0; i < 60 * 8 && match.State == MatchState.Running; i++)
                {
                    Engine.Frame(Arena.Frame);
                    thrusted |= pilot.LastInput.thrust > 0f;
                    turned |= pilot.LastInput.turn != 0f;
                }
                // Shots are summed over both ships, so a level passes if either pilot fired.
                int shots = match.Ships[0].GetComponent<ShipWeapons>().ShotsSpent + match.Ships[1].GetComponent<ShipWeapons>().ShotsSpent;
                Assert.True(thrusted && turned, level.ToString());
                Assert.True(shots > 0, level.ToString());
            }
        }

        [Fact]
        public void AComputerPilotClimbsAwayFromThePlanetAndShieldsFromFire()
        {
            MatchManager match = Arena.StartRound(firstAi: true);
            ShipVoxelBody pilotShip = match.Ships[0];
            ShipAiPilot pilot = pilotShip.GetComponent<ShipAiPilot>();
            // Ship 0 starts 16 units above the origin with its nose 90 degrees from up, already
            // sinking at 2 units per second, while the enemy is far off at (40, -25).
            Arena.Place(pilotShip, new Vector2(0f, 16f), 90f);
            pilotShip.Body.linearVelocity = new Vector3(0f, -2f, 0f);
            Arena.Place(match.Ships[1], new Vector2(40f, -25f), 0f);

            bool avoided = false;
            for (int i = 0; i < 60 * 3; i++)
            {
                Engine.Frame(Arena.Frame);
                // The flag only has to be raised on some frame within the 3 s, and the ship must
                // still be intact at the end.
                avoided |= pilot.IsAvoidingPlanet;
            }
            Assert.True(avoided);
            Assert.False(pilotShip.IsDestroyed);

            // The enemy opens fire from close by; the pilot raises its shield.
            Arena.Place(pilotShip, new Vector2(-30f, 22f), 180f);
            Arena.Place(match.Ships[1], new Vector2(-30f, 10f), 0f);
            UnityEngine.InputSystem.Keyboard.current.Press("rightCtrl");
            Engine.Run(1f, Arena.Frame);
            UnityEngine.InputSystem.Keyboard.current.Release("rightCtrl");
            Assert.True(pilotShip.GetComponent<ShipShield>().Activations > 0);

            // Switched off, the pilot hands the ship back to the player's keys.
            pilot.enabled = false;
            Assert.True(pilotShip.GetComponent<ShipInputReader>().enabled);
        }

        [Fact]
        public void RoundsFollowOneAnotherUntilTheSetSettles()
        {
            MatchManager match = SpaceVox.Play.GameScene.BuildArena();
            UnityEngine.Random.InitState(2);
            match.UfoEnabled = false;
            match.Progression.SetTier(StartTier.Tier1);
            match.SetAiControlled(0, true);
            match.SetAiControlled(1, true);
            var ended = new List<int>();
            match.OnRoundEnded += ended.Add;
            match.StartMatch();

            // Two computer pilots may take long, so up to 300 s of play at 30 frames per second is
            // allowed for the first round to end.
            Assert.True(Engine.RunUntil(() => match.State == MatchState.RoundOver, 300f, 1f / 30f));
            int winner = match.LastWinner;
            // A draw records no win; otherwise exactly one win is recorded and the loser's ship
            // must be destroyed.
            Assert.Equal(winner == MatchManager.NoWinner ? 0 : 1, match.GetWins(0) + match.GetWins(1));
            Assert.True(winner == MatchManager.NoWinner || match.Ships[1 - winner].IsDestroyed);

            Engine.Run(match.ResetDelay + 0.1f, 1f / 30f);
            Assert.Equal(MatchState.Running, match.State);
            Assert.Equal(2, match.RoundNumber);

            for (int round = 2; round <= 3; round++)
            {
                // Rounds 2 and 3 end by killing ship 1; after the third, the three-round set
                // closes, so the match is back in Setup with no ships and three round-end events.
                match.Ships[1].Kill();
                Engine.Run(0.1f, 1f / 30f);
                Assert.Equal(MatchState.RoundOver, match.State);
                Engine.Run(match.ResetDelay + 0.1f, 1f / 30f);
            }

            Assert.Equal(MatchState.Setup, match.State);
            Assert.Equal(3, ended.Count);
            Assert.Equal(1, match.Progression.SetsCompleted);
            // Ship 0's credits are the Tier1 400 plus 200 for the set plus whatever it salvaged,
            // as in the progression tests.
            Assert.Equal(400 + 200 + match.Progression.GetLastSalvage(0), match.Progression.GetCredits(0));
            Assert.Empty(match.Ships);
        }
    }
}
