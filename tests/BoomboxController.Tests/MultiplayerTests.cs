using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace BoomboxController.Tests;

/// <summary>A lobby of stand-in games over the stand-in Netcode.</summary>
public class MultiplayerTests
{
    /// <summary>
    /// Prefix of a terminal play command; callers append the video id.
    /// </summary>
    private const string Yt = "command box play https://www.youtube.com/watch?v=";

    /// <summary>
    /// Each game gets its own new folder with the given config settings; args choose host or client
    /// and the port.
    /// </summary>
    private static GameProcess Game(string args, params (string, string)[] settings) =>
        new(GameProcess.NewGameDir(true, settings), args);

    // Polls the status until it matches, letting the game run between polls.
    private static string Until(GameProcess g, string pattern)
    {
        // Up to 90 further polls, 0.5 s of game time apart. Assert.Matches then fails with the
        // last status.
        string s = g.Status();
        for (int i = 0; i < 90 && !Regex.IsMatch(s, pattern); i++)
        {
            g.Send("wait 0.5");
            s = g.Status();
        }

        Assert.Matches(pattern, s);
        return s;
    }

    /// <summary>
    /// Reads the seconds after "at" with invariant culture, so "at 3.25s" gives 3.25.
    /// </summary>
    private static double Pos(string status) =>
        double.Parse(Regex.Match(status, @"at ([\d.]+)s").Groups[1].Value, CultureInfo.InvariantCulture);

    [Fact]
    public void HandshakeAndLateJoinerHearsTheSameTrack()
    {
        int port = GameProcess.FreePort();
        using var host = Game("--host " + port);
        host.Expect("Multiplayer sync ready \\(host\\)");
        // The host is already playing when the client joins, so the client has to take up the
        // running track.
        host.Send("terminal " + Yt + "long01");
        Until(host, "playing Endless Drone");
        using var client = Game("--client " + port);
        // Each side logs the other's version once the handshake completes.
        client.Expect("Host runs Boombox Controller 2.1.0; multiplayer sync active");
        host.Expect("Client 1 runs Boombox Controller 2.1.0");
        Until(client, "playing Endless Drone");
        client.Send("wait 2");
        // The host's status is read after the client's, and its position may be at most 0.5 s
        // behind or 1.5 s ahead of the client's.
        double c = Pos(client.Status());
        Assert.InRange(Pos(host.Status()) - c, -0.5, 1.5);
    }

    [Fact]
    public void ClientCommandsAreHeardOnEveryPeer()
    {
        int port = GameProcess.FreePort();
        using var host = Game("--host " + port);
        using var client = Game("--client " + port);
        client.Expect("sync active");
        client.Send("terminal " + Yt + "long01");
        // The host logs that the queue came from client 1.
        host.Expect("new queue of 1 track\\(s\\) from client 1");
        Until(host, "playing Endless Drone at [4-9]");
        // A skip on a one-track queue starts it again on every peer, without waiting for the timeout.
        var clock = Stopwatch.StartNew();
        client.Terminal("command box skip", "dispatched");
        // A position of 0 to 2 s shows the track restarted rather than continued from the 4 to 9 s
        // reached above.
        Until(host, "playing Endless Drone at [0-2]\\.");
        Until(client, "playing Endless Drone at [0-2]\\.");
        Assert.True(clock.Elapsed.TotalSeconds < 10);
        // A second track gives the next skip somewhere to go.
        client.Send("terminal command box add https://www.youtube.com/watch?v=abc123");
        host.Expect("client 1 appended 1 track");
        client.Send("wait 1");
        client.Terminal("command box skip", "dispatched");
        Until(host, "playing Sunny Day Song");
        Until(client, "playing Sunny Day Song");
        // A stop from the client turns off every peer.
        client.Terminal("command box stop", "stopped");
        Until(host, "off, playing nothing");
        Until(client, "off, playing nothing");
    }

    [Fact]
    public void ClientsButtonPausesAndResumesTheHost()
    {
        int port = GameProcess.FreePort();
        using var host = Game("--host " + port);
        using var client = Game("--client " + port);
        host.Send("terminal " + Yt + "long01");
        Until(client, "playing Endless Drone");
        // The host's position just before the client pauses it.
        double before = Pos(host.Status());
        client.Send("button");
        Until(host, "off, playing nothing");
        // The 3 s spent paused do not count: the resumed position is at most 2.5 s past the one
        // before the pause.
        client.Send("wait 3", "button");
        Assert.InRange(Pos(Until(host, "playing Endless Drone")), before, before + 2.5);
    }

