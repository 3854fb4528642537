/*
 * Runs the lobby screen and the host's sparring overlay as immediate-mode GUI drawn through a
 * PointerUi helper. Awake makes sure the sibling network components exist, and the enable, start
 * and destroy hooks attach it to ShipChooser screen changes, NetSession events and MatchManager
 * round ends. When the chooser switches to the lobby, the stored callsign is loaded and sign-in
 * starts; Update then samples the pointer and keyboard, and OnGUI paints either the three lobby
 * panels or the overlay. Every route that sends both pilots to the Shipyard, whether by button, by
 * challenger arrival or by a finished round, goes through EnterShipyardTogether, with finishRound
 * carrying the host's choice across frames.
 */
using SpaceVox.Dynamics;
using SpaceVox.Net;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SpaceVox.Core
{
    /// <summary>
    /// The online lobby: callsign, open matches, hosting and joining. Entering
    /// it signs in (NetSession handles that). Matches against the computer can
    /// be started from here too.
    /// </summary>
    [RequireComponent(typeof(ShipChooser))]
    public class LobbyView : MonoBehaviour
    {
        private ShipChooser chooser;
        private NetSession session;
        private readonly PointerUi ui = new PointerUi();
        /// <summary>
        /// The keyboard whose onTextInput currently feeds HandleText; kept so the handler can be
        /// moved when Keyboard.current changes and removed in OnDisable.
        /// </summary>
        private Keyboard textSource;
        /// <summary>
        /// Callsign draft while editing; HandleText caps it at 14 characters, and it is reloaded
        /// from session.Handle after each commit or roll.
        /// </summary>
        private string handleText = string.Empty;
        private bool editingHandle;
        /// <summary>
        /// Set by the overlay's FINISH THIS ROUND button and read in HandleRoundEnded; cleared when
        /// a new challenger joins and on every handoff.
        /// </summary>
        private bool finishRound;
        /// <summary>
        /// Fetched in Start, which Unity runs after every scene object's Awake; it may stay null,
        /// and each use checks for that.
        /// </summary>
        private MatchManager match;

        /// <summary>The running session, for other scripts.</summary>
        public NetSession Session => session;

        private void Awake()
        {
            // RequireComponent guarantees a ShipChooser on this object, so this is not null.
            chooser = GetComponent<ShipChooser>();
            session = GetComponent<NetSession>();
            // Reuses a NetSession already on the object and only adds one when none exists.
            if (session == null)
            {
                session = gameObject.AddComponent<NetSession>();
            }

            if (GetComponent<NetMatchSync>() == null)
            {
                gameObject.AddComponent<NetMatchSync>();
            }

            // NetAutoTest is added only when its Mode string is non-empty and no instance is
            // present yet.
            if (NetAutoTest.Mode.Length > 0 && GetComponent<NetAutoTest>() == null)
            {
                gameObject.AddComponent<NetAutoTest>();
            }
        }

        private void OnEnable()
        {
            // Relies on Awake having filled chooser and session, since Unity runs Awake before
            // OnEnable; each subscription here is removed in OnDisable.
            chooser.OnScreenChanged += HandleScreenChanged;
            session.OnChanged += HandleSessionChanged;
            session.OnChallengerJoined += HandleChallengerJoined;
        }

        private void OnDisable()
        {
            chooser.OnScreenChanged -= HandleScreenChanged;
            session.OnChanged -= HandleSessionChanged;
            session.OnChallengerJoined -= HandleChallengerJoined;
            // Drops the keyboard text subscription; Update subscribes again once the lobby is
            // showing.
            SetTextSource(null);
        }

        private void Start()
        {
            match = MatchManager.Instance;
            if (match != null)
            {
                // Unsubscribed in OnDestroy rather than OnDisable, so round ends are still heard
                // while this component is disabled.
                match.OnRoundEnded += HandleRoundEnded;
            }
        }

        private void OnDestroy()
        {
            if (match != null)
            {
                match.OnRoundEnded -= HandleRoundEnded;
            }
        }

        /// <summary>
        /// A challenger walked through a held open room. Unless a sparring
        /// round is running, go to the Shipyard together now; otherwise the
        /// overlay asks, so a finishing round is never silently cut short.
        /// </summary>
        private void HandleChallengerJoined()
        {
            // A fresh arrival starts with no remembered choice, so the overlay's FINISH button is
            // enabled again.
            finishRound = false;
            if (GameAudio.Instance != null)
            {
                GameAudio.Instance.Play(SoundCue.PickupCore);
            }

            // The handoff happens at once in every case except one: a sparring round that is still
            // running with the match on screen. Only then does the overlay wait for the host's choice. A
            // round that is already over, or any other screen, leads straight to the Shipyard.
            if (!chooser.IsSparring || chooser.Screen != ChooserScreen.Hidden
                || match == null || match.State != MatchState.Running)
            {
                // Example: sparring with the match on screen but State no longer Running, because
                // the round just ended, goes straight here instead of showing the overlay.
                EnterShipyardTogether();
            }
            // Mid-round: the overlay's two buttons ask instead.
        }

        /// <summary>
        /// A sparring round just finished. If the host chose to finish the
        /// round, the Shipyard opens now for both pilots at once.
        /// </summary>
        private void HandleRoundEnded(int winner)
        {
            // Both must hold: a challenger is in and the host pressed FINISH THIS ROUND. The
            // winner value is not used.
            if (session.ChallengerWaiting && finishRound)
            {
                EnterShipyardTogether();
            }
        }

        /// <summary>
        /// If a challenger already got in, go into the Shipyard together and
        /// return true; otherwise return false.
        /// </summary>
        public bool ProceedIfChallenger()
        {
            // Callers outside this class use the return value to tell whether the handoff took
            // place.
            if (!session.ChallengerWaiting)
            {
                return false;
            }

            EnterShipyardTogether();
            return true;
        }

        /// <summary>
        /// The shared handoff: stop sparring with the computer, clear the old
        /// round, and send both pilots into the Shipyard.
        /// </summary>
        private void EnterShipyardTogether()
        {
            // Cleared first so a stale choice cannot trigger a second handoff at the next round
            // end.
            finishRound = false;
            chooser.EndSparring();
            // Only a match that has left Setup is sent back, so an idle match is not reset twice.
            if (match != null && match.State != MatchState.Setup)
            {
                match.ReturnToSetup();
            }

            // Local sparring and match state are wound down before the session is told to move
            // both pilots.
            session.EnterShipyardTogether();
        }

        private void HandleScreenChanged()
        {
            // Runs on every screen change, not only into the lobby, so press suppression and
            // leaving edit mode apply whatever screen comes next.
            ui.SuppressPress();
            editingHandle = false;
            if (chooser.Screen != ChooserScreen.Lobby)
            {
                return;
            }

            // Any uncommitted draft is discarded in favour of the stored callsign.
            handleText = session.Handle;
            // Connect as soon as you land here, so the open matches appear
            // without pressing anything.
            session.SignIn();
        }

        private void HandleSessionChanged()
        {
            // The menu's status line reads NetSession directly; nothing cached.
        }

        private void SetTextSource(Keyboard keyboard)
        {
            // Unsubscribing the old source before subscribing the new one keeps HandleText
            // registered at most once; passing null just detaches.
            if (textSource != null)
            {
                textSource.onTextInput -= HandleText;
            }

            textSource = keyboard;
            if (textSource != null)
            {
                textSource.onTextInput += HandleText;
            }
        }

        private void HandleText(char character)
        {
            // Text arrives from the keyboard event even off the lobby, so it is ignored unless the
            // callsign field is being edited here.
            if (!editingHandle || chooser.Screen != ChooserScreen.Lobby)
            {
                return;
            }

            // char.IsLetterOrDigit accepts any Unicode letter or digit; besides those only '-' and
            // '_' pass. Control characters such as backspace are rejected, so deletion is handled
            // in Update.
            if (!char.IsLetterOrDigit(character) && character != '-' && character != '_')
            {
                return;
            }

            // Example: with 14 characters already typed, further characters are dropped rather
            // than replacing old ones.
            if (handleText.Length < 14)
            {
                handleText += char.ToUpperInvariant(character);
            }
        }

        private void CommitHandle()
        {
            // A no-op unless editing, so StartAi and clicks outside the field can call it freely.
            if (!editingHandle)
            {
                return;
            }

            editingHandle = false;
            session.SetHandle(handleText);
            // Re-reads the handle after SetHandle so the draft shows exactly what the session
            // stored.
            handleText = session.Handle;
        }

        private void Update()
        {
            // Sampled on every screen, because the sparring overlay also uses ui while the lobby
            // is hidden.
            ui.Sample();
            if (chooser.Screen != ChooserScreen.Lobby)
            {
                return;
            }

            Keyboard keyboard = Keyboard.current;
            // Follows Keyboard.current each frame, so a keyboard that appears or changes moves the
            // text subscription with it.
            if (keyboard != textSource)
            {
                SetTextSource(keyboard);
            }

            if (keyboard == null)
            {
                return;
            }

            if (editingHandle)
            {
                if (keyboard.backspaceKey.wasPressedThisFrame && handleText.Length > 0)
                {
                    handleText = handleText.Substring(0, handleText.Length - 1);
                }

                // Enter, numpad Enter and Escape all keep the draft; Escape commits rather than
                // discards it.
                if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame
                    || keyboard.escapeKey.wasPressedThisFrame)
                {
                    CommitHandle();
                }
            }
            else if (keyboard.escapeKey.wasPressedThisFrame && session.State == SessionState.Hosting)
            {
                session.Leave("ROOM CLOSED.", notify: false);
            }
        }

        private void OnGUI()
        {
            // Only the Repaint pass draws; pointer input comes from ui.Sample in Update, and
            // button results are acted on during this pass.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }

            bool onMenu = chooser.Screen == ChooserScreen.Lobby;
            // The sparring overlay shows only for the host of the session who is sparring with the
            // match on screen. A joining pilot never sees it, and neither does anyone in an AI match
            // started from the bottom bar.
            bool spareOverlay = chooser.IsSparring && chooser.Screen == ChooserScreen.Hidden
                && session.IsHostSession;
            if (!onMenu && !spareOverlay)
            {
                return;
            }

            // A lower GUI.depth draws in front of OnGUI scripts with higher depth values.
            GUI.depth = -105;
            // BeginFrame and EndFrame bracket every ui call made for this frame.
            ui.BeginFrame();
            if (onMenu)
            {
                Draw();
            }
            else
            {
                DrawSparOverlay();
            }

            ui.EndFrame();
        }

        /// <summary>
        /// The sparring overlay: floats over the computer skirmish while the
        /// room stays open. Once a challenger walks in, the two buttons below
        /// decide: immediate handoff, or nothing until the round ends.
        /// </summary>
        private void DrawSparOverlay()
        {
            float unit = ui.Unit;
            float screenW = Screen.width;
            float screenH = Screen.height;
            // Before anyone joins, only a banner is shown and no choice is offered.
            if (!session.ChallengerWaiting)
            {
                // Centred banner 52 units wide: its left edge sits 26 units left of the screen
                // centre.
                Rect pill = new Rect(screenW * 0.5f - unit * 26f, unit * 1.2f, unit * 52f, unit * 4.2f);
                PointerUi.Fill(pill, new Color(0f, 0.02f, 0.08f, 0.75f));
                PointerUi.Outline(pill, ui.accentColor, 2f);
                Tinted(pill, "HOSTING OPEN ROOM - WAITING FOR CHALLENGER...", ui.Small, ui.accentColor);
                return;
            }

            float boxW = unit * 72f;
            float boxH = unit * 26f;
            Rect area = new Rect(screenW * 0.5f - boxW * 0.5f, screenH * 0.5f - boxH * 0.5f, boxW, boxH);
            // Oscillates between 0 and 1 about once a second on unscaled time, so the border keeps
            // pulsing even when time scale is zero.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f);
            PointerUi.Fill(new Rect(area.x + unit * 0.5f, area.y + unit * 0.5f, area.width, area.height),
                ui.shadowColor);
            PointerUi.Fill(area, new Color(0.04f, 0.05f, 0.16f, 0.96f));
            PointerUi.Outline(area, Color.Lerp(ui.accentColor, ui.goodColor, pulse), 3f);
            // Falls back to a generic label while the opponent's handle is still empty.
            string handle = session.OpponentHandle.Length > 0 ? session.OpponentHandle : "PILOT";
            Tinted(new Rect(area.x, area.y + unit * 1.2f, area.width, unit * 5f),
                "CHALLENGER DETECTED", ui.Title, ui.goodColor);
            Tinted(new Rect(area.x, area.y + unit * 7.2f, area.width, unit * 4f),
                handle + " JOINED!", ui.Big, ui.accentColor);

            float gap = unit * 2f;
            // Two equal buttons share the box width minus 3-unit margins on each side and one gap.
            // Example with unit 10: (720 - 60 - 20) / 2 = 320 pixels each.
            float buttonW = (area.width - unit * 6f - gap) * 0.5f;
            Rect goButton = new Rect(area.x + unit * 3f, area.y + unit * 14f, buttonW, unit * 8f);
            if (ui.BigButton(goButton, "JOIN MATCH NOW", ui.goodColor, true,
                "Stop the skirmish and go to the Shipyard together."))
            {
                EnterShipyardTogether();
            }

            Rect laterButton = new Rect(goButton.xMax + gap, goButton.y, buttonW, unit * 8f);
            // Once pressed, the button turns disabled and relabelled; only a handoff or a new
            // challenger clears finishRound.
            if (ui.BigButton(laterButton,
                finishRound ? "FINISHING ROUND..." : "FINISH THIS ROUND",
                finishRound ? ui.disabledColor : ui.frameColor, !finishRound,
                "Play this round out; the Shipyard opens for both the moment it ends."))
            {
                finishRound = true;
            }
        }

        private void Draw()
        {
            float unit = ui.Unit;
            float screenW = Screen.width;
            float screenH = Screen.height;
            // Full-screen backdrop, then darker horizontal bands every stripe pixels. Example with
            // unit 10: stripe 7, band height 2.1.
            PointerUi.Fill(new Rect(0f, 0f, screenW, screenH), ui.groundColor);
            float stripe = Mathf.Max(4f, unit * 0.7f);
            for (float y = 0f; y < screenH; y += stripe)
            {
                PointerUi.Fill(new Rect(0f, y, screenW, Mathf.Max(1f, stripe * 0.3f)),
                    new Color(0f, 0f, 0f, 0.18f));
            }

            // The title is drawn twice, a shadow copy offset 0.35 units, then the accent copy, and
            // the previous content colour is restored.
            Color oldColor = GUI.contentColor;
            GUI.contentColor = ui.shadowColor;
            GUI.Label(new Rect(unit * 0.35f, unit * 1.35f, screenW, unit * 6.5f), "STARVOX LOBBY", ui.Title);
            GUI.contentColor = ui.accentColor;
            GUI.Label(new Rect(0f, unit * 1f, screenW, unit * 6.5f), "STARVOX LOBBY", ui.Title);
            GUI.contentColor = oldColor;
            Tinted(new Rect(0f, unit * 7.4f, screenW, unit * 2.6f),
                "ONE-ON-ONE DUELS ONLINE, OR FLY AGAINST THE COMPUTER", ui.Centered, ui.dimTextColor);

            float quitW = unit * 22f;
            if (ui.Button(new Rect(screenW - quitW - unit * 3f, unit * 1.5f, quitW, unit * 5f),
                GameQuit.Label, true, false, "Close StarVox. Alt+F4 also works."))
            {
                GameQuit.Request();
            }

            // Margins are 3% of the width and the gap 2%; the upper panels run from 11 units down
            // to 17 units above the bottom. Example at 1920 wide: pad 57.6, gap 38.4, pilot panel
            // (1920 - 115.2 - 38.4) * 0.42 ≈ 741.9, match list the remaining ≈ 1024.5.
            float pad = screenW * 0.03f;
            float gap = screenW * 0.02f;
            float panelY = unit * 11f;
            float panelBottom = screenH - unit * 17f;
            float pilotW = (screenW - pad * 2f - gap) * 0.42f;
            DrawPilotPanel(new Rect(pad, panelY, pilotW, panelBottom - panelY));
            DrawMatchList(new Rect(pad + pilotW + gap, panelY,
                screenW - pad * 2f - pilotW - gap, panelBottom - panelY));
            // The bottom bar starts 1.5 units under the panels and is 17 - 3 = 14 units tall.
            DrawVersusAi(new Rect(pad, panelBottom + unit * 1.5f,
                screenW - pad * 2f, screenH - panelBottom - unit * 3f));
        }

        private void DrawPilotPanel(Rect area)
        {
            float unit = ui.Unit;
            Panel(area, "PILOT");
            float x = area.x + unit * 2f;
            float width = area.width - unit * 4f;
            float y = area.y + unit * 4.5f;
            Tinted(new Rect(x, y, width, unit * 3f), "CALLSIGN", ui.Small, ui.dimTextColor);
            y += unit * 3f;
            // Leaves 10 units at the right for the ROLL button, which is 9 wide with a 1-unit gap.
            Rect field = new Rect(x, y, width - unit * 10f, unit * 5f);
            bool fieldHover = field.Contains(ui.Position);
            // A press inside the field starts editing; a press anywhere else, including on another
            // button, commits the draft.
            if (ui.LeftPressed)
            {
                if (fieldHover)
                {
                    editingHandle = true;
                }
                else
                {
                    CommitHandle();
                }
            }

            PointerUi.Fill(new Rect(field.x + unit * 0.3f, field.y + unit * 0.3f, field.width, field.height), ui.shadowColor);
            PointerUi.Fill(field, ui.groundColor);
            PointerUi.Outline(field, editingHandle ? ui.accentColor : ui.frameColor, 2f);
            // While editing, an underscore cursor blinks: shown for the first half of each second.
            string shown = editingHandle
                ? handleText + (Mathf.Repeat(Time.unscaledTime, 1f) < 0.5f ? "_" : " ")
                : session.Handle;
            Tinted(new Rect(field.x + unit, field.y, field.width - unit, field.height), shown, ui.Bold, ui.textColor);
            // ROLL replaces the stored handle and abandons any draft.
            if (ui.Button(new Rect(field.xMax + unit, y, unit * 9f, unit * 5f), "ROLL", true, false, "A new random callsign."))
            {
                session.SetHandle(NetSession.RandomHandle());
                handleText = session.Handle;
                editingHandle = false;
            }

            y += unit * 7f;

            // Hosting returns before the wait message below, so there this is true only while
            // Joining.
            bool busyOrConnected = session.State == SessionState.Hosting || session.State == SessionState.Joining;
            Color statusColor = session.State == SessionState.Problem ? ui.warnColor : ui.goodColor;
            // A chooser notice overrides the session status and is shown in the bad colour.
            string statusText = chooser.LobbyNotice.Length > 0 ? chooser.LobbyNotice : session.Status;
            if (chooser.LobbyNotice.Length > 0)
            {
                statusColor = ui.badColor;
            }
            Tinted(new Rect(x, y, width, unit * 7f), statusText, ui.Small, statusColor);
            y += unit * 8.5f;
            // Host and join actions are enabled only when the session is Ready and not busy.
            bool free = session.State == SessionState.Ready && !session.IsBusy;

            float actionH = unit * 6.5f;
            // Inside a room only LEAVE is offered; the rest of the panel is skipped.
            if (session.State == SessionState.Connected)
            {
                if (ui.BigButton(new Rect(x, y, width, actionH), "LEAVE", ui.badColor, true, "Leave this room and go back to the list."))
                {
                    session.Leave("LEFT THE ROOM.", notify: false);
                }

                return;
            }

            if (session.State == SessionState.Hosting)
            {
                Tinted(new Rect(x, y, width, unit * 4f), "ROOM OPEN: 1/2 PILOTS", ui.Bold, ui.accentColor);
                y += unit * 5f;
                if (ui.BigButton(new Rect(x, y, width, actionH), "SPAR VS. AI WHILE WAITING", ui.goodColor, true,
                    "Fight the computer while your room stays open. When someone joins you choose: join them now, or finish the round."))
                {
                    // HoldChallenger is set before sparring starts; drawing stops for this frame
                    // once sparring begins.
                    session.HoldChallenger = true;
                    chooser.StartSparring(AiDifficulty.Normal);
                    return;
                }

                y += actionH + unit * 1.5f;
                if (ui.BigButton(new Rect(x, y, width, actionH), "CANCEL / LEAVE LOBBY", ui.badColor, true,
                    "Closes your room at once. Esc does the same."))
                {
                    session.Leave("ROOM CLOSED.", notify: false);
                }

                return;
            }

            if (ui.BigButton(new Rect(x, y, width, actionH), "QUICK DUEL",
                free ? ui.goodColor : ui.disabledColor, free, "Joins an open room if there is one, or opens a new room and waits for a challenger."))
            {
                // Each network action clears the old notice so fresh session status shows.
                chooser.LobbyNotice = string.Empty;
                session.QuickDuel();
            }

            y += actionH + unit * 1.5f;
            if (ui.BigButton(new Rect(x, y, width, actionH), "HOST MATCH",
                free ? ui.frameColor : ui.disabledColor, free, "Opens a public 1/2 room. It disappears from the list the moment a challenger joins."))
            {
                chooser.LobbyNotice = string.Empty;
                session.HostMatch();
            }

            y += actionH + unit * 1.5f;
            if (busyOrConnected)
            {
                Tinted(new Rect(x, y, width, unit * 3f), "PLEASE WAIT...", ui.Small, ui.dimTextColor);
            }
            else if (session.State == SessionState.Problem
                && ui.Button(new Rect(x, y, width, unit * 5f), "TRY AGAIN", true, false, "Connect to the online service again."))
            {
                session.SignIn();
            }
        }

        private void DrawMatchList(Rect area)
        {
            float unit = ui.Unit;
            Panel(area, "OPEN MATCHES");
            float x = area.x + unit * 2f;
            float width = area.width - unit * 4f;
            float y = area.y + unit * 4.5f;
            System.Collections.Generic.IReadOnlyList<OpenMatch> list = session.OpenMatches;
            bool free = session.State == SessionState.Ready && !session.IsBusy;
            if (list.Count == 0)
            {
                // In states other than Problem and Ready the hint is empty, so nothing is written.
                string hint = session.State == SessionState.Problem ? "NOT CONNECTED."
                    : session.State == SessionState.Ready ? "NO OPEN MATCHES. HOST ONE, TRY QUICK DUEL, OR PLAY VS. AI."
                    : string.Empty;
                Tinted(new Rect(x, y, width, unit * 6f), hint, ui.Small, ui.dimTextColor);
            }

            float rowH = unit * 5f;
            // Rows that fit after reserving 12 units for title and refresh button, at least one,
            // capped by the list size. Example: height 500, unit 10 gives floor(380 / 58) = 6
            // rows.
            int shown = Mathf.Min(list.Count, Mathf.Max(1, Mathf.FloorToInt((area.height - unit * 12f) / (rowH + unit * 0.8f))));
            for (int i = 0; i < shown; i++)
            {
                // This local OpenMatch hides the MatchManager field of the same name inside the
                // loop.
                OpenMatch match = list[i];
                Rect row = new Rect(x, y + i * (rowH + unit * 0.8f), width, rowH);
                PointerUi.Fill(row, ui.buttonColor * 0.7f);
                Tinted(new Rect(row.x + unit, row.y, width * 0.55f, rowH), match.host, ui.Bold, ui.textColor);
                Tinted(new Rect(row.x + width * 0.55f, row.y, width * 0.15f, rowH), match.players + "/" + match.maxPlayers, ui.Bold, ui.accentColor);
                if (ui.Button(new Rect(row.xMax - width * 0.27f, row.y + unit * 0.3f, width * 0.26f, rowH - unit * 0.6f),
                    "JOIN", free, false, "Join this room as the challenger."))
                {
                    chooser.LobbyNotice = string.Empty;
                    // Rooms are joined by id; the JOIN buttons follow the same free rule as
                    // hosting.
                    session.JoinMatch(match.id);
                }
            }

            // Pinned to the panel's lower-right corner, inside the 12 units reserved above.
            if (ui.Button(new Rect(area.xMax - unit * 22f, area.yMax - unit * 6.5f, unit * 20f, unit * 4.5f),
                "REFRESH", free, false, "Look for open rooms now. The list also refreshes by itself."))
            {
                session.RefreshMatches();
            }
        }

        /// <summary>
        /// Versus-computer shortcut: the bottom bar. A room being hosted is
        /// closed first, then the AI match starts at once.
        /// </summary>
        private void DrawVersusAi(Rect area)
        {
            float unit = ui.Unit;
            Panel(area, "PLAY VS. AI  -  INSTANT, NO NETWORK NEEDED");
            float gap = unit * 1.5f;
            float x = area.x + unit * 2f;
            // Three equal buttons: width = (area width - 4 units of margin - two gaps) / 3.
            float width = (area.width - unit * 4f - gap * 2f) / 3f;
            float y = area.y + unit * 4.2f;
            // At least 5 units tall, even on a very short bar.
            float height = Mathf.Max(unit * 5f, area.height - unit * 5.5f);
            if (ui.BigButton(new Rect(x, y, width, height), "EASY", ui.goodColor, true, "A forgiving computer pilot."))
            {
                StartAi(AiDifficulty.Easy);
            }

            if (ui.BigButton(new Rect(x + width + gap, y, width, height), "NORMAL", ui.frameColor, true, "The standard computer pilot."))
            {
                StartAi(AiDifficulty.Normal);
            }

            if (ui.BigButton(new Rect(x + (width + gap) * 2f, y, width, height), "HARD", ui.badColor, true, "A sharp-shooting computer pilot."))
            {
                StartAi(AiDifficulty.Hard);
            }
        }

        private void StartAi(AiDifficulty level)
        {
            // Commits a callsign draft in progress so it is kept when the screen changes.
            CommitHandle();
            // A hosted room is closed before the AI match starts; other session states are left as
            // they are.
            if (session.State == SessionState.Hosting)
            {
                session.Leave("ROOM CLOSED.", notify: false);
            }

            chooser.LobbyNotice = string.Empty;
            chooser.StartVersusAi(level);
        }

        private void Panel(Rect area, string title)
        {
            float unit = ui.Unit;
            // Shadow offset 0.4 units down-right, then body, frame and title.
            PointerUi.Fill(new Rect(area.x + unit * 0.4f, area.y + unit * 0.4f, area.width, area.height), ui.shadowColor);
            PointerUi.Fill(area, ui.panelColor);
            PointerUi.Outline(area, ui.frameColor, 2f);
            Tinted(new Rect(area.x + unit * 2f, area.y + unit * 0.8f, area.width - unit * 4f, unit * 3.2f), title, ui.Bold, ui.accentColor);
        }

        private static void Tinted(Rect rect, string text, GUIStyle style, Color color)
        {
            // The previous content colour is restored, so the tint never spreads to later labels.
            Color old = GUI.contentColor;
            GUI.contentColor = color;
            GUI.Label(rect, text, style);
            GUI.contentColor = old;
        }
    }
}
