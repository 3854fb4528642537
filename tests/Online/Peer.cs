using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SpaceVox.Tests.Screens;
using UnityEngine;

namespace SpaceVox.Tests.Online
{
    /// <summary>A second copy of the game, started as the start program, fed commands on its standard input.</summary>
    sealed class Peer : IDisposable
    {
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        Peer(string services, params string[] arguments)
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "SpaceVox.Play.dll");
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(dll);
            foreach (string argument in arguments) start.ArgumentList.Add(argument);
            start.Environment["SPACEVOX_SERVICES"] = services;
            start.Environment[Application.DataPathVariable] = Path.Combine(Path.GetTempPath(), "spacevox-peer-" + Guid.NewGuid().ToString("N"));
            process = Process.Start(start);
            process.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
            process.ErrorDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>The peer, sharing the services folder the local game uses.</summary>
        public static Peer Start(params string[] arguments)
            => new Peer(Environment.GetEnvironmentVariable("SPACEVOX_SERVICES"), arguments);

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public int ExitCode => process.ExitCode;

        /// <summary>Waits for the peer to end by itself, then for the last of its output.</summary>
        public bool WaitForExit(int milliseconds)
        {
            if (!process.WaitForExit(milliseconds)) return false;
            process.WaitForExit();
            return true;
        }

        public void Send(string command)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
        }

        /// <summary>Keeps the local game running in step with the clock until the peer's output holds the text.</summary>
        public bool WaitForOutput(Player local, string text, float seconds)
            => Online.Until(local, () => Output.Contains(text), seconds);

        /// <summary>Asks the peer for its screen until a label holding the text is on it; its centre, or null.</summary>
        public Vector2? WaitForLabel(Player local, string text, float seconds, bool exact = false)
        {
            Vector2? found = null;
            float next = 0f;
            Online.Until(local, () =>
            {
                if (Time.unscaledTime >= next)
                {
                    next = Time.unscaledTime + 0.5f;
                    lock (output) output.Clear();
                    Send("screen");
                }
                found = Find(text, exact);
                return found.HasValue;
            }, seconds);
            return found;
        }

        Vector2? Find(string text, bool exact)
        {
            foreach (string line in Output.Split('\n'))
            {
                int at = line.LastIndexOf("  @", StringComparison.Ordinal);
                string label = at < 0 ? null : line.Substring(0, at);
                if (label == null || (exact ? label != text : !label.Contains(text))) continue;
                string[] xy = line.Substring(at + 3).Trim().Split(',');
                return new Vector2(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
            }
            return null;
        }

        /// <summary>Clicks the peer's label holding the text, once it is on its screen.</summary>
        public void Click(Player local, string text)
        {
            Vector2 at = WaitForLabel(local, text, 15f, true) ?? throw new InvalidOperationException($"the peer never showed '{text}':\n{Output}");
            Send(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", at.x, at.y));
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                try { Send("quit"); } catch (IOException) { }
                if (!process.WaitForExit(5000)) process.Kill(true);
            }
            process.Dispose();
        }
    }

    static class Online
    {
        /// <summary>Local frames at the wall clock's pace, so both copies keep the same time.</summary>
        public static bool Until(Player local, Func<bool> condition, float seconds)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                if (condition()) return true;
                local.Wait(Player.Frame);
                System.Threading.Thread.Sleep(15);
            }
            return condition();
        }
    }
}
