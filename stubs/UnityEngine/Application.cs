// Stand-in for UnityEngine.Application, written for this project.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>The game's version, a project setting shipped beside it (ProjectSettings/Version.txt).</summary>
        public static string version
        {
            get
            {
                string path = Path.Combine(AppContext.BaseDirectory, "ProjectSettings", "Version.txt");
                return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
            }
        }

        /// <summary>Ends the loop after this frame; the process exits with the code.</summary>
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) => Engine.RequestQuit(exitCode);

        /// <summary>Environment variable that moves the data folder, so tests and copies of the game keep apart.</summary>
        public const string DataPathVariable = "SPACEVOX_DATA";

        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(DataPathVariable);
                if (string.IsNullOrEmpty(path))
                {
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                        Environment.SpecialFolderOption.Create), "SpaceVox");
                }
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }
}
