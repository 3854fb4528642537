using UnityEngine;

namespace SpaceVox.Core
{
    /// <summary>
    /// StarVox's title screen: a full-page splash image with PRESS START held over it, which fades down
    /// into the rules crawl, drawn with IMGUI.
    ///
    /// It owns the title from boot until <see cref="TitlePhase.Finished"/> hands the screen to the
    /// chooser: it drives <see cref="TitleSequence"/>, reads the keyboard and the pointer, and draws the
    /// art, the crawl and the buttons.
    /// </summary>
    [RequireComponent(typeof(ShipChooser))]
    public class TitleSplashView : MonoBehaviour
    {
        /// <summary>The button that ends the sequence when there is no lobby still to visit.</summary>
        public const string EntryLabel = "SHIPYARD";

        /// <summary>The label for entering the lobby.</summary>
        public const string LobbyLabel = "ENTER LOBBY";

        /// <summary>Shape the artwork is fitted to when there is no texture to take the shape from.</summary>
        private const float FallbackAspect = 16f / 9f;

        [Tooltip("The full-screen title artwork. Empty draws a plain fallback title.")]
        [SerializeField] private Texture2D titleArt;
        /// <summary>
        /// Serialized, so its tunables (fade, idle, speed) can be edited per scene.
        /// </summary>
        [SerializeField] private TitleSequence sequence = new TitleSequence();

        private ShipChooser chooser;
        private readonly PointerUi ui = new PointerUi();
        private bool wasTitle;
        private GUIStyle wordmark;
        private int wordmarkFor;
        /// <summary>Cached so the crawl's headings do not reallocate the same style every frame.</summary>
        private GUIStyle heading;

        // The hardware keyboard path reads the Input System directly.
        private UnityEngine.InputSystem.Keyboard textSource;

        public TitleSequence Sequence => sequence;

        /// <summary>True once there is art to draw. Without it the view draws a plain fallback.</summary>
        public bool HasArt => titleArt != null;

        /// <summary>The artwork currently shown, if any.</summary>
        public Texture2D Art => titleArt;

        /// <summary>The current phase.</summary>
        public TitlePhase Phase => sequence.Phase;

        /// <summary>The pointer adapter the title draws and reads clicks with.</summary>
        public PointerUi Pointer => ui;

        /// <summary>Inject the artwork at runtime, replacing whatever the scene had (or did not have).</summary>
        public void SetArt(Texture2D art) => titleArt = art;

        private void Awake()
        {
            chooser = GetComponent<ShipChooser>();
        }

        private void OnEnable()
        {
            chooser.OnScreenChanged += HandleScreenChanged;
        }

        private void OnDisable()
        {
            chooser.OnScreenChanged -= HandleScreenChanged;
        }

        private void HandleScreenChanged()
        {
            bool title = chooser.Screen == ChooserScreen.Title;
            // Begin runs only on the edge into Title. Repeated screen-change events while already
            // on the title do not restart it.
            if (title && !wasTitle) sequence.Begin();   // re-entry reruns the title, which is the point
            wasTitle = title;
        }

        /// <summary>Move the title along or leave it. Used by both the keyboard and a click.</summary>
        public void Advance()
        {
            if (chooser.Screen != ChooserScreen.Title) return;
            sequence.Advance();
            // Advance from Fade or Crawl finishes the sequence, and the chooser is told in the
            // same call.
            if (sequence.IsFinished) chooser.LeaveTitle();
        }

        /// <summary>Skip the rest of the title. Escape lands here, as does the shipyard button.</summary>
        public void Skip()
        {
            if (chooser.Screen != ChooserScreen.Title) return;
            sequence.Skip();
            chooser.LeaveTitle();
        }

        private void Update()
        {
            // Always sample the pointer, even off the title.
            ui.Sample();

            // The pointer is sampled before this return, so its state stays current when the title
            // reopens.
            if (chooser.Screen != ChooserScreen.Title) return;

            // Unscaled time keeps the title running even when the timescale is paused.
            sequence.Update(Time.unscaledDeltaTime);
            if (sequence.IsFinished)
            {
                // This also covers the idle path, which never reaches Finished on its own. It
                // catches any finish made elsewhere.
                chooser.LeaveTitle();
                return;
            }

            // The keyboard path. One-shot presses only, so holding a key does not run through the title.
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard == null) return;
            // Escape is checked first and returns, so Escape plus Enter in one frame only skips.
            if (keyboard.escapeKey.wasPressedThisFrame) { Skip(); return; }
            if (keyboard.enterKey.wasPressedThisFrame ||
                keyboard.numpadEnterKey.wasPressedThisFrame ||
                keyboard.spaceKey.wasPressedThisFrame)
            {
                Advance();
            }
        }