    [Fact]
    public void HostWaitsForLoadReportsOrTheTimeout()
    {
        int port = GameProcess.FreePort();
        using var host = Game("--host " + port);
        // A raw client that runs no game, so the test controls when the host gets a load report.
        using var peer = new Peer(port);
        // Type 1 carries the version string, which makes the host count this peer as a modded
        // client.
        peer.Send(1, Str("2.1.0"));
        host.Expect("Client 1 runs");
        host.Send("terminal " + Yt + "abc123");
        // The first type-20 message; the report below repeats its bytes 2 to 17.
        byte[] state = peer.Next(20);
        host.Expect("Track ready");
        // The host has its own track ready, yet two seconds later it still plays nothing, because
        // the peer has not reported.
        host.Send("wait 2");
        Assert.Contains("playing nothing", host.Status());
        // LoadReport: boombox, generation and index as the state gave them, success, length.
        peer.Send(15, state[2..18].Concat(new byte[] { 1 }).Concat(BitConverter.GetBytes(6.0)).ToArray());
        // Once the report arrives, the host starts without logging a timeout.
        Until(host, "playing Sunny Day Song");
        Assert.DoesNotContain("load timeout", host.Output);
        // The host reloads its one track and reports at once; the peer never does, so only the
        // timeout starts it.
        host.Terminal("command box skip", "dispatched");
        // The longer wait for this line leaves room for the load timeout to run out.
        host.Expect("load timeout reached, starting anyway", 40);
    }

    [Fact]
    public void HostRulesReachTheClientsChat()
    {
        int port = GameProcess.FreePort();
        // With OnlyHostCanControl set, a client's command is answered with a refusal in chat.
        using (Game("--host " + port, ("Multiplayer.OnlyHostCanControl", "true")))
        using (GameProcess c = Game("--client " + port))
        {
            c.Expect("sync active");
            c.Terminal("command box stop", "stopped");
            c.Expect("\\[chat\\] Boombox: Only the host may control the boombox");
        }

        port = GameProcess.FreePort();
        // A second lobby with stricter rules: no local tracks, one playlist item, and a single
        // allowed domain.
        using var host = Game("--host " + port, ("Boombox.AllowLocalTracks", "false"),
            ("Downloads.MaxPlaylistItems", "1"), ("Downloads.AllowedDomains", "youtube.com"));
        string dir = GameProcess.NewGameDir();
        // The client has a pack of its own with one tone file, so only the host's rule stops it.
        Media.Tone(Path.Combine(dir, "BepInEx/plugins/BoomboxController/music/chill/a.ogg"), "A", 1);
        using var client = new GameProcess(dir, "--client " + port);
        client.Expect("sync active");
        client.Send("terminal command box pack chill");
        client.Expect("\\[chat\\] Boombox: The host does not allow local tracks");
        // A link from a domain outside the host's list leaves no valid track.
        client.Send("wait 1", "terminal command box play https://soundcloud.com/u/abc123");
        client.Expect("\\[chat\\] Boombox: The host rejected the request: no valid track");
        client.Send("wait 1", "terminal " + Yt + "abc123");
        host.Expect("new queue");
        // With one item already queued, an add is refused because the queue is full.
        client.Send("wait 1", "terminal command box add https://www.youtube.com/watch?v=long01");
        client.Expect("\\[chat\\] Boombox: The queue is full");
        // Two stops sent back to back: the host refuses the second as too many requests.
        client.Send("terminal command box stop", "terminal command box stop");
        client.Expect("\\[chat\\] Boombox: The host rejected the request: too many requests");
        // Box 1 is moved far off. Waiting for the host's status reply means the move is in place
        // before the client's stop.
        host.Send("move 1 100 0 0");
        host.Status();
        client.Send("wait 1");
        client.Terminal("command box stop", "stopped");
        client.Expect("\\[chat\\] Boombox: The host rejected the request: too far from the boombox");
    }

    [Fact]
    public void SkipOfThreeNeedsAMajority()
    {
        // The host and two clients make three players, so a skip needs two votes, as the "1/2"
        // shows.
        int port = GameProcess.FreePort();
        using var host = Game("--host " + port);
        using var c1 = Game("--client " + port);
        using var c2 = Game("--client " + port);
        c1.Expect("sync active");
        c2.Expect("sync active");
        c1.Send("terminal " + Yt + "long01");
        host.Expect("new queue");
        c1.Send("wait 1");
        c1.Terminal("command box skip", "dispatched");
        c1.Expect("\\[chat\\] Boombox: Skip vote counted \\(1/2\\)");
        c2.Expect("Skip vote counted \\(1/2\\)");
        // A single vote must not pass.
        Assert.DoesNotContain("Vote passed", c1.Output);
        c2.Terminal("command box skip", "dispatched");
        c1.Expect("\\[chat\\] Boombox: Vote passed: skipping the track");
        host.Expect("Vote passed");
    }

