using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BoomboxController.Core;

namespace BoomboxController.Save;

/// <summary>The local player's volume and volume keys, kept across sessions.</summary>
public class Cache
{
    public float Volume;
    public string UpButton;
    public string DownButton;
}

/// <summary>
/// Keeps the cache as `key=value` lines in a plain file in the plug-in's folder. Read errors are
/// left to the callers, who fall back to the defaults.
/// </summary>
public class SaveManager
{
    private static string FilePath => Path.Combine(ModPaths.PluginDir, "save.txt");

    public Cache LoadCache()
    {
        if (!File.Exists(FilePath)) return null;
        var values = new Dictionary<string, string>();
        foreach (string line in File.ReadAllLines(FilePath))
        {
            // Split at the first '=' only, so a key name may itself contain one.
            int split = line.IndexOf('=');
            if (split > 0) values[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
        }

        values.TryGetValue("up", out string up);
        values.TryGetValue("down", out string down);
        return new Cache
        {
            Volume = float.Parse(values["volume"], CultureInfo.InvariantCulture),
            UpButton = up,
            DownButton = down
        };
    }

    public void SaveCache(float volume, string up, string down)
    {
        ModPaths.EnsureDirectory(ModPaths.PluginDir);
        // Invariant culture, so a comma locale does not write "0,5" that reads back wrongly.
        File.WriteAllText(FilePath, "volume=" + volume.ToString(CultureInfo.InvariantCulture) + "\nup=" + up +
            "\ndown=" + down + "\n");
    }
}
