using UnityEngine;
using UnityEngine.InputSystem;

namespace SpaceVox.Core
{
    /// <summary>Mouse-driven widget kit shared by the main menu, the lobby and the battle
    ///     end screen: high-contrast deep-blue panels with cyan frame lines, buttons that
    ///     light up under the cursor, retro strip dropdowns. Sample once per frame, draw
    ///     inside OnGUI. Colors are public fields so other menus can restyle the kit.</summary>
    public class PointerUi
    {
        static Font retroFont;

        /// <summary>Monospace OS font: Consolas where available, else the next fallback.</summary>
        public static Font RetroFont
        {
            get
            {
                // The font is created once and shared by every instance. The OS picks the first
                // listed name it has.
                if (retroFont == null)
                    retroFont = Font.CreateDynamicFontFromOSFont(RetroFontNames, 16);
                return retroFont;
            }
        }

        /// <summary>Palette — deep blue + cyan frames by default, high contrast, no gray.</summary>
        public Color groundColor = new Color(0.04f, 0.05f, 0.13f);
        public Color panelColor = new Color(0.08f, 0.10f, 0.22f);
        public Color buttonColor = new Color(0.14f, 0.17f, 0.36f);
        public Color hoverColor = new Color(0.22f, 0.28f, 0.58f);
        public Color selectedColor = new Color(1.0f, 0.82f, 0.22f);
        public Color disabledColor = new Color(0.07f, 0.08f, 0.16f);
        public Color frameColor = new Color(0.30f, 0.88f, 1.0f);
        public Color shadowColor = new Color(0.01f, 0.01f, 0.05f);
        public Color textColor = new Color(0.92f, 0.95f, 1.0f);
        public Color dimTextColor = new Color(0.52f, 0.58f, 0.78f);
        public Color accentColor = new Color(1.0f, 0.82f, 0.22f);
        public Color goodColor = new Color(0.36f, 1.0f, 0.52f);
        public Color badColor = new Color(1.0f, 0.32f, 0.42f);
        public Color warnColor = new Color(1.0f, 0.66f, 0.24f);
        /// <summary>Text color ON a selectedColor (gold) fill — the default button text
        ///     is light, which is unreadable on gold.</summary>
        public Color onSelectedColor = new Color(0.07f, 0.07f, 0.16f);
        /// <summary>
        /// Until the first EnsureStyles call this stays at 8; after that it is 1% of the screen
        /// height.
        /// </summary>
        public float Unit { get; private set; } = 8.0f;

        const int NoDropdown = -1;
        static readonly string[] RetroFontNames =
            { "Consolas", "Lucida Console", "Courier New", "Menlo", "Monaco", "DejaVu Sans Mono" };
        /// <summary>
        /// Presses are latched between Sample and BeginFrame, so a press seen in Update is not lost
        /// before the paint pass.
        /// </summary>
        bool leftLatched;
        bool rightLatched;
        bool simulatedPress;
        int suppressUntilFrame = -1;
        int openDropdown = NoDropdown;
        int pendingDropdown = NoDropdown;
        int pendingIndex;
        Rect dropdownAnchor;
        string[] dropdownOptions;
        int styledForHeight;
        string hint = string.Empty;

        public Vector2 Position { get; private set; }
        public bool LeftPressed { get; private set; }
        public bool RightPressed { get; private set; }
        public bool LeftHeld { get; private set; }
        public bool RightHeld { get; private set; }
        public bool DropdownOpen => openDropdown != NoDropdown;

        /// <summary>Context help for whatever button the cursor rests on this frame; empty
        ///     when the cursor is over nothing that has help. Panels show this as the "note".</summary>
        public string Hint => hint;
        public GUIStyle Label { get; private set; }
        public GUIStyle Small { get; private set; }
        public GUIStyle Bold { get; private set; }
        public GUIStyle Centered { get; private set; }
        public GUIStyle Title { get; private set; }
        public GUIStyle Big { get; private set; }

