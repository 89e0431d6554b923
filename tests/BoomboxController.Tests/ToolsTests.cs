/*
 * Checks the plug-in's tool setup, track resolving and downloading, cache cleanup and process
 * runner against a fresh game directory and a private media library made of symbolic links. Each
 * test gets a new game root that allows one-minute tracks, three playlist items and a 50 MB cache.
 * It also gets a config loaded from that root and a listener that gathers every logged line, and
 * Dispose restores the previous state in reverse order. Tests that start the game as its own
 * process build a separate directory and match its output lines instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BoomboxController.Audio;
using BoomboxController.Core;
using Xunit;

namespace BoomboxController.Tests;

/// <summary>The tools, Downloader and CacheManager as the plug-in calls them.</summary>
public class ToolsTests : IDisposable
{
    // Own media: playlist "pl" = a (4 s), b (70 s), c, d (4 s).
    private static readonly Lazy<string> Lib = new(() =>
    {
        // Lazy, so the library is built once and shared by every test; the random folder name
        // keeps concurrent runs apart.
        string d = Path.Combine(Path.GetTempPath(), "boombox-tests", "lib-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(d, "pl"));
        // Each pair is a link name under the library and its source under Media.Dir; pl/b points
        // at the long track, so the playlist holds one entry over the one-minute limit.
        foreach (var (to, from) in new[] { ("abc123", "abc123"), ("long01", "long01"), ("pl/a", "mix/n1"),
                     ("pl/b", "long01"), ("pl/c", "mix/n2"), ("pl/d", "mix/n3") })
        {
            File.CreateSymbolicLink(Path.Combine(d, to + ".ogg"), Path.Combine(Media.Dir, from + ".ogg"));
        }

        return d;
    });

    /// <summary>
    /// Read at construction, before the constructor switches the root, so Dispose can put the
    /// process-wide value back.
    /// </summary>
    private readonly string _root = Paths.GameRootPath;
    /// <summary>
    /// Saved before the constructor overwrites it; if it was unset this is null, and Dispose then
    /// removes the variable again.
    /// </summary>
    private readonly string _media = Environment.GetEnvironmentVariable("BOOMBOX_MEDIA_DIR");
    private readonly List<string> _log = new();
    /// <summary>
    /// Kept in a field because unsubscribing from the static event needs the same delegate
    /// instance.
    /// </summary>
    private readonly Action<string, string, string> _listen;

    public ToolsTests()
    {
        Environment.SetEnvironmentVariable("BOOMBOX_MEDIA_DIR", Lib.Value);
        // One minute produces the "longer than 1 min" skip and drops playlist item b, three items
        // limit the playlist to a, b and c, and 50 MB is the threshold the cleanup test is sized
        // around.
        Paths.SetGameRoot(GameProcess.NewGameDir(true, ("Downloads.MaxTrackMinutes", "1"),
            ("Downloads.MaxPlaylistItems", "3"), ("Cache.MaxCacheSizeMB", "50")));
        // Must come after SetGameRoot so the config file is opened under the new root.
        Plugin.config = new Configs(new ConfigFile(Path.Combine(Paths.ConfigPath, GameProcess.ConfigName), true));
        // Downloads may log from other threads, so the list is locked here and wherever a test
        // reads it.
        _listen = (_, _, text) => { lock (_log) _log.Add(text); };
        ManualLogSource.LogWritten += _listen;
        ModLog.SetLogger(new ManualLogSource("ToolsTests"));
    }

    public void Dispose()
    {
        // Undone in reverse order of the constructor's steps.
        ModLog.SetLogger(null);
        ManualLogSource.LogWritten -= _listen;
        Plugin.config = null;
        Paths.SetGameRoot(_root);
        Environment.SetEnvironmentVariable("BOOMBOX_MEDIA_DIR", _media);
    }

    private static string Bin(string dir) => Path.Combine(dir, "BepInEx", "plugins", "BoomboxController", "bin");

    private static Task<List<TrackInfo>> Resolve(string url) => Downloader.ResolveAsync(url, CancellationToken.None);

    /// <summary>
    /// Six seconds is the default known duration; passing 0 stands for a duration unknown at
    /// resolve time.
    /// </summary>
    private static Task<string> Get(string url, string title = "t", double seconds = 6) =>
        Downloader.GetTrackFileAsync(TrackInfo.CreateRemote(url, title, seconds), CancellationToken.None);

    private static double Mean(string file)
    {
        // volumedetect prints its statistics to stderr while the decoded audio is discarded into
        // the null muxer.
        ProcessResult r = ProcessRunner.Run("ffmpeg", "-hide_banner -i " + ProcessRunner.Quote(file) +
            " -af volumedetect -f null -", null, TimeSpan.FromSeconds(60), default, null);
        // Invariant culture because ffmpeg prints a dot as decimal separator; the value is in dB.
        return double.Parse(Regex.Match(r.StdErr, @"mean_volume: (\S+)").Groups[1].Value, CultureInfo.InvariantCulture);
    }

    [Fact]
    public void ToolsReadyAndUpdateCheckedOnceADay()
    {
        string dir = GameProcess.NewGameDir();
        // A stamp two days old in ticks is past the one-day interval, so the first start must
        // check.
        File.WriteAllText(Path.Combine(Bin(dir), ".yt-dlp-last-update"), DateTime.UtcNow.AddDays(-2).Ticks.ToString());
        using (var game = new GameProcess(dir))
        {
            game.Expect("Checking for yt-dlp updates");
            game.Expect(@"External tools ready \(yt-dlp 2025\.12\.01,");
        }

        // The second start skips the check, which shows the first start refreshed the stamp.
        using (var game = new GameProcess(dir))
        {
            game.Expect(@"External tools ready \(yt-dlp 2025\.12\.01,");
            Assert.DoesNotContain("Checking for yt-dlp", game.Output);
        }
    }

    [Fact]
    public void MissingToolNamedWithAutoDownloadOff()
    {
        using var game = new GameProcess(GameProcess.NewGameDir(false, ("Tools.AutoDownloadTools", "false")));
        game.Expect("yt-dlp.exe is missing in .*bin and AutoDownloadTools is disabled");
        game.Expect("ffmpeg.exe is missing in .*bin and AutoDownloadTools is disabled");
        game.Expect("NOT ready. See DEPENDENCIES.md");
    }

    [Fact]
    public void LegacyToolsMovedIn()
    {
        // 1.x kept them in the mod's folder itself.
        string dir = GameProcess.NewGameDir(false), legacy = Path.Combine(dir, "BepInEx", "plugins", "BoomboxController");
        // Links to a real ffmpeg and to the stub script stand in for the old tools to be moved.
        File.CreateSymbolicLink(Path.Combine(legacy, "ffmpeg.exe"), "/usr/bin/ffmpeg");
        File.CreateSymbolicLink(Path.Combine(legacy, "yt-dlp.exe"), Path.Combine(GameProcess.RepoRoot, "stubs", "yt-dlp", "yt-dlp.py"));
        // A fresh stamp: the moved-in yt-dlp may be old, so it is checked anyway.
        File.WriteAllText(Path.Combine(Bin(dir), ".yt-dlp-last-update"), DateTime.UtcNow.Ticks.ToString());
        using var game = new GameProcess(dir);
        game.Expect("Migrated ffmpeg.exe");
        game.Expect("Migrated yt-dlp.exe");
        game.Expect("Checking for yt-dlp updates");
        game.Expect(@"External tools ready \(yt-dlp 2025\.12\.01,");
    }

    [Fact]
    public async Task ResolvesLinkPlaylistSearchAndUnknownVideo()
    {
        // The short link comes back as the full watch URL.
        TrackInfo t = (await Resolve("https://youtu.be/abc123")).Single();
        Assert.Equal(("https://www.youtube.com/watch?v=abc123", "Sunny Day Song"), (t.Url, t.Title));
        Assert.InRange(t.DurationSeconds, 5.5, 6.5);
        // Items 1-3 are a, b, c; b is longer than MaxTrackMinutes.
        Assert.Equal(new[] { "Night Drive", "Morning Run" },
            (await Resolve("https://www.youtube.com/playlist?list=pl")).Select(x => x.Title));
        // The ytsearch1 prefix yields a single result.
        Assert.Equal("Sunny Day Song", (await Resolve("ytsearch1:sunny song")).Single().Title);
        // The tool's error line reaches the caller unchanged as the exception message.
        var e = await Assert.ThrowsAsync<TrackDownloadException>(() => Resolve("https://www.youtube.com/watch?v=gone1"));
        Assert.Equal("[youtube] gone1: Video unavailable", e.Message);
    }

    [Fact]
    public async Task DownloadsIntoCacheAsOggOrWavNormalisedAsSet()
    {
        string ogg = await Get("https://www.youtube.com/watch?v=abc123");
        Assert.Equal(ModPaths.CacheDir, Path.GetDirectoryName(ogg));
        Assert.EndsWith(".ogg", ogg);
        // Config values changed in place apply to the next download.
        Plugin.config.outputFormat.Value = "wav";
        Plugin.config.normalizeAudio.Value = false;
        // The same video is fetched again because the format differs, so the cache ends up holding
        // exactly these two files.
        string wav = await Get("https://youtu.be/abc123");
        Assert.EndsWith(".wav", wav);
        // loudnorm brings this tone up by about 6 dB.
        Assert.True(Mean(ogg) > Mean(wav) + 3, "loudnorm");
        // Both sides are ordered because GetFiles gives no fixed order.
        Assert.Equal(new[] { ogg, wav }.Order(), Directory.GetFiles(ModPaths.CacheDir).Order());
    }

    [Fact]
    public async Task SecondRequestServedFromCache()
    {
        string file = await Get("https://www.youtube.com/watch?v=abc123");
        // Not awaited: a cache hit must already be complete when returned.
        Task<string> again = Get("https://www.youtube.com/watch?v=abc123");
        Assert.True(again.IsCompletedSuccessfully);
        Assert.Equal(file, await again);
    }

    [Fact]
    public async Task SameTrackAtOnceSharesOneDownload()
    {
        // Both calls start before either is awaited, so the second has to join the first one's
        // work.
        Task<string> a = Get("https://www.youtube.com/watch?v=abc123", "Shared"), b = Get("https://www.youtube.com/watch?v=abc123", "Shared");
        Assert.Equal(await a, await b);
        // Exactly one "Downloading" line proves a single download ran.
        lock (_log) Assert.Single(_log, l => l == "Downloading: Shared");
    }

    [Fact]
    public async Task TooLongTrackSkippedWithReason()
    {
        // Duration unknown at resolve time, as for flat playlist entries.
        var e = await Assert.ThrowsAsync<TrackDownloadException>(() => Get("https://www.youtube.com/watch?v=long01", "t", 0));
        Assert.Equal("skipped (live stream, or longer than 1 min)", e.Message);
        // A rejected track leaves no partial file in the cache.
        Assert.Empty(Directory.GetFiles(ModPaths.CacheDir));
    }

    [Fact]
    public void CleanupSparesPinnedAndRecentThenClearAllAndSize()
    {
        // Made aside and moved in at once, so a cleanup scheduled by an earlier download sees all or nothing.
        string stage = ModPaths.CacheDir + ".new";
        Directory.CreateDirectory(stage);
        string F(string name, int mb, int days)
        {
            string p = Path.Combine(stage, name);
            // Each file is one byte over whole megabytes, so a 0 MB file is 1 byte; the helper
            // returns the final cache path, not the staging path.
            using (FileStream s = File.Create(p)) s.SetLength(((long)mb << 20) + 1);
            File.SetLastWriteTimeUtc(p, DateTime.UtcNow.AddDays(-days));
            return Path.Combine(ModPaths.CacheDir, name);
        }

        // Past 14 days: old, pin. Over 50 MB: pin, big, keep (70 MB), oldest first.
        string pin = F("pin.ogg", 30, 20), keep = F("keep.ogg", 10, 1);
        F("old.ogg", 0, 20);
        F("big.wav", 30, 3);
        // Pinned before the move, so no cleanup can see the file unpinned.
        CacheManager.Pin(pin);
        Directory.Move(stage, ModPaths.CacheDir);
        try
        {
            // Trace: old.ogg goes for age; pin.ogg is old but pinned. That leaves 70 MB + 3 bytes,
            // over 50. Oldest first, pin.ogg is skipped and big.wav removed, leaving 40 MB + 2, so
            // keep.ogg stays.
            CacheManager.Cleanup();
            Assert.Equal(new[] { keep, pin }, Directory.GetFiles(ModPaths.CacheDir).Order());
            Assert.Equal((40L << 20) + 2, CacheManager.GetCacheSizeBytes());
            // ClearAll returns the bytes freed: only keep.ogg's 10 MB + 1, since pin.ogg is still
            // pinned.
            Assert.Equal((10L << 20) + 1, CacheManager.ClearAll());
            Assert.Equal(new[] { pin }, Directory.GetFiles(ModPaths.CacheDir));
        }
        finally
        {
            // In finally so a failed assertion leaves no pin behind for other tests.
            CacheManager.Unpin(pin);
        }

        // Once unpinned, pin.ogg is removed too and the size drops to zero.
        CacheManager.ClearAll();
        Assert.Equal(0, CacheManager.GetCacheSizeBytes());
    }

    [Fact]
    public void ProcessRunnerQuotesKillsOnTimeoutThrowsOnCancel()
    {
        // Covers a space, embedded quotes, trailing backslashes, backslashes before a quote, an
        // empty string, a tab and non-ASCII; printf wraps each argument in angle brackets, so any
        // quoting error splits or merges them.
        string[] args = { "a b", "say \"hi\"", @"C:\dir\", @"x\\""y \", "", "tab\tand Grüße ♪" };
        ProcessResult r = ProcessRunner.Run("printf", "<%s> " + string.Join(" ", args.Select(ProcessRunner.Quote)),
            null, TimeSpan.FromSeconds(30), default, null);
        Assert.Equal(string.Concat(args.Select(a => "<" + a + ">")), r.StdOut);

        // The shell's child holds the pipe: only a tree kill ends the wait before the 5 s grace.
        var watch = Stopwatch.StartNew();
        r = ProcessRunner.Run("sh", "-c \"sleep 30; echo done\"", null, TimeSpan.FromSeconds(1), default, null);
        Assert.True(r.TimedOut);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5.5), watch.Elapsed.ToString());

        // Cancellation after 500 ms makes Run throw rather than return a result.
        using var cts = new CancellationTokenSource(500);
        Assert.ThrowsAny<OperationCanceledException>(() =>
            ProcessRunner.Run("sleep", "30", null, TimeSpan.FromSeconds(60), cts.Token, null));
    }
}
