using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BoomboxController.Audio;
using BoomboxController.Core;
using UnityEngine;
using Xunit;
using Xunit.Sdk;

namespace BoomboxController.Tests;

/// <summary>Tracks, clips, local music and the track player's jobs.</summary>
public class AudioTests
{
    /// <summary>
    /// Returns the first status line that matches re, letting the game run 0.3 s between reads. The
    /// 90 s deadline is wall-clock time, and on expiry the failure message carries the last status
    /// seen.
    /// </summary>
    static string Poll(GameProcess g, string re)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(90);
        while (true)
        {
            string l = g.Status();
            if (Regex.IsMatch(l, re)) return l;
            if (DateTime.UtcNow > end) throw new XunitException("no status like " + re + ": " + l);
            g.Send("wait 0.3");
        }
    }

    /// <summary>
    /// Reads the seconds after " at " as an invariant-culture number, so "playing a at 2.50s" gives
    /// 2.5 on any locale. A status without a position fails in double.Parse on the empty group.
    /// </summary>
    static double At(string status) =>
        double.Parse(Regex.Match(status, @" at ([\d.]+)s").Groups[1].Value, CultureInfo.InvariantCulture);

    /// <summary>
    /// Copies a file into the named pack folder of the plug-in's music directory, creating the
    /// folder first. File.Copy does not overwrite, so each name can be put only once per game
    /// folder.
    /// </summary>
    static void Put(string game, string pack, string name, string from)
    {
        string dir = Path.Combine(game, "BepInEx", "plugins", "BoomboxController", "music", pack);
        Directory.CreateDirectory(dir);
        File.Copy(from, Path.Combine(dir, name));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void QueuePlaysOnAndEndsPerLoop(bool loop)
    {
        // LoopQueue is set from the theory's argument, so one run covers each end-of-queue rule.
        using var g = new GameProcess(GameProcess.NewGameDir(true, ("Boombox.LoopQueue", loop.ToString())));
        g.Terminal("command box play https://www.youtube.com/playlist?list=mix", "Loading");
        // The three titles must show in this order, each one found while it is the current track.
        foreach (string t in new[] { "Night Drive", "Morning Run", "Evening Walk" }) Poll(g, "on, playing " + t);
        if (loop)
        {
            // With looping on, the first track comes back after the third.
            Poll(g, "on, playing Night Drive");
            return;
        }

        // Without looping, the box turns off after the last track. The button then starts the
        // queue again from its first track, within 1.5 s of position 0.
        Poll(g, "off, playing nothing");
        g.Send("button");
        Assert.InRange(At(Poll(g, "on, playing Night Drive")), 0, 1.5);
    }

    [Fact]
    public void ButtonPausesResumesPulsesAndBatteryPitchesDown()
    {
        using var g = new GameProcess(GameProcess.NewGameDir());
        g.Terminal("command box play https://www.youtube.com/watch?v=long01", "Loading");
        // Waits until the track has played 2 to 9 s and the box scale is pulsing above 1.00.
        Poll(g, @"on, playing Endless Drone at [2-9].*scale \(1\.0[1-5]");
        // The status is queued before the button, so the recorded position is the one just before
        // the pause.
        g.Send("status", "button", "wait 1.5");
        double at = At(g.Expect("^boombox 1:"));
        // While paused, the box reports off and its scale rests at 1.00.
        Poll(g, @"off, playing nothing.*scale \(1\.00, 1\.00, 1\.00\)");
        g.Send("button", "status");
        // Resuming picks up where the pause left off. The 1.5 s spent paused is not counted, so
        // the position stays within -0.1 to +0.2 s of the recorded one.
        Assert.InRange(At(g.Expect("^boombox 1:")), at - 0.1, at + 0.2);
        // After the drain, the track keeps playing with its pitch below 1. Then the box goes off
        // and the pitch returns to 1.00.
        g.Send("drain", "wait 0.4");
        Poll(g, @"off, playing Endless Drone.*pitch 0\.");
        Poll(g, "off, playing nothing.*pitch 1.00");
    }

    [Fact]
    public void UnloadableTrackTellsAndFallsBack()
    {
        string dir = GameProcess.NewGameDir();
        string junk = Path.Combine(dir, "junk");
        // Plain text under an .ogg name, so the conversion step fails on it.
        File.WriteAllText(junk, "not audio");
        Put(dir, "bad", "junk.ogg", junk);
        using var g = new GameProcess(dir);
        g.Terminal("command box pack bad", "dispatched");
        // ffmpeg's reason comes after the long path, and reaches the chat all the same.
        g.Expect(@"\[chat\] Boombox: Could not play junk: ffmpeg conversion failed: .*junk\.ogg: \w");
        // After the failure, the box falls back to the game's own song.
        Poll(g, "on, playing BoomboxSong");
    }

    [Fact]
    public void OneFilePackEndsAgainAfterTheButton()
    {
        string dir = GameProcess.NewGameDir();
        // A pack of a single file that plays to its end.
        Put(dir, "one", "a.ogg", Path.Combine(Media.Dir, "mix", "n1.ogg"));
        using var g = new GameProcess(dir);
        g.Terminal("command box pack one", "dispatched");
        Poll(g, "on, playing a at");
        Poll(g, "off, playing nothing");
        // The button restarts the one-file pack, and it ends again rather than staying on.
        g.Send("button");
        Poll(g, "on, playing a at");
        Poll(g, "off, playing nothing");
    }

    [Fact]
    public void LocalTracksGoByHash()
    {
        // Two game folders: the host's pack holds both files, while the client holds only the long
        // one, under another pack and file name.
        string h = GameProcess.NewGameDir(), c = GameProcess.NewGameDir();
        Put(h, "p", "a.ogg", Path.Combine(Media.Dir, "mix", "n2.ogg"));
        Put(h, "p", "b.ogg", Path.Combine(Media.Dir, "long01.ogg"));
        Put(c, "q", "x.ogg", Path.Combine(Media.Dir, "long01.ogg"));
        int port = GameProcess.FreePort();
        using var host = new GameProcess(h, "--host " + port);
        using var cl = new GameProcess(c, "--client " + port);
        host.Expect("Client 1 runs Boombox Controller");
        host.Terminal("command box pack p", "dispatched");
        // The client lacks a's content and says so in chat, then plays b. Since the names differ,
        // b is matched to the client's x.ogg by content hash.
        cl.Expect(@"\[chat\] Boombox: Could not play a: you don't have this file in your local folder");
        Poll(cl, "on, playing b at");
    }

    [Fact]
    public void WireTitleAndStateRules()
    {
        // 64 hex characters, the hash length FromWire accepts.
        string h = new string('A', 64);
        // Each of these wire inputs is rejected with null: first argument 9, first argument 0 with
        // an empty URL, and a hash whose last character is not hex.
        Assert.Null(TrackInfo.FromWire(9, "u", h, "t", 1));
        Assert.Null(TrackInfo.FromWire(0, "", h, "t", 1));
        Assert.Null(TrackInfo.FromWire(1, "u", h[..63] + "g", "t", 1));
        // A NaN duration is stored as 0, and the hash is kept in lower case.
        TrackInfo l = TrackInfo.FromWire(1, "", h, "t", double.NaN);
        Assert.Equal((h.ToLowerInvariant(), 0d), (l.LocalHash, l.DurationSeconds));
        // A negative duration is also stored as 0.
        Assert.Equal(0, TrackInfo.FromWire(0, "u", "", "t", -5).DurationSeconds);
        // Id depends only on the URL: the titles and durations differ, yet the ids match.
        Assert.Equal(TrackInfo.CreateRemote("u", "a", 1).Id, TrackInfo.CreateRemote("u", "b", 2).Id);
        // The tags (the nested one included) and the control character are removed, leaving "Hi".
        // Longer titles are cut to 100 characters.
        Assert.Equal("Hi", TrackInfo.SanitizeTitle("<<b>b>H\u0007i</b>"));
        Assert.Equal(100, TrackInfo.SanitizeTitle(new string('x', 300)).Length);

        // The state has been playing since server time 10, so at 15 the position is 15 - 10 = 5;
        // PausedPosition does not add to it.
        var s = new BoomboxState { Phase = PlaybackPhase.Playing, StartServerTime = 10, PausedPosition = 3, Queue = { l } };
        Assert.Equal(5, s.PositionAt(15));
        // The clone has its own queue: clearing it leaves s.CurrentTrack on l. Once paused, the
        // clone reports PausedPosition, which is 3.
        BoomboxState c = s.Clone();
        c.Phase = PlaybackPhase.Paused;
        c.Queue.Clear();
        Assert.Equal(3, c.PositionAt(15));
        Assert.Same(l, s.CurrentTrack);
        Assert.Null(c.CurrentTrack);
        // While loading, the position is 0 whatever the stored times.
        c.Phase = PlaybackPhase.Loading;
        Assert.Equal(0, c.PositionAt(15));
    }

    static T Run<T>(Task<T> t)
    {
        for (int i = 0; !t.IsCompleted && i < 2000; i++) StandInEngine.RunFrame(0.01f);
        return t.Result;
    }

    [Fact]
    public void ClipsAreSharedPinnedAndReleased()
    {
        // A fresh game root under the temp folder, so ModPaths.CacheDir starts empty for this run.
        BepInEx.Paths.SetGameRoot(Path.Combine(Path.GetTempPath(), "boombox-tests", Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(ModPaths.CacheDir);
        string f = Path.Combine(ModPaths.CacheDir, "x.ogg");
        File.Copy(Path.Combine(Media.Dir, "mix", "n1.ogg"), f);
        MainThreadDispatcher.Create();
        AudioClip a = Run(AudioManager.AcquireClipAsync(f, "x", default));
        // A second acquire of the same file and key returns the same clip, so the clip is now held
        // twice.
        Assert.Same(a, Run(AudioManager.AcquireClipAsync(f, "x", default)));
        // After one release, the other hold keeps the clip: it is still alive, and ClearAll leaves
        // its file in place.
        AudioManager.Release(a);
        StandInEngine.RunFrame(0.01f);
        CacheManager.ClearAll();
        Assert.True(a != null && File.Exists(f));
        // The last release frees the clip, which Unity's overloaded equality then reports as null,
        // and ClearAll now deletes the file.
        AudioManager.Release(a);
        StandInEngine.RunFrame(0.01f);
        CacheManager.ClearAll();
        Assert.False(a != null || File.Exists(f));

        File.Copy(Path.Combine(Media.Dir, "mix", "n1.ogg"), f);
        // The file was deleted, so acquiring it again loads a new clip.
        AudioClip b = Run(AudioManager.AcquireClipAsync(f, "x", default));
        Assert.NotSame(a, b);
        // ReleaseAll frees the held clip without a matching Release, and the file goes with the
        // next ClearAll.
        AudioManager.ReleaseAll();
        StandInEngine.RunFrame(0.01f);
        CacheManager.ClearAll();
        Assert.False(b != null || File.Exists(f));
    }

    [Fact]
    public async Task LocalFilesAreFoundByTheirCurrentHash()
    {
        BepInEx.Paths.SetGameRoot(Path.Combine(Path.GetTempPath(), "boombox-tests", Guid.NewGuid().ToString("N")));
        string f = Path.Combine(ModPaths.LocalMusicDir, "p", "s.ogg");
        Directory.CreateDirectory(Path.GetDirectoryName(f)!);
        // SHA-256 of the file's current bytes, as hex from TrackInfo.ToHex.
        string Hash() => TrackInfo.ToHex(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(f)));
        File.WriteAllText(f, "one");
        string old = Hash();
        // The lookup accepts the hash in upper case.
        Assert.Equal(f, (await LocalLibrary.FindByHashAsync(old.ToUpperInvariant(), default)).FullPath);
        // New content gives a new hash: the old hash then finds nothing and the new one finds the
        // same path, so the lookup follows the file's current bytes.
        File.WriteAllText(f, "two!");
        Assert.Null(await LocalLibrary.FindByHashAsync(old, default));
        Assert.Equal(f, (await LocalLibrary.FindByHashAsync(Hash(), default)).FullPath);
        Assert.Null(await LocalLibrary.FindByHashAsync(new string('0', 64), default));
    }
}