        /// <summary>Call once per frame outside OnGUI.</summary>
        public void Sample()
        {
            Mouse mouse = Mouse.current;
            // With no mouse, held states are cleared but pending latched clicks are kept.
            if (mouse == null)
            {
                LeftHeld = RightHeld = false;
                return;
            }
            // A simulated position holds until EndFrame clears the flag, so the real cursor cannot
            // overwrite it.
            if (!simulatedPress)
            {
                Vector2 pixel = mouse.position.ReadValue();
                // The Input System measures from the bottom-left corner while GUI measures from
                // the top-left, so y is flipped.
                Position = new Vector2(pixel.x, Screen.height - pixel.y);
            }
            LeftHeld = mouse.leftButton.isPressed;
            RightHeld = mouse.rightButton.isPressed;
            // The OR keeps a press latched across several Sample calls until BeginFrame consumes
            // it.
            leftLatched |= mouse.leftButton.wasPressedThisFrame;
            rightLatched |= mouse.rightButton.wasPressedThisFrame;
        }

        /// <summary>Headless/test entry: make the kit behave exactly as if the cursor were
        ///     at `guiPosition` (GUI top-left coords) with the left or right button pressed.</summary>
        public void SimulatePress(Vector2 guiPosition, bool right = false)
        {
            Position = guiPosition;
            simulatedPress = true;
            if (right) rightLatched = true; else leftLatched = true;
        }

        /// <summary>After a mouse button is captured and released again (drag gestures),
        ///     swallow presses for this frame and the next so kit widgets don't see a fresh
        ///     press. Held state is untouched.</summary>
        public void SuppressPress()
        {
            // The frame count plus 1 covers this frame and the next.
            suppressUntilFrame = Time.frameCount + 1;
            leftLatched = rightLatched = false;
        }

        /// <summary>Open one paint frame, inside OnGUI: refresh styles, latch the frame's
        ///     clicks (so multiple paint passes per frame share one click), resolve an open
        ///     dropdown against this click.</summary>
        public void BeginFrame()
        {
            EnsureStyles();
            hint = string.Empty;
            // The latch is consumed here, so a click is reported to the first paint pass that
            // opens after it.
            LeftPressed = leftLatched;
            RightPressed = rightLatched;
            leftLatched = rightLatched = false;
            if (Time.frameCount <= suppressUntilFrame)
                LeftPressed = RightPressed = false;
            // While a list is open, any left click closes it and is consumed, so widgets under the
            // list never receive it. A click on an option is stored and delivered later by that
            // dropdown's next Dropdown call.
            if (openDropdown != NoDropdown && LeftPressed)
            {
                for (int i = 0; i < dropdownOptions.Length; i++)
                {
                    if (OptionRect(i).Contains(Position))
                    {
                        pendingDropdown = openDropdown;
                        pendingIndex = i;
                    }
                }
                openDropdown = NoDropdown;
                LeftPressed = false;
            }
        }

        /// <summary>Close the paint frame: paint an open dropdown's options on top.</summary>
        public void EndFrame()
        {
            // Options are painted at the end of the frame so they cover every widget drawn
            // earlier.
            if (openDropdown != NoDropdown)
            {
                for (int i = 0; i < dropdownOptions.Length; i++)
                {
                    Rect option = OptionRect(i);
                    bool hover = option.Contains(Position);
                    Fill(option, hover ? selectedColor : buttonColor);
                    Outline(option, frameColor, 2.0f);
                    Color previous = GUI.contentColor;
                    if (hover) GUI.contentColor = onSelectedColor;
                    GUI.Label(option, dropdownOptions[i], Centered);
                    GUI.contentColor = previous;
                }
            }
            // Presses are cleared so nothing drawn after EndFrame sees this frame's click.
            LeftPressed = RightPressed = false;
            simulatedPress = false;
        }

        /// <summary>Futuristic panel: cyan frame, drop shadow, title bar. `accent`
        ///     recolors the frame and title bar.</summary>
        public void Panel(Rect rect, string title = null, Color? accent = null)
        {
            float t = Mathf.Max(2.0f, Unit * 0.3f);
            Color edge = accent ?? frameColor;
            // The shadow is offset by the frame thickness down and to the right, under the panel.
            Fill(new Rect(rect.x + t, rect.y + t, rect.width, rect.height), shadowColor);
            Fill(rect, panelColor);
            Outline(rect, edge, t);
            Outline(new Rect(rect.x + t, rect.y + t, rect.width - t * 2.0f, rect.height - t * 2.0f),
                shadowColor, Mathf.Max(1.0f, t * 0.5f));
            if (string.IsNullOrEmpty(title)) return;
            Rect header = new Rect(rect.x + t, rect.y + t, rect.width - t * 2.0f, Unit * 3.6f);
            Fill(header, edge);
            Color previous = GUI.contentColor;
            GUI.contentColor = onSelectedColor;
            GUI.Label(new Rect(header.x + Unit, header.y, header.width - Unit * 2.0f, header.height),
                title, Bold);
            GUI.contentColor = previous;
        }

