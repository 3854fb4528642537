using UnityEngine;

namespace SpaceVox.Core
{
    /// <summary>
    /// Draws a captain's portrait for any viewer: overworld panels, battle HUD, result screen
    /// and the details / share pages. Meant to be called from an OnGUI pass;
    /// <see cref="Draw"/> picks up every FX.
    /// </summary>
    public static class PilotPortraitView
    {
        /// <summary>Width / height of the portrait graphic. Callers size the frame to this.</summary>
        public const float Aspect = 1f;

        static readonly Color ArcColor = new Color(0.45f, 0.8f, 1f);
        static readonly Color DeadScreen = new Color(0.02f, 0.025f, 0.03f);
        static GUIStyle captionStyle;

        /// <summary>Shake as a fraction of the frame width (0.07 ≈ 2 px at a 30 px card).</summary>
        const float ShakePixels = 0.07f;

        /// <summary>Caption shown on the dead screen once the camera image has collapsed.</summary>
        public const string SignalLostCaption = "SIGNAL LOST";

        /// <summary>Pulse level 0..1 for beacon-style lights; zero for FXs without a light rate.
        ///     Smooth rise-and-fall, never abrupt.</summary>
        public static float LightPulse(PortraitFx fx, float time)
        {
            // A rate of zero or less means the FX has no beacon, so the pulse stays dark.
            float rate = PilotPortraitLogic.LightRate(fx);
            if (rate <= 0.0f) return 0.0f;
            // 6.2832 is one full turn, so the rate is in cycles per second. With rate 1 at time
            // 0.25, s is 1; at time 0.75, s is 0.
            float s = 0.5f + 0.5f * Mathf.Sin(time * rate * 6.2832f);
            // Squaring keeps the 0..1 range but gives sharper peaks and longer dark stretches,
            // e.g. s of 0.5 gives 0.25.
            return s * s;
        }

        /// <summary>
        /// Static portrait at a mood's first frame — for views that don't run reactions
        /// (shared share pages).
        /// </summary>
        public static void DrawCard(Rect card, PilotPortraitSet set, PilotMood mood, Color frameColor)
        {
            // OnGUI also runs for layout and input events; drawing only on Repaint keeps each
            // paint to once per frame.
            if (Event.current.type != EventType.Repaint) return;
            // The border grows with the card but never drops below 2 px, e.g. a 200 px card gets a
            // 4 px border and a 50 px card gets 2 px.
            float border = Mathf.Max(2.0f, card.width * 0.02f);
            Fill(new Rect(card.x - border, card.y - border,
                card.width + border * 2.0f, card.height + border * 2.0f), frameColor);
            // Unscaled time keeps the animation running while the game's time scale is changed or
            // paused. A null set always shows frame 0 of the placeholder face.
            int frame = set != null ? PilotPortraitSet.FrameAt(
                Time.unscaledTime, set.framesPerSecond, set.FrameCount(mood), PilotPortraitSet.Loops(mood)) : 0;
            if (set != null && set.TryGetPortrait(mood, frame, out Texture texture, out Rect uv))
                GUI.DrawTextureWithTexCoords(card, texture, uv, alphaBlend: true);
            else
                GUI.DrawTexture(card, PortraitPlaceholders.Face(mood),
                    ScaleMode.StretchToFill, alphaBlend: true);
        }

