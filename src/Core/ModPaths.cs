using System.IO;
using BepInEx;

namespace BoomboxController.Core;

/// <summary>
/// Every folder and file of the mod. Computed on each read, so they follow the loader's paths.
/// </summary>
public static class ModPaths
{
    public static string PluginDir => Path.Combine(Paths.PluginPath, "BoomboxController");

    public static string ToolsDir => Path.Combine(PluginDir, "bin");

    public static string CacheDir => Path.Combine(PluginDir, "cache");

    /// <summary>Each sub-folder is one pack of local tracks.</summary>
    public static string LocalMusicDir => Path.Combine(PluginDir, "music");

    public static string CookiesFilePath => Path.Combine(PluginDir, "cookies.txt");

    public static string YtDlpPath => Path.Combine(ToolsDir, "yt-dlp.exe");

    public static string FfmpegPath => Path.Combine(ToolsDir, "ffmpeg.exe");

    public static string FfprobePath => Path.Combine(ToolsDir, "ffprobe.exe");

    public static string DenoPath => Path.Combine(ToolsDir, "deno.exe");

    /// <summary>As in 1.x, back.jpg and the 1.x tools lie directly in the mod's own folder.</summary>
    public static string LegacyRootDir => PluginDir;

    public static string LegacyToolsDir => LegacyRootDir;

    public static void EnsureDirectory(string path)
    {
        // CreateDirectory does nothing when the folder is already there.
        Directory.CreateDirectory(path);
    }
}
