/*
 * Draws a status column for every ship in a strip along the right screen edge using immediate-mode
 * GUI, and narrows the arena camera's viewport so the two never overlap. Start finds the camera
 * and match, narrows the viewport, subscribes to round and state events, and runs
 * HandleRoundStarted at once. HandleRoundStarted caches each ship's power, special, shield and
 * weapon components and resizes the per-player text caches. On each repaint, OnGUI sizes the fonts
 * through EnsureStyles, then DrawSection reads a fresh ShipStatus from GetStatus for each player.
 * Label strings are rebuilt only when their cached key changes, and OnDisable gives the camera
 * back its old viewport.
 */
using SpaceVox.Dynamics;
using SpaceVox.VoxelSystem;
using UnityEngine;

namespace SpaceVox.Core
{
    /// <summary>
    /// Status panel that lives OUTSIDE the arena, in a strip along the right
    /// screen edge. The arena camera is narrowed so gameplay never shares a
    /// pixel with this panel.
    /// </summary>
    public class SidePanelHud : MonoBehaviour
    {
        /// <summary>
        /// The same fraction drives the camera viewport, the drawn strip, the portrait rectangles
        /// and the font sizing, so all four stay lined up.
        /// </summary>
        [SerializeField] [Range(0.1f, 0.3f)] float panelWidth = 0.18f; // fraction
        Color panelColor = new Color(0.04f, 0.05f, 0.13f);
        Color frameColor = new Color(0.30f, 0.88f, 1f);
        Color textColor = new Color(0.92f, 0.95f, 1f);
        Color headingColor = new Color(1f, 0.82f, 0.22f);
        Color emptyColor = new Color(0.10f, 0.12f, 0.26f);
        Color barEdgeColor = new Color(0.01f, 0.01f, 0.05f);
        Color brownoutColor = new Color(1f, 0.32f, 0.12f);

        /// <summary>
        /// Indexed by player number. When left empty, Start fills it from child components through
        /// FindPortraits.
        /// </summary>
        [Tooltip("One portrait card per player, in player order.")]
        [SerializeField] PilotPortraitController[] portraits = new PilotPortraitController[0];

        /// <summary>
        /// Per-ship component caches filled by HandleRoundStarted and indexed by player. They can
        /// be shorter than match.Ships before the first round, which is why GetStatus checks every
        /// index against their length.
        /// </summary>
        ShipPower[] powers = new ShipPower[0];
        ShipSpecial[] specials = new ShipSpecial[0];
        ShipShield[] shields = new ShipShield[0];
        ShipWeapons[] weapons = new ShipWeapons[0];
        string[] specialText = new string[0];
        Color specialColor = new Color(1f, 0.42f, 0.3f);
        Color shieldColor = new Color(0.30f, 0.88f, 1f); // Cyan

        /// <summary>
        /// Indexed by ship number clamped to 0 or 1, so every player after the second reuses the
        /// second set of labels.
        /// </summary>
        static readonly string[] ShieldLabels = { "SHIELD [S] READY", "SHIELD [Down] READY" };
        static readonly string[] ShieldChargingLabels = { "SHIELD [S] RECHARGING", "SHIELD [Down] RECHARGING" };
        static readonly string[] ShieldUpLabels = { "SHIELD [S] UP", "SHIELD [Down] UP" };

        [SerializeField] MatchManager match;
        [SerializeField] Camera arenaCamera;

        string[] titles = new string[0];
        string[] powerText = new string[0];
        string[] brownoutText = new string[0];
        string[] hullText = new string[0];
        string[] winsText = new string[0];
        // -1 so the first pass always builds the strings below.
        int[] powerShown = new int[0];
        int[] hullShown = new int[0];
        int[] winsShown = new int[0];

        GUIStyle labelStyle;
        GUIStyle titleStyle;
        GUIStyle bannerStyle;