        /// <summary>Beveled choice button; lights up under the cursor. `selected` paints a
        ///     gold fill with a gold frame (e.g. the equipped item). `hintText` becomes
        ///     Hint while the cursor rests on it.</summary>
        public bool Button(Rect rect, string label, bool enabled = true, bool selected = false,
            string hintText = null)
        {
            // Hover is suppressed while a list is open, so buttons beneath it neither light up nor
            // click.
            bool hover = enabled && !DropdownOpen && rect.Contains(Position);
            if (hover && hintText != null) hint = hintText;
            DrawButtonFace(rect, enabled, selected, hover, Centered, label);
            return hover && LeftPressed;
        }

        /// <summary>Chunky 3D block for the game's primary choices: color fill that
        ///     brightens on hover, a top highlight rim, a bottom shade edge, a drop shadow
        ///     and dark text — electronic menu look, not soft round buttons.</summary>
        public bool BigButton(Rect rect, string label, Color color, bool enabled = true,
            string hintText = null)
        {
            bool hover = enabled && !DropdownOpen && rect.Contains(Position);
            if (hover && hintText != null) hint = hintText;
            float thick = Mathf.Max(3.0f, Unit * 0.5f);
            Color fill = !enabled ? disabledColor
                : hover ? Color.Lerp(color, Color.white, 0.25f) : color;
            Fill(new Rect(rect.x + thick, rect.y + thick, rect.width, rect.height), shadowColor);
            Fill(rect, fill);
            Fill(new Rect(rect.x, rect.y, rect.width, thick),
                enabled ? Color.Lerp(fill, Color.white, 0.55f) : dimTextColor * 0.5f);
            Fill(new Rect(rect.x, rect.yMax - thick, rect.width, thick), fill * 0.55f);
            Outline(rect, shadowColor, 2.0f);
            Color previous = GUI.contentColor;
            GUI.contentColor = enabled ? onSelectedColor : dimTextColor;
            GUI.Label(rect, label, Big);
            GUI.contentColor = previous;
            return hover && LeftPressed;
        }

        void DrawButtonFace(Rect rect, bool enabled, bool selected, bool hover,
            GUIStyle style, string label)
        {
            float t = Mathf.Max(2.0f, Unit * 0.28f);
            Color fill = !enabled ? disabledColor : selected ? selectedColor : hover ? hoverColor : buttonColor;
            Fill(new Rect(rect.x + t * 0.75f, rect.y + t * 0.75f, rect.width, rect.height), shadowColor);
            Fill(rect, fill);
            if (enabled)
            {
                // 3D rims: highlight top/left, shade bottom — electronic, not magic.
                Fill(new Rect(rect.x, rect.y, rect.width, t * 0.6f), Color.Lerp(fill, Color.white, 0.4f));
                Fill(new Rect(rect.x, rect.y, t * 0.6f, rect.height), Color.Lerp(fill, Color.white, 0.25f));
                Fill(new Rect(rect.x, rect.yMax - t * 0.6f, rect.width, t * 0.6f), fill * 0.55f);
            }
            Outline(rect, !enabled ? dimTextColor * 0.5f : (hover || selected) ? accentColor : frameColor,
                hover ? t : t * 0.6f);
            Color previous = GUI.contentColor;
            if (!enabled) GUI.contentColor = dimTextColor;
            else if (selected) GUI.contentColor = onSelectedColor;
            else if (hover) GUI.contentColor = accentColor;
            GUI.Label(rect, label, style);
            GUI.contentColor = previous;
        }

