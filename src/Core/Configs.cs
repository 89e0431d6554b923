/*
 * Binds every setting to a BepInEx ConfigEntry. The constructor calls ConfigFile.Bind with a
 * section, a key, a default and a description, and other code reads .Value from the entry. All
 * fields stay null until the constructor has run, so nothing may read them before that. The chat
 * texts live in the nested Lang, which binds them under the section Lang in its own constructor
 * and is kept in the static lang, where CommandManager takes its messages from.
 */
using System;
using BepInEx.Configuration;

namespace BoomboxController.Core;

/// <summary>
/// The settings, bound from the plug-in's config file (missing entries are written with their
/// defaults). Defaults match the fallbacks the code uses while no config is loaded.
/// </summary>
public class Configs
{
    /// <summary>
    /// Static, unlike the other fields, and not set by this constructor: it stays null until a Lang
    /// is stored in it.
    /// </summary>
    public static Lang lang;

    public ConfigEntry<string> bodyColor;
    public ConfigEntry<string> detailColor;
    public ConfigEntry<bool> requireBattery;
    public ConfigEntry<bool> visual;
    public ConfigEntry<bool> keepPlayingInPocket;
    public ConfigEntry<bool> pulseWithMusic;
    public ConfigEntry<float> driftTolerance;
    public ConfigEntry<bool> fallbackToVanilla;
    public ConfigEntry<int> maxCacheSizeMB;
    public ConfigEntry<int> maxCacheAgeDays;
    /// <summary>
    /// Its description says it is read at start, so a change to it takes effect only after a
    /// restart.
    /// </summary>
    public ConfigEntry<int> maxConcurrentDownloads;
    public ConfigEntry<int> downloadTimeout;
    public ConfigEntry<bool> autoDownloadTools;
    public ConfigEntry<bool> downloadDeno;
    public ConfigEntry<bool> autoUpdateYtDlp;
    public ConfigEntry<int> maxTrackMinutes;
    public ConfigEntry<string> outputFormat;
    public ConfigEntry<int> vorbisQuality;
    public ConfigEntry<bool> normalizeAudio;
    public ConfigEntry<string> cookiesFromBrowser;
    public ConfigEntry<string> extraYtDlpArgs;
    public ConfigEntry<string> allowedDomains;
    public ConfigEntry<int> maxPlaylistItems;
    public ConfigEntry<bool> onlyHostCanControl;
    public ConfigEntry<float> commandRadius;
    public ConfigEntry<bool> allowLocalTracks;
    public ConfigEntry<bool> autoPlayOnLoad;
    public ConfigEntry<bool> loopQueue;
    public ConfigEntry<float> prepareTimeout;
    public ConfigEntry<bool> requireVoteToSkip;
    public ConfigEntry<float> syncInterval;
    public ConfigEntry<bool> waitForAllPlayers;

