using System.IO;
using Xunit;

namespace BoomboxController.Tests;

/// <summary>Issue 2: the plug-in's start, the terminal, the boombox's start and keys.</summary>
public class PluginTests
{
    [Fact]
    public void PluginLoadsWritesItsConfigAndAppliesItsPatches()
    {
        string dir = GameProcess.NewGameDir(tools: false);
        File.Delete(Path.Combine(dir, "BepInEx", "config", GameProcess.ConfigName));
        using var game = new GameProcess(dir);
        game.Expect("Boombox Controller 2.1.0 loaded");

        string config = File.ReadAllText(Path.Combine(dir, "BepInEx", "config", GameProcess.ConfigName));
        Assert.Contains("MaxCacheSizeMB = 1024", config);
        Assert.Contains("AllowedDomains = youtube.com,youtu.be,soundcloud.com", config);
        Assert.Contains("MaxPlaylistItems = 25", config);
        Assert.True(File.Exists(Path.Combine(dir, "BepInEx", "config", "WelriVio.BoomboxController.lang.cfg")));
        // The Start postfix (a per-method patch of BoomboxManager) gave the boombox its volume.
        Assert.Contains("volume 0.50", game.Status());
    }
}
