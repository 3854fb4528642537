using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SpaceVox.VoxelSystem;
using UnityEngine;

namespace SpaceVox.Core
{
    /// <summary>
    /// Where saved ship designs live and how their file names are built.
    /// </summary>
    public static class ShipLibrary
    {
        public const string FolderName = "Ships";

        public static string DefaultFolder =>
            Path.Combine(Application.persistentDataPath, FolderName);

        /// <param name="shipName">Only letters, digits, dashes and underscores
        /// are kept, spaces become underscores, and the result is capped at 40
        /// characters, so a design file can be opened on any platform.</param>
        public static string FileNameFor(string shipName)
        {
            StringBuilder safe = new StringBuilder();
            string name = (shipName ?? string.Empty).Trim();
            // The cap counts kept characters, not input characters, so a long name full of dropped
            // symbols can still fill all 40.
            for (int i = 0; i < name.Length && safe.Length < 40; i++)
            {
                char c = name[i];
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
                {
                    safe.Append(c);
                }
                else if (c == ' ')
                {
                    safe.Append('_');
                }
            }
            // A name with nothing usable, such as null, blank or all symbols, maps to
            // "Unnamed.json", so such designs share one file.
            if (safe.Length == 0) safe.Append("Unnamed");
            return safe + Extension;
        }

        public static string PathFor(string shipName, string folder = null) =>
            Path.Combine(folder ?? DefaultFolder, FileNameFor(shipName));

        /// <summary>Write the blueprint as JSON. Returns the path.</summary>
        public static string Save(ShipBlueprint blueprint, string folder = null)
        {
            // Two names that clean to the same text, such as "My Ship" and "My_Ship", land on the
            // same path and the later save replaces the earlier.
            string path = PathFor(blueprint.Name, folder);
            // CreateDirectory does nothing when the folder already exists, so the first save into
            // a fresh folder needs no separate setup.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, BlueprintJson.ToJson(blueprint));
            return path;
        }

        /// <summary>Treats a missing or unreadable file as a failed load
        /// instead of throwing.</summary>
        public static bool TryLoad(string path, out ShipBlueprint blueprint)
        {
            blueprint = null;
            try
            {
                // Exists is checked first so a missing file returns false without throwing; a file
                // removed between the check and the read is caught below as an IOException.
                return File.Exists(path) && BlueprintJson.TryFromJson(File.ReadAllText(path), out blueprint);
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>Every design file in the folder, sorted by path ignoring case.</summary>
        public static List<string> List(string folder = null)
        {
            List<string> files = new List<string>();
            folder = folder ?? DefaultFolder;
            if (!Directory.Exists(folder)) return files;

            // Any .json file in the folder is listed, including ones not written by Save; TryLoad
            // is what separates real designs from the rest.
            files.AddRange(Directory.GetFiles(folder, "*.json"));
            // Ordinal ignore-case keeps the order the same on every platform and culture.
            files.Sort(StringComparer.OrdinalIgnoreCase);
            return files;
        }

        public const string Extension = ".json";
    }
}
