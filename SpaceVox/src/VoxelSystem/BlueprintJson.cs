using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    /// <summary>
    /// Stores ship blueprints as simple readable JSON.
    /// </summary>
    public static class BlueprintJson
    {
        /// <summary>
        /// Written into every saved document; loading does not check it, so old and new files go
        /// through the same path.
        /// </summary>
        public const int Version = 1;

        [Serializable]
        private class Document
        {
            public string name;
            public int version = Version;
            public List<Cell> cells = new List<Cell>();
        }

        [Serializable]
        private struct Cell
        {
            public int x;
            public int y;
            public string type;
        }

        public static string ToJson(ShipBlueprint blueprint)
        {
            var document = new Document { name = blueprint.Name };
            foreach (var kvp in blueprint.Cells)
            {
                document.cells.Add(new Cell
                {
                    x = kvp.Key.x,
                    y = kvp.Key.y,
                    type = kvp.Value.ToString(),
                });
            }

            // Keep ordering stable for source control and save-file diffs.
            document.cells.Sort((a, b) => a.y == b.y ? a.x.CompareTo(b.x) : b.y.CompareTo(a.y));
            return JsonUtility.ToJson(document, true);
        }

        public static bool TryFromJson(string json, out ShipBlueprint blueprint)
        {
            blueprint = null;
            // Null, empty or whitespace-only input fails without touching the JSON parser.
            if (string.IsNullOrWhiteSpace(json)) return false;

            Document document;
            try { document = JsonUtility.FromJson<Document>(json); }
            catch (ArgumentException) { return false; }
            // A document with no cells array is rejected, but an empty array loads as an empty
            // blueprint.
            if (document == null || document.cells == null) return false;

            blueprint = new ShipBlueprint(string.IsNullOrEmpty(document.name) ? "Unnamed" : document.name);
            for (int i = 0; i < document.cells.Count; i++)
            {
                var cell = document.cells[i];

                // Old saves can still be loaded after "Basic Hull" became the
                // plain "Hull" voxel. Treat it as a known old name, not as an
                // unknown type that the JSON loader simply ignores.
                if (VoxelTypeDefaults.IsLegacyHullName(cell.type))
                {
                    blueprint.Set(new Vector2Int(cell.x, cell.y), VoxelType.Shell);
                    continue;
                }

                // Unknown names are skipped rather than thrown. A blueprint is user
                // content and may come from a newer version of the game.
                if (!Enum.TryParse(cell.type, true, out VoxelType type)) continue;
                // TryParse accepts numeric strings such as "42", so this drops numbers that name
                // no enum member.
                if (!Enum.IsDefined(typeof(VoxelType), type)) continue;

                // Slave crew is never loaded from a saved blueprint.
                if (type == VoxelType.SlaveCrew) continue;

                // Duplicate coordinates go through Set one after another, so the last entry in the
                // file decides that cell.
                blueprint.Set(new Vector2Int(cell.x, cell.y), type);
            }
            return true;
        }
    }
}
