using System.IO;
using Xunit;

namespace BoomboxController.Tests;

/// <summary>The `command box` subcommands on the stand-in game's terminal.</summary>
public class CommandTests
{
    /// <summary>
    /// Matches a chat line from the mod with the text anywhere after the prefix. The text is a
    /// regex, so callers escape brackets, as in "http\\(s\\)".
    /// </summary>
    private static string Chat(string text) => @"^\[chat\] Boombox: .*" + text;

    // A loaded track starts a moment later, at the time the host set.
    private static void Playing(GameProcess g, string title, int box = 1)
    {
        // Rereads the status up to 100 times, 0.2 s of game time apart (about 20 s), then asserts,
        // so a miss reports the last status.
        string s = g.Status(box);
        for (int i = 0; i < 100 && !s.Contains("playing " + title); i++)
        {
            g.Send("wait 0.2");
            s = g.Status(box);
        }

        Assert.Contains("playing " + title, s);
    }

    [Fact]
    public void PlayGoesToHeldThenLookedAtThenNearestBox()
    {
        using var g = new GameProcess(GameProcess.NewGameDir());
        // Without an argument, play only shows its usage.
        g.Terminal("command box play", "Usage: command box play <");
        // A host outside the allowed domains and a non-http scheme are both refused in chat.
        g.Send("terminal command box play https://example.com/song");
        g.Expect(Chat("domain not allowed: example.com"));
        g.Send("terminal command box play ftp://youtube.com/song");
        g.Expect(Chat("only http\\(s\\) links"));

        // After the spawn and the move, box 2 is the nearest, so it takes the play when nothing is
        // held or looked at.
        g.Send("spawn", "wait 0.5", "move 0 2 0 0");
        g.Terminal("command box play https://www.youtube.com/watch?v=long01", "Loading");
        g.Expect("Boombox 2: new queue of 1 track");
        Playing(g, "Endless Drone", 2);

        // Looking at box 1 makes it the target. Text that is not a link becomes a search for its
        // single best result.
        g.Send("look 1", "wait 0.2", "terminal command box play sunny day");
        g.Expect("Resolved 1 track\\(s\\) from ytsearch1:sunny day");
        g.Expect("Boombox 1: new queue of 1 track");

        // Holding box 2 wins over still looking at box 1.
        g.Send("grab 2", "wait 0.2", "terminal command box play https://youtu.be/abc123");
        g.Expect("Boombox 2: new queue of 1 track");
    }

    [Fact]
    public void AddQueueSkipStop()
    {
        using var g = new GameProcess(GameProcess.NewGameDir());
        // Add on an empty queue starts a new queue; a second add appends to it.
        g.Terminal("command box queue", "The queue is empty");
        g.Send("terminal command box add https://youtu.be/long01");
        g.Expect("Boombox 1: new queue of 1 track");
        g.Expect(Chat("Added 1 track"));
        Playing(g, "Endless Drone");

        g.Send("terminal command box add https://www.youtube.com/watch?v=abc123");
        g.Expect("appended 1 track");
        g.Terminal("command box queue", "Queue \\(playing\\):");
        // The current track is marked with ">", and lengths show as m:ss, so 70 s reads 1:10.
        g.Expect(@"^\[terminal\] > 1\. Endless Drone \(1:10\)$");
        g.Expect(@"^\[terminal\]   2\. Sunny Day Song \(0:06\)$");

        // Skip moves the marker to the second track.
        g.Terminal("command box skip", "Skip");
        g.Terminal("command box queue", "Queue");
        g.Expect(@"^\[terminal\] > 2\. Sunny Day Song");

        // Stop empties the queue and turns the box off.
        g.Terminal("command box stop", "stopped");
        g.Terminal("command box queue", "The queue is empty");
        Assert.Contains(": off, playing nothing", g.Status());
    }

    [Fact]
    public void SearchPlaysBestResultOrSaysNothingFound()
    {
        using var g = new GameProcess(GameProcess.NewGameDir());
        // Search treats all of its text as a query, a link included, so no domain check refuses
        // it.
        g.Terminal("command box search https://example.com/night drive", "Searching");
        g.Expect("from ytsearch1:https://example.com/night drive");
        g.Expect("Boombox 1: new queue of 1 track");
        g.Expect("Track ready .*: Night Drive");
        // A query with no result is reported in chat.
        g.Send("terminal command box search zzzz");
        g.Expect(Chat("Nothing could be found"));
    }

    [Fact]
    public void VolumeIsSetAndSavedOrUsageShown()
    {
        using var g = new GameProcess(GameProcess.NewGameDir());
        // A value that doesn't parse as a number shows the usage.
        g.Send("terminal command box volume abc");
        g.Expect(Chat("Usage: command box volume"));
        g.Send("terminal command box volume 30");
        g.Expect(Chat("Volume set to 30%"));
        Assert.Contains("volume 0.30", g.Status());
        // Quit must exit with code 0. A new process on the same game folder then reads the saved
        // 30% back.
        Assert.Equal(0, g.Quit());
        using var again = new GameProcess(g.GameDir);
        Assert.Contains("volume 0.30", again.Status());
    }

    [Fact]
    public void PacksAreListedAndPlayedByName()
    {
        using var g = new GameProcess(GameProcess.NewGameDir());
        // Before any pack folder exists, both listing and playing report that there are no packs.
        g.Terminal("command box packs", "No music packs found");
        g.Send("terminal command box pack chill");
        g.Expect(Chat("No music packs"));

        string music = Path.Combine(g.GameDir, "BepInEx", "plugins", "BoomboxController", "music");
        Directory.CreateDirectory(Path.Combine(music, "Chill"));
        Directory.CreateDirectory(Path.Combine(music, "Rock"));
        File.Copy(Path.Combine(Media.Dir, "mix", "n1.ogg"), Path.Combine(music, "Chill", "a.ogg"));
        File.Copy(Path.Combine(Media.Dir, "mix", "n2.ogg"), Path.Combine(music, "Chill", "b.ogg"));
        File.Copy(Path.Combine(Media.Dir, "abc123.ogg"), Path.Combine(music, "Rock", "c.ogg"));
        g.Terminal("command box packs", "Music packs:");
        // Each subfolder is a pack, counted by the files in it.
        g.Expect(@"^\[terminal\] - Chill \(2 tracks\)");
        g.Expect(@"^\[terminal\] - Rock \(1 tracks\)");

        g.Send("terminal command box pack jazz");
        // An unknown name lists the packs that exist. Names match regardless of case, so CHILL
        // plays Chill.
        g.Expect(Chat("No pack named 'jazz'. Packs: Chill, Rock"));
        g.Send("terminal command box pack CHILL");
        g.Expect("Boombox 1: new queue of 2 track");
        Playing(g, "a at");
    }
}