        string banner = string.Empty;
        /// <summary>
        /// Font size in pixels that the current styles were built for. It also sets the height of
        /// every text row and the portrait offset. It stays 0 until the first EnsureStyles call.
        /// </summary>
        int styledForHeight;
        /// <summary>
        /// Holds the camera's viewport from before narrowing, so OnDisable can put it back.
        /// </summary>
        Rect savedCameraRect = new Rect(0, 0, 1, 1);
        /// <summary>
        /// Stops a second ApplyCameraRect call from saving the already narrowed rect over the real
        /// one.
        /// </summary>
        bool cameraRectApplied;

        /// <summary>Width of the reserved strip, as a 0..1 fraction of the screen.</summary>
        public float PanelWidth => panelWidth;

        /// <summary>Round outcome text, empty while a round is in play.</summary>
        public string Banner => banner;

        /// <summary>The card that shows this player's pilot, or null if unwired.</summary>
        public PilotPortraitController GetPortrait(int player)
        {
            return portraits == null || player < 0 || player >= portraits.Length
                ? null
                : portraits[player];
        }

        /// <summary>Where a player's card sits, in this panel's OnGUI space.</summary>
        public Rect GetPortraitRect(int player)
        {
            // Repeats DrawSection's layout: each player gets an equal-height section. At 1920x1080
            // with two players, width is 345.6, section is 540, pad is 27.648 and inner is 290.3.
            // That gives size min(290.3, 226.8) = 226.8 and cardX = 1574.4 + 27.648 + 31.75 ≈
            // 1633.8.
            int count = Mathf.Max(1, titles.Length);
            float width = Screen.width * panelWidth;
            float section = (float)Screen.height / count;
            float pad = width * 0.08f;
            float inner = width - pad * 2f;

            // Square portraits, sized so the whole picture fits the section.
            float size = Mathf.Min(inner, section * 0.42f);

            float cardX = Screen.width - width + pad + (inner - size) * 0.5f;
            // Skips the title row, which DrawSection advances by line * 1.3 with line =
            // styledForHeight * 1.5. Before the first EnsureStyles this offset is zero.
            float cardY = section * player + pad
                + styledForHeight * 1.5f * 1.3f;
            return new Rect(cardX, cardY, size, size);
        }

        /// <summary>Read-only mirror of one ship's live stats for the panel.</summary>
        public ShipStatus GetStatus(int player)
        {
            // Fields not set here keep their defaults. For a missing ship, alive stays false and
            // energy stays 0, while a full power ratio and an intact core keep the panel from
            // reporting a lost reactor.
            ShipStatus s = new ShipStatus { powerRatio = 1f, hasCore = true };
            if (match == null || player < 0 || player >= match.Ships.Count) return s;

            s.wins = match.GetWins(player);
            ShipVoxelBody body = match.Ships[player];
            if (body == null || body.Grid == null) return s;

            s.alive = match.IsAlive(player);
            s.crewStart = body.StartingCrewCount;
            s.crew = body.Grid.LivingCrewCount;
            // Fraction of the starting voxels still in the grid. For example, 300 left of 400
            // gives 0.75, shown as HULL 75%. A ship that started with none reads 0.
            s.integrity = body.StartingVoxelCount > 0
                ? (float)body.Grid.Count / body.StartingVoxelCount
                : 0f;

            ShipPower power = player < powers.Length ? powers[player] : null;
            // Power, special and shield values are read only for a living ship. A destroyed ship
            // keeps the defaults, so its bars show empty.
            if (s.alive && power != null)
            {
                s.powerRatio = power.PowerRatio;
                s.brownedOut = power.IsBrownedOut;
                s.hasCore = power.HasCore;
                s.energy = power.PoolFraction;
                s.energyCapacity = power.PoolCapacity;
                ShipWeapons weapon = player < weapons.Length ? weapons[player] : null;
                s.energyStarved = weapon != null && weapon.IsStarved;
            }

            ShipSpecial special = player < specials.Length ? specials[player] : null;
            ShipShield shield = player < shields.Length ? shields[player] : null;
            if (s.alive && special != null)
            {
                s.hasSpecial = special.Ability != SpecialAbility.None;
                s.specialCharge = special.Charge;
            }
            if (s.alive && shield != null)
            {
                s.shieldCharge = shield.Charge;
                s.shieldUp = shield.Barrier != null && shield.Barrier.IsActive;
            }

            return s;
        }

