using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace SpaceVox.Play
{
    /// <summary>
    /// The start: builds the game's scene, then runs the loop paced to the clock, reading
    /// keyboard and mouse commands from standard input. Exits with the code the game quits with.
    /// </summary>
    public static class Program
    {
        const float FrameSeconds = 1f / 60f;

        public static int Main(string[] args)
        {
            var commands = new ConcurrentQueue<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) commands.Enqueue(line);
            }) { IsBackground = true };
            reader.Start();

            GameScene.Build();
            var host = new Host();
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (!Engine.HasQuit)
            {
                if (host.Waiting <= 0f && commands.TryDequeue(out string command))
                {
                    string output = host.Apply(command);
                    if (output != null) Console.Out.Write(output);
                    Console.Out.Flush();
                }
                double now = clock.Elapsed.TotalSeconds;
                host.Frame((float)Math.Min(now - last, 0.1));
                last = now;
                double spare = FrameSeconds - (clock.Elapsed.TotalSeconds - now);
                if (spare > 0) Thread.Sleep(TimeSpan.FromSeconds(spare));
            }
            Console.Out.Flush();
            return Engine.ExitCode;
        }
    }
}
