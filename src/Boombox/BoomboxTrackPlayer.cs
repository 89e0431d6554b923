/*
 * Turns a synchronized BoomboxState (queue, index, generation, phase, start time or paused
 * position) into playback on one boombox's AudioSource. ApplyState and HandleLocalToggle replace
 * the state and set the vanilla on/off flags. EnsureClipForCurrentTrack then starts an async load
 * keyed by generation, index and track. UpdatePlayback starts, stops or seeks the source against
 * MultiplayerManager.Now, and Update calls it again on a drift timer. Load results go back to
 * MultiplayerManager, and a failed load can fall back to a vanilla song. A static registry
 * supports lookup by Id. Each frame the component also handles volume keys while the boombox is
 * held or hovered, and scales the boombox with the music's loudness.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BoomboxController.Audio;
using BoomboxController.Core;
using BoomboxController.Multiplayer;
using Unity.Netcode;
using UnityEngine;
using GameNetcodeStuff;

namespace BoomboxController.Boombox
{
    /// <summary>
    /// Plays the boombox's custom audio source from its synchronized state. The mod owns the audio
    /// source entirely: the game's StartMusic traffic remains the vanilla toggle/animation, but
    /// AudioClip playback comes from the state machine. Listen-server and clients run the same code.
    /// </summary>
    public sealed class BoomboxTrackPlayer : MonoBehaviour
    {
        /// <summary>
        /// In steady playback UpdatePlayback runs at most once per 0.5 s of unscaled time, unless
        /// the clip has stopped unexpectedly.
        /// </summary>
        private const float DriftCheckInterval = 0.5f;
        /// <summary>
        /// Length of the slow-down effect when music is turned off with pitchDown.
        /// </summary>
        private const float PitchDownSeconds = 1.2f;

        /// <summary>
        /// Every initialized player. Entries destroyed by Unity compare equal to null and are
        /// pruned lazily in Find and All.
        /// </summary>
        private static readonly List<BoomboxTrackPlayer> Registry = new List<BoomboxTrackPlayer>();
        private static BoomboxTrackPlayer _hovered;
        /// <summary>
        /// Starts far in the past, so RecentlyHovered returns null until MarkHovered is first
        /// called.
        /// </summary>
        private static int _hoveredFrame = -1000;

        private NetworkObject _networkObject;
        /// <summary>
        /// The beat pulse takes the RMS of 64 output samples and enlarges the boombox by at most 5%
        /// at full level.
        /// </summary>
        private const int PulseSampleCount = 64;
        private const float PulseMaxBoost = 0.05f;

        /// <summary>
        /// The buffer is reused every sampled frame instead of being allocated each time.
        /// </summary>
        private readonly float[] _outputSamples = new float[PulseSampleCount];
        private Vector3 _pulseBaseScale;
        /// <summary>
        /// The scale this component last wrote. A different current scale means something else
        /// changed it.
        /// </summary>
        private Vector3 _pulseAppliedScale;
        private bool _pulseActive;
        private float _pulseLevel;
        private int _pulseFrame;

        /// <summary>
        /// The loaded custom clip. It belongs to this player until ReleaseClip hands it back to
        /// AudioManager.
        /// </summary>
        private AudioClip _clip;
        private string _clipTrackId;
        /// <summary>
        /// Key of the most recently requested load. A finished load is accepted only if this still
        /// matches its key.
        /// </summary>
        private string _loadKey;
        private CancellationTokenSource _loadCts;
        /// <summary>
        /// True while one of the boombox's own musicAudios is playing because the custom track
        /// failed to load.
        /// </summary>
        private bool _vanillaFallbackActive;
        /// <summary>
        /// While true, UpdatePlayback does not stop the source, so the fade can finish.
        /// </summary>
        private bool _pitchingDown;
        private Coroutine _pitchRoutine;
        private float _nextDriftCheck;
        private bool _registeredWithNetwork;
        /// <summary>
        /// Last spawned network id. It keeps Id stable after despawn, for example when OnDestroy
        /// reports the id.
        /// </summary>
        private ulong _lastNetworkId;

        /// <summary>True when the boombox requires a battery and the inserted battery is empty.</summary>
        public bool IsBatteryEmpty
        {
            // False when no battery is required or none is inserted.
            get { return Boombox != null && Boombox.itemProperties != null && Boombox.itemProperties.requiresBattery && Boombox.insertedBattery != null && Boombox.insertedBattery.empty; }
        }

        public BoomboxItem Boombox { get; private set; }

        public AudioSource Source { get; private set; }

        /// <summary>Last applied state (also the very latest while a new one is loading).</summary>
        public BoomboxState State { get; private set; }

        public TrackLoadStatus Status { get; private set; }

        public string LastError { get; private set; }

        public bool HasCustomQueue => State != null && State.HasQueue;

        public TrackInfo CurrentTrack => State == null ? null : State.CurrentTrack;

        public bool IsHeldByLocalPlayer
        {
            get
            {
                var local = LocalPlayer;
                return local != null && Boombox != null && Boombox.playerHeldBy == local;
            }
        }

        /// <summary>
        /// Priority order: the spawned NetworkObjectId, then the last id seen while spawned, then
        /// an offline id with the top bit set. For example, instance id -2 becomes uint 0xFFFFFFFE
        /// and gives 0x80000000FFFFFFFE.
        /// </summary>
        public ulong Id
        {
            get
            {
                if (Boombox == null)
                {
                    return 0;
                }

                if (_networkObject == null)
                {
                    _networkObject = Boombox.GetComponent<NetworkObject>();
                }

                if (_networkObject != null && _networkObject.IsSpawned)
                {
                    _lastNetworkId = _networkObject.NetworkObjectId;
                    return _lastNetworkId;
                }

                if (_lastNetworkId != 0)
                {
                    return _lastNetworkId;
                }

                // Offline / before spawn: private ID in the high range.
                return 0x8000000000000000UL | (uint)GetInstanceID();
            }
        }

        private static PlayerControllerB LocalPlayer
        {
            get { return GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController; }
        }

        /// <summary>
        /// A single-track queue with Loop on. Only in this case does the AudioSource loop and do
        /// positions wrap by the clip length.
        /// </summary>
        private bool LoopSingle
        {
            get { return State != null && State.Queue.Count == 1 && State.Loop; }
        }

        /// <summary>
        /// Safe to call again for the same boombox: it reuses the component and re-runs Initialize.
        /// </summary>
        public static BoomboxTrackPlayer Attach(BoomboxItem boombox)
        {
            // A player may already be attached to this boombox: we never have two.
            var player = boombox.GetComponent<BoomboxTrackPlayer>();
            if (player == null)
            {
                player = boombox.gameObject.AddComponent<BoomboxTrackPlayer>();
            }

            player.Initialize(boombox);
            return player;
        }

        public static BoomboxTrackPlayer Find(ulong id)
        {
            // Iterates backwards so that RemoveAt on a destroyed entry does not skip the next one.
            for (int i = Registry.Count - 1; i >= 0; i--)
            {
                var player = Registry[i];
                if (player == null)
                {
                    Registry.RemoveAt(i);
                }
                else if (player.Id == id)
                {
                    return player;
                }
            }

            return null;
        }

        public static List<BoomboxTrackPlayer> All
        {
            get
            {
                Registry.RemoveAll(p => p == null);
                // Returns a copy, so callers can iterate while the registry changes.
                return new List<BoomboxTrackPlayer>(Registry);
            }
        }

        public static void ResetAll()
        {
            foreach (var player in All)
            {
                // A null state stops custom audio, cancels loads and turns the boombox off if it
                // had a queue.
                player.ApplyState(null);
            }
        }

        public static void MarkHovered(BoomboxTrackPlayer player)
        {
            _hovered = player;
            _hoveredFrame = Time.frameCount;
        }

        public static BoomboxTrackPlayer RecentlyHovered(int maxFrames)
        {
            // Example: if marked on frame 100, RecentlyHovered(2) returns the player through frame
            // 102 and null from frame 103.
            return _hovered != null && Time.frameCount - _hoveredFrame <= maxFrames ? _hovered : null;
        }

        private void Initialize(BoomboxItem boombox)
        {
            Boombox = boombox;
            Source = boombox.boomboxAudio;
            _networkObject = boombox.GetComponent<NetworkObject>();
            // Guarded because Attach may initialize the same component more than once.
            if (!Registry.Contains(this))
            {
                Registry.Add(this);
            }

            TryRegisterWithNetwork();
        }

        /// <summary>
        /// Registers the boombox with the multiplayer manager once. Online this waits until its
        /// NetworkObject is spawned; offline/singleplayer, the instance ID is enough as local
        /// identifier.
        /// </summary>
        private void TryRegisterWithNetwork()
        {
            if (_registeredWithNetwork || Boombox == null)
            {
                return;
            }

            // Online, registration waits until the NetworkObject is spawned, so the reported Id is
            // the network id. Offline, it registers at once with the instance-based Id.
            if (MultiplayerManager.IsOnline)
            {
                if (_networkObject == null || !_networkObject.IsSpawned)
                {
                    return;
                }
            }

            _registeredWithNetwork = true;
            MultiplayerManager.OnPlayerRegistered(this);
        }

        private void Start()
        {
            // The NetworkObject may have spawned since Initialize.
            TryRegisterWithNetwork();
        }

        private void Update()
        {
            if (Boombox == null || Source == null)
            {
                return;
            }

            if (!_registeredWithNetwork)
            {
                TryRegisterWithNetwork();
            }

            // Volume keys and the pulse run even without a custom queue, so vanilla playback also
            // pulses and responds to the keys.
            HandleVolumeKeys();
            UpdateBeatPulse();

            if (State == null)
            {
                return;
            }

            // Resync at once when the loaded clip should be playing but is not; otherwise check
            // twice per second.
            if ((State.Phase == PlaybackPhase.Playing && Status == TrackLoadStatus.Ready && !IsCustomAudioPlaying) ||
                Time.unscaledTime >= _nextDriftCheck)
            {
                // The next check is scheduled before the update, so an immediate resync also
                // resets the 0.5 s timer.
                _nextDriftCheck = Time.unscaledTime + DriftCheckInterval;
                // Uses forceSeek false, so only drift beyond the configured tolerance causes a
                // seek.
                UpdatePlayback(false);
            }
        }

        private void UpdateBeatPulse()
        {
            // Runs regardless of audible playback so the scale eases back to its relaxed size as the
            // envelope decays after pause / stop.

            bool animate = Plugin.config == null || Plugin.config.pulseWithMusic.Value;
            // Needs both an active AudioSource and the vanilla isPlayingMusic flag. A stop sound
            // alone on a boombox that is off does not pulse.
            bool playingMusic = animate && Source != null && Source.isPlaying && Boombox.isPlayingMusic;

            // Something else may have changed the scale since our last write; if so that scale is
            // the new base.
            if (_pulseActive && transform.localScale != _pulseAppliedScale)
            {
                _pulseBaseScale = transform.localScale;
            }

            // Sample the output every third frame.
            float rawLevel = 0f;
            // _pulseFrame only advances while music plays, so every third playing frame is sampled
            // and the level holds on the frames between.
            if (playingMusic && ++_pulseFrame % 3 == 0)
            {
                Source.GetOutputData(_outputSamples, 0);
                float sumSquares = 0f;
                for (int i = 0; i < PulseSampleCount; i++)
                {
                    sumSquares += _outputSamples[i] * _outputSamples[i];
                }

                // Example: an RMS of 0.2 gives 0.5, and any RMS of 0.4 or more clamps to 1. The
                // Lerp then moves the level 60% toward the new value.
                rawLevel = Mathf.Clamp01(Mathf.Sqrt(sumSquares / PulseSampleCount) * 2.5f);
                // Smooth between fresh samples.
                _pulseLevel = Mathf.Lerp(_pulseLevel, rawLevel, 0.6f);
            }
            else if (!playingMusic)
            {
                // Decays at a frame-rate-independent rate of about 10 per second; at 60 fps it
                // moves about 17% toward zero each frame.
                _pulseLevel = Mathf.Lerp(_pulseLevel, 0f, Mathf.Clamp01(Time.deltaTime * 10f));
            }
            if (!_pulseActive)
            {
                if (!playingMusic)
                {
                    return;
                }

                // The base scale is captured on the first active frame, before any pulse is
                // written.
                _pulseBaseScale = transform.localScale;
                _pulseActive = true;
            }

            // Once the envelope has relaxed while silent, restore the base scale and stop
            // applying any scale at all.
            if (!playingMusic && _pulseLevel < 0.005f)
            {
                transform.localScale = _pulseBaseScale;
                _pulseActive = false;
                _pulseLevel = 0f;
                return;
            }

            // Example: a level of 0.5 scales the base by 1 + 0.5 × 0.05 = 1.025.
            _pulseAppliedScale = _pulseBaseScale * (1f + _pulseLevel * PulseMaxBoost);
            transform.localScale = _pulseAppliedScale;
        }

        /// <summary>Puts the base scale back if nothing else changed it since our last write, then
        /// clears the pulse state.</summary>
        private void RestorePulseScale()
        {
            if (!_pulseActive)
            {
                return;
            }

            // Writes the base back only if the scale still equals the last pulse write, so an
            // outside change is not overwritten.
            if (transform.localScale == _pulseAppliedScale)
            {
                transform.localScale = _pulseBaseScale;
            }

            _pulseActive = false;
            _pulseLevel = 0f;
        }

        private void OnDestroy()
        {
            // Snapshot the ID before unregistering.
            RestorePulseScale();

            ulong boomboxId = Id;
            Registry.Remove(this);
            if (_hovered == this)
            {
                _hovered = null;
            }

            CancelLoad();
            ReleaseClip();
            // Uses the id captured before the registry entry was removed.
            MultiplayerManager.OnPlayerDestroyed(boomboxId);
        }

        /// <summary>Called by the multiplayer manager (host: immediately, clients: from a server state) and locally.</summary>
        public void ApplyState(BoomboxState state)
        {
            // Does nothing until Initialize has run.
            if (Boombox == null || Source == null)
            {
                return;
            }

            if (state == null || !state.HasQueue)
            {
                // Both values are read before State and the clip are cleared, because both depend
                // on them.
                bool hadState = HasCustomQueue;
                bool wasAudible = IsAudible;
                State = null;
                CancelLoad();
                _loadKey = null;
                StopPitchDown();
                // Released first: its Stop would cut off the stop sound's one-shot.
                ReleaseClip();
                // The stop sound plays only when something was actually audible.
                if (wasAudible)
                {
                    Source.Stop();
                    PlayStopSfx();
                }

                _vanillaFallbackActive = false;
                Status = TrackLoadStatus.None;
                // Only a boombox that had a custom queue is turned off, so clearing a vanilla
                // boombox leaves its flags alone.
                if (hadState)
                {
                    SetBoomboxOn(false);
                }

                return;
            }

            var previous = State;
            // Time values count as changed only when they differ by more than 0.01 s. Only a real
            // change forces a precise seek in UpdatePlayback.
            bool stateChanged = previous == null ||
                                previous.Generation != state.Generation ||
                                previous.Index != state.Index ||
                                previous.Phase != state.Phase ||
                                System.Math.Abs(previous.StartServerTime - state.StartServerTime) > 0.01 ||
                                System.Math.Abs(previous.PausedPosition - state.PausedPosition) > 0.01;

            State = state;

            // A boombox counts as on while playing, or while loading with PlayWhenReady set.
            SetBoomboxOn(state.Phase == PlaybackPhase.Playing ||
                         (state.Phase == PlaybackPhase.Loading && state.PlayWhenReady));

            // Runs before UpdatePlayback so that a track change releases the old clip and starts
            // the new load first.
            EnsureClipForCurrentTrack();
            UpdatePlayback(stateChanged);
        }

        /// <summary>Local toggle on an empty / queue-backed boombox; replaces the vanilla StartMusic.</summary>
        public void HandleLocalToggle(bool on, bool pitchDown)
        {
            if (State == null)
            {
                return;
            }

            // The toggle works on a clone, so the previous state object is not mutated.
            var next = State.Clone();
            double now = MultiplayerManager.Now;
            if (on)
            {
                if (next.Phase == PlaybackPhase.Paused)
                {
                    next.Phase = PlaybackPhase.Playing;
                    // Shifts the start back by the paused position. Example: paused at 30 s and
                    // resumed at time 100 gives a start of 70, so 100 - 70 = 30 s into the track.
                    next.StartServerTime = now - next.PausedPosition;
                }
                else if (next.Phase == PlaybackPhase.Loading)
                {
                    next.PlayWhenReady = true; // once loaded
                }

                StopPitchDown();
            }
            else
            {
                if (next.Phase == PlaybackPhase.Playing)
                {
                    // Clamped at 0 in case the start time lies ahead of the local clock.
                    double position = System.Math.Max(0d, now - next.StartServerTime);
                    if (_clip != null && LoopSingle && _clip.length > 0f)
                    {
                        // LoopSingle: the clip position is wrapped, so plain elapsed time would
                        // stack whole loops on future position calculations.
                        position %= _clip.length;
                    }

                    // Example for a looping single track: a 60 s clip with 130 s elapsed is stored
                    // as 10 s.
                    next.PausedPosition = position;
                    next.Phase = PlaybackPhase.Paused;
                }
                else if (next.Phase == PlaybackPhase.Loading)
                {
                    next.PlayWhenReady = false;
                }

                if (IsAudible)
                {
                    // pitchDown fades the audio out over 1.2 s; otherwise the audio stops at once
                    // and a stop sound plays.
                    if (pitchDown)
                    {
                        StartPitchDown();
                    }
                    else
                    {
                        Source.Stop();
                        PlayStopSfx();
                    }
                }
            }

            State = next;
            SetBoomboxOn(on);
            // Applies the new state locally with a forced seek. The caller, the StartMusic prefix,
            // forwards the toggle to MultiplayerManager.
            UpdatePlayback(true);
        }

        private void EnsureClipForCurrentTrack()
        {
            var track = State.CurrentTrack;
            if (track == null)
            {
                return;
            }

            // Generation as well as track and index: a restart keeps track and index but bumps the
            // generation, and must load again.
            string key = State.Generation + ":" + State.Index + ":" + track.Id;
            // A load for this exact generation, index and track has already been requested or
            // completed.
            if (key == _loadKey)
            {
                return;
            }

            int generation = State.Generation;
            int index = State.Index;
            _loadKey = key;
            // The same track is already loaded, for example after a restart with a new generation.
            // Success is reported at once with the clip length and nothing is downloaded.
            if (_clip != null && _clipTrackId == track.Id && Status == TrackLoadStatus.Ready)
            {
                MultiplayerManager.ReportLoadResult(this, generation, index, true, _clip.length);
                return;
            }

            CancelLoad();
            // The source is stopped before ReleaseClip, which only stops it when it holds the
            // custom clip.
            if (IsAudible)
            {
                Source.Stop();
            }

            _vanillaFallbackActive = false;
            ReleaseClip();

            Status = TrackLoadStatus.Loading;
            LastError = null;

            // Each load gets its own token source. CancelLoad cancels and disposes the previous
            // one, and a load that finishes later is dropped by the key check.
            var cts = new CancellationTokenSource();
            _loadCts = cts;
            // Started without being awaited; failures and cancellation are handled inside
            // LoadTrackAsync.
            LoadTrackAsync(track, key, generation, index, cts.Token).Forget("load " + track.Id);
        }

        private async Task LoadTrackAsync(TrackInfo track, string key, int generation, int boundIndex,
            CancellationToken ct)
        {
            AudioClip clip = null;
            string error = null;
            try
            {
                // ConfigureAwait(false) lets download and decode continuations run off the main
                // thread, which is why the method switches back before touching Unity objects.
                var file = await Downloader.GetTrackFileAsync(track, ct).ConfigureAwait(false);
                clip = await AudioManager.AcquireClipAsync(file, track.DisplayName, ct).ConfigureAwait(false);
            }
            catch (System.OperationCanceledException)
            {
                // Cancellation ends the load silently: no report, no notification, no status
                // change.
                return;
            }
            catch (System.Exception ex)
            {
                // A TrackDownloadException message is shown as it is; any other error is prefixed
                // with its type name.
                error = ex is TrackDownloadException ? ex.Message : ex.GetType().Name + ": " + ex.Message;
                ModLog.Warn("Could not load " + track + ": " + ex);
            }

            await MainThreadDispatcher.SwitchToMainThread();

            // State changed in the meantime (or the boombox is gone): drop the result.
            if (this == null || _loadKey != key || ct.IsCancellationRequested)
            {
                // A destroyed component compares equal to null through Unity's operator. A stale
                // clip goes back to AudioManager instead of being kept.
                if (clip != null)
                {
                    AudioManager.Release(clip);
                }

                return;
            }

            if (clip != null)
            {
                _clip = clip;
                _clipTrackId = track.Id;
                Status = TrackLoadStatus.Ready;
                MultiplayerManager.ReportLoadResult(this, generation, boundIndex, true, clip.length);
                // Only after a success, the download cache is warmed for the following track.
                PrefetchNext();
            }
            else
            {
                // Failure is reported with length 0, and the user sees the track name and a
                // shortened error.
                Status = TrackLoadStatus.Failed;
                LastError = error ?? "unknown error";
                MultiplayerManager.ReportLoadResult(this, generation, boundIndex, false, 0d);
                BoomboxController.Notify(
                    Configs.lang.downloadFailed.Value
                        .Replace("@1", track.DisplayName)
                        .Replace("@2", TrackInfo.SanitizeTitle(LastError, TrackInfo.MaxErrorLength)),
                    "Boombox");
                // Playback may fall back to a vanilla song (see UpdatePlayback).
            }

            // Runs with a forced seek, so a ready clip starts at the synchronized position, or the
            // vanilla fallback starts.
            UpdatePlayback(true);
        }

        /// <summary>Fills the local download cache with the next track.</summary>
        private void PrefetchNext()
        {
            // With fewer than two tracks there is nothing else to prefetch. The next index wraps:
            // with 3 tracks, index 2 goes to 0.
            if (State == null || State.Queue.Count < 2)
            {
                return;
            }

            var next = State.Queue[(State.Index + 1) % State.Queue.Count];
            // Skipped when the next track is the one already loaded.
            if (next != null && next.Id != _clipTrackId)
            {
                Downloader.Prefetch(next);
            }
        }

        private bool IsCustomAudioPlaying
        {
            // True only when the source is playing this player's own clip, not a fallback or
            // another clip.
            get { return _clip != null && Source != null && Source.clip == _clip && Source.isPlaying; }
        }

        private bool IsAudible
        {
            get { return Source != null && Source.isPlaying && (IsCustomAudioPlaying || _vanillaFallbackActive); }
        }

        /// <summary>Aligns playback with the local clock and starts, stops or fixes the audio as needed.</summary>
        private void UpdatePlayback(bool forceSeek)
        {
            if (State == null || Source == null)
            {
                return;
            }

            // Outside Playing the audio is stopped, unless a pitch-down fade is running and will
            // stop it.
            if (State.Phase != PlaybackPhase.Playing)
            {
                if (!_pitchingDown && IsAudible)
                {
                    Source.Stop();
                }

                return;
            }

            if (Status == TrackLoadStatus.Ready && _clip != null)
            {
                _vanillaFallbackActive = false;
                double length = _clip.length;
                // Elapsed track time on the shared clock. A negative value means the start has not
                // been reached yet.
                double position = State.PositionAt(MultiplayerManager.Now);
                bool loopSingle = LoopSingle;

                // The loop flag is reapplied on every pass, so editing the queue or Loop takes
                // effect without a reload.
                Source.loop = loopSingle;
                if (position < 0)
                {
                    if (IsCustomAudioPlaying)
                    {
                        Source.Stop();
                    }

                    return; // Start time still lies in the future (clock skew).
                }

                if (loopSingle && length > 0)
                {
                    // Example: a 60 s clip at 130 s elapsed plays from 10 s.
                    position %= length;
                }

                // Within the last 50 ms a clip that does not loop counts as finished and is not
                // started or kept playing.
                if (!loopSingle && position >= length - 0.05)
                {
                    // Past the end, only this player's clip is stopped; the source is not
                    // restarted.
                    if (IsCustomAudioPlaying)
                    {
                        Source.Stop();
                    }

                    return;
                }

                // A running fade is cancelled and pitch reset, because the state now says Playing.
                StopPitchDown();
                if (Source.clip != _clip)
                {
                    Source.Stop();
                    Source.clip = _clip;
                }

                Source.pitch = 1f;
                if (!Source.isPlaying)
                {
                    Source.Play();
                    // The time is set after Play, so the fresh start begins at the synchronized
                    // position.
                    Source.time = (float)position;
                    return;
                }

                // Positive drift means the source is ahead of the shared clock.
                double drift = Source.time - position;
                if (loopSingle && length > 0)
                {
                    // The source time wraps too.
                    if (drift > length / 2)
                    {
                        // Example: with a 60 s loop, a source at 59.9 s and a target of 0.1 s give
                        // a drift of 59.8, which becomes -0.2.
                        drift -= length;
                    }
                    else if (drift < -length / 2)
                    {
                        drift += length;
                    }
                }

                // A forced seek corrects anything over 0.05 s; periodic checks use the configured
                // driftTolerance.
                if (forceSeek ? System.Math.Abs(drift) > 0.05 : System.Math.Abs(drift) > Plugin.config.driftTolerance.Value)
                {
                    // Seeking too aggressively causes loud clicks, so only adjust when there is an
                    // actual state change or the drift is clearly beyond the tolerance.
                    if (!forceSeek)
                    {
                        ModLog.Debug("Drift " + drift.ToString("0.000") + " s corrected on boombox " + Id);
                    }

                    Source.time = (float)position;
                }

                return;
            }

            if (Status == TrackLoadStatus.Failed && Plugin.config.fallbackToVanilla.Value)
            {
                // Only when enabled in the config does a failed load fall back to a vanilla song.
                PlayVanillaFallback();
                return;
            }

            if (IsAudible)
            {
                // Otherwise the source stays silent while loading, or after a failure with
                // fallback off.
                Source.Stop();
            }
        }

        /// <summary>Plays a vanilla song when a clip cannot be loaded, so a new boombox does not stay silent.</summary>
        private void PlayVanillaFallback()
        {
            var clips = Boombox.musicAudios;
            if (clips == null || clips.Length == 0)
            {
                return;
            }

            // A fallback that is already playing is left running instead of being restarted on
            // each update.
            if (_vanillaFallbackActive && Source.isPlaying)
            {
                return;
            }

            var track = State == null ? null : State.CurrentTrack;
            int seed = track == null ? 0 : track.Id.GetHashCode();
            // The song is picked from the track id's hash. Masking the sign bit keeps the index
            // non-negative, so the same track maps to the same vanilla song in one session.
            var clip = clips[(seed & 0x7fffffff) % clips.Length];
            if (clip == null)
            {
                return;
            }

            Source.Stop();
            Source.clip = clip;
            // The fallback song loops, because no track length drives its end.
            Source.loop = true;
            Source.pitch = 1f;
            Source.Play();
            _vanillaFallbackActive = true;
            ModLog.Info("Playing a vanilla song on boombox " + Id + " because the custom track failed to load.");
        }

        private void SetBoomboxOn(bool on)
        {
            Boombox.isBeingUsed = on;
            // Sets the vanilla boombox flags that the beat pulse and vanilla code read.
            Boombox.isPlayingMusic = on;
            // Going off resets the vanilla play counter.
            if (!on)
            {
                BoomboxManager.ResetTimesPlayed(Boombox);
            }
        }

        private void PlayStopSfx()
        {
            var clips = Boombox.stopAudios;
            if (clips == null || clips.Length == 0)
            {
                return;
            }

            // The integer overload of Random.Range excludes its maximum, so any index from 0 to
            // Length - 1 can be chosen.
            var clip = clips[Random.Range(0, clips.Length)];
            if (clip != null)
            {
                // PlayOneShot does not replace Source.clip, which is why ApplyState releases the
                // clip before this is called.
                Source.PlayOneShot(clip);
            }
        }

        private void StartPitchDown()
        {
            // Any running fade is stopped first, so only one coroutine drives the pitch.
            StopPitchDown();
            _pitchRoutine = StartCoroutine(PitchDownRoutine());
        }

        private void StopPitchDown()
        {
            if (_pitchRoutine != null)
            {
                StopCoroutine(_pitchRoutine);
                _pitchRoutine = null;
            }

            if (_pitchingDown && Source != null)
            {
                Source.pitch = 1f;
            }

            _pitchingDown = false;
        }

        private IEnumerator PitchDownRoutine()
        {
            _pitchingDown = true;
            float start = Source.pitch;
            float elapsed = 0f;
            while (elapsed < PitchDownSeconds && Source != null)
            {
                elapsed += Time.deltaTime;
                // A linear ramp from the starting pitch to 0. Example: from pitch 1, after 0.6 s
                // the pitch is 0.5.
                Source.pitch = Mathf.Lerp(start, 0f, elapsed / PitchDownSeconds);
                yield return null;
            }

            if (Source != null)
            {
                // After the fade the source stops and the pitch is reset to 1, ready for the next
                // play.
                Source.Stop();
                Source.pitch = 1f;
            }

            _pitchingDown = false;
            _pitchRoutine = null;
        }

        private void HandleVolumeKeys()
        {
            // Keys act only while this boombox is held by the local player or was hovered within
            // the last two frames.
            if (RecentlyHovered(2) != this && !IsHeldByLocalPlayer)
            {
                return;
            }

            var local = LocalPlayer;
            if (local != null && local.isTypingChat)
            {
                return;
            }

            if (Input.InputCompat.IsVolumeUpPressed())
            {
                // Each key press changes the volume by one 0.1 step.
                ChangeVolume(0.1f);
            }
            else if (Input.InputCompat.IsVolumeDownPressed())
            {
                ChangeVolume(-0.1f);
            }
        }

        /// <summary>Sets the percent (0-100) from the controller menu slider and saves it.</summary>
        public void SetVolumePercent(int percent)
        {
            if (Source == null)
            {
                return;
            }

            // Example: 55 gives 0.55. Values outside 0 to 100 are clamped.
            Source.volume = Mathf.Clamp01(percent / 100f);
            SaveVolume();
        }

        private void ChangeVolume(float delta)
        {
            float value = Mathf.Clamp01(Source.volume + delta);
            // Round to one decimal.
            float rounded = Mathf.Round(value * 10f) / 10f;
            Source.volume = rounded;
            SaveVolume();
        }

        private void SaveVolume()
        {
            try
            {
                // Key display names are saved and later mapped back by ApplySavedSettings. An
                // unset key saves null.
                BoomboxController.saveManager.SaveCache(Source.volume, Variables.up?.displayName,
                    Variables.down?.displayName);
            }
            catch (System.Exception ex)
            {
                ModLog.Warn("Could not save the volume: " + ex.Message);
            }
        }

        private void CancelLoad()
        {
            if (_loadCts == null)
            {
                return;
            }

            try
            {
                // A token source that is already disposed is tolerated.
                _loadCts.Cancel();
            }
            catch (System.ObjectDisposedException)
            {
            }

            _loadCts.Dispose();
            _loadCts = null;
        }

        private void ReleaseClip()
        {
            if (_clip == null)
            {
                return;
            }

            // The source is only detached when it holds this clip, so a fallback or another clip
            // is left in place.
            if (Source != null && Source.clip == _clip)
            {
                Source.Stop();
                Source.clip = null;
            }

            // The clip goes back to AudioManager, which AcquireClipAsync obtained it from.
            AudioManager.Release(_clip);
            _clip = null;
            _clipTrackId = null;
        }
    }
}