        /// <summary>
        /// If no camera is serialized yet, this returns without doing anything. Start then retries
        /// after falling back to Camera.main.
        /// </summary>
        void OnEnable() { ApplyCameraRect(); }

        void OnDisable()
        {
            // Only restores a viewport that this component narrowed, and clears the flag so a
            // later enable saves and narrows it again.
            if (cameraRectApplied && arenaCamera != null) arenaCamera.rect = savedCameraRect;
            cameraRectApplied = false;
        }

        void Start()
        {
            if (arenaCamera == null) arenaCamera = Camera.main;
            ApplyCameraRect();

            if (match == null) match = MatchManager.Instance;
            if (match == null) return;

            // Portraits are searched for only when none were assigned in the inspector.
            if (portraits == null || portraits.Length == 0) portraits = FindPortraits();

            match.OnRoundStarted += HandleRoundStarted;
            match.OnStateChanged += HandleStateChanged;
            // Called directly so the caches and banner match a round that was already running
            // before the subscription.
            HandleRoundStarted();
        }

        void OnDestroy()
        {
            if (match == null) return;
            match.OnRoundStarted -= HandleRoundStarted;
            match.OnStateChanged -= HandleStateChanged;
        }

        /// <summary>
        /// Orders cards by their Player value. Cards whose player is out of range are dropped, a
        /// later card with the same player replaces an earlier one, and players with no card stay
        /// null.
        /// </summary>
        PilotPortraitController[] FindPortraits()
        {
            PilotPortraitController[] found =
                GetComponentsInChildren<PilotPortraitController>();
            PilotPortraitController[] ordered =
                new PilotPortraitController[match.PlayerCount];
            for (int i = 0; i < found.Length; i++)
                if (found[i].Player >= 0 && found[i].Player < ordered.Length)
                    ordered[found[i].Player] = found[i];
            return ordered;
        }

        void ApplyCameraRect()
        {
            if (cameraRectApplied || arenaCamera == null) return;
            savedCameraRect = arenaCamera.rect;
            arenaCamera.rect = new Rect(0f, 0f, 1f - panelWidth, 1f);
            cameraRectApplied = true;
        }

        void HandleRoundStarted()
        {
            int count = match.Ships.Count;

            // Resized only when the number of ships changes.
            if (powers.Length != count)
            {
                powers = new ShipPower[count];
                specials = new ShipSpecial[count];
                shields = new ShipShield[count];
                weapons = new ShipWeapons[count];
                specialText = new string[count];
                titles = new string[count];
                powerText = new string[count];
                brownoutText = new string[count];
                hullText = new string[count];
                winsText = new string[count];
                powerShown = new int[count];
                hullShown = new int[count];
                winsShown = new int[count];
                // Titles are set here and every shown key is reset to -1, so the first draw after
                // a resize builds each string.
                for (int p = 0; p < count; p++)
                {
                    titles[p] = "PLAYER " + (p + 1);
                    powerShown[p] = hullShown[p] = winsShown[p] = -1;
                }
            }

            // Runs every round so the cached components match whichever bodies match.Ships holds
            // now. A null body leaves null entries, which GetStatus treats as missing.
            for (int p = 0; p < count; p++)
            {
                ShipVoxelBody body = match.Ships[p];
                powers[p] = body != null ? body.GetComponent<ShipPower>() : null;
                specials[p] = body != null ? body.GetComponent<ShipSpecial>() : null;
                shields[p] = body != null ? body.GetComponent<ShipShield>() : null;
                weapons[p] = body != null ? body.GetComponent<ShipWeapons>() : null;
                // Label is the ability's stat tag followed by the player's short special key in
                // brackets.
                specialText[p] = specials[p] != null
                    ? specials[p].Stats.tag + " [" + ShipInputReader.SpecialKeyShort(p) + "]"
                    : string.Empty;
            }

            // Brings the banner in line with the match state as it stands when the round starts.
            HandleStateChanged(match.State);
        }

