// Stand-in for Unity's immediate-mode GUI, written for this project. Drawing is a holder: nothing
// reaches a screen, but GUI.Label records the text and the rect it was given for the current
// frame, so the start program can print the screen as text. The screen size is a setting
// (SPACEVOX_SCREEN=WIDTHxHEIGHT, 1920x1080 by default).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width * 0.5f, y + height * 0.5f);
        public Vector2 position => new Vector2(x, y);
        public Vector2 size => new Vector2(width, height);

        public bool Contains(Vector2 point) => point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;

        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        MiddleLeft,
        MiddleCenter,
    }

    public enum FontStyle
    {
        Bold,
    }

    public enum ScaleMode
    {
        StretchToFill,
    }

    public enum EventType
    {
        Repaint,
    }

    /// <summary>The stand-in loop sends OnGUI once a frame, as the repaint pass.</summary>
    public class Event
    {
        public static Event current { get; } = new Event();

        /// <summary>
        /// Every caller sees Repaint, whereas Unity also sends Layout and input events through
        /// OnGUI, so code that branches on clicks or keys never runs here.
        /// </summary>
        public EventType type => EventType.Repaint;
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
            => new Font { name = fontnames.Length > 0 ? fontnames[0] : "Default" };
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect textureRect { get; set; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            font = other.font;
            fontStyle = other.fontStyle;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public Font font { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { fontSize = 12, wordWrap = true };
    }

    /// <summary>One label drawn this frame: where, what, in which colour.</summary>
    public struct DrawnLabel
    {
        public Rect rect;
        public string text;
        public Color color;
        public int depth;
    }

    public static class GUI
    {
        static readonly List<DrawnLabel> labels = new List<DrawnLabel>();
        static readonly Stack<Vector2> groups = new Stack<Vector2>();
        static Vector2 offset;

        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static int depth { get; set; }
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>The labels the last finished frame drew, in the order they were drawn.</summary>
        public static IReadOnlyList<DrawnLabel> LastFrame { get; private set; } = new List<DrawnLabel>();

        public static void Label(Rect position, string text) => Label(position, text, skin.label);

        public static void Label(Rect position, string text, GUIStyle style)
        {
            // The style argument is ignored, so its font size, alignment, wrapping and text colour
            // are not recorded, and the colour stored is only GUI.color times contentColor.
            labels.Add(new DrawnLabel
            {
                rect = new Rect(position.x + offset.x, position.y + offset.y, position.width, position.height),
                text = text ?? string.Empty,
                color = color * contentColor,
                depth = depth,
            });
        }

        /// <summary>
        /// Textures are neither drawn nor recorded, so only labels appear in LastFrame.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend = true) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend = true) { }

        public static void BeginGroup(Rect position)
        {
            groups.Push(offset);
            offset += position.position;
        }

        public static void EndGroup() => offset = groups.Count > 0 ? groups.Pop() : Vector2.zero;

        /// <summary>The loop opens each frame's GUI pass here.</summary>
        internal static void BeginFrame()
        {
            labels.Clear();
            groups.Clear();
            offset = Vector2.zero;
            color = contentColor = Color.white;
            depth = 0;
        }

        internal static void EndFrame() => LastFrame = labels.ToArray();
    }

    public static class Screen
    {
        static (int w, int h)? size;

        public static int width => Size().w;
        public static int height => Size().h;

        static (int w, int h) Size()
        {
            if (size == null)
            {
                size = (1920, 1080);
                string[] parts = Environment.GetEnvironmentVariable("SPACEVOX_SCREEN")?.Split('x');
                if (parts?.Length == 2 && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int h)) size = (w, h);
            }
            return size.Value;
        }
    }
}
