// Stand-in for UnityEngine.PlayerPrefs, written for this project: the preferences are a JSON
// file in Application.persistentDataPath, read on first use and written by Save.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        static string loadedFrom;

        static string File => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, string> Values
        {
            get
            {
                // A moved data folder is a different player's preferences.
                if (values == null || loadedFrom != File)
                {
                    loadedFrom = File;
                    try { values = JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(loadedFrom)); }
                    catch (IOException) { values = null; }
                    catch (JsonException) { values = null; }
                    values ??= new Dictionary<string, string>();
                }
                return values;
            }
        }

        public static string GetString(string key, string defaultValue = "")
            => Values.TryGetValue(key, out string value) ? value : defaultValue;

        public static void SetString(string key, string value) => Values[key] = value;

        public static void Save() => System.IO.File.WriteAllText(File, JsonSerializer.Serialize(Values));
    }
}