        void HandleStateChanged(MatchState state)
        {
            if (state != MatchState.RoundOver) { banner = string.Empty; return; }
            // NoWinner shows a draw. Otherwise the zero-based winner index is shown as a one-based
            // player number.
            banner = match.LastWinner == MatchManager.NoWinner
                ? "DRAW"
                : "PLAYER " + (match.LastWinner + 1) + " WINS";
        }

        void OnGUI()
        {
            // Only Repaint events draw, so layout and input passes cost nothing. The whole panel
            // stays hidden during Setup.
            if (match == null || Event.current.type != EventType.Repaint) return;
            if (match.State == MatchState.Setup) return;

            EnsureStyles();
            float width = Screen.width * panelWidth;
            Rect area = new Rect(Screen.width - width, 0f, width, Screen.height);
            Fill(area, panelColor);

            // Inner edge framed so the panel reads apart from the arena.
            float edge = Mathf.Max(2f, width * 0.012f);
            Fill(new Rect(area.x, 0f, edge, area.height), frameColor);
            Fill(new Rect(area.x + edge, 0f, edge * 0.5f, area.height), barEdgeColor);

            int count = titles.Length;
            // Splits the column into equal sections. With no players, the single undivided height
            // is used, but no section is drawn.
            float sectionH = count > 0 ? area.height / count : area.height;
            for (int p = 0; p < count; p++)
            {
                DrawSection(p, new Rect(area.x, sectionH * p, area.width, sectionH));
            }

            if (banner.Length > 0)
            {
                // The banner sits over the arena, left of the panel (its width is area.x), 18%
                // down the screen and three font heights tall.
                float lineH = styledForHeight * 3f;
                GUI.Label(new Rect(0f, Screen.height * 0.18f, area.x, lineH), banner, bannerStyle);
            }
        }

