/*
 * Synchronizes boombox playback across a Netcode session through one named-message channel. This
 * machine is the authority when offline, when hosting, or when the host never answered the
 * handshake. Each public Request method either calls the matching Handle method directly
 * (authority) or serializes the same arguments for the host, whose OnNamedMessage reads them back
 * in the same order. Handlers authorize the sender, change the per-boombox ServerEntry and call
 * BroadcastState, which applies a clone locally and sends it to remote modded clients. Tick
 * finishes loads, advances at track end and re-sends state, while clients apply received state or
 * park it in PendingStates until their boombox registers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoomboxController.Audio;
using BoomboxController.Boombox;
using BoomboxController.Core;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace BoomboxController.Multiplayer;

/// <summary>
/// Keeps all boomboxes in the room playing the same thing.
///
/// The HOST (server player, or any player in a mod-less lobby) owns one
/// <see cref="BoomboxState"/> per boombox. Changes are broadcast as state messages, and the
/// state is re-sent every <see cref="Configs.syncInterval"/> seconds. Clients reload the
/// track and report back with a <c>LoadReport</c>; the host starts playback at a server
/// timestamp once everybody is ready, so everybody hears the same audio at the same time.
/// </summary>
public class MultiplayerManager : BoomboxController
{
    /// <summary>Named-message channel. Changing it breaks compatibility with other versions.</summary>
    public const string Channel = "WelriVio.BoomboxController.Sync";

    /// <summary>Bumped whenever the serialization layout changes.</summary>
    public const byte ProtocolVersion = 2;

    /// <summary>First version that supports appending to a queue and vote-count notices.</summary>
    private static readonly Version AppendSupportedSince = new(2, 1, 0);

    /// <summary>Oldest wire version this build still understands.</summary>
    public const byte ProtocolVersionMin = 2;

    /// <summary>
    /// Newest wire version this build still understands. Messages outside the supported range
    /// are ignored (with a single warning), so an outdated client degrades to local-only mode
    /// instead of corrupting a session.
    /// </summary>
    public const byte ProtocolVersionMax = 3;

    /// <summary>
    /// Writers start at 512 bytes and may grow to 64 KiB; a body larger than that makes the write
    /// throw, which Send and SendToServer catch and log.
    /// </summary>
    private const int InitialMessageBytes = 512;
    private const int MaxMessageBytes = 65536;
    /// <summary>
    /// Both directions use these caps: WriteQueue sends at most 100 tracks and WriteString
    /// truncates to 2048 chars, while ReadQueue throws on a larger count, so a bad length from the
    /// wire cannot make the reader allocate a huge list.
    /// </summary>
    private const int MaxQueueOnWire = 100;
    private const int MaxStringOnWire = 2048;
    /// <summary>
    /// Highest PlaybackPhase byte that ReadState accepts; a larger value throws and the message is
    /// dropped.
    /// </summary>
    private const byte MaxPhaseOnWire = 3;

    /// <summary>Delay added between "everybody is ready" and actual playback.
    /// Time for OpenAL to actually deliver the first buffer.</summary>
    private const double StartLeadInSeconds = 0.75;

    /// <summary>
    /// A client with no HelloAck after 8 s goes local-only; a non-host sender gets at most one
    /// control request per 0.75 s.
    /// </summary>
    private const float HelloTimeoutSeconds = 8f;
    private const float MinSecondsBetweenRequests = 0.75f;
    /// <summary>
    /// Added to the clip length before CheckEndOfTrack advances, so a track is treated as ended
    /// slightly after its nominal duration.
    /// </summary>
    private const double EndOfTrackGraceSeconds = 0.35;

    /// <summary>
    /// Reliable, ordered and fragmented: a State carrying a full queue can exceed one packet, and
    /// ordering delivers a queue-carrying State before later queue-less ones that rely on its
    /// generation.
    /// </summary>
    private const NetworkDelivery Delivery = NetworkDelivery.ReliableFragmentedSequenced;

    /// <summary>
    /// Negative sentinels for RequestTrack: -1 means the track after the current one and -2 the one
    /// before, both wrapping around the queue in HandleTrackRequest.
    /// </summary>
    public const int TrackNext = -1;
    public const int TrackPrevious = -2;

    // ------------------------------------------------------------------ state

    private static readonly Dictionary<ulong, ServerEntry> ServerStates = new();
    /// <summary>
    /// Client-side states received for boomboxes whose player does not exist yet;
    /// OnPlayerRegistered consumes each one once.
    /// </summary>
    private static readonly Dictionary<ulong, BoomboxState> PendingStates = new();
    /// <summary>
    /// Client ids that sent Hello, plus the host itself; only these receive State messages and
    /// count for load waits and votes.
    /// </summary>
    private static readonly HashSet<ulong> ModdedClients = new();
    /// <summary>
    /// Realtime of each client's last control request that passed the rate check, used by
    /// Authorize.
    /// </summary>
    private static readonly Dictionary<ulong, float> LastRequestAt = new();
    /// <summary>
    /// Version each client announced in Hello; unparsable text is stored as 0.0.
    /// </summary>
    private static readonly Dictionary<ulong, Version> ClientVersions = new();
    /// <summary>
    /// At most one open skip vote per boombox id.
    /// </summary>
    private static readonly Dictionary<ulong, SkipVote> SkipVotes = new();
    // Outlives a stopped boombox's entry, so its next playlist doesn't reuse a generation that
    // late load reports still carry.
    private static readonly Dictionary<ulong, int> StoppedGenerations = new();

    /// <summary>Version the host said it runs (HelloAck). Null when the host has no mod.</summary>
    private static Version _hostVersion;

    private static NetworkManager Net => NetworkManager.Singleton;
    /// <summary>
    /// Messaging manager the handler was registered on, so BeginSession does not register twice on
    /// the same one and EndSession only unregisters from it.
    /// </summary>
    private static CustomMessagingManager _registeredOn;
    /// <summary>
    /// Set once per game run: ResetSessionState does not clear it, so Tick stays subscribed across
    /// sessions.
    /// </summary>
    private static bool _tickHooked;
    /// <summary>
    /// Client side: set by HelloAck; the host sets it for itself in BeginSession.
    /// </summary>
    private static bool _helloAcked;
    private static bool _hostWithoutMod;
    /// <summary>
    /// Limits the unsupported-protocol warning to once per game run; sessions do not reset it.
    /// </summary>
    private static bool _versionWarningShown;
    /// <summary>
    /// Realtime when Hello was sent; -1 means no handshake is pending, and TickHandshake then does
    /// nothing.
    /// </summary>
    private static float _helloSentAt = -1f;

    // ------------------------------------------------------------------ handshake

    /// <summary>True while a network session is running.</summary>
    public static bool IsOnline => Net != null && Net.IsListening;

    /// <summary>
    /// This machine decides playback itself when offline, when it is the server, or when the host
    /// never answered the handshake; every Request method branches on this.
    /// </summary>
    public static bool IsAuthority => !IsOnline || Net.IsServer || _hostWithoutMod;

    /// <summary>
    /// True when the host never answered the handshake. A late HelloAck clears it again.
    /// </summary>
    public static bool HostWithoutMod => _hostWithoutMod;

    /// <summary>
    /// Whether appending is available: always when we decide ourselves, otherwise only when the
    /// host announced a version that supports it.
    /// </summary>
    public static bool HostSupportsAppend =>
        IsAuthority || _hostVersion != null && _hostVersion >= AppendSupportedSince;

    /// <summary>"2.1.0" -> Version; anything non-numeric reads as "unknown/old".</summary>
    private static Version ParseVersion(string text)
    {
        // Null, blank or non-numeric text becomes 0.0, which compares below AppendSupportedSince,
        // so such a peer gets neither append support nor vote notices.
        return Version.TryParse((text ?? string.Empty).Trim(), out var v) ? v : new Version(0, 0);
    }

    /// <summary>Server clock, so all clients agree on "now". Falls back to local time offline.</summary>
    public static double Now => IsOnline ? Net.ServerTime.Time : Time.realtimeSinceStartupAsDouble;

    /// <summary>
    /// Offline the local id is 0, and handlers compare the sender against this value, so offline
    /// calls pass as host requests.
    /// </summary>
    private static ulong LocalClientId => IsOnline ? Net.LocalClientId : 0UL;

    private static Configs Cfg => Plugin.config;

    // ------------------------------------------------------------------ harmony hooks

    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPostfix]
    private static void StartOfRound_Start_Postfix()
    {
        // Any failure is logged here instead of propagating into the game's Start method.
        try
        {
            BeginSession();
        }
        catch (Exception ex)
        {
            ModLog.Error("Could not start the multiplayer session", ex);
        }
    }

    /// <summary>
    /// Runs as a prefix, so session teardown happens before the game's own Disconnect body.
    /// </summary>
    [HarmonyPatch(typeof(GameNetworkManager), "Disconnect")]
    [HarmonyPrefix]
    private static void GameNetworkManager_Disconnect_Prefix()
    {
        try
        {
            EndSession();
        }
        catch (Exception ex)
        {
            ModLog.Error("Error while ending the multiplayer session", ex);
        }
    }

    private static void BeginSession()
    {
        // Tick is hooked on the first session only and kept afterwards; it returns early whenever
        // there is nothing to drive.
        if (!_tickHooked)
        {
            MainThreadDispatcher.OnTick += Tick;
            _tickHooked = true;
        }

        // Clears a previous lobby's client ids, votes and generations before anything is
        // registered for this one.
        ResetSessionState();

        NetworkManager nm = Net;
        // Without a listening manager nothing is registered; IsOnline is then false as well, so
        // IsAuthority holds and every request runs locally.
        if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null)
        {
            ModLog.Warn("NetworkManager is not listening; the boombox will work in local mode.");
            return;
        }

        // Skipped when the handler is already registered on this messaging manager; a new manager
        // from a new session gets its own registration.
        if (!ReferenceEquals(_registeredOn, nm.CustomMessagingManager))
        {
            nm.CustomMessagingManager.RegisterNamedMessageHandler(
                Channel, OnNamedMessage);
            _registeredOn = nm.CustomMessagingManager;
        }

        // Removing before adding leaves exactly one subscription even if BeginSession runs twice
        // on the same manager.
        nm.OnClientDisconnectCallback -= OnClientDisconnected;
        nm.OnClientDisconnectCallback += OnClientDisconnected;

        // The host counts itself as modded, so IsLoadComplete waits for its own report and
        // EligibleVoters includes it in the voter total.
        if (nm.IsServer)
        {
            ModdedClients.Add(nm.LocalClientId);
            _helloAcked = true;
            ModLog.Info("Multiplayer sync ready (host).");
        }
        else
        {
            // Starts the timer that TickHandshake checks; the Hello body is only this build's
            // version string, which the host reads with ReadString.
            _helloSentAt = Time.realtimeSinceStartup;
            SendToServer(MessageType.Hello, (ref FastBufferWriter w) => WriteString(ref w, "2.1.0"));
            ModLog.Info("Multiplayer sync: hello sent to host.");
        }
    }

    private static void EndSession()
    {
        NetworkManager nm = Net;
        try
        {
            // Only the manager the handler was registered on is unregistered; a manager that
            // changed in between is left alone.
            if (nm != null && _registeredOn != null &&
                ReferenceEquals(nm.CustomMessagingManager, _registeredOn))
            {
                nm.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            }

            if (nm != null) nm.OnClientDisconnectCallback -= OnClientDisconnected;
        }
        catch (Exception ex)
        {
            // Teardown continues after an unregister failure, so local state and audio are still
            // released below.
            ModLog.Debug("Unregister failed: " + ex.Message);
        }

        _registeredOn = null;
        ResetSessionState();
        // After the dictionaries are cleared, all track players, walkie transmissions and audio
        // resources are reset or released too.
        BoomboxTrackPlayer.ResetAll();
        WalkieTransmission.StopAll();
        AudioManager.ReleaseAll();
    }

    private static void ResetSessionState()
    {
        ServerStates.Clear();
        PendingStates.Clear();
        ModdedClients.Clear();
        LastRequestAt.Clear();
        // Handshake flags return to "nothing sent yet"; _tickHooked and _versionWarningShown are
        // not touched here.
        _helloAcked = false;
        _helloSentAt = -1f;
        _hostWithoutMod = false;
        _hostVersion = null;
        ClientVersions.Clear();
        SkipVotes.Clear();
        // With stopped generations cleared, the first playlist per boombox in the next session
        // starts again at generation 1.
        StoppedGenerations.Clear();
    }

    private static void OnClientDisconnected(ulong clientId)
    {
        ModdedClients.Remove(clientId);
        LastRequestAt.Remove(clientId);
        ClientVersions.Remove(clientId);
        // A departed client stops counting in every open vote; PassesVote also drops voters that
        // are no longer eligible.
        foreach (SkipVote vote in SkipVotes.Values)
            vote.Voters.Remove(clientId);
    }

    // ------------------------------------------------------------------ local API (used by patches)

    /// <summary>Ask the host for a new playlist. When we are the authority the request is
    /// handled directly.</summary>
    public static void RequestPlay(BoomboxTrackPlayer player, List<TrackInfo> tracks, int startIndex)
    {
        // Null or empty input is dropped before anything is sent or handled.
        if (player == null || tracks == null || tracks.Count == 0) return;
        ulong id = player.Id;

        // The authority path passes LocalClientId as sender, which Authorize treats as the host:
        // no host-only, rate or radius checks.
        if (IsAuthority)
        {
            HandlePlayRequest(LocalClientId, id, tracks, startIndex);
        }
        else
        {
            // Body layout (id, queue, start index) must match the reads in OnNamedMessage's
            // RequestPlay case.
            SendToServer(MessageType.RequestPlay, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(id);
                WriteQueue(ref w, tracks);
                w.WriteValueSafe(startIndex);
            });
        }
    }


    /// <summary>Ask the host to APPEND tracks to the boombox playlist.
    /// Older hosts are not expected to have this; the caller can check <see cref="HostSupportsAppend"/>
    /// before sending.</summary>
    public static void RequestAppend(BoomboxTrackPlayer player, List<TrackInfo> tracks)
    {
        if (player == null || tracks == null || tracks.Count == 0) return;
        ulong id = player.Id;

        if (IsAuthority)
        {
            // As with play, the authority runs the handler at once; without an existing queue the
            // handler starts a playlist instead.
            HandleAppendRequest(LocalClientId, id, tracks);
        }
        else
        {
            // Layout is id then queue, read back in the RequestAppendQueue case.
            SendToServer(MessageType.RequestAppendQueue, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(id);
                WriteQueue(ref w, tracks);
            });
        }
    }

    /// <summary>
    /// Seconds is an absolute track position; the host clamps it to the known duration and refuses
    /// NaN, infinity and seeks while loading.
    /// </summary>
    public static void RequestSeek(BoomboxTrackPlayer player, double seconds)
    {
        if (player == null) return;
        ulong id = player.Id;

        if (IsAuthority)
        {
            HandleSeekRequest(LocalClientId, id, seconds);
        }
        else
        {
            SendToServer(MessageType.RequestSeek, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(id);
                w.WriteValueSafe(seconds);
            });
        }
    }

    /// <summary>
    /// Index is a queue position or TrackNext/TrackPrevious; the host wraps out-of-range values
    /// around the queue.
    /// </summary>
    public static void RequestTrack(BoomboxTrackPlayer player, int index)
    {
        if (player == null) return;
        ulong id = player.Id;

        if (IsAuthority)
        {
            HandleTrackRequest(LocalClientId, id, index);
        }
        else
        {
            SendToServer(MessageType.RequestTrack, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(id);
                w.WriteValueSafe(index);
            });
        }
    }

    /// <summary>
    /// Ends the boombox playlist on the host; with no host entry the request stops after
    /// authorization.
    /// </summary>
    public static void RequestStop(BoomboxTrackPlayer player)
    {
        if (player == null) return;
        ulong id = player.Id;

        if (IsAuthority)
        {
            HandleStopRequest(LocalClientId, id);
        }
        else
        {
            SendToServer(MessageType.RequestStop, (ref FastBufferWriter w) => w.WriteValueSafe(id));
        }
    }

    /// <summary>Called by the local player once the clip is ready (or failed).</summary>
    public static void ReportLoadResult(BoomboxTrackPlayer player, int generation, int index, bool success,
        double clipLength)
    {
        if (player == null) return;
        ulong id = player.Id;

        // A report names the generation and index it was loaded for, so the host can discard one
        // that arrives after the track changed.
        if (IsAuthority)
        {
            HandleLoadReport(LocalClientId, id, generation, index, success, clipLength);
        }
        else
        {
            // Field order matches the LoadReport case in OnNamedMessage.
            SendToServer(MessageType.LoadReport, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(id);
                w.WriteValueSafe(generation);
                w.WriteValueSafe(index);
                w.WriteValueSafe(success);
                w.WriteValueSafe(clipLength);
            });
        }
    }

    /// <summary>
    /// Vanilla play/pause button pressed by the local player. Only the authority acts on it.
    /// </summary>
    public static void OnVanillaToggle(BoomboxTrackPlayer player, bool on)
    {
        // Clients ignore the vanilla button here, and without a host entry there is nothing to
        // toggle.
        if (player == null || !IsAuthority) return;
        if (!ServerStates.TryGetValue(player.Id, out ServerEntry entry)) return;

        BoomboxState s = entry.State;
        double now = Now;
        bool changed = false;

        // Play while playing, pause while paused, or any press while Idle matches no case and
        // broadcasts nothing.
        switch (s.Phase)
        {
            case PlaybackPhase.Playing when !on:
                // Position comes from the shared clock: started at 40, paused at now = 100 gives
                // 60, capped at the known duration (an unknown duration is not capped).
                s.PausedPosition = ClampPosition(now - s.StartServerTime, entry.CurrentDuration);
                s.Phase = PlaybackPhase.Paused;
                changed = true;
                break;
            case PlaybackPhase.Paused when on:
                // Resuming back-dates the start: paused at 60 and resumed at now = 130 gives
                // StartServerTime 70, so now minus start is 60 again.
                s.StartServerTime = now - s.PausedPosition;
                s.Phase = PlaybackPhase.Playing;
                changed = true;
                break;
            case PlaybackPhase.Loading:
                // Not ready yet: remember the intent, FinishLoading applies it.
                if (s.PlayWhenReady != on)
                {
                    s.PlayWhenReady = on;
                    changed = true;
                }

                break;
        }

        // The queue is not resent; clients keep their copy because the generation is unchanged.
        if (changed) BroadcastState(entry, false);
    }

    /// <summary>
    /// Called after the player finished loading its boombox. Pulls the authoritative state
    /// (including late joiners in a lobby that already has music going on).
    /// </summary>
    public static void OnPlayerRegistered(BoomboxTrackPlayer player)
    {
        if (player == null) return;
        ulong id = player.Id;

        // The authority applies a Clone of its entry's state rather than the entry's own object; a
        // client falls back to the state it parked while the boombox did not exist.
        if (IsAuthority && ServerStates.TryGetValue(id, out ServerEntry entry))
        {
            player.ApplyState(entry.State.Clone());
        }
        else if (PendingStates.TryGetValue(id, out BoomboxState pending))
        {
            // Removed before applying, so a parked state is applied at most once.
            PendingStates.Remove(id);
            player.ApplyState(pending);
        }
    }

    /// <summary>
    /// Clients drop any parked state; the authority also drops the entry, so a re-created boombox
    /// with this id starts without a playlist and with no recorded stop generation.
    /// </summary>
    public static void OnPlayerDestroyed(ulong id)
    {
        PendingStates.Remove(id);
        if (IsAuthority) ServerStates.Remove(id);
    }

    // ------------------------------------------------------------------ host actions

    /// <summary>
    /// Host-side guard for client requests. Rate limiting, optional host-only controls and a
    /// plausibility radius check so a modified client cannot control a boombox it is not
    /// even standing near.
    /// </summary>
    private static bool Authorize(ulong sender, ulong boomboxId, bool isControl,
        out BoomboxTrackPlayer player)
    {
        // The lookup runs for every request; an unknown id sends a Rejected notice back to the
        // sender.
        player = BoomboxTrackPlayer.Find(boomboxId);
        if (player == null)
        {
            SendNotice(sender, NoticeCode.Rejected, "boombox not found");
            return false;
        }

        // With isControl false only the existence check applies.
        if (!isControl) return true;

        // Requests from the local machine skip the host-only setting, the rate limit and the
        // radius check.
        bool isHost = sender == LocalClientId;
        if (!isHost && Cfg.onlyHostCanControl.Value)
        {
            SendNotice(sender, NoticeCode.OnlyHost, string.Empty);
            return false;
        }

        if (!isHost)
        {
            float now = Time.realtimeSinceStartup;
            // The time is stored only when this check passes: a request at 10.0 s blocks until
            // 10.75 s, one at 10.5 s is rejected without moving that, and one at 10.8 s passes. It
            // is stored before the radius check, so a request later refused for distance still
            // counts.
            if (LastRequestAt.TryGetValue(sender, out float last) &&
                now - last < MinSecondsBetweenRequests)
            {
                SendNotice(sender, NoticeCode.RateLimited, "too many requests");
                return false;
            }

            LastRequestAt[sender] = now;

            // A radius of 0 or less disables the check, as does an unknown position; with radius
            // 10 a player 12 m away passes and one 12.1 m away is rejected.
            float radius = Cfg.commandRadius.Value;
            if (radius > 0f && TryGetPlayerPosition(sender, out Vector3 pos) &&
                Vector3.Distance(pos, player.transform.position) > radius + 2f) // 2 m latency slack
            {
                SendNotice(sender, NoticeCode.Rejected, "too far from the boombox");
                return false;
            }
        }

        return true;
    }

    /// <summary>Start a new playlist (host side of <see cref="RequestPlay"/>).</summary>
    private static void HandlePlayRequest(ulong sender, ulong boomboxId,
        List<TrackInfo> tracks, int startIndex)
    {
        if (!Authorize(sender, boomboxId, true, out BoomboxTrackPlayer player)) return;
        ApplyPlayRequest(sender, boomboxId, player, tracks, startIndex);
    }

    /// <summary>Server side: checks every track against the local-track policy and the allowed
    /// domains, returns what was accepted.</summary>
    private static List<TrackInfo> FilterTracks(ulong sender, List<TrackInfo> tracks, int max)
    {
        var accepted = new List<TrackInfo>();
        bool rejectedLocal = false;
        // A null list reads as empty; the loop stops once max tracks are accepted, so with max 2
        // and three valid tracks the third is dropped without a notice.
        foreach (TrackInfo t in tracks ?? new List<TrackInfo>())
        {
            if (accepted.Count >= max) break;
            if (t == null) continue;

            if (t.Source == TrackSource.Local)
            {
                // Host decides the lobby policy here, not the track's origin machine.
                if (!Cfg.allowLocalTracks.Value)
                {
                    rejectedLocal = true;
                    continue;
                }
            }
            else if (!Downloader.TryParseAllowedUrl(t.Url, out _, out string why))
            {
                // Client cannot be trusted to have checked its own URL;
                // a modified client must not be able to make us fetch arbitrary hosts.
                ModLog.Warn("Host rejected a track from client " + sender + ": " + why);
                continue;
            }

            accepted.Add(t);
        }

        // The sender is notified only when nothing was accepted; partial rejections are logged
        // (URL) or silent (local).
        if (accepted.Count == 0)
        {
            // LocalNotAllowed takes precedence when at least one local track was refused, even if
            // URL tracks were refused too.
            if (rejectedLocal) SendNotice(sender, NoticeCode.LocalNotAllowed, string.Empty);
            else SendNotice(sender, NoticeCode.Rejected, "no valid track (check AllowedDomains)");
        }

        return accepted;
    }

    /// <summary>
    /// Shared by play and by append-without-queue: filters against maxPlaylistItems, replaces the
    /// whole queue and starts a fresh load under a new generation.
    /// </summary>
    private static void ApplyPlayRequest(ulong sender, ulong boomboxId,
        BoomboxTrackPlayer player, List<TrackInfo> tracks, int startIndex)
    {
        List<TrackInfo> accepted = FilterTracks(sender, tracks, Cfg.maxPlaylistItems.Value);
        if (accepted.Count == 0) return;

        // Reuses the existing entry or creates one seeded with the generation recorded at the last
        // stop.
        ServerEntry entry = GetOrCreateEntry(boomboxId);
        BoomboxState s = entry.State;
        // A playlist sent while the vanilla boombox is already playing keeps playing once loaded,
        // even with auto-play off.
        bool wasPlaying = player.Boombox != null && player.Boombox.isPlayingMusic;

        // The new generation makes load reports and skip votes for the old queue stop matching,
        // and tells clients to replace their list.
        s.Generation++;
        s.Queue = accepted;
        // Out-of-range start indexes are clamped rather than rejected: 7 on a 3-track queue starts
        // track 2, -4 starts track 0.
        s.Index = Mathf.Clamp(startIndex, 0, accepted.Count - 1);
        s.Phase = PlaybackPhase.Loading;
        s.PlayWhenReady = Cfg.autoPlayOnLoad.Value || wasPlaying;
        s.Loop = Cfg.loopQueue.Value;
        s.PausedPosition = 0;
        s.StartServerTime = 0;

        // Opens the readiness window: clears reports and sets the deadline after which Tick starts
        // playback regardless.
        entry.BeginLoad(Now, Cfg.prepareTimeout.Value);
        SkipVotes.Remove(boomboxId);

        ModLog.Info("Boombox " + boomboxId + ": new queue of " + accepted.Count +
                    " track(s) from client " + sender + " (generation " + s.Generation + ").");
        // Broadcast with the queue, since clients have no other way to learn the new list.
        BroadcastState(entry, true);
    }


    /// <summary>Append tracks server side: without a host queue it becomes a play request instead,
    /// capped at <see cref="Configs.maxPlaylistItems"/>.</summary>
    private static void HandleAppendRequest(ulong sender, ulong boomboxId, List<TrackInfo> tracks)
    {
        if (!Authorize(sender, boomboxId, true, out BoomboxTrackPlayer player)) return;

        if (!ServerStates.TryGetValue(boomboxId, out ServerEntry entry) || !entry.State.HasQueue)
        {
            // Nothing to append to -> start a playlist instead of rejecting.
            ApplyPlayRequest(sender, boomboxId, player, tracks, 0);
            return;
        }

        // Room is the configured maximum minus the current length: max 50 with 48 queued lets at
        // most 2 of the offered tracks through FilterTracks.
        int room = Cfg.maxPlaylistItems.Value - entry.State.Queue.Count;
        if (room <= 0)
        {
            SendNotice(sender, NoticeCode.QueueFull, string.Empty);
            return;
        }
        List<TrackInfo> accepted = FilterTracks(sender, tracks, room);
        if (accepted.Count == 0) return;

        // Appending keeps generation, index and phase, so current playback and its load reports
        // stay valid; the queue is resent so clients get the longer list.
        entry.State.Queue.AddRange(accepted);
        ModLog.Info("Boombox " + boomboxId + ": client " + sender + " appended " + accepted.Count +
                    " track(s).");
        BroadcastState(entry, true);
    }

    /// <summary>
    /// Moves the position of the current track without reloading it.
    /// </summary>
    private static void HandleSeekRequest(ulong sender, ulong boomboxId, double seconds)
    {
        if (!Authorize(sender, boomboxId, true, out BoomboxTrackPlayer player)) return;
        if (!ServerStates.TryGetValue(boomboxId, out ServerEntry entry) || !entry.State.HasQueue) return;
        // Non-finite values from the wire are dropped before clamping.
        if (double.IsNaN(seconds) || double.IsInfinity(seconds)) return;

        double target = ClampPosition(seconds, entry.CurrentDuration);
        BoomboxState s = entry.State;
        switch (s.Phase)
        {
            case PlaybackPhase.Playing:
                // A playing seek moves the start back: seeking to 30 at now = 500 sets the start
                // to 470.
                s.StartServerTime = Now - target;
                break;
            case PlaybackPhase.Paused:
                s.PausedPosition = target;
                break;
            default:
                // Loading and Idle have no position to move, so the sender is told instead.
                SendNotice(sender, NoticeCode.Rejected, "the track is still loading");
                return;
        }

        // Same generation, so clients keep their queue and only adopt the new timing.
        BroadcastState(entry, false);
    }

    /// <summary>
    /// Resolves the target index, wraps it, runs the skip vote and hands the change to JumpTo.
    /// </summary>
    private static void HandleTrackRequest(ulong sender, ulong boomboxId, int index)
    {
        if (!Authorize(sender, boomboxId, true, out BoomboxTrackPlayer player)) return;
        if (!ServerStates.TryGetValue(boomboxId, out ServerEntry entry) || !entry.State.HasQueue) return;

        BoomboxState s = entry.State;
        int target;
        // On a 5-track queue, next from 4 gives 5, which wraps to 0, and previous from 0 gives -1,
        // which wraps to 4; explicit indexes wrap the same way, 9 becoming 0 and -7 becoming 4.
        if (index == TrackNext) target = s.Index + 1;
        else if (index == TrackPrevious) target = s.Index - 1;
        else target = index;

        int count = s.Queue.Count;
        if (target >= count) target = 0;
        if (target < 0) target = count - 1;

        // Explicitly choosing the current track does nothing; next or previous on a one-track
        // queue lands on the same index and continues, so JumpTo reloads it.
        if (target == s.Index && index != TrackNext && index != TrackPrevious) return;
        // With voting on, a non-host request may only record a vote here; the jump happens once
        // PassesVote returns true.
        if (!PassesVote(sender, entry, player, target)) return;

        // Playback continues on the new track if it was playing or about to play; a paused boombox
        // stays paused.
        bool keepPlaying = s.Phase == PlaybackPhase.Playing ||
                           (s.Phase == PlaybackPhase.Loading && s.PlayWhenReady);
        JumpTo(entry, target, keepPlaying);
    }

    /// <summary>
    /// Clears the playlist, tells every client and forgets the entry while keeping its generation.
    /// </summary>
    private static void HandleStopRequest(ulong sender, ulong boomboxId)
    {
        if (!Authorize(sender, boomboxId, true, out BoomboxTrackPlayer player)) return;
        if (!ServerStates.TryGetValue(boomboxId, out ServerEntry entry)) return;

        BoomboxState s = entry.State;
        // The bumped generation and empty queue go out with the Idle state before the entry is
        // removed, so clients drop their list.
        s.Generation++;
        s.Phase = PlaybackPhase.Idle;
        s.Queue = new List<TrackInfo>();
        s.Index = 0;
        s.PlayWhenReady = false;

        BroadcastState(entry, true);
        // Recorded after the broadcast and before removal; GetOrCreateEntry seeds the next entry
        // for this id from it.
        StoppedGenerations[boomboxId] = s.Generation;
        ServerStates.Remove(boomboxId);
        SkipVotes.Remove(boomboxId);
    }

    private static void HandleFullStateRequest(ulong sender, ulong boomboxId)
    {
        // ulong.MaxValue asks for every boombox (as after Hello); otherwise only the matching id
        // is sent, and an unknown id sends nothing.
        foreach (KeyValuePair<ulong, ServerEntry> kv in ServerStates)
        {
            if (boomboxId == ulong.MaxValue || kv.Key == boomboxId)
                SendStateTo(sender, kv.Value.State, true);
        }
    }

    /// <summary>
    /// Collects readiness from each machine for the current load; IsLoadComplete reads the result
    /// on the next tick.
    /// </summary>
    private static void HandleLoadReport(ulong sender, ulong boomboxId,
        int generation, int index, bool success, double clipLength)
    {
        // Reports for boomboxes without an entry, stopped or never started, are dropped.
        if (!ServerStates.TryGetValue(boomboxId, out ServerEntry entry)) return;
        BoomboxState s = entry.State;

        // Stale report from a previous track/generation: ignored.
        if (s.Generation != generation || s.Index != index) return;

        // Failed loads are recorded too, so a client that cannot load does not hold up
        // IsLoadComplete.
        entry.Reports.Add(sender);
        // A client's length is used only while none is known, and the host's own report always
        // overwrites it: metadata 0, a client reports 181.2, the host then reports 181.0, and
        // 181.0 is kept.
        if (success && clipLength > 0 && (entry.CurrentDuration <= 0 || sender == LocalClientId))
        {
            // The host's own decode is authoritative; other clients may round differently.
            entry.CurrentDuration = clipLength;
        }

        if (!success)
        {
            ModLog.Info("Client " + sender + " could not load track " + index + " of boombox " +
                        boomboxId + ".");
        }
    }

    // ------------------------------------------------------------------ server loop

    /// <summary>Skip vote: a skip only RECORDS a vote (spam cannot kick the music); the change
    /// happens once more than half of the nearby players agree. The host itself skips directly.</summary>
    private static bool PassesVote(ulong sender, ServerEntry entry, BoomboxTrackPlayer player, int target)
    {
        // The host, a disabled vote setting, offline play and a mod-less host all bypass voting.
        if (sender == LocalClientId || !Cfg.requireVoteToSkip.Value || !IsOnline || _hostWithoutMod)
            return true;

        BoomboxState s = entry.State;
        List<ulong> eligible = EligibleVoters(player);
        // Senders outside the radius are refused; everybody counts as near when the radius is 0 or
        // their position is unknown.
        if (!eligible.Contains(sender))
        {
            SendNotice(sender, NoticeCode.Rejected, "too far from the boombox to vote");
            return false;
        }

        // Lobbies of 1-2: no vote, so small crews are not blocked.
        if (eligible.Count <= 2) return true;

        // A vote accumulates only while generation, current index and target stay the same; any
        // change starts a fresh vote with no voters.
        if (!SkipVotes.TryGetValue(s.BoomboxId, out SkipVote vote) ||
            vote.Generation != s.Generation || vote.Index != s.Index || vote.Target != target)
        {
            vote = new SkipVote { Generation = s.Generation, Index = s.Index, Target = target };
            SkipVotes[s.BoomboxId] = vote;
        }

        vote.Voters.Add(sender);
        // Voters who have left the radius since voting are dropped before counting.
        vote.Voters.RemoveWhere(id => !eligible.Contains(id));

        // A strict majority of eligible voters: 3 eligible need 2, 4 need 3, 5 need 3.
        int needed = eligible.Count / 2 + 1;
        if (vote.Voters.Count < needed)
        {
            // The argument is "voters/needed", which ShowNotice splits back apart.
            BroadcastVoteNotice(NoticeCode.VoteRegistered, vote.Voters.Count + "/" + needed);
            return false;
        }

        // The vote is cleared before the jump; JumpTo clears it again.
        SkipVotes.Remove(s.BoomboxId);
        BroadcastVoteNotice(NoticeCode.VotePassed, string.Empty);
        return true;
    }

    private static List<ulong> EligibleVoters(BoomboxTrackPlayer player)
    {
        // The host is included; any voter whose position cannot be found counts as within range.
        float radius = Cfg.commandRadius.Value;
        var ids = new List<ulong>();
        foreach (ulong id in ConnectedModdedClients())
        {
            if (radius <= 0f || !TryGetPlayerPosition(id, out Vector3 pos) ||
                Vector3.Distance(pos, player.transform.position) <= radius + 2f)
                ids.Add(id);
        }

        return ids;
    }

    /// <summary>Shows a vote notice locally and sends it only to clients new enough to read the
    /// vote count argument.</summary>
    private static void BroadcastVoteNotice(NoticeCode code, string argument)
    {
        ShowNotice(code, argument);

        // Older clients do not know these notices; only send to peers that understand them.
        List<ulong> to = RemoteModdedClients().Where(id =>
            ClientVersions.TryGetValue(id, out Version v) && v >= AppendSupportedSince).ToList();
        if (to.Count == 0) return;

        Send(to, MessageType.Notice, (ref FastBufferWriter w) =>
        {
            w.WriteValueSafe((byte)code);
            WriteString(ref w, argument);
        });
    }

    /// <summary>
    /// Points the entry at another track and restarts the readiness wait; FinishLoading later sets
    /// the start time.
    /// </summary>
    private static void JumpTo(ServerEntry entry, int index, bool keepPlaying)
    {
        // Any pending vote is dropped because the index it refers to changes.
        SkipVotes.Remove(entry.State.BoomboxId);
        BoomboxState s = entry.State;
        // Next or previous on a one-track queue keeps the index: a new generation (sent with the
        // queue) makes every player load it anew and report, as for any other index.
        bool reload = index == s.Index;
        // Only a same-index reload bumps the generation and resends the queue; a different index
        // keeps the generation, and reports for the old index stop matching through the index
        // check in HandleLoadReport.
        if (reload) s.Generation++;
        s.Index = index;
        s.Phase = PlaybackPhase.Loading;
        s.PlayWhenReady = keepPlaying;
        s.PausedPosition = 0;

        entry.BeginLoad(Now, Cfg.prepareTimeout.Value);
        BroadcastState(entry, reload);
    }

    /// <summary>Periodic: start tracks, detect end of track, send keep-alive state.</summary>
    private static void Tick()
    {
        try
        {
            // The handshake timeout is checked every tick, before the authority-only work.
            TickHandshake();

            // Non-authorities, and authorities without any boombox state, stop here.
            if (!IsAuthority || ServerStates.Count == 0) return;

            double now = Now;
            List<ulong> dead = null;

            // Iterates a snapshot; stale entries are collected in dead and removed after the loop.
            foreach (KeyValuePair<ulong, ServerEntry> kv in ServerStates.ToList())
            {
                ServerEntry entry = kv.Value;
                BoomboxTrackPlayer player = BoomboxTrackPlayer.Find(kv.Key);
                if (player == null)
                {
                    // Boombox was unloaded; only prune when the entry is stale
                    // (30 s without a player) so a brief absence does not reset playback.
                    if (now - entry.LastSeenPlayer > 30)
                    {
                        dead ??= new List<ulong>();
                        dead.Add(kv.Key);
                    }

                    continue;
                }

                // Refreshed on each tick that finds the player, so the 30 s window counts from its
                // last appearance.
                entry.LastSeenPlayer = now;
                BoomboxState s = entry.State;

                // At most one of the two checks runs per entry per tick, so a track that finishes
                // loading is checked for its end from the next tick on.
                if (s.Phase == PlaybackPhase.Loading && IsLoadComplete(entry, now))
                {
                    FinishLoading(entry, player, now);
                }
                else if (s.Phase == PlaybackPhase.Playing)
                {
                    CheckEndOfTrack(entry, now);
                }

                // NextSyncAt starts at 0, so a new entry is broadcast on its first tick, then
                // every syncInterval seconds without the queue.
                if (now >= entry.NextSyncAt)
                {
                    entry.NextSyncAt = now + Cfg.syncInterval.Value;
                    BroadcastState(entry, false);
                }
            }

            if (dead != null)
            {
                foreach (ulong id in dead) ServerStates.Remove(id);
            }
        }
        catch (Exception ex)
        {
            ModLog.Error("Multiplayer tick failed", ex);
        }
    }

    /// <summary>
    /// Client side: if the host never answers HelloAck we declare the host mod-less and stop
    /// sending messages into the void.
    /// </summary>
    private static void TickHandshake()
    {
        // Runs only on a listening client that has sent Hello and has neither an ack nor a timeout
        // yet.
        if (!IsOnline || Net.IsServer || _helloAcked || _hostWithoutMod || _helloSentAt < 0f) return;
        if (Time.realtimeSinceStartup - _helloSentAt < HelloTimeoutSeconds) return;

        // IsAuthority becomes true from here, so this client runs its boomboxes locally until a
        // late HelloAck clears the flag.
        _hostWithoutMod = true;
        ModLog.Warn("The host did not answer the Boombox Controller handshake; running in local-only mode.");
        Notify(Configs.lang.hostNoMod.Value, "Boombox");
    }

    /// <summary>
    /// Decides whether the current load may start: deadline first, then the local report, then
    /// (when configured) every connected modded client.
    /// </summary>
    private static bool IsLoadComplete(ServerEntry entry, double now)
    {
        // The deadline overrides everything, so at timeout playback proceeds even without the
        // local report.
        if (now >= entry.LoadDeadline)
        {
            ModLog.Info("Boombox " + entry.State.BoomboxId + ": load timeout reached, starting anyway.");
            return true;
        }

        // The local player must have the clip before anything starts.
        if (!entry.Reports.Contains(LocalClientId)) return false;

        // Without a host mod there is nobody to coordinate with; start as soon as we are ready.
        if (!IsOnline || _hostWithoutMod || !Cfg.waitForAllPlayers.Value) return true;

        // Checks only currently connected ids, so a player who left mid-load no longer blocks the
        // start.
        foreach (ulong id in ConnectedModdedClients())
        {
            if (!entry.Reports.Contains(id)) return false;
        }

        return true;
    }

    /// <summary>
    /// Turns a finished load into Playing or Paused and announces it.
    /// </summary>
    private static void FinishLoading(ServerEntry entry, BoomboxTrackPlayer player, double now)
    {
        BoomboxState s = entry.State;
        // An empty battery or no play intent leaves the new track paused at position 0.
        if (s.PlayWhenReady && !player.IsBatteryEmpty)
        {
            s.Phase = PlaybackPhase.Playing;
            // The start lies 0.75 s in the future, so now minus StartServerTime stays negative for
            // the first 0.75 s on every machine.
            s.StartServerTime = now + StartLeadInSeconds;
        }
        else
        {
            s.Phase = PlaybackPhase.Paused;
            s.PausedPosition = 0;
            s.PlayWhenReady = false;
        }

        // Queue-less: clients already hold the list for this generation.
        BroadcastState(entry, false);
    }

    /// <summary>
    /// Runs while Playing: advances to the next track, wraps when looping, or rewinds and pauses at
    /// the end of the queue.
    /// </summary>
    private static void CheckEndOfTrack(ServerEntry entry, double now)
    {
        // In the check below && binds tighter than ||: a one-track looping queue never ends, and
        // neither does any track whose duration is 0 or unknown.
        BoomboxState s = entry.State;

        // Infinite streams and a single looping clip have no "end".
        if (s.Queue.Count == 1 && s.Loop || entry.CurrentDuration <= 0) return;
        // With duration 180 started at 1000, the track ends once now reaches 1180.35.
        if (now - s.StartServerTime < entry.CurrentDuration + EndOfTrackGraceSeconds) return;

        int next = s.Index + 1;
        if (next < s.Queue.Count)
        {
            JumpTo(entry, next, true);
        }
        else if (s.Loop)
        {
            JumpTo(entry, 0, true);
        }
        else
        {
            // End of playlist: rewind to the first track and stay paused. A one-track queue keeps
            // its index, so a new generation makes the players report the clip length again.
            bool reload = s.Index == 0;
            // The rewind stays Paused, not Loading, so FinishLoading does not run; BeginLoad only
            // refreshes the deadline, the reports and the duration of track 0.
            if (reload) s.Generation++;
            s.Index = 0;
            s.Phase = PlaybackPhase.Paused;
            s.PausedPosition = 0;
            s.PlayWhenReady = false;
            entry.BeginLoad(now, Cfg.prepareTimeout.Value);
            BroadcastState(entry, reload);
        }
    }

    private static ServerEntry GetOrCreateEntry(ulong boomboxId)
    {
        // A new entry takes the generation of the last stop, or 0, and its LastSeenPlayer starts
        // now so the 30 s prune counts from creation.
        if (!ServerStates.TryGetValue(boomboxId, out ServerEntry entry))
        {
            entry = new ServerEntry
            {
                State = new BoomboxState
                {
                    BoomboxId = boomboxId,
                    Generation = StoppedGenerations.GetValueOrDefault(boomboxId),
                },
                LastSeenPlayer = Now,
            };
            ServerStates[boomboxId] = entry;
        }

        return entry;
    }

    /// <summary>Connected players that run this mod, host included; excludes vanilla clients.</summary>
    private static IEnumerable<ulong> ConnectedModdedClients()
    {
        NetworkManager nm = Net;
        // Only the server has the connected id list; everywhere else this yields nothing.
        if (nm == null || !nm.IsServer) yield break;

        foreach (ulong id in nm.ConnectedClientsIds)
        {
            if (ModdedClients.Contains(id)) yield return id;
        }
    }

    private static List<ulong> RemoteModdedClients()
    {
        ulong local = LocalClientId;
        // The host is excluded because it never receives its own named messages; BroadcastState
        // applies its copy directly.
        return ConnectedModdedClients().Where(id => id != local).ToList();
    }

    private static double ClampPosition(double position, double duration)
    {
        // Negatives become 0, and an unknown duration leaves the top open: (-3, 200) gives 0,
        // (250, 200) gives 200, (250, 0) gives 250.
        if (position < 0) position = 0;
        if (duration > 0 && position > duration) position = duration;
        return position;
    }

    private static bool TryGetPlayerPosition(ulong clientId, out Vector3 position)
    {
        position = Vector3.zero;
        StartOfRound sor = StartOfRound.Instance;
        if (sor == null || sor.ClientPlayerList == null || sor.allPlayerScripts == null) return false;
        // Client ids map to indexes in allPlayerScripts through ClientPlayerList; any missing link
        // returns false, which the radius checks treat as near.
        if (!sor.ClientPlayerList.TryGetValue(clientId, out int playerIndex)) return false;
        if (playerIndex < 0 || playerIndex >= sor.allPlayerScripts.Length) return false;

        PlayerControllerB pc = sor.allPlayerScripts[playerIndex];
        if (pc == null) return false;
        position = pc.transform.position;
        return true;
    }

    // ------------------------------------------------------------------ apply / broadcast

    private static void BroadcastState(ServerEntry entry, bool includeQueue)
    {
        BoomboxState s = entry.State;

        // The local player gets the update first, with hasQueue true, so it keeps the full current
        // list even when the remote message omits it.
        ApplyStateLocally(s.Clone(), true);

        // No host mod also means no clients to notify.
        if (!IsOnline || _hostWithoutMod || !Net.IsServer) return;

        // Clients that never sent Hello get no State.
        List<ulong> to = RemoteModdedClients();
        if (to.Count == 0) return;

        // The lambda captures the entry's own state and is run inside Send before this method
        // returns.
        Send(to, MessageType.State, (ref FastBufferWriter w) => WriteState(ref w, s, includeQueue));
    }

    private static void SendStateTo(ulong clientId, BoomboxState state, bool includeQueue)
    {
        if (clientId == LocalClientId)
        {
            // Host answering its own request (it never receives its own named message).
            ApplyStateLocally(state.Clone(), true);
            return;
        }

        // Called with the queue from HandleFullStateRequest, which gives a new or out-of-step
        // client the whole list.
        Send(new List<ulong> { clientId }, MessageType.State, (ref FastBufferWriter w) => WriteState(ref w, state, includeQueue));
    }

    private static void ApplyStateLocally(BoomboxState state, bool hasQueue)
    {
        // The player may not exist yet on this machine; the state is then parked below.
        BoomboxTrackPlayer player = BoomboxTrackPlayer.Find(state.BoomboxId);

        // Queue-less State with an unknown generation means we missed the queue-carrying message.
        // Ask for the full playlist instead of storing an empty queue.
        if (!hasQueue)
        {
            BoomboxState current = null;
            if (player != null) current = player.State;
            // A parked state counts as the current copy when no player exists.
            if (current == null) PendingStates.TryGetValue(state.BoomboxId, out current);

            if (current == null || current.Generation != state.Generation)
            {
                // Stopped (Idle) just means there is nothing to restore.
                if (state.Phase != PlaybackPhase.Idle)
                    SendToServer(MessageType.RequestFullState, (ref FastBufferWriter w) => w.WriteValueSafe(state.BoomboxId));
                return;
            }

            // Same generation: the host re-announced position/playback state without
            // resending the list (toggle, seek, periodic sync). Keep our copy.
            state.Queue = new List<TrackInfo>(current.Queue);
        }

        // Parking replaces any earlier parked state, so only the newest is applied at
        // registration.
        if (player == null)
        {
            PendingStates[state.BoomboxId] = state;
            return;
        }

        player.ApplyState(state);
    }

    private static void SendNotice(ulong clientId, NoticeCode code, string argument)
    {
        // Notices for this machine, and every notice while offline, are shown directly instead of
        // sent.
        if (clientId == LocalClientId || !IsOnline)
        {
            ShowNotice(code, argument);
            return;
        }

        Send(new List<ulong> { clientId }, MessageType.Notice, (ref FastBufferWriter w) =>
        {
            w.WriteValueSafe((byte)code);
            WriteString(ref w, argument);
        });
    }

    private static void ShowNotice(NoticeCode code, string argument)
    {
        Configs.Lang lang = Configs.lang;
        switch (code)
        {
            case NoticeCode.OnlyHost:
                Notify(lang.onlyHost.Value, "Boombox");
                break;
            case NoticeCode.LocalNotAllowed:
                Notify(lang.localNotAllowed.Value, "Boombox");
                break;
            case NoticeCode.VoteRegistered:
            {
                // "2/3" fills @1 with 2 and @2 with 3; a missing part shows "?".
                string[] counts = (argument ?? string.Empty).Split('/');
                Notify(lang.voteSkipRegistered.Value
                        .Replace("@1", counts.Length > 0 ? TrackInfo.SanitizeTitle(counts[0]) : "?")
                        .Replace("@2", counts.Length > 1 ? TrackInfo.SanitizeTitle(counts[1]) : "?"),
                    "Boombox");
                break;
            }
            case NoticeCode.VotePassed:
                Notify(lang.voteSkipPassed.Value, "Boombox");
                break;
            case NoticeCode.QueueFull:
                Notify(lang.queueFull.Value, "Boombox");
                break;
            default:
                // Rejected, RateLimited and any unknown code share the rejected text, with the
                // argument, such as "too many requests", in @1.
                Notify(lang.rejected.Value.Replace("@1", TrackInfo.SanitizeTitle(argument)), "Boombox");
                break;
        }
    }

    // ------------------------------------------------------------------ wire format

    public enum MessageType : byte
    {
        /// <summary>
        /// Values go on the wire as a byte right after the protocol version; changing them breaks
        /// other builds.
        /// </summary>
        Hello = 1,
        HelloAck = 2,

        /// <summary>
        /// Client-to-host requests; OnNamedMessage ignores them on non-servers.
        /// </summary>
        RequestPlay = 10,
        RequestSeek = 11,
        RequestTrack = 12,
        RequestStop = 13,
        RequestFullState = 14,
        LoadReport = 15,
        RequestAppendQueue = 16,

        /// <summary>
        /// Host-to-client only; clients accept it only from the server id.
        /// </summary>
        State = 20,

        Notice = 30,
    }

    public enum NoticeCode : byte
    {
        /// <summary>
        /// Byte values inside Notice messages; VoteRegistered and VotePassed are sent only to
        /// clients at 2.1.0 or later.
        /// </summary>
        OnlyHost = 1,
        Rejected = 2,
        LocalNotAllowed = 3,
        RateLimited = 4,
        VoteRegistered = 5,
        VotePassed = 6,
        QueueFull = 7,
    }

    /// <summary>
    /// Takes the writer by ref because FastBufferWriter is a struct; the header is already written
    /// when the body runs.
    /// </summary>
    private delegate void BodyWriter(ref FastBufferWriter writer);

    /// <summary>Host-side bookkeeping for one boombox.</summary>
    private sealed class ServerEntry
    {
        /// <summary>
        /// The authoritative object that handlers change in place and BroadcastState clones for the
        /// local player.
        /// </summary>
        public BoomboxState State;
        /// <summary>
        /// Server time after which the load counts as complete regardless of reports.
        /// </summary>
        public double LoadDeadline;
        /// <summary>
        /// Server time of the next keep-alive broadcast.
        /// </summary>
        public double NextSyncAt;
        /// <summary>
        /// Server time the player object was last found; entries without a player for 30 s are
        /// pruned in Tick.
        /// </summary>
        public double LastSeenPlayer;
        /// <summary>
        /// Seconds of the current clip; 0 or less means unknown, which disables end detection and
        /// the upper clamp.
        /// </summary>
        public double CurrentDuration;
        /// <summary>
        /// Client ids that reported, successfully or not, for the current generation and index.
        /// </summary>
        public readonly HashSet<ulong> Reports = new();

        public void BeginLoad(double now, float timeoutSeconds)
        {
            // Cleared so that only reports for this load count.
            Reports.Clear();
            LoadDeadline = now + timeoutSeconds;
            TrackInfo track = State.CurrentTrack;
            // Starts from the track's metadata; HandleLoadReport may replace it with a decoded
            // length.
            CurrentDuration = track != null ? track.DurationSeconds : 0;
        }
    }

    /// <summary>
    /// Generation, Index and Target pin a vote to one transition; PassesVote discards it when any
    /// of them differs.
    /// </summary>
    private sealed class SkipVote
    {
        public int Generation;
        public int Index;
        public int Target;
        public readonly HashSet<ulong> Voters = new();
    }

    // ------------------------------------------------------------------ serialization

    private static void WriteHeader(ref FastBufferWriter writer, MessageType type)
    {
        // Every message starts with the protocol version byte and then the type byte, checked in
        // that order by OnNamedMessage.
        writer.WriteValueSafe(ProtocolVersion);
        writer.WriteValueSafe((byte)type);
    }

    private static void WriteString(ref FastBufferWriter writer, string value)
    {
        value = value ?? string.Empty;
        // Truncation counts chars: a 3000-char title arrives as its first 2048.
        if (value.Length > MaxStringOnWire) value = value.Substring(0, MaxStringOnWire);
        // False turns off the one-byte-per-char encoding; ReadString reads with the same flag, so
        // both sides must agree.
        writer.WriteValueSafe(value, false);
    }

    private static string ReadString(ref FastBufferReader reader)
    {
        reader.ReadValueSafe(out string value, false);
        // Null becomes empty and the length cap is applied again on the reading side.
        if (value == null) return string.Empty;
        return value.Length > MaxStringOnWire ? value.Substring(0, MaxStringOnWire) : value;
    }

    private static void WriteQueue(ref FastBufferWriter writer, List<TrackInfo> queue)
    {
        // A null queue writes count 0, and a longer queue sends only its first 100 tracks,
        // matching ReadQueue's limit.
        int count = queue == null ? 0 : Math.Min(queue.Count, MaxQueueOnWire);
        writer.WriteValueSafe(count);

        for (int i = 0; i < count; i++)
        {
            TrackInfo t = queue[i];
            writer.WriteValueSafe((byte)t.Source);
            // Local tracks never carry a URL; only their source, hash, title and duration go out.
            WriteString(ref writer, t.Source == TrackSource.Local ? string.Empty : t.Url);
            WriteString(ref writer, t.LocalHash);
            WriteString(ref writer, t.Title);
            writer.WriteValueSafe(t.DurationSeconds);
        }
    }

    private static List<TrackInfo> ReadQueue(ref FastBufferReader reader)
    {
        reader.ReadValueSafe(out int count);
        // A negative or over-100 count throws; OnNamedMessage catches it and drops the whole
        // message.
        if (count < 0 || count > MaxQueueOnWire) throw new InvalidDataException("queue length " + count);

        var list = new List<TrackInfo>(count);
        for (int i = 0; i < count; i++)
        {
            reader.ReadValueSafe(out byte source);
            string url = ReadString(ref reader);
            string hash = ReadString(ref reader);
            string title = ReadString(ref reader);
            reader.ReadValueSafe(out double duration);

            // Entries that FromWire rejects are skipped, so the list can be shorter than count
            // while the reader still moves past every entry.
            TrackInfo ti = TrackInfo.FromWire(source, url, hash, title, duration);
            if (ti != null) list.Add(ti);
        }

        return list;
    }

    private static void WriteState(ref FastBufferWriter writer, BoomboxState state, bool includeQueue)
    {
        // Field order is the wire layout; ReadState reads the fields back in the same order.
        writer.WriteValueSafe(state.BoomboxId);
        writer.WriteValueSafe(state.Generation);
        writer.WriteValueSafe(state.Index);
        writer.WriteValueSafe((byte)state.Phase);
        writer.WriteValueSafe(state.StartServerTime);
        writer.WriteValueSafe(state.PausedPosition);
        writer.WriteValueSafe(state.PlayWhenReady);
        writer.WriteValueSafe(state.Loop);
        // Tells the receiver whether a queue follows, and so whether it must keep its own copy.
        writer.WriteValueSafe(includeQueue);

        if (includeQueue) WriteQueue(ref writer, state.Queue);
    }

    private static BoomboxState ReadState(ref FastBufferReader reader, out bool hasQueue)
    {
        var state = new BoomboxState();
        reader.ReadValueSafe(out state.BoomboxId);
        reader.ReadValueSafe(out state.Generation);
        reader.ReadValueSafe(out state.Index);
        reader.ReadValueSafe(out byte phase);
        reader.ReadValueSafe(out state.StartServerTime);
        reader.ReadValueSafe(out state.PausedPosition);
        reader.ReadValueSafe(out state.PlayWhenReady);
        reader.ReadValueSafe(out state.Loop);
        reader.ReadValueSafe(out hasQueue);

        // Checked after all fixed fields are read; a bad phase throws and the message is dropped.
        if (phase > MaxPhaseOnWire) throw new InvalidDataException("phase " + phase);
        state.Phase = (PlaybackPhase)phase;

        // Non-finite times and negative pause positions become 0 before any position math uses
        // them.
        if (double.IsNaN(state.StartServerTime) || double.IsInfinity(state.StartServerTime))
            state.StartServerTime = 0;
        if (double.IsNaN(state.PausedPosition) || double.IsInfinity(state.PausedPosition) || state.PausedPosition < 0)
            state.PausedPosition = 0;

        state.Queue = hasQueue ? ReadQueue(ref reader) : new List<TrackInfo>();
        // The index is clamped only when a non-empty queue arrived; a queue-less state keeps the
        // index as sent.
        if (hasQueue && state.Queue.Count > 0) state.Index = Mathf.Clamp(state.Index, 0, state.Queue.Count - 1);
        return state;
    }

    // ------------------------------------------------------------------ messaging

    private static void SendToServer(MessageType type, BodyWriter body)
    {
        NetworkManager nm = Net;
        // The host never sends to itself, since authority paths call handlers directly, and
        // nothing is sent once the host is declared mod-less.
        if (nm == null || !nm.IsListening || nm.IsServer || _hostWithoutMod) return;
        if (nm.CustomMessagingManager == null) return;

        // Native Temp buffer, disposed in finally on every path, including a failed send.
        var writer = new FastBufferWriter(InitialMessageBytes, Allocator.Temp, MaxMessageBytes);
        try
        {
            WriteHeader(ref writer, type);
            body(ref writer);
            nm.CustomMessagingManager.SendNamedMessage(Channel, NetworkManager.ServerClientId, writer, Delivery);
        }
        catch (Exception ex)
        {
            ModLog.Error("Could not send " + type + " to the host", ex);
        }
        finally
        {
            writer.Dispose();
        }
    }

    private static void Send(List<ulong> clientIds, MessageType type, BodyWriter body)
    {
        NetworkManager nm = Net;
        if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) return;
        // Nothing is sent for an empty recipient list.
        if (clientIds == null || clientIds.Count == 0) return;

        var writer = new FastBufferWriter(InitialMessageBytes, Allocator.Temp, MaxMessageBytes);
        try
        {
            WriteHeader(ref writer, type);
            body(ref writer);
            nm.CustomMessagingManager.SendNamedMessage(Channel, clientIds, writer, Delivery);
        }
        catch (Exception ex)
        {
            ModLog.Error("Could not send " + type + " to " + clientIds.Count + " client(s)", ex);
        }
        finally
        {
            writer.Dispose();
        }
    }

    /// <summary>Malformed input is caught and logged so a bad packet drops quietly.</summary>
    private static void OnNamedMessage(ulong senderClientId, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out byte protoVersion);
            // Versions below and above the supported range are both dropped before the type byte
            // is read.
            if (protoVersion < ProtocolVersionMin || protoVersion > ProtocolVersionMax)
            {
                // Version skew is expected in mixed lobbies; we just stop talking.
                // One warning is enough to know why synchronization is not happening.
                if (!_versionWarningShown)
                {
                    _versionWarningShown = true;
                    ModLog.Warn("Ignoring Boombox Controller messages with protocol " + protoVersion +
                                " (supported: " + ProtocolVersionMin + "-" + ProtocolVersionMax +
                                "). Everybody should use compatible mod versions.");
                }

                return;
            }

            reader.ReadValueSafe(out byte typeByte);
            var type = (MessageType)typeByte;
            NetworkManager nm = Net;
            // Direction gates: requests are accepted only on the server; HelloAck, State and
            // Notice only on clients and only from the server id.
            bool isServer = nm != null && nm.IsServer;
            bool fromServer = senderClientId == NetworkManager.ServerClientId;

            switch (type)
            {
                case MessageType.Hello:
                    if (!isServer) return;
                    string clientVersion = ReadString(ref reader);
                    // Hello is what marks a client as modded; from then on it receives State
                    // broadcasts and counts for load waits and votes.
                    ModdedClients.Add(senderClientId);
                    ClientVersions[senderClientId] = ParseVersion(clientVersion);
                    ModLog.Info("Client " + senderClientId + " runs Boombox Controller " + clientVersion + ".");
                    Send(
                        new List<ulong> { senderClientId },
                        MessageType.HelloAck,
                        (ref FastBufferWriter w) => WriteString(ref w, "2.1.0"));
                    // A new client gets every existing playlist with its queue at once, which
                    // covers joining during playback.
                    HandleFullStateRequest(senderClientId, ulong.MaxValue);
                    break;

                case MessageType.HelloAck:
                    if (isServer || !fromServer) return;
                    string hostVersion = ReadString(ref reader);
                    _helloAcked = true;
                    // A late ack undoes the timeout's mod-less fallback.
                    _hostWithoutMod = false;
                    _hostVersion = ParseVersion(hostVersion);
                    ModLog.Info("Host runs Boombox Controller " + hostVersion + "; multiplayer sync active.");
                    break;

                case MessageType.RequestPlay:
                    if (!isServer) return;
                    reader.ReadValueSafe(out ulong playBoombox);
                    List<TrackInfo> playQueue = ReadQueue(ref reader);
                    reader.ReadValueSafe(out int startIndex);
                    HandlePlayRequest(senderClientId, playBoombox, playQueue, startIndex);
                    break;

                case MessageType.RequestAppendQueue:
                    if (!isServer) return;
                    reader.ReadValueSafe(out ulong appendBoombox);
                    List<TrackInfo> appendQueue = ReadQueue(ref reader);
                    HandleAppendRequest(senderClientId, appendBoombox, appendQueue);
                    break;

                case MessageType.RequestSeek:
                    if (!isServer) return;
                    reader.ReadValueSafe(out ulong seekBoombox);
                    reader.ReadValueSafe(out double seekTo);
                    HandleSeekRequest(senderClientId, seekBoombox, seekTo);
                    break;

                case MessageType.RequestTrack:
                    if (!isServer) return;
                    reader.ReadValueSafe(out ulong trackBoombox);
                    reader.ReadValueSafe(out int trackIndex);
                    HandleTrackRequest(senderClientId, trackBoombox, trackIndex);
                    break;

                case MessageType.RequestStop:
                    if (!isServer) return;
                    reader.ReadValueSafe(out ulong stopBoombox);
                    HandleStopRequest(senderClientId, stopBoombox);
                    break;

                case MessageType.RequestFullState:
                    if (!isServer) return;
                    reader.ReadValueSafe(out ulong wanted);
                    HandleFullStateRequest(senderClientId, wanted);
                    break;

                case MessageType.LoadReport:
                    if (!isServer) return;
                    reader.ReadValueSafe(out ulong reportBoombox);
                    reader.ReadValueSafe(out int generation);
                    reader.ReadValueSafe(out int index);
                    reader.ReadValueSafe(out bool success);
                    reader.ReadValueSafe(out double clipLength);
                    HandleLoadReport(senderClientId, reportBoombox, generation, index, success, clipLength);
                    break;

                case MessageType.State:
                    if (isServer || !fromServer) return;
                    // ReadState may throw on bad data; the catch below then drops the message
                    // before anything reaches a player.
                    BoomboxState state = ReadState(ref reader, out bool hasQueue);
                    ApplyStateLocally(state, hasQueue);
                    break;

                case MessageType.Notice:
                    if (isServer || !fromServer) return;
                    reader.ReadValueSafe(out byte code);
                    // Unknown notice bytes fall through to the rejected text in ShowNotice.
                    ShowNotice((NoticeCode)code, ReadString(ref reader));
                    break;

                default:
                    ModLog.Debug("Unknown message type " + typeByte + " from " + senderClientId);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Read and handling failures alike end here as one warning per message.
            ModLog.Warn("Dropped a malformed Boombox Controller message from client " + senderClientId + ": " + ex.Message);
        }
    }
}
