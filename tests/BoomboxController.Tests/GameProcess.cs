using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BoomboxController.Tests;

/// <summary>
/// Runs the stand-in game as a player does: the README's program in its own process, actions on
/// standard input, its output (terminal, chat, the mod's log, status) read line by line.
/// </summary>
public sealed class GameProcess : IDisposable
{
    public const string ConfigName = "WelriVio.BoomboxController.cfg";
    private readonly Process _process;
    private readonly List<string> _lines = new();
    private int _next;

    public string GameDir { get; }

    public GameProcess(string gameDir, string arguments = "")
    {
        GameDir = gameDir;
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "StandInGame"),
            "--game \"" + gameDir + "\" " + arguments)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        info.Environment["BOOMBOX_MEDIA_DIR"] = Media.Dir;
        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) => Add(e.Data);
        _process.ErrorDataReceived += (_, e) => Add(e.Data);
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        Expect("^ready$");
        // Tests read the start-up lines too.
        _next = 0;
    }

    /// <summary>All output so far, for assertions on what must not appear.</summary>
    public string Output
    {
        get { lock (_lines) return string.Join("\n", _lines); }
    }

    public void Send(params string[] actions)
    {
        foreach (string action in actions)
        {
            _process.StandardInput.WriteLine(action);
        }

        _process.StandardInput.Flush();
    }

    /// <summary>Waits for the next line (after the last one matched) that matches the pattern.</summary>
    public string Expect(string pattern, double seconds = 30)
    {
        var regex = new Regex(pattern);
        DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
        lock (_lines)
        {
            while (true)
            {
                for (; _next < _lines.Count; _next++)
                {
                    if (regex.IsMatch(_lines[_next]))
                    {
                        return _lines[_next++];
                    }
                }

                TimeSpan left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                {
                    throw new XunitException("No line matching '" + pattern + "' in:\n" + string.Join("\n", _lines));
                }

                Monitor.Wait(_lines, left < TimeSpan.FromSeconds(1) ? left : TimeSpan.FromSeconds(1));
            }
        }
    }

    /// <summary>The status line of one boombox, as the game prints it now.</summary>
    public string Status(int boombox = 1)
    {
        Send("status");
        return Expect("^boombox " + boombox + ":");
    }

    /// <summary>Types a line on the terminal and returns the screen's first answer line.</summary>
    public string Terminal(string text, string answer)
    {
        Send("terminal " + text);
        return Expect("^\\[terminal\\] .*" + answer);
    }

    public int Quit()
    {
        Send("quit");
        if (!_process.WaitForExit(20000))
        {
            _process.Kill(true);
        }

        _process.WaitForExit();
        return _process.ExitCode;
    }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            try
            {
                Quit();
            }
            catch (Exception)
            {
                _process.Kill(true);
            }
        }

        _process.Dispose();
    }

    private void Add(string? line)
    {
        if (line == null)
        {
            return;
        }

        lock (_lines)
        {
            _lines.Add(line);
            Monitor.PulseAll(_lines);
        }
    }

    /// <summary>
    /// A new game folder with the tools linked in as the README shows and the given settings
    /// ("Section.Key", value) written to the plug-in's config before its first start.
    /// </summary>
    public static string NewGameDir(bool tools = true, params (string Key, string Value)[] settings)
    {
        string dir = Path.Combine(Path.GetTempPath(), "boombox-tests", Guid.NewGuid().ToString("N"));
        string bin = Path.Combine(dir, "BepInEx", "plugins", "BoomboxController", "bin");
        Directory.CreateDirectory(bin);
        if (tools)
        {
            File.CreateSymbolicLink(Path.Combine(bin, "ffmpeg.exe"), "/usr/bin/ffmpeg");
            File.CreateSymbolicLink(Path.Combine(bin, "ffprobe.exe"), "/usr/bin/ffprobe");
            File.CreateSymbolicLink(Path.Combine(bin, "yt-dlp.exe"), Path.Combine(RepoRoot, "stubs", "yt-dlp", "yt-dlp.py"));
        }

        // No network here: deno's download is turned off unless a test says otherwise.
        var all = new List<(string Key, string Value)> { ("Tools.DownloadDeno", "false") };
        all.AddRange(settings);
        var text = new StringBuilder();
        foreach ((string key, string value) in all)
        {
            int dot = key.IndexOf('.');
            text.Append('[').Append(key[..dot]).Append("]\n").Append(key[(dot + 1)..]).Append(" = ").Append(value).Append("\n\n");
        }

        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", ConfigName), text.ToString());
        return dir;
    }

    /// <summary>A loopback port that is free now, for a lobby of stand-in games.</summary>
    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string RepoRoot
    {
        get
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "yt-dlp", "yt-dlp.py")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
            }

            return dir;
        }
    }
}

/// <summary>
/// The stand-in yt-dlp's media folder, made once per run with ffmpeg: a file is a video whose id
/// is its name, a sub-folder a playlist.
/// </summary>
public static class Media
{
    private static readonly Lazy<string> Folder = new(Make);

    public static string Dir => Folder.Value;

    public static void Tone(string path, string title, double seconds, int hertz = 440)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var ffmpeg = Process.Start("ffmpeg", "-v error -y -f lavfi -i sine=f=" + hertz + ":d=" + seconds +
            " -metadata title=\"" + title + "\" \"" + path + "\"");
        ffmpeg.WaitForExit();
        Assert.Equal(0, ffmpeg.ExitCode);
    }

    private static string Make()
    {
        string dir = Path.Combine(Path.GetTempPath(), "boombox-tests", "media-" + Guid.NewGuid().ToString("N"));
        Tone(Path.Combine(dir, "abc123.ogg"), "Sunny Day Song", 6);
        Tone(Path.Combine(dir, "long01.ogg"), "Endless Drone", 70, 220);
        Tone(Path.Combine(dir, "mix", "n1.ogg"), "Night Drive", 4, 660);
        Tone(Path.Combine(dir, "mix", "n2.ogg"), "Morning Run", 4, 550);
        Tone(Path.Combine(dir, "mix", "n3.ogg"), "Evening Walk", 4, 330);
        return dir;
    }
}