        private void OnGUI()
        {
            // Only Repaint events draw and read clicks, so ui sees one BeginFrame/EndFrame per
            // frame.
            if (Event.current.type != EventType.Repaint || chooser.Screen != ChooserScreen.Title) return;

            // A negative depth draws this over other OnGUI layers with higher depth.
            GUI.depth = -110;
            ui.BeginFrame();

            float width = Screen.width, height = Screen.height;
            PointerUi.Fill(new Rect(0f, 0f, width, height), ui.groundColor);
            DrawScanlines(width, height);

            // The crawl is drawn before the art, so during the fade the art sits on top.
            if (sequence.CrawlAlpha > 0f) DrawCrawl(width, height, sequence.CrawlAlpha);
            if (sequence.ArtAlpha > 0f) DrawTitle(width, height, sequence.ArtAlpha);

            DrawButtons(width, height);

            // A left click while the artwork is up moves the title along.
            if (ui.LeftPressed && sequence.Phase == TitlePhase.Title)
                Advance();

            ui.EndFrame();
        }

        /// <summary>The CRT tube's scanlines, over the whole screen.</summary>
        private void DrawScanlines(float width, float height)
        {
            float band = Mathf.Max(4f, ui.Unit * 0.7f);
            var color = new Color(0f, 0f, 0f, 0.20f);
            for (float y = 0f; y < height; y += band)
                PointerUi.Fill(new Rect(0f, y, width, Mathf.Max(1f, band * 0.3f)), color);
        }

        private void DrawTitle(float width, float height, float alpha)
        {
            Color saved = GUI.color;
            var screen = new Rect(0f, 0f, width, height);
            if (titleArt != null)
            {
                // The rect already has the texture's own shape, so filling it never distorts the art.
                Rect art = TitleSequence.FitRect(screen, (float)titleArt.width / Mathf.Max(1, titleArt.height));
                GUI.color = new Color(1f, 1f, 1f, alpha);
                GUI.DrawTexture(art, titleArt, ScaleMode.StretchToFill, alphaBlend: true);
                GUI.color = saved;
            }
            else
            {
                DrawFallbackTitle(width, height, alpha);
            }

            // The single stable prompt the player clicks or presses ENTER to move along. Only on the title
            // ITSELF, never the crawl, and blinking so it reads as live rather than as part of the image.
            if (sequence.Phase == TitlePhase.Title && (Time.unscaledTime % 1.2f) < 0.8f)
            {
                float unit = ui.Unit;
                Color prior = GUI.contentColor;
                GUI.contentColor = ui.shadowColor;   // dark drop shadow under the lit prompt, so it reads on the bright art
                GUI.Label(new Rect(unit * 0.3f, height - unit * 21.3f, width, unit * 5f), "PRESS START", ui.Big);
                GUI.contentColor = ui.textColor;
                GUI.Label(new Rect(0f, height - unit * 21.6f, width, unit * 5f), "PRESS START", ui.Big);
                GUI.contentColor = prior;
            }
        }

        /// <summary>Stars, a wordmark and a credit line, for when no artwork has been imported.</summary>
        private void DrawFallbackTitle(float width, float height, float alpha)
        {
            float unit = ui.Unit;
            Color prior = GUI.contentColor;

            // A fixed seed keeps every star in place from frame to frame; each twinkles on its own phase.
            var random = new System.Random(7);
            for (int i = 0; i < 90; i++)
            {
                float x = (float)random.NextDouble() * width;
                float y = (float)random.NextDouble() * height;
                float twinkle = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2f + i);
                PointerUi.Fill(new Rect(x, y, unit * 0.35f, unit * 0.35f),
                               new Color(1f, 1f, 1f, alpha * (0.3f + 0.6f * twinkle)));
            }

            var mark = new Rect(0f, height * 0.3f, width, unit * 14f);
            Color shadow = ui.shadowColor;
            GUI.contentColor = new Color(shadow.r, shadow.g, shadow.b, alpha);
            GUI.Label(new Rect(unit * 0.8f, mark.y + unit * 0.8f, width, mark.height), "STARVOX", FallbackWordmark());
            GUI.contentColor = new Color(0.78f, 0.9f, 1f, alpha);
            GUI.Label(mark, "STARVOX", FallbackWordmark());

            Color accent = ui.accentColor;
            GUI.contentColor = new Color(accent.r, accent.g, accent.b, alpha);
            GUI.Label(new Rect(0f, height - unit * 9f, width, unit * 5f), "PELDETEC 2026", ui.Big);

