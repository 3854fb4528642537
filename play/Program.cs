using UnityEngine;

namespace SpaceVox.Play
{
    /// <summary>The start: builds the scene and runs the loop, paced to the clock.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            GameScene.Build();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            double last = 0;
            while (!Engine.HasQuit)
            {
                double now = clock.Elapsed.TotalSeconds;
                Engine.Frame((float)(now - last));
                last = now;
                System.Threading.Thread.Sleep(16);
            }
            return Engine.ExitCode;
        }
    }
}