        void DrawSection(int player, Rect area)
        {
            ShipStatus s = GetStatus(player);
            float pad = area.width * 0.08f;
            float line = styledForHeight * 1.5f;
            float x = area.x + pad;
            float width = area.width - pad * 2f;
            float y = area.y + pad;

            // Hairline between ship tabs, not above the first: the panel
            // itself is the frame around the whole column.
            if (player > 0)
            {
                Fill(new Rect(area.x, area.y, area.width, 3f), frameColor);
                Fill(new Rect(area.x, area.y + 3f, area.width, 2f), barEdgeColor);
            }

            // Hull-trim chip so the tab's colour agrees with that ship's hull.
            Color trim = VoxelPalette.TrimForPlayer(player);
            Fill(new Rect(x - 1f, y + line * 0.15f - 1f, line * 0.7f + 2f, line * 0.7f + 2f), barEdgeColor);
            Fill(new Rect(x, y + line * 0.15f, line * 0.7f, line * 0.7f), trim);
            GUI.Label(new Rect(x + line, y, width - line, line), titles[player], titleStyle);
            y += line * 1.3f;

            PilotPortraitController portrait = GetPortrait(player);
            if (portrait != null)
            {
                Rect cardRect = GetPortraitRect(player);
                PilotPortraitView.Draw(cardRect, portrait, frameColor);
                // With a card shown, the text resumes just below it. Without one, it follows
                // straight after the title row.
                y = cardRect.yMax + line * 0.35f;
            }

            GUI.Label(new Rect(x, y, width, line), s.alive ? "CREW" : "DESTROYED", labelStyle);
            y += line;
            // DrawPips returns the bottom of its last pip row, so wrapped crew rows push the rest
            // of the section down.
            y = DrawPips(new Rect(x, y, width, line), s.crew, s.crewStart) + line * 0.4f;

            // ---- ENERGY (the shared pool) ----------------------------------
            int currentInt = Mathf.RoundToInt(s.energy * s.energyCapacity);
            // Rebuild the text only when these values change. The capacity is
            // part of the key so a capacity change alone still refreshes it.
            int state = currentInt * 4096 + Mathf.RoundToInt(s.energyCapacity) * 2
                      + (s.brownedOut ? 1 : 0);
            // Example key: 37 energy out of 100 while browned out gives 37*4096 + 200 + 1 =
            // 151753. Keys stay distinct while the capacity term is below 4096, that is, while the
            // rounded capacity is under 2048.
            if (powerShown[player] != state)
            {
                powerShown[player] = state;
                string value = currentInt + "/" + Mathf.RoundToInt(s.energyCapacity);
                powerText[player] = "ENERGY " + value;
                brownoutText[player] = "ENERGY " + value + " BROWNOUT";
            }
            // A lost core takes precedence over the brownout text, and brownout takes precedence
            // over the plain energy line.
            string powerLine = !s.hasCore ? "REACTOR LOST"
                : s.brownedOut ? brownoutText[player] : powerText[player];
            GUI.Label(new Rect(x, y, width, line), powerLine, labelStyle);
            y += line;
            // Framed while browned out, while the weapons cannot pay for a
            // volley, or while the pool is nearly dry.
            bool starved = s.alive && (s.energyStarved || s.energy < EnergyCriticalFraction);
            // A destroyed ship's bar is drawn empty and without a highlight.
            DrawBar(new Rect(x, y, width, line * 0.55f),
                s.alive ? s.energy : 0f, VoxelPalette.Energy,
                s.brownedOut || starved);
            y += line;

            // ---- HULL -----------------------------------------------------
            int hull = Mathf.RoundToInt(s.integrity * 100f);
            // The key is the whole-number percent, so the text changes only when the rounded value
            // moves.
            if (hullShown[player] != hull)
            {
                hullShown[player] = hull;
                hullText[player] = "HULL " + hull + "%";
            }
            GUI.Label(new Rect(x, y, width, line), hullText[player], labelStyle);
            y += line;
            DrawBar(new Rect(x, y, width, line * 0.55f), s.integrity, trim);
            y += line;

            // ---- SPECIAL: single-charge ability -----------------------------
            if (s.hasSpecial)
            {
                GUI.Label(new Rect(x, y, width, line), specialText[player], labelStyle);
                y += line;
                DrawBar(new Rect(x, y, width, line * 0.45f), s.specialCharge, specialColor);
                y += line * 0.9f;
            }

            int ship = Mathf.Clamp(player, 0, 1);
            string shieldLine = s.shieldUp ? ShieldUpLabels[ship]
                : s.shieldCharge < 1f ? ShieldChargingLabels[ship] : ShieldLabels[ship];
            GUI.Label(new Rect(x, y, width, line), shieldLine, labelStyle);
            y += line;
            // While the shield is up, the bar is drawn full with a white frame instead of showing
            // its charge.
            DrawBar(new Rect(x, y, width, line * 0.45f),
                s.shieldUp ? 1f : s.shieldCharge, shieldColor, s.shieldUp, Color.white);
            y += line * 0.9f;

            // The wins text is rebuilt only when the win count changes.
            if (winsShown[player] != s.wins)
            {
                winsShown[player] = s.wins;
                winsText[player] = "WINS " + s.wins;
            }
            GUI.Label(new Rect(x, y, width, line), winsText[player], labelStyle);
        }

        /// <summary>Below this fraction of the pool the energy bar is framed
        /// as critical.</summary>
        const float EnergyCriticalFraction = 0.15f;