    /// <summary>
    /// The file holds keys, not field names, grouped in the sections Visual, Boombox, Cache,
    /// Downloads, Tools and Multiplayer. Renaming a key makes Bind write a fresh entry with its
    /// default, and the value under the old key is no longer read.
    /// </summary>
    public Configs(ConfigFile file)
    {
        bodyColor = file.Bind("Visual", "BodyColor", "#FFFFFF", "Colour of the boombox body (HTML colour).");
        detailColor = file.Bind("Visual", "DetailColor", "#1A1A1A", "Colour of the boombox details (HTML colour).");
        // The key is Visuals while the field is visual.
        visual = file.Bind("Visual", "Visuals", true, "Recolour the boombox and show BepInEx/plugins/BoomboxController/back.jpg on its side.");
        pulseWithMusic = file.Bind("Visual", "PulseWithMusic", true, "The boombox pulses with the music.");

        requireBattery = file.Bind("Boombox", "RequireBattery", true, "The boombox needs battery charge to play.");
        keepPlayingInPocket = file.Bind("Boombox", "KeepPlayingInPocket", true, "Music keeps playing while the boombox is pocketed.");
        autoPlayOnLoad = file.Bind("Boombox", "AutoPlayOnLoad", true, "Start playing as soon as a new queue is loaded.");
        loopQueue = file.Bind("Boombox", "LoopQueue", false, "Start the queue again after its last track.");
        fallbackToVanilla = file.Bind("Boombox", "FallbackToVanilla", true, "Play a vanilla song when a track cannot be loaded.");
        driftTolerance = file.Bind("Boombox", "DriftTolerance", 0.25f, "Seconds the playback may drift from the shared position before it is corrected.");
        allowLocalTracks = file.Bind("Boombox", "AllowLocalTracks", true, "Allow tracks from the local music folder.");

        // Bound without an AcceptableValueRange, like every entry here, so the entry itself takes
        // any int. The floor of 50 is only stated in the description, as the 0-10 of VorbisQuality
        // is.
        maxCacheSizeMB = file.Bind("Cache", "MaxCacheSizeMB", 1024, "Largest size of the track cache in MB (at least 50).");
        maxCacheAgeDays = file.Bind("Cache", "MaxCacheAgeDays", 14, "Cached tracks unused for this many days are removed (0 = never).");

        maxConcurrentDownloads = file.Bind("Downloads", "MaxConcurrentDownloads", 2, "Downloads that may run at the same time (read at start).");
        // In seconds, so the default 240 is four minutes.
        downloadTimeout = file.Bind("Downloads", "DownloadTimeout", 240, "Seconds a download or conversion may take.");
        maxTrackMinutes = file.Bind("Downloads", "MaxTrackMinutes", 60, "Longer tracks are not downloaded.");
        // Free text: only "wav" picks WAV in IsWavOutput, so any other value, a typo included,
        // counts as not WAV.
        outputFormat = file.Bind("Downloads", "OutputFormat", "ogg", "Format of the cached tracks: ogg or wav.");
        vorbisQuality = file.Bind("Downloads", "VorbisQuality", 4, "Ogg Vorbis quality (0-10).");
        normalizeAudio = file.Bind("Downloads", "NormalizeAudio", true, "Bring every track to the same loudness.");
        cookiesFromBrowser = file.Bind("Downloads", "CookiesFromBrowser", "", "Browser whose cookies yt-dlp uses (e.g. firefox); empty for none.");
        extraYtDlpArgs = file.Bind("Downloads", "ExtraYtDlpArgs", "", "Extra arguments passed to yt-dlp as they are.");
        allowedDomains = file.Bind("Downloads", "AllowedDomains", "youtube.com,youtu.be,soundcloud.com", "Sites that links may point to, comma-separated.");
        maxPlaylistItems = file.Bind("Downloads", "MaxPlaylistItems", 25, "Most tracks taken from a playlist and held in a queue.");

        autoDownloadTools = file.Bind("Tools", "AutoDownloadTools", true, "Download yt-dlp and ffmpeg when they are missing.");
        downloadDeno = file.Bind("Tools", "DownloadDeno", true, "Download deno, which yt-dlp needs for YouTube.");
        autoUpdateYtDlp = file.Bind("Tools", "AutoUpdateYtDlp", true, "Update yt-dlp once a day.");

        onlyHostCanControl = file.Bind("Multiplayer", "OnlyHostCanControl", false, "Only the host may change what the boomboxes play.");
        // A float in metres, so a radius such as 7.5 can be set.
        commandRadius = file.Bind("Multiplayer", "CommandRadius", 15f, "How close (metres) a player must be to a boombox to control it.");
        prepareTimeout = file.Bind("Multiplayer", "PrepareTimeout", 20f, "Seconds to wait for players to load a track before starting without them.");
        requireVoteToSkip = file.Bind("Multiplayer", "RequireVoteToSkip", true, "Skipping a track needs a majority vote of the players.");
        // With the default 5, the host re-sends its state every five seconds.
        syncInterval = file.Bind("Multiplayer", "SyncInterval", 5f, "Seconds between state re-sends from the host.");
        waitForAllPlayers = file.Bind("Multiplayer", "WaitForAllPlayers", true, "Start a track only when every player has loaded it.");
    }

