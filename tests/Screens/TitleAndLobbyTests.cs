/*
 * Checks the opening screens through the Player helper: the title and its crawl, the lobby with
 * its callsign field and connection state, the way to the shipyard, and quitting. Several facts
 * call Player.Start more than once, each time with fresh data and services folders, so each part
 * begins from a new title. The services folder given to Start decides whether the network session
 * can reach its service.
 */
using SpaceVox.Core;
using SpaceVox.Dynamics;
using SpaceVox.Net;
using UnityEngine;
using Xunit;

namespace SpaceVox.Tests.Screens
{
    public class TitleAndLobbyTests
    {
        [Fact]
        public void TheGameOpensOnTheTitle()
        {
            Player player = Player.Start();
            Assert.Equal(ChooserScreen.Title, player.Chooser.Screen);
            // The screen command returns the drawn text, which on the title includes PRESS START.
            Assert.Contains("PRESS START", player.Do("screen"));
        }

        [Fact]
        public void TheTitleAdvancesToTheCrawlAndOnToTheLobby()
        {
            Player player = Player.Start();
            TitleSplashView title = player.Chooser.GetComponent<TitleSplashView>();
            // Enter starts the fade; after the default fade time the crawl is up, and Space on the
            // crawl goes to the lobby.
            player.Press("enter");
            player.Wait(TitleSequence.DefaultFadeSeconds + 0.1f);
            Assert.Equal(TitlePhase.Crawl, title.Phase);
            player.Press("space");
            Assert.Equal(ChooserScreen.Lobby, player.Chooser.Screen);

            // Left alone, the title fades to the crawl; Esc leaves at once.
            player = Player.Start();
            title = player.Chooser.GetComponent<TitleSplashView>();
            // Waiting the idle time plus a fade, with a margin, lets the title move on by itself.
            player.Wait(TitleSequence.DefaultIdleSeconds + TitleSequence.DefaultFadeSeconds + 0.2f);
            Assert.Equal(TitlePhase.Crawl, title.Phase);
            player.Press("escape");
            Assert.Equal(ChooserScreen.Lobby, player.Chooser.Screen);

            // A click on the title advances it too.
            player = Player.Start();
            // Right after the click the title is in its fade, not yet the crawl.
            player.ClickAt(new Vector2(400f, 500f));
            Assert.Equal(TitlePhase.Fade, player.Chooser.GetComponent<TitleSplashView>().Phase);
        }

        [Fact]
        public void WithoutALobbyTheTitleLeadsToTheShipyard()
        {
            Player player = Player.Start();
            // SkipLobby is set after start, and one frame is stepped so the title offers a
            // SHIPYARD button that goes straight to the chooser.
            ShipChooser.SkipLobby = true;
            player.Wait(Player.Frame);
            player.Click("SHIPYARD");
            Assert.Equal(ChooserScreen.Chooser, player.Chooser.Screen);
        }

        [Fact]
        public void QuitGameEndsTheProgram()
        {
            Player player = Player.Start();
            // Quitting from the title sets HasQuit with an exit code of zero.
            player.Click("QUIT GAME");
            Assert.True(Engine.HasQuit);
            Assert.Equal(0, Engine.ExitCode);
        }

        [Fact]
        public void TheCallsignIsTypedAndKept()
        {
            Player player = Player.Start();
            player.Press("escape");
            NetSession session = NetSession.Instance;
            // Clicking the label that shows the current handle opens the field for editing.
            player.Click(session.Handle);
            // The field starts from the current callsign.
            for (int i = 0; i < 14; i++) player.Press("backspace");
            // Typed letters are kept in capitals, and the backspace after typing drops the 7, so
            // Enter stores ACE- in the session and in PlayerPrefs.
            player.Type("ace-7");
            player.Press("backspace");
            player.Press("enter");
            Assert.Equal("ACE-", session.Handle);
            Assert.Equal("ACE-", PlayerPrefs.GetString("starvox.handle"));

            // ROLL picks a new handle, which is saved under the same key.
            player.Click("ROLL");
            Assert.NotEqual("ACE-", session.Handle);
            Assert.Equal(session.Handle, PlayerPrefs.GetString("starvox.handle"));
        }

        [Fact]
        public void WithNoServiceTheLobbySaysSoAndTriesAgain()
        {
            // A services folder that cannot be made: the service is out of reach.
            string blocked = System.IO.Path.GetTempFileName();
            Player player = Player.Start(System.IO.Path.Combine(blocked, "services"));
            player.Press("escape");
            Assert.Equal(SessionState.Problem, NetSession.Instance.State);
            Assert.True(player.Shows("NOT CONNECTED."));

            // Pointing the variable at a path beside the temp file lets TRY AGAIN reach the
            // service, after which the lobby lists NO OPEN MATCHES.
            System.Environment.SetEnvironmentVariable("SPACEVOX_SERVICES", blocked + ".services");
            player.Click("TRY AGAIN");
            player.Wait(0.1f);
            Assert.Equal(SessionState.Ready, NetSession.Instance.State);
            Assert.True(player.Shows("NO OPEN MATCHES"));
        }

        [Fact]
        public void PlayingTheComputerOpensTheShipyardAgainstItAtThatLevel()
        {
            // Each difficulty button must open the shipyard with seat 1 as the computer at that
            // level and seat 0 human.
            foreach (var (label, level) in new[] { ("EASY", AiDifficulty.Easy), ("NORMAL", AiDifficulty.Normal), ("HARD", AiDifficulty.Hard) })
            {
                Player player = Player.Start();
                player.Press("escape");
                player.Click(label);
                Assert.Equal(ChooserScreen.Chooser, player.Chooser.Screen);
                Assert.True(player.Chooser.IsAi(1));
                Assert.False(player.Chooser.IsAi(0));
                Assert.Equal(level, player.Chooser.Difficulty);
            }
        }
    }
}
