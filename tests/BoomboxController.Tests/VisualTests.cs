/*
 * Starts the game with visual settings and, optionally, a back.jpg of a given size, then checks
 * the colours and picture each boombox reports. This includes a boombox spawned after startup.
 * Game builds the directory, Jpg renders a solid red picture with ffmpeg, and Spawn gathers both
 * boomboxes' status lines.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace BoomboxController.Tests;

/// <summary>The boombox's colours and side picture.</summary>
public class VisualTests
{
    const string Refused = "back.jpg must be wider than it is tall";
    /// <summary>
    /// The status of a boombox left with its own colours and no picture.
    /// </summary>
    const string Plain = "colours 1A1A1AFF,808080FF,CCCCCCFF,991A1AFF, picture none";

    static GameProcess Game(string size, string body = "#00FF00", string detail = "red", string visual = "true")
    {
        string dir = GameProcess.NewGameDir(false, ("Visual.Visuals", visual), ("Visual.BodyColor", body), ("Visual.DetailColor", detail));
        // A null size means no picture file is written.
        if (size != null)
        {
            Jpg(dir, size);
        }

        return new GameProcess(dir);
    }

    static void Jpg(string dir, string size)
    {
        string path = Path.Combine(dir, "BepInEx", "plugins", "BoomboxController", "back.jpg");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The lavfi colour source renders one frame of the requested width by height.
        using var p = Process.Start("ffmpeg", "-v error -y -f lavfi -i color=c=red:s=" + size + " -frames:v 1 \"" + path + "\"")!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    // Both boomboxes' status, after a second one is spawned.
    static string[] Spawn(GameProcess g)
    {
        g.Send("spawn", "wait 2");
        g.Expect("^spawned boombox 2");
        // Boombox 1's status is asked for, while boombox 2's line is taken from the output.
        return new[] { g.Status(1), g.Expect("^boombox 2:") };
    }

    [Fact]
    public void ColoursRecolourSlotsOfEachBoombox()
    {
        using var g = Game(null);
        // The green body and red detail land in the fourth and second colour slots on both
        // boomboxes.
        Assert.All(Spawn(g), s => Assert.Contains("colours 1A1A1AFF,FF0000FF,CCCCCCFF,00FF00FF, picture none", s));
    }

    [Fact]
    public void UnparsableColoursAndNarrowPictureLeaveBoomboxAsItWas()
    {
        using var g = Game("500x200", "nonsense", "#12");
        g.Expect(Refused);
        g.Send("wait 1");
        Assert.Contains(Plain, g.Status());
    }

    [Fact]
    public void PictureAppearsOnEachBoomboxLoadedOnce()
    {
        using var g = Game("800x300");
        g.Send("wait 2");
        Assert.Contains("picture 800x300", g.Status());
        // A reload would refuse this one.
        Jpg(g.GameDir, "300x200");
        // Boombox 2 lies turned a quarter; its picture sits on the same side, and no collider
        // of the picture's blocks the boombox.
        Assert.All(Spawn(g), s => Assert.Contains("picture 800x300 at (-0.18, 0.00, 0.00), collider off", s));
        Assert.DoesNotContain(Refused, g.Output);
    }

    [Fact]
    public void RefusedPictureIsNotTriedAgain()
    {
        // A square picture is refused; writing a valid one afterwards does not make it load.
        using var g = Game("600x600");
        g.Expect(Refused);
        Jpg(g.GameDir, "800x300");
        Assert.All(Spawn(g), s => Assert.Contains("picture none", s));
    }

    [Fact]
    public void VisualOffChangesNothing()
    {
        // With Visuals off, colours and picture are left as they were despite the settings.
        using var g = Game("800x300", visual: "false");
        g.Send("wait 1");
        Assert.All(Spawn(g), s => Assert.Contains(Plain, s));
    }
}
