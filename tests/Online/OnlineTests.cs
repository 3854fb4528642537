/*
 * These tests cover the online lobby from end to end. The local game runs in this process through
 * Player, and a second copy runs as a Peer process that shares the same SPACEVOX_SERVICES folder.
 * The peer is driven with text commands (press, click, quit), and its screen labels are read back.
 * Online.Until advances the local frames at the wall clock's pace while polling each condition, so
 * both copies keep the same time. Both players start from the same place, as in InLobby: escape
 * from the start screen, then wait up to 5 s for the session to be Ready.
 */
using System.IO;
using System.Linq;
using SpaceVox.Core;
using SpaceVox.Net;
using SpaceVox.Tests.Screens;
using UnityEngine;
using Xunit;

namespace SpaceVox.Tests.Online
{
    public class OnlineTests
    {
        /// <summary>The local game at its lobby, signed in; and a peer, started as a second process.</summary>
        static Player InLobby()
        {
            Player local = Player.Start();
            local.Press("escape");
            Assert.True(Online.Until(local, () => NetSession.Instance.State == SessionState.Ready, 5f));
            return local;
        }

        [Fact]
        public void APeerHostsAndTheLobbyFindsAndJoinsIt()
        {
            Player local = InLobby();
            using Peer peer = Peer.Start("-profile", "B");
            // The peer leaves its start screen the same way the local game does.
            peer.Send("press escape");
            Assert.NotNull(peer.WaitForLabel(local, "ONLINE. PICK", 15f));
            // Click waits for a label matching the text exactly, then clicks at the label's
            // centre.
            peer.Click(local, "HOST MATCH");
            Assert.NotNull(peer.WaitForLabel(local, "WAITING FOR A CHALLENGER", 15f));

            // The list refreshes by itself and shows the peer's room.
            Assert.True(Online.Until(local, () => NetSession.Instance.OpenMatches.Count == 1, 10f));
            OpenMatch room = NetSession.Instance.OpenMatches[0];
            Assert.True(local.Shows(room.host));
            // Exactly one label ends in "/2", and it shows the room holding one of its two
            // players.
            Assert.Equal("1/2", local.Labels().Single(l => l.EndsWith("/2")));

            local.Click("JOIN");
            // Joining succeeds only once the session is connected to the player who hosts the
            // listed room.
            Assert.True(Online.Until(local, () => NetSession.Instance.State == SessionState.Connected
                && NetSession.Instance.OpponentHandle == room.host, 15f));
            Assert.True(Online.Until(local, () => local.Chooser.IsOnline, 5f));
            // The joining side takes seat 1 and plays as the client.
            Assert.Equal(1, local.Chooser.OnlineSeat);
            Assert.Equal(NetRole.Client, NetAuthority.Role);
            // The peer knows this side's callsign.
            Assert.NotNull(peer.WaitForLabel(local, NetSession.Instance.Handle, 10f));
            // A full room is gone from the list.
            Assert.Empty(Directory.GetFiles(Path.Combine(System.Environment.GetEnvironmentVariable("SPACEVOX_SERVICES"), "lobbies")));

            // The peer closes the game: this side is back in the lobby, told why.
            peer.Send("quit");
            Assert.True(Online.Until(local, () => local.Chooser.Screen == ChooserScreen.Lobby, 15f));
            Assert.True(local.Shows("YOUR OPPONENT DISCONNECTED."));
            // After the disconnect, the network role drops back to Offline.
            Assert.Equal(NetRole.Offline, NetAuthority.Role);
        }

        [Fact]
        public void LeavingOrCancellingSendsBothBackToTheLobby()
        {
            Player local = InLobby();
            local.Click("HOST MATCH");
            Assert.True(Online.Until(local, () => local.Shows("ROOM OPEN"), 5f));
            local.Click("CANCEL / LEAVE LOBBY");
            Assert.True(Online.Until(local, () => local.Shows("ROOM CLOSED."), 5f));
            // Cancelling the room returns the session to Ready, so hosting can start again.
            Assert.Equal(SessionState.Ready, NetSession.Instance.State);

            using Peer peer = Peer.Start("-profile", "C");
            local.Click("HOST MATCH");
            Assert.True(Online.Until(local, () => local.Shows("ROOM OPEN"), 5f));
            peer.Send("press escape");
            Assert.NotNull(peer.WaitForLabel(local, "ONLINE. PICK", 15f));
            // A quick duel from the peer is paired into the room the local game has open.
            peer.Click(local, "QUICK DUEL");
            Assert.True(Online.Until(local, () => local.Chooser.IsOnline && local.Chooser.Screen == ChooserScreen.Chooser, 20f));
            // The local game hosted the room, so it keeps seat 0.
            Assert.Equal(0, local.Chooser.OnlineSeat);

            local.Click("LEAVE MATCH");
            Assert.True(Online.Until(local, () => local.Chooser.Screen == ChooserScreen.Lobby, 5f));
            // Leaving also sends the peer back, with the disconnect notice shown.
            Assert.NotNull(peer.WaitForLabel(local, "YOUR OPPONENT DISCONNECTED.", 15f));
        }

        [Fact]
        public void ASparringHostTakesTheChallengerInWhenItChooses()
        {
            Player local = InLobby();
            local.Click("HOST MATCH");
            Assert.True(Online.Until(local, () => local.Shows("SPAR VS. AI WHILE WAITING"), 5f));
            local.Click("SPAR VS. AI WHILE WAITING");
            Assert.Equal(MatchState.Running, local.Match.State);
            // While sparring, the host's match is already running before any challenger arrives.
            Assert.True(local.Chooser.IsSparring);

            using Peer peer = Peer.Start("-profile", "D");
            peer.Send("press escape");
            Assert.NotNull(peer.WaitForLabel(local, "ONLINE. PICK", 15f));
            peer.Click(local, "QUICK DUEL");
            Assert.True(Online.Until(local, () => local.Shows("JOIN MATCH NOW"), 20f));
            Assert.True(NetSession.Instance.ChallengerWaiting);
            // The challenger is held on a waiting message until the host lets it in.
            Assert.NotNull(peer.WaitForLabel(local, "HOST IS FINISHING WARM-UP", 10f));

            local.Click("JOIN MATCH NOW");
            Assert.True(Online.Until(local, () => local.Chooser.IsOnline && local.Chooser.Screen == ChooserScreen.Chooser, 5f));
            Assert.False(local.Chooser.IsSparring);
            // Letting the challenger in ends the sparring round, and the match returns to Setup
            // for the online duel.
            Assert.Equal(MatchState.Setup, local.Match.State);
            Assert.NotNull(peer.WaitForLabel(local, "READY", 10f));
        }
    }
}