        /// <summary>
        /// Example: for a row 200 wide and 15 tall, glyph is 9, gap is 3.15 and perRow is
        /// floor(203.15 / 12.15) = 16. With 20 crew that makes two rows, and it returns row.y +
        /// 24.3. The total is the larger of starting and remaining, so crew above the starting
        /// count still get pips.
        /// </summary>
        float DrawPips(Rect row, int remaining, int starting)
        {
            float glyph = row.height * 0.6f;
            float gap = glyph * 0.35f;
            int perRow = Mathf.Max(1, Mathf.FloorToInt((row.width + gap) / (glyph + gap)));
            int total = Mathf.Max(starting, remaining);
            for (int i = 0; i < total; i++)
            {
                Rect pip = new Rect(row.x + (i % perRow) * (glyph + gap),
                                    row.y + (i / perRow) * (glyph + gap), glyph, glyph);
                Fill(new Rect(pip.x - 1f, pip.y - 1f, pip.width + 2f, pip.height + 2f), barEdgeColor);
                Fill(pip, i < remaining ? VoxelPalette.Crew : emptyColor);
            }
            // The rows it wrapped onto, so the stack below starts under them
            // instead of on top.
            int lines = total > 0 ? (total - 1) / perRow + 1 : 1;
            // With no crew at all, one row of space is still reserved.
            return row.y + lines * (glyph + gap);
        }

        /// <summary>A filled gauge with a dark edge and an optional highlight frame.</summary>
        /// <param name="frame">Colour of the highlight frame; null uses
        /// `brownoutColor`.</param>
        void DrawBar(Rect bar, float fraction, Color color, bool highlight = false, Color? frame = null)
        {
            // The frame reaches 3 pixels past the bar and the dark edge 2 pixels, so drawing the
            // frame first leaves a 1-pixel highlight ring showing.
            if (highlight)
            {
                Rect frameRect = new Rect(bar.x - 3f, bar.y - 3f, bar.width + 6f, bar.height + 6f);
                Fill(frameRect, frame ?? brownoutColor);
            }
            Fill(new Rect(bar.x - 2f, bar.y - 2f, bar.width + 4f, bar.height + 4f), barEdgeColor);
            Fill(bar, emptyColor);
            float filled = bar.width * Mathf.Clamp01(fraction);
            Fill(new Rect(bar.x, bar.y, filled, bar.height), color);
            // Lighter strip across the top quarter of the fill, at least one pixel tall.
            Fill(new Rect(bar.x, bar.y, filled, Mathf.Max(1f, bar.height * 0.25f)), Color.Lerp(color, Color.white, 0.4f));
        }

        static void Fill(Rect rect, Color color)
        {
            // GUI.color is put back afterwards so the tint does not carry over to later labels.
            Color prev = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        void EnsureStyles()
        {
            // Uses the same layout as GetPortraitRect. For 1920x1080 with two players, left = 540
            // - 226.8 - 55.3 ≈ 257.9. That makes min(29.4, 257.9 / 20.25 ≈ 12.7) round to a font
            // size of 13, never below 9.
            float width = Screen.width * panelWidth;
            float section = (float)Screen.height / Mathf.Max(1, titles.Length);
            float pad = width * 0.08f;
            float portrait = Mathf.Min(width - pad * 2f, section * 0.42f);
            // Text rows share what the portrait and padding leave of a section.
            float left = section - portrait - pad * 2f;
            int height = Mathf.Max(9, Mathf.RoundToInt(Mathf.Min(width * 0.085f, left / 20.25f)));
            // Styles are rebuilt only when the computed size changes, for example after the screen
            // is resized, or when none exist yet.
            if (labelStyle != null && height == styledForHeight) return;
            styledForHeight = height;

            labelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = height,
                alignment = TextAnchor.UpperLeft,
                font = PointerUi.RetroFont
            };
            labelStyle.normal.textColor = textColor;

            titleStyle = new GUIStyle(labelStyle) { fontStyle = FontStyle.Bold };
            titleStyle.normal.textColor = headingColor;

            // The banner copies the label style at twice the font size, bold and centred across
            // its rectangle.
            bannerStyle = new GUIStyle(labelStyle)
            {
                fontSize = height * 2,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.UpperCenter
            };
            bannerStyle.normal.textColor = headingColor;
        }
    }
}
