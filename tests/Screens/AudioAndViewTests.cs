/*
 * Plays the game end to end through the Player driver and checks what is heard and seen: music
 * targets, sound cue counters, the ship's thruster loop, and the camera and starfield. Each test
 * starts from Player.Start or Player.InDuel, which build the scene and step it frame by frame, so
 * every assertion reads state after Wait, Press or Click has advanced the game. Counters such as
 * CuePlays, WeaponShotsPlayed and PickupsPlayed are compared with earlier readings or with zero,
 * not with exact totals.
 */
using SpaceVox.Core;
using SpaceVox.Dynamics;
using SpaceVox.VoxelSystem;
using UnityEngine;
using Xunit;

namespace SpaceVox.Tests.Screens
{
    public class AudioAndViewTests
    {
        [Fact]
        public void TheGameSoundsItsCues()
        {
            Player player = Player.Start();
            GameAudio audio = GameAudio.Instance;
            MusicManager music = MusicManager.Instance;
            player.Wait(0.1f);
            // A tenth of a second after start the music target is already the intro track.
            Assert.Equal(MusicTrack.Intro, music.Target);

            player.Press("escape");
            player.Click("NORMAL");
            // Escape leaves the title for the lobby and NORMAL opens the shipyard, and by then the
            // target has moved to the menu track.
            Assert.Equal(MusicTrack.Menu, music.Target);
            // The two UI cues are summed, so the check only needs the total to grow, whichever of
            // them the BASTION button plays.
            int clicks = audio.CuePlays(SoundCue.UiClick) + audio.CuePlays(SoundCue.UiSelect);
            player.Click("BASTION");
            Assert.True(audio.CuePlays(SoundCue.UiClick) + audio.CuePlays(SoundCue.UiSelect) > clicks);

            // Seat 1 becomes human and seat 0 gets a blaster with mini-drones, so the E press
            // later launches drones; the saucer is switched off right after launch.
            player.Click("HUMAN", 1);
            player.Chooser.SetArmament(0, new ShipArmament(PrimaryWeapon.Blaster, SpecialAbility.MiniDrones));
            player.Click("LAUNCH DUEL");
            player.Match.UfoEnabled = false;
            // Waiting one fade plus a margin lets the crossfade finish, after which battle music
            // is playing and menu music is not.
            player.Wait(music.FadeSeconds + 0.2f);
            Assert.Equal(MusicTrack.Battle, music.Target);
            Assert.True(music.IsBattlePlaying && !music.IsMenuPlaying);
            Assert.True(audio.CuePlays(SoundCue.RoundStart) > 0);

            // The two ships are set close together, the enemy turned half a turn, and both
            // stopped, so the presses below act from a known pose.
            ShipVoxelBody ship = player.Match.Ships[0], enemy = player.Match.Ships[1];
            ship.transform.SetPositionAndRotation(new Vector3(-30f, 10f, 0f), Quaternion.identity);
            enemy.transform.SetPositionAndRotation(new Vector3(-26f, 16f, 0f), Quaternion.Euler(0f, 0f, 180f));
            ship.Body.linearVelocity = enemy.Body.linearVelocity = Vector3.zero;

            // The thruster loop swells while the engines burn and falls back to an idle hum.
            ShipAudio engines = ship.GetComponent<ShipAudio>();
            player.Do("hold w");
            player.Wait(0.5f);
            Assert.True(engines.ThrusterSource.isPlaying);
            float burning = engines.ThrusterSource.volume;
            player.Do("release w");
            player.Wait(1f);
            // After a second without thrust the loop is only required to be quieter than while
            // burning, not silent.
            Assert.True(engines.ThrusterSource.volume < burning);

            // Space fires the primary; the depth of the last shot sound must equal the depth of
            // one of the ship's weapon stacks.
            player.Press("space");
            Assert.True(audio.WeaponShotsPlayed > 0);
            Assert.Contains(audio.LastWeaponDepth, System.Linq.Enumerable.Select(ship.Grid.WeaponStacks, w => w.depth));
            // S raises the shield and E the special; with MiniDrones chosen above, a second and a
            // half later a drone laser has sounded.
            player.Press("s");
            Assert.True(audio.CuePlays(SoundCue.ShieldPulse) > 0);
            player.Press("e");
            Assert.True(audio.CuePlays(SoundCue.SpecialDrones) > 0);
            player.Wait(1.5f);
            Assert.True(audio.CuePlays(SoundCue.DroneLaser) > 0);

            // An Energy piece is spawned from the debris pool at a cell of the ship's own grid
            // with no velocity; with the ship held still, a second later the pickup count has
            // grown.
            int pickups = audio.PickupsPlayed;
            ship.Body.linearVelocity = Vector3.zero;
            ship.Body.angularVelocity = Vector3.zero;
            DebrisPool.Instance.Spawn(ship.CellToWorld(new Vector3Int(-1, 4, 0)), Quaternion.identity, 0.5f, null,
                Vector3.zero, Vector3.zero, Vector3.zero, 0f, VoxelType.Energy);
            player.Wait(1f);
            Assert.True(audio.PickupsPlayed > pickups);

            // Killing the enemy plays the destroyed cue within a few frames.
            enemy.Kill();
            player.Wait(0.1f);
            Assert.True(audio.CuePlays(SoundCue.ShipDestroyed) > 0);
        }

