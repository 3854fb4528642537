/*
 * Drives a running duel through the Player helper and checks the match screen: each seat's keys,
 * the pause menu, the HUD labels and round banner, the pilot portraits, and the return to the
 * shipyard after a full set. Most tests begin from the local InDuel, which starts a two-human duel
 * and then places the ships at fixed spots, so movement and damage begin from the same pose each
 * time. Assertions read the live MatchManager, ship components and the labels drawn on the last
 * frame, after Wait or Press has stepped the game.
 */
using System.Linq;
using SpaceVox.Core;
using SpaceVox.Dynamics;
using SpaceVox.VoxelSystem;
using UnityEngine;
using Xunit;

namespace SpaceVox.Tests.Screens
{
    public class MatchScreenTests
    {
        /// <summary>A duel of two human pilots, the ships set at rest facing each other.</summary>
        static Player InDuel()
        {
            // The state check makes sure the launch went through before the ships are placed 14
            // units apart on x=-30, the second turned 180 degrees.
            Player player = Player.InDuel();
            Assert.Equal(MatchState.Running, player.Match.State);
            Duel.Arena.Place(player.Match.Ships[0], new Vector2(-30f, 10f), 0f);
            Duel.Arena.Place(player.Match.Ships[1], new Vector2(-30f, 24f), 180f);
            return player;
        }

        /// <summary>
        /// Holds a key for the given time, then releases it; Do steps one frame after each command.
        /// </summary>
        static void HoldFor(Player player, string key, float seconds)
        {
            player.Do("hold " + key);
            player.Wait(seconds);
            player.Do("release " + key);
        }

        [Fact]
        public void BothSeatsFlyOnTheirOwnKeys()
        {
            Player player = InDuel();
            ShipVoxelBody first = player.Match.Ships[0], second = player.Match.Ships[1];

            // W thrusts the first ship and Up arrow the second; because the second is turned 180
            // degrees, its forward thrust reads as negative y.
            HoldFor(player, "w", 0.4f);
            HoldFor(player, "upArrow", 0.4f);
            Assert.True(first.Body.linearVelocity.y > 0.5f);
            Assert.True(second.Body.linearVelocity.y < -0.5f);

            // Headings are compared with DeltaAngle so a wrap past 0 or 360 degrees still gives a
            // signed turn: A turns the first ship one way by over 10 degrees, Right arrow turns
            // the second the other way.
            float heading = first.transform.eulerAngles.z;
            HoldFor(player, "a", 0.2f);
            Assert.True(Mathf.DeltaAngle(heading, first.transform.eulerAngles.z) > 10f);
            heading = second.transform.eulerAngles.z;
            HoldFor(player, "rightArrow", 0.2f);
            Assert.True(Mathf.DeltaAngle(heading, second.transform.eulerAngles.z) < -10f);

            // Fire, special and shield keys are Space, E and S for the first seat and Right Ctrl,
            // Right Shift and Down arrow for the second; one press gives exactly one use or
            // activation.
            player.Press("space");
            player.Press("rightCtrl");
            Assert.True(first.GetComponent<ShipWeapons>().ShotsSpent > 0);
            Assert.True(second.GetComponent<ShipWeapons>().ShotsSpent > 0);

            player.Press("e");
            player.Press("rightShift");
            Assert.Equal(1, first.GetComponent<ShipSpecial>().Uses);
            Assert.Equal(1, second.GetComponent<ShipSpecial>().Uses);
            player.Press("s");
            player.Press("downArrow");
            Assert.Equal(1, first.GetComponent<ShipShield>().Activations);
            Assert.Equal(1, second.GetComponent<ShipShield>().Activations);
        }

        [Fact]
        public void EscPausesWithResumeReturnAndQuit()
        {
            Player player = InDuel();
            // Pausing sets the time scale to zero and draws the three menu labels; RESUME restores
            // a scale of one and removes the menu.
            player.Press("escape");
            Assert.Equal(0f, Time.timeScale);
            Assert.True(player.Shows("RESUME") && player.Shows("RETURN TO SHIPYARD") && player.Shows("QUIT GAME"));
            player.Click("RESUME");
            Assert.Equal(1f, Time.timeScale);
            Assert.False(player.Shows("RESUME"));

            player.Press("escape");
            // Returning to the shipyard puts the match back in Setup with time running again.
            player.Click("RETURN TO SHIPYARD");
            Assert.Equal(ChooserScreen.Chooser, player.Chooser.Screen);
            Assert.Equal(MatchState.Setup, player.Match.State);
            Assert.Equal(1f, Time.timeScale);

            // A fresh duel is built to test QUIT GAME, which sets Engine.HasQuit; Player.Wait
            // stops stepping once that is set.
            player = InDuel();
            player.Press("escape");
            player.Click("QUIT GAME");
            Assert.True(Engine.HasQuit);
        }