    /// <summary>
    /// Trimmed and compared case-insensitively, with null read as empty. " WAV " gives true, while
    /// "ogg", "" and null give false.
    /// </summary>
    public bool IsWavOutput => string.Equals((outputFormat.Value ?? "").Trim(), "wav", StringComparison.OrdinalIgnoreCase);

    /// <summary>The texts shown to the player; @1 and @2 are replaced by the values named.</summary>
    public class Lang
    {
        public ConfigEntry<string> downloadFailed;
        public ConfigEntry<string> hostNoMod;
        public ConfigEntry<string> onlyHost;
        public ConfigEntry<string> localNotAllowed;
        public ConfigEntry<string> voteSkipRegistered;
        public ConfigEntry<string> voteSkipPassed;
        public ConfigEntry<string> queueFull;
        public ConfigEntry<string> rejected;
        public ConfigEntry<string> noBoombox;
        public ConfigEntry<string> loading;
        public ConfigEntry<string> toolsBusy;
        public ConfigEntry<string> invalidLink;
        public ConfigEntry<string> resolveFailed;
        public ConfigEntry<string> appendUnsupported;
        public ConfigEntry<string> queued;
        public ConfigEntry<string> volumeUsage;
        public ConfigEntry<string> volumeSet;
        public ConfigEntry<string> unknownPack;
        public ConfigEntry<string> noPacks;

        public Lang(ConfigFile file)
        {
            downloadFailed = file.Bind("Lang", "DownloadFailed", "Could not play @1: @2", "@1 track, @2 reason.");
            hostNoMod = file.Bind("Lang", "HostNoMod", "The host does not run Boombox Controller: your tracks play for you alone.", "Shown in the chat.");
            onlyHost = file.Bind("Lang", "OnlyHost", "Only the host may control the boombox.", "Shown in the chat.");
            localNotAllowed = file.Bind("Lang", "LocalNotAllowed", "The host does not allow local tracks.", "Shown in the chat.");
            // Both tokens are counts, as in "Skip vote counted (2/3).".
            voteSkipRegistered = file.Bind("Lang", "VoteSkipRegistered", "Skip vote counted (@1/@2).", "@1 votes, @2 votes needed.");
            voteSkipPassed = file.Bind("Lang", "VoteSkipPassed", "Vote passed: skipping the track.", "Shown in the chat.");
            queueFull = file.Bind("Lang", "QueueFull", "The queue is full.", "Shown in the chat.");
            rejected = file.Bind("Lang", "Rejected", "The host rejected the request: @1", "@1 reason.");
            noBoombox = file.Bind("Lang", "NoBoombox", "No boombox: hold one or stand near one.", "Shown in the chat.");
            loading = file.Bind("Lang", "Loading", "Loading @1...", "@1 what is loading.");
            toolsBusy = file.Bind("Lang", "ToolsBusy", "The download tools are still being prepared; try again in a moment.", "Shown in the chat.");
            invalidLink = file.Bind("Lang", "InvalidLink", "Invalid link: @1", "@1 reason.");
            resolveFailed = file.Bind("Lang", "ResolveFailed", "Nothing could be found: @1", "@1 reason.");
            appendUnsupported = file.Bind("Lang", "AppendUnsupported", "The host's version cannot add to the queue.", "Shown in the chat.");
            queued = file.Bind("Lang", "Queued", "Added @1 track(s) to the queue.", "@1 number of tracks.");
            volumeUsage = file.Bind("Lang", "VolumeUsage", "Usage: command box volume <0-100>", "Shown in the chat.");
            volumeSet = file.Bind("Lang", "VolumeSet", "Volume set to @1%.", "@1 percent.");
            // @2 gets the pack names joined by ", ", as CommandManager.PlayPack fills it.
            unknownPack = file.Bind("Lang", "UnknownPack", "No pack named '@1'. Packs: @2", "@1 name, @2 the packs there are.");
            // @1 gets the path of the local music folder.
            noPacks = file.Bind("Lang", "NoPacks", "No music packs: put folders of audio files in @1", "@1 the music folder.");
        }
    }
}