        /// <summary>Draw the portrait inside `card` (an OnGUI-space rect). Does nothing if
        ///     `pilot` is null. One full-frame image, shaken whole, topped with FX.</summary>
        public static void Draw(Rect card, PilotPortraitController pilot, Color frameColor)
        {
            // The controller's state is read only on Repaint, and a null pilot draws nothing at
            // all, not even the frame.
            if (pilot == null || Event.current.type != EventType.Repaint) return;

            // The shake offset is scaled by card width, so a 30 px card moves about 2 px per unit
            // of offset.
            Vector2 shake = pilot.ShakeOffset * (card.width * ShakePixels);
            Rect area = new Rect(card.x + shake.x, card.y + shake.y, card.width, card.height);

            PortraitFx fx = pilot.Fx;
            Color light = PilotPortraitLogic.LightColor(fx);
            float time = Time.unscaledTime;
            float pulse = LightPulse(fx, time);

            float border = Mathf.Max(2.0f, card.width * 0.02f);
            // The border blends toward the light color in step with the pulse. The blend runs from
            // 25% at a pulse of 0 to 100% at a pulse of 1.
            Color borderColor = PilotPortraitLogic.HasLights(fx)
                ? Color.Lerp(frameColor, light, 0.25f + pulse * 0.75f) : frameColor;
            // A lost signal overrides any light tint with a dimmed frame color.
            if (pilot.SignalLost) borderColor = frameColor * 0.6f;
            Fill(new Rect(area.x - border, area.y - border,
                area.width + border * 2.0f, area.height + border * 2.0f), borderColor);

            // Everything up to EndGroup draws in card-local coordinates, so the shake moves the
            // whole image. No branch returns before EndGroup, which keeps the group stack
            // balanced.
            GUI.BeginGroup(area);
            Rect local = new Rect(0.0f, 0.0f, area.width, area.height);
            PilotPortraitSet set = pilot.Portraits;

            if (pilot.SignalLost)
            {
                // Camera gone: the screen dies and its face collapses to a pinpoint.
                DrawLostSignal(local, pilot.SignalLostAge);
            }
            else
            {
                if (set != null && set.TryGetPortrait(pilot.Mood, pilot.FrameIndex, out Texture texture, out Rect uv))
                    GUI.DrawTextureWithTexCoords(local, texture, uv, alphaBlend: true);
                else
                    GUI.DrawTexture(local, PortraitPlaceholders.Face(pilot.Mood),
                        ScaleMode.StretchToFill, alphaBlend: true);

                if (PilotPortraitLogic.HasLights(fx)) DrawLights(local, fx, light, pulse, time);
                // Arcs are drawn only for this one FX, and only while the controller reports them
                // visible.
                if (fx == PortraitFx.RedLightsSparksAndArcs && pilot.ArcsVisible)
                {
                    Fill(local, new Color(0.7f, 0.9f, 1.0f, 0.14f)); // arc cast across the frame
                    DrawArcs(local, pilot.ArcPointBuffer);
                }
                if (fx == PortraitFx.ParticleBurst)
                {
                    float f = pilot.FlinchGlow;
                    // The flash fades with the square of the glow, e.g. a glow of 0.5 gives an
                    // alpha of 0.55 × 0.25 ≈ 0.14.
                    Fill(local, new Color(1.0f, 0.95f, 0.85f, 0.55f * f * f));
                }
                DrawParticles(local, pilot.Particles);
                DrawDamageGlow(local, pilot.DamageGlow, time);
            }

            // Cracks sit outside the signal-lost branch, so they overlay both the live face and
            // the dead screen.
            int stage = pilot.CrackStage;
            if (stage > 0)
            {
                // Crack overlay goes over every mood and the dead screen; missing art falls
                // back to the placeholder overlay.
                if (set != null && set.TryGetCrack(stage, out Texture cr, out Rect crUv))
                    GUI.DrawTextureWithTexCoords(local, cr, crUv, alphaBlend: true);
                else
                    GUI.DrawTexture(local, PortraitPlaceholders.Crack(stage),
                        ScaleMode.StretchToFill, alphaBlend: true);
            }
            GUI.EndGroup();
        }

        /// <summary>Red vignette that builds toward the edges with damage; flickers faster
        ///     at higher strength. Bands rather than gradients keep it cheap and retro.</summary>
        static void DrawDamageGlow(Rect area, float strength, float time)
        {
            if (strength <= 0.0f) return;
            // The flicker swings between 0.5 and 1.0, and its speed rises from 2 to 8 radians per
            // second as strength goes from 0 to 1.
            float flicker = 0.75f + 0.25f * Mathf.Sin(time * (2.0f + strength * 6.0f));
            float band = area.width * 0.05f;
            for (int i = 0; i < 4; i++)
            {
                // The band alphas are 0.55, 0.42, 0.29 and 0.16 times strength, so the glow is
                // strongest at the edge.
                float alpha = (0.55f - i * 0.13f) * strength * flicker;
                // Each ring is inset by 0.8 of a band, so neighbouring rings overlap by 0.2 of a
                // band and show no gaps.
                float inset = band * i * 0.8f;
                var red = new Color(1.0f, 0.1f, 0.08f, alpha);
                Fill(new Rect(inset, inset, area.width - inset * 2.0f, band), red);
                Fill(new Rect(inset, area.height - inset - band,
                    area.width - inset * 2.0f, band), red);
                // Side strips start below the top strip and stop above the bottom one, so corners
                // are not filled twice.
                Fill(new Rect(inset, inset + band, band, area.height - (inset + band) * 2.0f), red);
                Fill(new Rect(area.width - inset - band, inset + band,
                    band, area.height - (inset + band) * 2.0f), red);
            }
        }

