/*
 * Runs a headless online match from Update, which checks the chooser screen and session state each
 * frame and takes one step at a time: skip the title, host or join once, give the local seat to
 * the AI, then ready up after a delay. Start caches the sibling components and
 * MatchManager.Instance and hooks the round events, whose count feeds the exit check. The process
 * exits with code 0 after two ended rounds, or code 2 once the timeout passes.
 */
using SpaceVox.Core;
using UnityEngine;

namespace SpaceVox.Net
{
    /// <summary>
    /// Headless soak driver for the online match, launched with
    /// <c>-netautotest host</c> or <c>-netautotest client</c>.
    ///
    /// It hosts or joins a match, hands the local seat to the AI, readies up, and quits after two
    /// rounds have ended or when the timeout runs out.
    /// </summary>
    public class NetAutoTest : MonoBehaviour
    {
        /// <summary>
        /// Measured in unscaled time from Start, so time scale does not stretch it.
        /// </summary>
        const float TimeoutSeconds = 240f;

        ShipChooser chooser;
        NetSession session;
        NetMatchSync sync;
        MatchManager match;
        bool host;
        /// <summary>
        /// Set once a host or join request goes out, so the lobby step issues only one.
        /// </summary>
        bool requested;
        bool readied;
        /// <summary>
        /// Zero means the AI has not been set yet; otherwise this is the time at which ready may be
        /// sent.
        /// </summary>
        float readyAt;
        int roundsEnded;
        float startedAt;
        /// <summary>
        /// Starts at 0, so the first Update logs at once and then every 10 seconds.
        /// </summary>
        float nextReport;

        /// <summary>The value given after -netautotest on the command line.</summary>
        public static string Mode => NetSession.CommandLineValue("-netautotest");

        void Start()
        {
            chooser = GetComponent<ShipChooser>();
            session = GetComponent<NetSession>();
            sync = GetComponent<NetMatchSync>();
            match = MatchManager.Instance;
            host = Mode == "host";
            startedAt = Time.unscaledTime;

            match.OnRoundEnded += winner =>
            {
                roundsEnded++;
                // Builds text such as " ship0=12 ship1=-1", where -1 marks a missing ship or grid.
                string voxels = string.Empty;
                for (int seat = 0; seat < match.Ships.Count; seat++)
                    voxels += $" ship{seat}={(match.Ships[seat] != null && match.Ships[seat].Grid != null ? match.Ships[seat].Grid.Count : -1)}";
                Debug.Log($"[AUTOTEST] round ended, voxels left{voxels}, winner {winner}, wins {match.GetWins(0)}-{match.GetWins(1)}, {sync.Report()}");
            };

            match.OnRoundStarted += () =>
            {
                Debug.Log($"[AUTOTEST] round started, role {NetAuthority.Role}, start angle {match.StartAngle:F2}");
                // Offline, or no ship yet at the local seat, leaves nothing to disable; otherwise
                // turning off the input reader stops player input from feeding the local ship.
                if (!NetAuthority.IsOnline || match.Ships.Count <= NetAuthority.LocalSeat) return;
                var reader = match.Ships[NetAuthority.LocalSeat].GetComponent<SpaceVox.Dynamics.ShipInputReader>();
                if (reader != null) reader.enabled = false;
            };

            session.OnConnected += seat => Debug.Log($"[AUTOTEST] connected as seat {seat}");
            session.OnDisconnected += reason => Debug.Log($"[AUTOTEST] disconnected: {reason}");
            Debug.Log($"[AUTOTEST] started as {Mode}");
        }

        void Update()
        {
            // Without a ShipChooser on this object the driver does nothing.
            if (chooser == null) return;

            float elapsed = Time.unscaledTime;
            if (elapsed - startedAt > TimeoutSeconds) Finish("TIMEOUT");

            if (roundsEnded >= 2) Finish("DONE");

            if (elapsed >= nextReport)
            {
                nextReport = elapsed + 10f;
                Debug.Log($"[AUTOTEST] t={elapsed - startedAt:F0} screen {chooser.Screen} session {session.State} {session.Status} {sync.Report()}");
            }

            if (chooser.Screen == ChooserScreen.Title)
            {
                var title = GetComponent<TitleSplashView>();
                if (title != null) title.Skip();
                return;
            }

            // Acts only when the session is ready and idle; a client retries each frame until at
            // least one open match is listed.
            if (chooser.Screen == ChooserScreen.Lobby && session.State == SessionState.Ready && !session.IsBusy && !requested)
            {
                if (host)
                {
                    requested = true;
                    session.HostMatch();
                }
                else if (session.OpenMatches.Count > 0)
                {
                    requested = true;
                    session.JoinMatch(session.OpenMatches[0].id);
                }
                return;
            }

            if (chooser.Screen == ChooserScreen.Chooser && chooser.IsOnline && !readied)
            {
                // For example, if the chooser first shows at t=20, the AI is set then and SetReady
                // follows on the first frame at or after t=23.
                if (readyAt == 0f)
                {
                    // Readying is held back for three seconds after the AI is set.
                    chooser.SetAi(chooser.OnlineSeat, true);
                    readyAt = Time.unscaledTime + 3f;
                }
                else if (Time.unscaledTime >= readyAt)
                {
                    readied = true;
                    sync.SetReady(true);
                }
                return;
            }

            // Back on the chooser without being ready: ready again.
            if (chooser.Screen == ChooserScreen.Chooser && chooser.IsOnline && readied && !sync.LocalReady)
            {
                // Clearing both restarts the sequence, so the AI is set again and ready is sent
                // three seconds later.
                readyAt = 0f;
                readied = false;
            }
        }

        void Finish(string result)
        {
            Debug.Log($"[AUTOTEST] {result} {sync.Report()}");
            // A result of "DONE" exits with code 0; any other result exits with code 2.
            Application.Quit(result == "DONE" ? 0 : 2);
        }
    }
}
