using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SpaceVox.Core;
using SpaceVox.Dynamics;
using SpaceVox.Net;
using SpaceVox.Tests.Screens;
using Xunit;

namespace SpaceVox.Tests.Online
{
    public class MatchSyncTests
    {
        [Fact]
        public void TheReplicaPlaysTheHostsRoundsInStep()
        {
            Player local = Player.Start();
            local.Press("escape");
            Assert.True(Online.Until(local, () => NetSession.Instance.State == SessionState.Ready, 5f));
            local.Click("HOST MATCH");
            using Peer peer = Peer.Start("-netautotest", "client", "-profile", "F");
            Assert.True(Online.Until(local, () => local.Chooser.IsOnline && local.Chooser.Screen == ChooserScreen.Chooser, 30f));

            // The challenger's pick arrives; this side's goes out when it changes.
            Assert.True(Online.Until(local, () => local.Chooser.GetPresetIndex(1) == -1, 10f));
            local.Click("BASTION");
            local.Chooser.SetAi(0, true);
            local.Click("READY");
            Assert.True(Online.Until(local, () => local.Match.State == MatchState.Running, 20f));

            // The replica starts the same round.
            Assert.True(peer.WaitForOutput(local, "round started", 10f));
            string angle = Regex.Match(peer.Output, @"start angle (-?[\d.]+)").Groups[1].Value;
            Assert.Equal(local.Match.StartAngle.ToString("F2", CultureInfo.InvariantCulture), angle);

            // The challenger flies its own ship from its side.
            var remote = local.Match.Ships[1].GetComponent<ShipController>();
            Assert.NotNull(local.Match.Ships[1].GetComponent<RemoteShipInput>());
            Assert.True(Online.Until(local, () => remote.CurrentInput.thrust > 0f || remote.CurrentInput.turn != 0f, 10f));

            // The host ends the round; the replica's round ends the same, ship for ship.
            Online.Until(local, () => false, 5f);
            local.Match.Ships[1].Kill();
            Assert.True(Online.Until(local, () => local.Match.State == MatchState.RoundOver, 5f));
            int first = local.Match.Ships[0].Grid.Count, second = local.Match.Ships[1].Grid.Count;
            Assert.True(peer.WaitForOutput(local, "round ended", 10f));
            string line = peer.Output.Split('\n').First(l => l.Contains("round ended"));
            Match ended = Regex.Match(line, @"voxels left ship0=(\d+) ship1=(-?\d+), winner (-?\d+)");
            Assert.Equal(first, int.Parse(ended.Groups[1].Value));
            Assert.Equal(second, int.Parse(ended.Groups[2].Value));
            Assert.Equal(0, int.Parse(ended.Groups[3].Value));
            Match synced = Regex.Match(line, @"applied voxels (\d+) snaps (\d+) scoops \d+ \| position error avg ([\d.]+)");
            Assert.True(int.Parse(synced.Groups[1].Value) > 0);
            Assert.True(int.Parse(synced.Groups[2].Value) > 0);
            // Each crossing of the arena's wrap counts as one error of the arena's width, so the
            // average stays a few units even in step; out of step it grows past the snap distance.
            Assert.True(float.Parse(synced.Groups[3].Value, CultureInfo.InvariantCulture) < 3f, line);

            // The next round follows the host, and after it the challenger's soak is done.
            Assert.True(Online.Until(local, () => local.Match.State == MatchState.Running, local.Match.ResetDelay + 5f));
            Assert.True(Online.Until(local, () => Regex.Matches(peer.Output, "round started").Count == 2, 10f));
            Online.Until(local, () => false, 1f);
            local.Match.Ships[1].Kill();
            Assert.True(peer.WaitForOutput(local, "[AUTOTEST] DONE", 15f));
            Assert.True(Online.Until(local, () => local.Chooser.Screen == ChooserScreen.Lobby, 15f));
        }

        [Fact]
        public void TheSoakPasses()
        {
            string services = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "spacevox-soak-" + System.Guid.NewGuid().ToString("N"));
            System.Environment.SetEnvironmentVariable("SPACEVOX_SERVICES", services);
            using Peer host = Peer.Start("-netautotest", "host", "-profile", "A");
            using Peer client = Peer.Start("-netautotest", "client", "-profile", "B");
            Assert.True(host.WaitForExit(280000));
            Assert.True(client.WaitForExit(30000));
            Assert.Contains("[AUTOTEST] DONE", host.Output);
            Assert.Contains("[AUTOTEST] DONE", client.Output);
            Assert.Equal(0, host.ExitCode);
            Assert.Equal(0, client.ExitCode);
        }
    }
}