        static void DrawLostSignal(Rect area, float age)
        {
            Fill(area, DeadScreen);
            // A scale of zero or less means the collapse has finished, and only the caption is
            // shown.
            PilotPortraitLogic.SignalCollapse(age, out Vector2 extent, out float scale);
            if (scale <= 0.0f) { DrawNoSignal(area); return; }

            // A 2 px floor keeps the shrinking face visible as a pinpoint instead of vanishing
            // early.
            float width = Mathf.Max(2.0f, area.width * extent.x);
            float height = Mathf.Max(2.0f, area.height * extent.y);
            var face = new Rect((area.width - width) * 0.5f, (area.height - height) * 0.5f,
                width, height);
            if (extent.x < 1.0f || extent.y < 1.0f)
            {
                // While the image is still collapsing, a pale blue halo surrounds it.
                float strip = area.width * 0.04f;
                Fill(new Rect(face.x - strip, face.y - strip, face.width + strip * 2.0f, face.height + strip * 2.0f),
                    new Color(0.7f, 0.85f, 1.0f, 0.35f * scale));
            }
            Fill(face, new Color(1.0f, 1.0f, 1.0f, scale));
        }

        static void DrawNoSignal(Rect area)
        {
            // The style is built lazily because GUI.skin is only usable inside an OnGUI pass.
            if (captionStyle == null)
                captionStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                };
            // The font size tracks the card size with an 8 pt floor, e.g. a 200 px card gets 17
            // pt.
            captionStyle.fontSize = Mathf.Max(8, Mathf.RoundToInt(area.width * 0.085f));
            // Flicker in and out; never constant.
            float flicker = 0.35f + 0.3f * Mathf.Sin(Time.unscaledTime * 3.0f);
            captionStyle.normal.textColor = new Color(0.75f, 0.2f, 0.18f, flicker);
            GUI.Label(area, SignalLostCaption, captionStyle);
        }

        /// <summary>Colored frame bands, strobe bars or scan line, and two corner lamps,
        ///     all in the FX's light color.</summary>
        static void DrawLights(Rect area, PortraitFx fx, Color light, float pulse, float time)
        {
            // Perimeter band in the light color, pulsing with the FX; dimmer for green,
            // brighter for anything past yellow.
            float bandLevel = fx == PortraitFx.GreenLights ? 0.55f
                            : fx == PortraitFx.YellowLights ? 0.75f : 1.0f;
            // The tint over the whole face follows the same pulse and per-color level as the
            // perimeter bands.
            Fill(area, new Color(light.r, light.g, light.b, 0.3f * pulse * bandLevel));
            float band = area.width * 0.045f;
            for (int i = 0; i < 3; i++)
            {
                // The ring alphas are 0.5, 0.35 and 0.2 before the pulse and level are applied.
                float alpha = (0.5f - i * 0.15f) * pulse * bandLevel;
                float inset = band * i;
                var c = new Color(light.r, light.g, light.b, alpha);
                Fill(new Rect(inset, inset, area.width - inset * 2.0f, band), c);
                Fill(new Rect(inset, area.height - inset - band, area.width - inset * 2.0f, band), c);
                Fill(new Rect(inset, inset + band, band, area.height - (inset + band) * 2.0f), c);
                Fill(new Rect(area.width - inset - band, inset + band,
                    band, area.height - (inset + band) * 2.0f), c);
            }

            if (fx == PortraitFx.GreenLights)
            {
                // A slow scan line sweeping down the frame.
                float scan = Mathf.Repeat(time * 0.35f, 1.0f) * area.height;
                Fill(new Rect(0.0f, scan, area.width, Mathf.Max(2.0f, area.height * 0.02f)),
                    new Color(light.r, light.g, light.b, 0.35f));
            }
            else
            {
                // Strobe bars along the top.
                float barWidth = area.width / 8.0f;
                float rate = fx == PortraitFx.YellowLights ? 6.0f : 12.0f;
                // The phase steps through 0..7. Yellow runs a single lit bar along the top at 6
                // steps per second; other FX alternate even and odd bars at 12 per second.
                int phase = Mathf.FloorToInt(time * rate) % 8;
                for (int i = 0; i < 8; i++)
                {
                    bool lit = fx == PortraitFx.YellowLights ? i == phase : ((i + phase) % 2 == 0);
                    // A 1 px gap on each side keeps neighbouring bars apart.
                    if (lit) Fill(new Rect(i * barWidth + 1.0f, 0.0f, barWidth - 2.0f, area.height * 0.05f),
                        new Color(light.r, light.g, light.b, 0.9f));
                }
            }

            // Two lamps at the bottom corners, pulsing in alternation.
            float lamp = area.width * 0.09f, pad = area.width * 0.05f;
            DrawLamp(new Rect(pad, area.height - pad - lamp, lamp, lamp), light, pulse);
            // The right lamp uses the inverted pulse, so the two lamps alternate.
            DrawLamp(new Rect(area.width - pad - lamp, area.height - pad - lamp, lamp, lamp), light, 1.0f - pulse);
        }

