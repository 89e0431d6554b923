using System.IO;
using Xunit;

namespace BoomboxController.Tests;

/// <summary>The plug-in's start, the terminal, the boombox's start and keys.</summary>
public class PluginTests
{
    private static string PluginDir(string dir) => Path.Combine(dir, "BepInEx", "plugins", "BoomboxController");

    [Fact]
    public void PluginLoadsWritesItsConfigAndAppliesItsPatches()
    {
        string dir = GameProcess.NewGameDir(tools: false);
        // The config is deleted first, so finding it afterwards shows the plug-in wrote it.
        File.Delete(Path.Combine(dir, "BepInEx", "config", GameProcess.ConfigName));
        using var game = new GameProcess(dir);
        game.Expect("Boombox Controller 2.1.0 loaded");
        Assert.True(File.Exists(Path.Combine(dir, "BepInEx", "config", GameProcess.ConfigName)));
        // A language config is written alongside it.
        Assert.True(File.Exists(Path.Combine(dir, "BepInEx", "config", "WelriVio.BoomboxController.lang.cfg")));
        // The Start postfix (a per-method patch of BoomboxManager) gave the boombox its volume.
        Assert.Contains("volume 0.50", game.Status());
    }

    [Fact]
    public void TerminalAnswersBoxCommandsAndLeavesOthersToTheGame()
    {
        using var game = new GameProcess(GameProcess.NewGameDir(tools: false));
        game.Terminal("command box help", "command box pack <name>");
        // The mod answers box subcommands, even unknown ones; other words reach the game's own
        // parser.
        game.Terminal("command box nonsense", "Unknown command: 'nonsense'");
        game.Terminal("hello there", "The word \"hello\" was not understood");
        // Past the game's 25 characters: the whole word arrives.
        string word = new string('x', 60);
        game.Terminal("command box " + word, "Unknown command: '" + word + "'");
    }

    [Fact]
    public void BoomboxStartTakesConfigSavedVolumeAndKeys()
    {
        string dir = GameProcess.NewGameDir(false, ("Boombox.RequireBattery", "false"));
        // save.txt supplies a volume and the keys named for up and down, while the config turns
        // off the battery requirement.
        File.WriteAllText(Path.Combine(PluginDir(dir), "save.txt"), "volume=0.3\nup=Page Up\ndown=Page Down\n");
        using var game = new GameProcess(dir);
        string status = game.Status();
        Assert.Contains("volume 0.30", status);
        Assert.Contains("battery not needed", status);
        // The saved key works through the track player.
        game.Send("grab", "key Page Up", "wait 0.3");
        // One press of the saved up key raises 0.30 to 0.40.
        Assert.Contains("volume 0.40", game.Status());
    }

    [Theory]
    [InlineData("true", ": on, playing BoomboxSong")]
    [InlineData("false", ": off, playing nothing.*last sound BoomboxStop")]
    public void PocketKeepsVanillaMusicOnlyWhenSet(string keep, string expected)
    {
        using var game = new GameProcess(GameProcess.NewGameDir(false, ("Boombox.KeepPlayingInPocket", keep)));
        // Both cases start with the game's song on. Pocketing the box then keeps it playing or
        // stops it with the stop sound, depending on the setting.
        game.Send("button", "wait 0.3");
        Assert.Contains(": on, playing BoomboxSong", game.Status());
        game.Send("pocket", "wait 0.3");
        Assert.Matches(expected, game.Status());
    }

    [Fact]
    public void VolumeKeysChangeLookedAtBoomboxAndAreRestored()
    {
        string dir = GameProcess.NewGameDir(tools: false);
        using (var game = new GameProcess(dir))
        {
            // The held boombox's keys are checked with the saved keys above.
            game.Send("spawn", "wait 0.3", "look 2", "key Numpad +", "wait 0.3");
            // Only the looked-at box changes, from 0.50 to 0.60; box 1 stays at the default.
            Assert.Contains("volume 0.60", game.Status(2));
            Assert.Contains("volume 0.50", game.Status(1));
            Assert.Equal(0, game.Quit());
        }

        using var again = new GameProcess(dir);
        // After a restart, box 1 starts at 0.60, the volume saved from box 2.
        Assert.Contains("volume 0.60", again.Status());
    }

    [Fact]
    public void QuitEndsTheSessionCleanly()
    {
        string dir = GameProcess.NewGameDir(tools: false);
        Media.Tone(Path.Combine(PluginDir(dir), "music", "mine", "t1.ogg"), "T", 5);
        using var game = new GameProcess(dir);
        game.Terminal("command box pack mine", "dispatched");
        game.Expect("Track ready");
        game.Send("wait 2");
        Assert.Contains(": on, playing t1", game.Status());
        // A quit with exit code 0 and no multiplayer teardown line, since the game ran alone.
        Assert.Equal(0, game.Quit());
        Assert.DoesNotContain("ending the multiplayer session", game.Output);
    }
}