        [Fact]
        public void TheHudShowsEachShipAndTheRoundBanner()
        {
            Player player = InDuel();
            // Both ships' panels draw a CREW label and a WINS 0 tally, so each is counted twice;
            // the special tag checked is the one for seat 0's armament.
            player.Wait(0.1f);
            string[] labels = player.Labels();
            Assert.Equal(2, labels.Count(l => l == "CREW"));
            Assert.Equal(2, labels.Count(l => l == "WINS 0"));
            Assert.Contains(labels, l => l.StartsWith("HULL"));
            Assert.Contains(labels, l => l.Contains("SHIELD"));
            Assert.Contains(labels, l => l.Contains(Armaments.Special(player.Chooser.GetArmament(0).special).tag));

            // Killing the second ship ends the round: the banner names PLAYER 1 as winner, a WINS
            // 1 tally appears and DESTROYED is shown.
            player.Match.Ships[1].Kill();
            player.Wait(0.1f);
            Assert.True(player.Shows("PLAYER 1 WINS"));
            Assert.True(player.Shows("WINS 1"));
            Assert.True(player.Shows("DESTROYED"));

            // After the reset delay the next round is running; both ships are moved apart and
            // killed in the same frame, which the banner reports as a DRAW.
            player.Wait(player.Match.ResetDelay + 0.2f);
            Duel.Arena.Place(player.Match.Ships[0], new Vector2(-30f, 10f), 0f);
            Duel.Arena.Place(player.Match.Ships[1], new Vector2(30f, -10f), 0f);
            player.Match.Ships[0].Kill();
            player.Match.Ships[1].Kill();
            player.Wait(0.1f);
            Assert.True(player.Shows("DRAW"));
        }

        [Fact]
        public void PortraitsReactToDamageWinsAndLosses()
        {
            Player player = InDuel();
            // Portraits are found under the chooser and picked by seat number; Single fails the
            // test if a seat has none or more than one.
            PilotPortraitController[] portraits = player.Chooser.GetComponentsInChildren<PilotPortraitController>();
            PilotPortraitController first = portraits.Single(p => p.Player == 0), second = portraits.Single(p => p.Player == 1);
            player.Wait(0.1f);
            Assert.Equal(PilotMood.Healthy, first.Mood);

            ShipVoxelBody ship = player.Match.Ships[0];
            // A blast of 40 at cell (0,5,0), centred on that cell's world point, makes the first
            // pilot flinch within two frames and counts as an impact.
            ship.ApplyBlast(new Vector3Int(0, 5, 0), 40f, 0f, ship.CellToWorld(new Vector3Int(0, 5, 0)));
            player.Wait(Player.Frame * 2);
            Assert.Equal(PilotMood.Flinch, first.Mood);
            Assert.True(first.ImpactCount > 0);
            // Hull and engines well away from the crew.
            for (int y = 2; y < 6; y++)
            {
                ship.DestroyVoxel(new Vector3Int(0, y, 0), Vector3.zero);
                ship.DestroyVoxel(new Vector3Int(2, y, 0), Vector3.zero);
            }
            // Eight cells are gone, two for each y from 2 to 5, so a second later the hull
            // fraction is below one and the mood is no longer Healthy.
            player.Wait(1f);
            Assert.NotEqual(PilotMood.Healthy, first.Mood);
            Assert.True(first.HullFraction < 1f);

            // When the second ship dies the first pilot shows Victory and the second portrait
            // reports a lost signal.
            player.Match.Ships[1].Kill();
            player.Wait(0.2f);
            Assert.Equal(PilotMood.Victory, first.Mood);
            Assert.True(second.SignalLost);
        }

        [Fact]
        public void AfterASetTheShipyardReturnsWithTheCreditsSettled()
        {
            // At tier T3 with 1000 credits, two DARTs play a set; the loop runs as many rounds as
            // the rules' roundsPerSet, each time killing the second ship and waiting past the
            // reset delay.
            Player player = Player.Start();
            player.Press("escape");
            player.Click("NORMAL");
            player.Click("T3 1000");
            player.Click("DART");
            player.Click("DART", 1);
            player.Click("LAUNCH DUEL");
            for (int round = 0; round < player.Match.Progression.Rules.roundsPerSet; round++)
            {
                player.Wait(0.1f);
                player.Match.Ships[1].Kill();
                player.Wait(player.Match.ResetDelay + 0.2f);
            }

            // After the last round the shipyard is back, seat 0 holds 1000 + 200 credits in both
            // the progression and the chooser's budget, and the budget label reads out of 1200.
            Assert.Equal(ChooserScreen.Chooser, player.Chooser.Screen);
            Assert.Equal(1000 + 200, player.Match.Progression.GetCredits(0));
            Assert.Equal(1000 + 200, player.Chooser.GetBudget(0).credits);
            Assert.True(player.Shows("/ 1200"));
        }
    }
}
