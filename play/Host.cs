using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SpaceVox.Play
{
    /// <summary>
    /// The keyboard, the mouse and the screen as text: the commands the start program reads from
    /// standard input, one a line, each applied before the next frame.
    /// </summary>
    public class Host
    {
        readonly List<string> releaseAfterFrame = new List<string>();
        string clicked;

        /// <summary>Seconds the command reader is still waiting out.</summary>
        public float Waiting { get; private set; }

        /// <summary>Carries out one command line; what it prints is returned.</summary>
        public string Apply(string line)
        {
            string[] words = line.Trim().Split(' ', 2);
            string argument = words.Length > 1 ? words[1].Trim() : string.Empty;
            switch (words[0])
            {
                case "press":
                    Device(argument).Press(argument);
                    releaseAfterFrame.Add(argument);
                    return null;
                case "hold":
                    Device(argument).Press(argument);
                    return null;
                case "release":
                    Device(argument).Release(argument);
                    return null;
                case "type":
                    Keyboard.current.Type(argument);
                    return null;
                case "click":
                    string[] xy = argument.Split(' ');
                    float x = float.Parse(xy[0], CultureInfo.InvariantCulture);
                    float y = float.Parse(xy[1], CultureInfo.InvariantCulture);
                    // GUI coordinates run from the top; the mouse counts from the bottom.
                    Mouse.current.MoveTo(new Vector2(x, Screen.height - y));
                    clicked = xy.Length > 2 && xy[2] == "right" ? "rightButton" : "leftButton";
                    Mouse.current.Press(clicked);
                    return null;
                case "wait":
                    Waiting = float.Parse(argument, CultureInfo.InvariantCulture);
                    return null;
                case "screen":
                    return ScreenText();
                case "quit":
                    Application.Quit(0);
                    return null;
                case "":
                    return null;
                default:
                    return "unknown command: " + line + System.Environment.NewLine;
            }
        }

        /// <summary>One frame of the game, then what was pressed for one frame comes up again.</summary>
        public void Frame(float deltaTime)
        {
            Engine.Frame(deltaTime);
            Waiting = Mathf.Max(0f, Waiting - deltaTime);
            foreach (string key in releaseAfterFrame) Device(key).Release(key);
            releaseAfterFrame.Clear();
            if (clicked != null) Mouse.current.Release(clicked);
            clicked = null;
        }

        /// <summary>The mouse buttons go by their Input System names too.</summary>
        static InputDevice Device(string control)
            => control.EndsWith("Button") ? Mouse.current : Keyboard.current;

        /// <summary>
        /// The labels the last frame drew, top to bottom, each with its centre for a click. A
        /// label drawn again a hair away (a drop shadow) shows once.
        /// </summary>
        public static string ScreenText()
        {
            float near = Screen.height * 0.01f;
            var shown = new List<DrawnLabel>();
            foreach (DrawnLabel label in GUI.LastFrame.OrderBy(l => l.rect.y).ThenBy(l => l.rect.x))
            {
                if (label.text.Trim().Length == 0) continue;
                if (shown.Any(s => s.text == label.text && Mathf.Abs(s.rect.x - label.rect.x) <= near
                    && Mathf.Abs(s.rect.y - label.rect.y) <= near)) continue;
                shown.Add(label);
            }
            var text = new StringBuilder();
            foreach (DrawnLabel label in shown)
            {
                string flat = label.text.Replace('\n', ' ');
                text.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}  @{1:F0},{2:F0}",
                    flat, label.rect.center.x, label.rect.center.y));
            }
            return text.ToString();
        }
    }
}