        [Fact]
        public void TheCameraFramesBothShipsAndTheBackdropFollows()
        {
            Player player = Player.InDuel();
            ShipVoxelBody first = player.Match.Ships[0], second = player.Match.Ships[1];
            Camera camera = Camera.main;
            // The backdrop and the ghost renderer are looked up once; the ghost renderer sits on
            // the main camera.
            StarfieldBackground stars = Object.FindFirstObjectByType<StarfieldBackground>();
            WrapGhostRenderer ghosts = camera.GetComponent<WrapGhostRenderer>();

            // Held still, out of the planet's pull.
            GravityWell.Unregister(first.Body);
            GravityWell.Unregister(second.Body);
            first.transform.position = new Vector3(-20f, 10f, 0f);
            second.transform.position = new Vector3(-10f, 14f, 0f);
            first.Body.linearVelocity = second.Body.linearVelocity = Vector3.zero;
            // With the ships at (-20,10) and (-10,14) the midpoint is (-15,12), and after two
            // seconds the camera must be within 2 units of it.
            player.Wait(2f);
            Vector2 middle = (first.transform.position + second.transform.position) * 0.5f;
            Assert.True(Vector2.Distance(camera.transform.position, middle) < 2f, camera.transform.position.ToString());
            // The zoom and the starfield scroll are kept as the baseline for the wider spacing
            // below.
            float close = camera.orthographicSize;
            Vector2 scroll = stars.Scroll;

            // Far apart: the view pulls back.
            first.transform.position = new Vector3(-40f, 20f, 0f);
            second.transform.position = new Vector3(-10f, -10f, 0f);
            player.Wait(2f);
            // Both the zoom and the starfield scroll must differ from the baseline once the ships
            // are moved apart.
            Assert.True(camera.orthographicSize > close);
            Assert.NotEqual(scroll, stars.Scroll);

            // Either side of the arena's edge: the view frames them across it, and the copy
            // from the far side is drawn.
            first.transform.position = new Vector3(-52f, 0f, 0f);
            second.transform.position = new Vector3(56f, 2f, 0f);
            player.Wait(2f);
            // With ships at x=-52 and x=56 the straight midpoint would be near x=2, so a camera
            // left of -45 shows it framed them across the edge; the ghost renderer must also have
            // drawn at least one copy.
            Assert.True(camera.transform.position.x < -45f, camera.transform.position.ToString());
            Assert.True(ghosts.LastDrawCount > 0);
        }
    }
}
