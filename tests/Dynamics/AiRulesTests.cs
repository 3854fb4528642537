/*
 * These tests check the AI helpers in AiSteering and the AiTrigger timing for each AiDifficulty.
 * Every call gets hand-picked vectors whose results can be worked out by hand: intercept leads,
 * turn direction, orbit periapsis, segment-circle hits, closest approach and escape direction. The
 * trigger tests compare how many frames the trigger is down over a fixed time at each level.
 */
using SpaceVox.Dynamics;
using UnityEngine;
using Xunit;

namespace SpaceVox.Tests.Dynamics
{
    public class AiRulesTests
    {
        [Fact]
        public void TheLeadMeetsAMovingTargetAndTheTurnGoesTheShortWay()
        {
            var toTarget = new Vector2(0f, 20f);
            var velocity = new Vector2(6f, 0f);
            // With the target at (0, 20) moving (6, 0) and a shot speed of 24, |(6t, 20)| = 24t
            // gives t of about 0.861 and an aim of about (5.16, 20).
            Vector2 aim = AiSteering.Intercept(toTarget, velocity, 24f, out float time);
            // Where the shot and the target both are after the flight time.
            Assert.Equal(0f, (aim - (toTarget + velocity * time)).magnitude, 3);
            Assert.Equal(24f * time, aim.magnitude, 2);
            // A target faster than the shot, fleeing: straight at it.
            Assert.True(AiSteering.Intercept(toTarget, new Vector2(0f, 30f), 24f, out _) == toTarget);

            // Facing up, a target to the right gives positive turn input, while one to the left
            // gives exactly -1.
            Assert.True(AiSteering.TurnInput(Vector2.up, new Vector2(1f, 1f), 90f) > 0f);
            Assert.Equal(-1f, AiSteering.TurnInput(Vector2.up, new Vector2(-1f, 0.1f), 40f));
            // Rotating by 90 degrees turns counterclockwise, so up becomes (-1, 0).
            Assert.True(AiSteering.Rotate(Vector2.up, 90f) == new Vector2(-1f, 0f));
        }

        [Fact]
        public void OrbitsAndShotsAreReadAgainstThePlanet()
        {
            // A circular orbit's lowest point is its radius; a fall straight in reaches the centre.
            float gm = 900f;
            // At radius 10, sqrt(900/10) is about 9.49, the circular speed, so the periapsis
            // equals the radius.
            Assert.Equal(10f, AiSteering.Periapsis(new Vector2(10f, 0f), new Vector2(0f, Mathf.Sqrt(gm / 10f)), gm), 2);
            // The velocity points straight at the centre, so there is no angular momentum and the
            // periapsis is 0.
            Assert.Equal(0f, AiSteering.Periapsis(new Vector2(10f, 0f), new Vector2(-3f, 0f), gm), 2);

            Assert.True(AiSteering.SegmentHitsCircle(new Vector2(-5f, 0.5f), new Vector2(5f, 0.5f), Vector2.zero, 1f));
            Assert.False(AiSteering.SegmentHitsCircle(new Vector2(-5f, 2f), new Vector2(5f, 2f), Vector2.zero, 1f));
            // This segment lies on a line through the circle but ends outside it, so it does not
            // count as a hit.
            Assert.False(AiSteering.SegmentHitsCircle(new Vector2(2f, 0f), new Vector2(5f, 0f), Vector2.zero, 1f));

            // Starting at (10, 1) with velocity (-5, 0), the x distance reaches 0 at t = 2,
            // leaving a separation of 1.
            float closest = AiSteering.ClosestApproach(new Vector2(10f, 1f), new Vector2(-5f, 0f), out float at);
            Assert.Equal(1f, closest, 3);
            Assert.Equal(2f, at, 3);
            AiSteering.ClosestApproach(new Vector2(10f, 1f), new Vector2(5f, 0f), out at);
            // Moving away, the closest point lies in the past, so the time is negative.
            Assert.True(at < 0f);

            Vector2 escape = AiSteering.EscapeDirection(new Vector2(0f, 5f), new Vector2(3f, -2f));
            Assert.True(escape.y > 0f && escape.x > 0f);
        }

        [Fact]
        public void TheTriggerWaitsThenFiresInBurstsFasterAtHarderLevels()
        {
            Assert.True(Shots(AiDifficulty.Hard) > Shots(AiDifficulty.Normal));
            Assert.True(Shots(AiDifficulty.Normal) > Shots(AiDifficulty.Easy));
            Assert.True(AiProfile.For(AiDifficulty.Easy).aimError > AiProfile.For(AiDifficulty.Hard).aimError);

            var trigger = new AiTrigger(AiProfile.For(AiDifficulty.Normal));
            // Wanting to fire does not press the trigger on the very first update.
            Assert.False(trigger.Update(true, 0f, 0.1f, 0f));
            // The trigger is never down while firing is not wanted.
            Assert.False(trigger.Update(false, 1f, 0.1f, 0f));
        }

        /// <summary>Frames the trigger is down over ten seconds of wanting to fire.</summary>
        static int Shots(AiDifficulty level)
        {
            var trigger = new AiTrigger(AiProfile.For(level));
            int down = 0;
            // The loop runs about 500 steps of 0.02 s, which is 10 seconds.
            for (float t = 0f; t < 10f; t += 0.02f)
                if (trigger.Update(true, t, 0.02f, 0f)) down++;
            return down;
        }
    }
}