            GUI.contentColor = prior;
        }

        private GUIStyle FallbackWordmark()
        {
            int size = Mathf.RoundToInt(ui.Unit * 15f);
            // The style is rebuilt only when the unit-derived size changes, for example after a
            // resolution change.
            if (wordmark == null || wordmarkFor != size)
            {
                wordmarkFor = size;
                wordmark = new GUIStyle(ui.Title) { fontSize = size, fontStyle = FontStyle.Bold };
            }
            return wordmark;
        }

        /// <summary>The rules crawl: printed flat, scrolling bottom to top, fading in and out at the edges.</summary>
        private void DrawCrawl(float width, float height, float alpha)
        {
            float unit = ui.Unit;
            string[] lines = TitleSequence.RulesLines;
            float line = unit * 3.6f;
            // The offset is in line heights scaled by unit. The first line starts at the bottom
            // edge and rises.
            float top = height - sequence.CrawlOffset * unit;

            // Tell the sequence how long one full pass of this is, so its loop stays in step with the
            // layout no matter how many lines the crawl grows to or how large the font is.
            sequence.CrawlLength = (lines.Length * line / unit) + 100f;

            Color prior = GUI.contentColor;
            for (int i = 0; i < lines.Length; i++)
            {
                float y = top + i * line;
                // Lines fully off-screen are skipped. They still count toward the layout position.
                if (y < -line || y > height) continue;
                string text = lines[i];
                bool heading = text.StartsWith("#");
                // This drops "# ", so a heading needs the space after the hash. The empty lines
                // are left as gaps.
                if (heading) text = text.Substring(2);
                if (text.Length == 0) continue;

                // Fade at the top and bottom of the screen, which is what sells the perspective.
                float alphaY = Mathf.Clamp01(Mathf.Min(y, height - y - line) / (unit * 8f));
                Color color = heading ? ui.accentColor
                            : text.StartsWith("PRESS") ? ui.goodColor
                            : ui.textColor;

                var rect = new Rect(0f, y, width, line);
                GUIStyle style = heading ? ui.Bold : ui.Centered;
                // This replaces the Bold choice. The cached style takes the current unit's font
                // size on every call, so headings scale with the rest of the crawl.
                if (heading) style = HeadingStyle();

                // Faint copies either side give the text a soft colour fringe.
                GUI.contentColor = new Color(color.r, color.g, color.b, alpha * alphaY * 0.25f);
                GUI.Label(new Rect(rect.x - unit * 0.25f, rect.y, rect.width, rect.height), text, style);
                GUI.Label(new Rect(rect.x + unit * 0.25f, rect.y, rect.width, rect.height), text, style);
                GUI.contentColor = new Color(color.r, color.g, color.b, alpha * alphaY);
                GUI.Label(rect, text, style);
            }

            GUI.contentColor = prior;
        }

        private GUIStyle HeadingStyle()
        {
            if (heading == null)
            {
                heading = new GUIStyle(ui.Bold)
                {
                    alignment = TextAnchor.MiddleCenter,
                };
            }
            heading.fontSize = Mathf.RoundToInt(ui.Unit * 2.9f);
            return heading;
        }

        /// <summary>
        /// The shipyard (or lobby) button at the bottom right and QUIT GAME at the top right, the same size
        /// and in the same place throughout both phases.
        /// </summary>
        private void DrawButtons(float width, float height)
        {
            float unit = ui.Unit;
            var entry = new Rect(width - unit * 34f, height - unit * 9f, unit * 31f, unit * 6.5f);

            // Either way the button calls Skip, and Skip leaves through the chooser.
            string button = chooser.HasLobby ? LobbyLabel : EntryLabel;
            if (ui.BigButton(entry, button, ui.accentColor, true, "Enter, Space or Esc also work."))
                Skip();

            var quit = new Rect(width - unit * 25f, unit * 2f, unit * 22f, unit * 5f);
            if (ui.BigButton(quit, GameQuit.Label, ui.accentColor, true, "Close StarVox. Alt+F4 also works."))
                GameQuit.Request();

            // And the keyboard, in the quietest corner, where it says what the buttons already do.
            Color prior = GUI.contentColor;
            GUI.contentColor = ui.dimTextColor;
            string hint = sequence.Phase == TitlePhase.Title
                ? "PRESS ENTER, SPACE OR CLICK"
                : "ENTER: SHIPYARD";
            GUI.Label(new Rect(unit * 3f, height - unit * 8f, unit * 60f, unit * 4f), hint, ui.Small);
            GUI.contentColor = prior;
        }
    }
}
