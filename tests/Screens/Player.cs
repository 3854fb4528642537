using System;
using System.IO;
using System.Linq;
using System.Globalization;
using SpaceVox.Core;
using SpaceVox.Play;
using UnityEngine;

namespace SpaceVox.Tests.Screens
{
    /// <summary>A player at the start program: the scene play builds, driven by play's own commands.</summary>
    class Player
    {
        public const float Frame = 1f / 60f;
        readonly Host host = new Host();

        public ShipChooser Chooser { get; private set; }
        public MatchManager Match => MatchManager.Instance;

        /// <summary>The game as it starts, with its own data and services folders.</summary>
        public static Player Start(string services = null)
        {
            string root = Path.Combine(Path.GetTempPath(), "spacevox-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable(Application.DataPathVariable, Path.Combine(root, "data"));
            Environment.SetEnvironmentVariable("SPACEVOX_SERVICES", services ?? Path.Combine(root, "services"));
            var player = new Player { Chooser = GameScene.Build() };
            UnityEngine.Random.InitState(9);
            player.Wait(0.1f);
            return player;
        }

        /// <summary>From the title through the lobby's NORMAL and the shipyard into a duel of two human pilots, no saucer.</summary>
        public static Player InDuel(SpaceVox.VoxelSystem.ShipArmament? first = null)
        {
            Player player = Start();
            player.Press("escape");
            player.Click("NORMAL");
            player.Click("HUMAN", 1);
            if (first.HasValue) player.Chooser.SetArmament(0, first.Value);
            player.Click("LAUNCH DUEL");
            player.Match.UfoEnabled = false;
            player.Wait(0.1f);
            return player;
        }

        /// <summary>One command, then the frame it applies to.</summary>
        public string Do(string command)
        {
            string output = host.Apply(command);
            host.Frame(Frame);
            return output;
        }

        public void Wait(float seconds)
        {
            for (float t = 0f; t < seconds && !Engine.HasQuit; t += Frame) host.Frame(Frame);
        }

        public string Screen => Host.ScreenText();

        public bool Shows(string text) => GUI.LastFrame.Any(l => l.text.Contains(text));

        public string[] Labels() => GUI.LastFrame.Select(l => l.text).ToArray();

        /// <summary>Clicks the centre of the nth label that reads exactly so.</summary>
        public void Click(string label, int nth = 0)
        {
            // A screen that has just changed swallows presses for a frame or two.
            Wait(Frame * 2);
            DrawnLabel[] found = GUI.LastFrame.Where(l => l.text == label).OrderBy(l => l.rect.y).ThenBy(l => l.rect.x).ToArray();
            if (found.Length <= nth) throw new InvalidOperationException($"no '{label}' on screen:\n{Screen}");
            ClickAt(found[nth].rect.center);
        }

        public void ClickAt(Vector2 gui, bool right = false)
        {
            Do(string.Format(CultureInfo.InvariantCulture, "click {0} {1}{2}", gui.x, gui.y, right ? " right" : string.Empty));
            Wait(Frame);
        }

        public void Press(string key)
        {
            Do("press " + key);
            Wait(Frame);
        }

        public void Type(string text) => Do("type " + text);
    }
}