        static void DrawLamp(Rect lamp, Color light, float level)
        {
            // The halo extends half a lamp on every side, making it twice the lamp's size.
            float grow = lamp.width * 0.5f;
            Fill(new Rect(lamp.x - grow, lamp.y - grow, lamp.width + grow * 2.0f, lamp.height + grow * 2.0f),
                new Color(light.r, light.g, light.b, 0.35f * level));
            Fill(lamp, new Color(light.r, light.g, light.b, 0.3f + 0.7f * level));
            float hot = lamp.width * 0.4f;
            Fill(new Rect(lamp.x + (lamp.width - hot) * 0.5f, lamp.y + (lamp.height - hot) * 0.5f,
                hot, hot), new Color(1.0f, 1.0f, 1.0f, 0.8f * level));
        }

        static void DrawParticles(Rect area, PortraitParticle[] particles)
        {
            for (int i = 0; i < particles.Length; i++)
            {
                if (particles[i].life <= 0.0f) continue;
                // The floor on maxLife avoids a divide by zero. Particles with no life left are
                // skipped.
                float t = Mathf.Clamp01(particles[i].life / Mathf.Max(particles[i].maxLife, 0.0001f));
                // A particle shrinks to half its size and fades out as its life runs down.
                float size = particles[i].size * area.width * (0.5f + 0.5f * t);
                Color c = particles[i].color; c.a = t;
                Fill(new Rect(particles[i].position.x * area.width - size * 0.5f,
                    particles[i].position.y * area.height - size * 0.5f, size, size), c);
            }
        }

        /// <summary>Three 6-point lightning arcs from the point buffer, each segment drawn
        ///     as a colored body with a bright white core.</summary>
        static void DrawArcs(Rect area, Vector2[] points)
        {
            float thickness = Mathf.Max(2.0f, area.width * 0.022f);
            for (int a = 0; a < PilotPortraitController.ArcCount; a++)
                for (int j = 1; j < PilotPortraitController.ArcPoints; j++)
                {
                    // The buffer must hold at least 18 points: three arcs of six points each, laid
                    // out one after another.
                    Vector2 p0 = points[a * PilotPortraitController.ArcPoints + j - 1], p1 = points[a * PilotPortraitController.ArcPoints + j];
                    Vector2 from = new Vector2(p0.x * area.width, p0.y * area.height);
                    Vector2 to = new Vector2(p1.x * area.width, p1.y * area.height);
                    DrawLine(from, to, thickness, ArcColor);
                    DrawLine(from, to, thickness * 0.45f, Color.white);
                }
        }

        static void DrawLine(Vector2 from, Vector2 to, float thickness, Color color)
        {
            Vector2 delta = to - from;
            // Stamps are spaced 0.6 of the thickness apart so the squares overlap into a solid
            // line. The inclusive loop draws both endpoints even for a zero-length segment.
            int steps = Mathf.Max(1, Mathf.CeilToInt(delta.magnitude / (thickness * 0.6f)));
            for (int i = 0; i <= steps; i++)
            {
                Vector2 p = from + delta * (i / (float)steps);
                Fill(new Rect(p.x - thickness * 0.5f, p.y - thickness * 0.5f, thickness, thickness), color);
            }
        }

        static void Fill(Rect rect, Color color)
        {
            // GUI.color is restored afterwards, so later draws are not left tinted.
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }
    }
}