    [Fact]
    public void ClientOfAHostWithoutTheModPlaysAlone()
    {
        int port = GameProcess.FreePort();
        // The --vanilla host runs without the mod.
        using var host = Game("--host " + port + " --vanilla");
        using var client = Game("--client " + port);
        var clock = Stopwatch.StartNew();
        client.Expect("\\[chat\\] Boombox: The host does not run Boombox Controller");
        // The notice comes only after more than 6 s without a handshake.
        Assert.True(clock.Elapsed.TotalSeconds > 6);
        client.Send("terminal " + Yt + "abc123");
        // The client then plays on its own.
        Until(client, "playing Sunny Day Song");
    }

    [Fact]
    public void DisconnectEndsTheSessionOnBothSides()
    {
        int port = GameProcess.FreePort();
        // PrepareTimeout is set to 300, so the start below can't be put down to the timeout.
        using var host = Game("--host " + port, ("Multiplayer.PrepareTimeout", "300"));
        using var c1 = Game("--client " + port);
        using var c2 = Game("--client " + port);
        c1.Expect("sync active");
        c2.Expect("sync active");
        c1.Quit();
        // The host no longer waits for the client that left.
        host.Send("terminal " + Yt + "abc123");
        Until(host, "playing Sunny Day Song");
        Until(c2, "playing Sunny Day Song");
        host.Quit();
        // When the host quits, the client logs the disconnect and its box stops.
        c2.Expect("^disconnected: the host has left");
        Assert.Contains("off, playing nothing", c2.Status());
    }

    /// <summary>
    /// Encodes a string as its 4-byte character count followed by its UTF-16 little-endian bytes,
    /// so "2.1.0" becomes 4 + 10 = 14 bytes.
    /// </summary>
    private static byte[] Str(string s) => BitConverter.GetBytes(s.Length).Concat(Encoding.Unicode.GetBytes(s)).ToArray();

    // A modded client played by the test through the stand-in Netcode's frames.
    private sealed class Peer : IDisposable
    {
        /// <summary>
        /// A read that waits longer than 60 s throws, so a missing frame fails the test instead of
        /// hanging it.
        /// </summary>
        private readonly TcpClient _tcp = new() { ReceiveTimeout = 60000 };
        private readonly Stream _s;

        public Peer(int port)
        {
            _tcp.Connect(IPAddress.Loopback, port);
            _s = _tcp.GetStream();
            // The first frame the host sends is read and dropped.
            Read();
        }

        /// <summary>
        /// Each frame is a 4-byte length in BitConverter's byte order followed by that many bytes.
        /// ReadExactly throws if the connection closes mid-frame.
        /// </summary>
        private byte[] Read()
        {
            var head = new byte[4];
            _s.ReadExactly(head);
            var frame = new byte[BitConverter.ToInt32(head)];
            _s.ReadExactly(frame);
            return frame;
        }

        /// <summary>
        /// Builds one frame: a length slot, byte 3, the ulong 1, the name as a length-prefixed
        /// string, then byte 2, the message type and the body.
        /// </summary>
        public void Send(byte type, byte[] body)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // A 4-byte placeholder, overwritten once the frame is complete.
            w.Write(0);
            w.Write((byte)3);
            w.Write(1UL);
            w.Write("WelriVio.BoomboxController.Sync");
            w.Write((byte)2);
            w.Write(type);
            w.Write(body);
            byte[] f = ms.ToArray();
            // Writes into the first 4 bytes the frame's length minus those 4 bytes, the same
            // prefix Read expects.
            BitConverter.TryWriteBytes(f, f.Length - 4);
            _s.Write(f);
        }

        // The next of the mod's messages of this type.
        public byte[] Next(byte type)
        {
            while (true)
            {
                byte[] f = Read();
                // Only frames that start with byte 3 are searched; all others are skipped.
                if (f[0] != 3) continue;
                // Skips the leading byte and the 8-byte ulong, then reads past the name string,
                // leaving the payload. As in Send, the payload's second byte is the type.
                var r = new BinaryReader(new MemoryStream(f, 9, f.Length - 9));
                r.ReadString();
                // ReadBytes stops at the end of the stream, so asking for f.Length bytes takes all
                // that remains.
                byte[] p = r.ReadBytes(f.Length);
                if (p[1] == type) return p;
            }
        }

        public void Dispose() => _tcp.Dispose();
    }
}