        /// <summary>Choice row with a color swatch before the label (hull/skin pickers).
        ///     `hintText` becomes Hint while hovered.</summary>
        public bool SwatchButton(Rect rect, string label, Color swatch, bool selected,
            string hintText = null)
        {
            // The button is drawn with an empty label; the swatch and a left-aligned label are
            // then painted over it.
            bool clicked = Button(rect, string.Empty, true, selected, hintText);
            float size = rect.height * 0.6f;
            float inset = (rect.height - size) * 0.5f;
            Fill(new Rect(rect.x + inset - 1.0f, rect.y + inset - 1.0f, size + 2.0f, size + 2.0f), shadowColor);
            Fill(new Rect(rect.x + inset, rect.y + inset, size, size), swatch);
            Color previous = GUI.contentColor;
            if (selected) GUI.contentColor = onSelectedColor;
            GUI.Label(new Rect(rect.x + size + inset * 2.0f, rect.y,
                rect.width - size - inset * 2.0f, rect.height), label, Label);
            GUI.contentColor = previous;
            return clicked;
        }

        /// <summary>Click-to-open strip. Returns current or, the frame the picker closes,
        ///     the chosen index. `id` must be unique per dropdown on screen. `hintText`
        ///     becomes Hint while the strip itself is hovered.</summary>
        public int Dropdown(int id, Rect rect, string[] options, int current, string hintText = null)
        {
            // The picked index is handed over exactly once, then cleared.
            if (pendingDropdown == id)
            {
                current = pendingIndex;
                pendingDropdown = NoDropdown;
            }
            // The index is clamped so a stale or out-of-range value still shows a valid option.
            current = Mathf.Clamp(current, 0, options.Length - 1);
            if (Button(rect, options[current], hintText: hintText))
            {
                // The options array is kept by reference and read again in BeginFrame and EndFrame
                // while the list is open.
                openDropdown = id;
                dropdownOptions = options;
            }
            float tick = Mathf.Max(2.0f, rect.height * 0.07f);
            // The glyph is three bars 6, 4 and 2 ticks wide, stacked around the strip's vertical
            // centre.
            float ex = rect.xMax - rect.height * 0.55f;
            for (int i = 0; i < 3; i++)
                Fill(new Rect(ex - (3 - i) * tick, rect.center.y + (i - 1.5f) * tick, (3 - i) * tick * 2.0f, tick),
                    textColor);
            // The anchor is refreshed each paint while open, so the options follow the strip if it
            // moves.
            if (openDropdown == id) dropdownAnchor = rect;
            return current;
        }

        Rect OptionRect(int index)
        {
            // Options stack directly below the strip, each the strip's size, e.g. option 2 starts
            // two strip-heights below its bottom edge.
            return new Rect(dropdownAnchor.x, dropdownAnchor.yMax + index * dropdownAnchor.height,
                dropdownAnchor.width, dropdownAnchor.height);
        }

        /// <summary>Fill a rect with a flat color.</summary>
        public static void Fill(Rect rect, Color color)
        {
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }

        /// <summary>Draw a border inside a rect.</summary>
        public static void Outline(Rect rect, Color color, float thickness)
        {
            Fill(new Rect(rect.x, rect.y, rect.width, thickness), color);
            Fill(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), color);
            Fill(new Rect(rect.x, rect.y, thickness, rect.height), color);
            Fill(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), color);
        }

        void EnsureStyles()
        {
            // The 200 px floor keeps Unit at 2 or more. Styles are rebuilt only when the screen
            // height changes; at 1080 px, Unit is 10.8 and Label is 23 pt.
            int height = Mathf.Max(200, Screen.height);
            if (Label != null && height == styledForHeight) return;
            styledForHeight = height;
            Unit = height / 100.0f;
            Font mono = RetroFont;
            Label = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.RoundToInt(Unit * 2.1f),
                alignment = TextAnchor.MiddleLeft,
                wordWrap = false,
                font = mono
            };
            Label.normal.textColor = textColor;
            Small = new GUIStyle(Label) { fontSize = Mathf.RoundToInt(Unit * 1.75f),
                alignment = TextAnchor.UpperLeft, wordWrap = true };
            Bold = new GUIStyle(Label) { fontSize = Mathf.RoundToInt(Unit * 2.4f),
                fontStyle = FontStyle.Bold };
            Centered = new GUIStyle(Label) { alignment = TextAnchor.MiddleCenter };
            Title = new GUIStyle(Label) { fontSize = Mathf.RoundToInt(Unit * 5.0f),
                fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            Big = new GUIStyle(Label) { fontSize = Mathf.RoundToInt(Unit * 3.6f),
                fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        }
    }
}
