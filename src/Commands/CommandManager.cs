/*
 * Turns the box terminal actions into boombox commands. ExecuteTerminalAction maps each action
 * name to a handler and runs it through WithTarget, which picks a boombox with FindTarget and
 * tells the chat when there is none. Play, search, add and pack requests check their input at once
 * and announce loading. They then hand a fetch to SendTracksAsync, which awaits it, switches back
 * to the main thread and asks the host through MultiplayerManager for a new queue or an append.
 * Stop, skip and volume act immediately, and BuildQueueText and BuildPacksText only build text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BoomboxController.Audio;
using BoomboxController.Boombox;
using BoomboxController.Core;
using BoomboxController.Multiplayer;
using UnityEngine;

namespace BoomboxController.Commands
{
    // The terminal answers at once, so progress and errors of the slow parts go to the chat.
    public static class CommandManager
    {
        // The player looks at a boombox, walks to the terminal and types there, and no hover is
        // marked while the terminal has the focus. 1200 frames are 20 s at 60 fps (10 s at 120),
        // enough for that, yet short enough that an old glance does not beat the held or nearest
        // boombox.
        private const int HoverFrames = 1200;

        /// <summary>
        /// Unknown names are only logged, so nothing reaches the chat. Every known name first needs
        /// a target, and its handler runs before this returns.
        /// </summary>
        public static void ExecuteTerminalAction(string name, string[] args)
        {
            // Null args count as none, and the parts are rejoined with single spaces, so ["lofi",
            // "beats"] becomes "lofi beats" and an empty call gives "".
            string text = string.Join(" ", args ?? new string[0]).Trim();
            switch (name)
            {
                case "bplay":
                    // LooksLikeLink decides: a link is checked as a URL, anything else becomes a
                    // search query.
                    WithTarget(target => Resolve(target, text, LooksLikeLink(text), false));
                    break;
                case "bsearch":
                    // Always a search, even for text shaped like a link.
                    WithTarget(target => Resolve(target, text, false, false));
                    break;
                case "badd":
                    WithTarget(target => Resolve(target, text, LooksLikeLink(text), true));
                    break;
                case "bstop":
                    WithTarget(MultiplayerManager.RequestStop);
                    break;
                case "bskip":
                    // Goes through the host, which turns it into a skip vote when the lobby
                    // requires one.
                    WithTarget(target => MultiplayerManager.RequestTrack(target, MultiplayerManager.TrackNext));
                    break;
                case "bvolume":
                    WithTarget(target => SetVolume(target, text));
                    break;
                case "bpack":
                    WithTarget(target => PlayPack(target, text));
                    break;
                default:
                    ModLog.Warn("Unknown box action: " + name);
                    break;
            }
        }

        /// <summary>
        /// Picks in a fixed order: the boombox the local player holds, then the one hovered within
        /// the last HoverFrames frames, then the one nearest the local player. It returns null when
        /// none applies.
        /// </summary>
        public static BoomboxTrackPlayer FindTarget()
        {
            List<BoomboxTrackPlayer> all = BoomboxTrackPlayer.All;
            BoomboxTrackPlayer held = all.FirstOrDefault(p => p.IsHeldByLocalPlayer);
            if (held != null)
            {
                return held;
            }

            BoomboxTrackPlayer hovered = BoomboxTrackPlayer.RecentlyHovered(HoverFrames);
            if (hovered != null)
            {
                return hovered;
            }

            // With no local player there is no position to measure from, so the result is null
            // even when boomboxes exist.
            var local = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
            if (local == null)
            {
                return null;
            }

            Vector3 origin = local.transform.position;
            // Any distance qualifies here. OrderBy is stable, so of two at equal distance the one
            // earlier in All wins, and an empty All gives null.
            return all.OrderBy(p => Vector3.Distance(origin, p.transform.position)).FirstOrDefault();
        }

        /// <summary>
        /// Null and a player without a custom queue get fixed sentences. Otherwise there is one
        /// numbered line per queue entry, and the entry at state.Index is marked.
        /// </summary>
        public static string BuildQueueText(BoomboxTrackPlayer player)
        {
            if (player == null)
            {
                return "No boombox found.";
            }

            if (!player.HasCustomQueue)
            {
                return "The queue is empty.";
            }

            BoomboxState state = player.State;
            // Any phase other than these three reads as stopped.
            string phase = state.Phase == PlaybackPhase.Playing ? "playing"
                : state.Phase == PlaybackPhase.Paused ? "paused"
                : state.Phase == PlaybackPhase.Loading ? "loading"
                : "stopped";
            var sb = new StringBuilder("Queue (" + phase + "):");
            for (int i = 0; i < state.Queue.Count; i++)
            {
                TrackInfo track = state.Queue[i];
                // Numbers start at 1 while Index starts at 0. With two tracks and Index 1 the
                // lines are "Queue (playing):", "  1. A (3:05)" and "> 2. B (?:??)", the last for
                // a track of unknown length.
                sb.Append('\n').Append(i == state.Index ? "> " : "  ").Append(i + 1).Append(". ")
                    .Append(track.DisplayName).Append(" (").Append(FormatDuration(track.DurationSeconds)).Append(')');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds one line per pack with its file count, as "- Chill (12 tracks)". With no packs it
        /// gives a hint naming the music folder instead.
        /// </summary>
        public static string BuildPacksText()
        {
            List<LocalLibrary.Pack> packs = LocalLibrary.GetPacks();
            if (packs.Count == 0)
            {
                return "No music packs found. Put each pack in its own sub-folder of " + ModPaths.LocalMusicDir + ".";
            }

            var sb = new StringBuilder("Music packs:");
            foreach (LocalLibrary.Pack pack in packs)
            {
                sb.Append("\n- ").Append(pack.Name).Append(" (").Append(pack.Files.Count).Append(" tracks)");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Refusals (no append support, or a bad link or query) are said at once and start nothing.
        /// A valid request announces loading, then starts SendTracksAsync with
        /// Downloader.ResolveAsync as the fetch.
        /// </summary>
        private static void Resolve(BoomboxTrackPlayer target, string text, bool isLink, bool append)
        {
            // Checked before resolving, so an old host does not cost a yt-dlp run for nothing.
            if (append && !MultiplayerManager.HostSupportsAppend)
            {
                Say(Configs.lang.appendUnsupported.Value);
                return;
            }

            string query = null;
            string reason;
            Uri uri = null;
            // Only one of uri and query is filled, the one matching isLink. On failure the chat
            // shows reason after SanitizeTitle.
            bool ok = isLink
                ? Downloader.TryParseAllowedUrl(text, out uri, out reason)
                : Downloader.TryBuildSearchQuery(text, out query, out reason);
            if (!ok)
            {
                Say(Configs.lang.invalidLink.Value.Replace("@1", TrackInfo.SanitizeTitle(reason)));
                return;
            }

            // A link goes on as the AbsoluteUri of the parsed Uri, not as typed.
            string resolveTarget = isLink ? uri.AbsoluteUri : query;
            Say(Configs.lang.loading.Value.Replace("@1", TrackInfo.SanitizeTitle(text)));
            if (Downloader.ToolsBusy)
            {
                Say(Configs.lang.toolsBusy.Value);
            }

            // Not awaited, so the terminal action returns at once, and results and failures reach
            // the chat later through Say.
            SendTracksAsync(target, ct => Downloader.ResolveAsync(resolveTarget, ct), append).Forget("box " + text);
        }

        private static void PlayPack(BoomboxTrackPlayer target, string name)
        {
            List<LocalLibrary.Pack> packs = LocalLibrary.GetPacks();
            // The name is matched case-insensitively, and the first match wins.
            LocalLibrary.Pack pack = packs.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (pack == null)
            {
                // No packs at all and an unknown name get different texts; only the second lists
                // the names, joined with ", ".
                Say(packs.Count == 0
                    ? Configs.lang.noPacks.Value.Replace("@1", ModPaths.LocalMusicDir)
                    : Configs.lang.unknownPack.Value.Replace("@1", TrackInfo.SanitizeTitle(name))
                        .Replace("@2", string.Join(", ", packs.Select(p => p.Name))));
                return;
            }

            Say(Configs.lang.loading.Value.Replace("@1", pack.Name));
            SendTracksAsync(target, ct => LocalLibrary.GetPackTracksAsync(pack, ct), false).Forget("box pack " + pack.Name);
        }

        /// <summary>
        /// The fetch gets MainThreadDispatcher.ShutdownToken. A cancellation ends silently, any
        /// other exception becomes the chat reason, and a null or empty list fails too. On success
        /// the host is asked to append, or to play the list from its first track; only an append
        /// gets a chat confirmation here.
        /// </summary>
        private static async Task SendTracksAsync(BoomboxTrackPlayer target,
            Func<CancellationToken, Task<List<TrackInfo>>> fetch, bool append)
        {
            List<TrackInfo> tracks = null;
            string error = null;
            try
            {
                // ConfigureAwait(false) lets the rest run on any thread, which is why the switch
                // below comes before anything touches the game.
                tracks = await fetch(MainThreadDispatcher.ShutdownToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Only the shutdown cancels, and then nobody is left to tell.
                return;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                ModLog.Warn("Box command failed: " + ex.Message);
            }

            // Say and the MultiplayerManager requests run only after this point, on the main
            // thread, as Unity objects require.
            await MainThreadDispatcher.SwitchToMainThread();

            if (error == null && (tracks == null || tracks.Count == 0))
            {
                error = "no playable track found";
            }

            if (error != null)
            {
                Say(Configs.lang.resolveFailed.Value.Replace("@1", TrackInfo.SanitizeTitle(error, TrackInfo.MaxErrorLength)));
                return;
            }

            // The boombox may have been destroyed while resolving.
            if (target == null)
            {
                Say(Configs.lang.noBoombox.Value);
                return;
            }

            if (append)
            {
                MultiplayerManager.RequestAppend(target, tracks);
                Say(Configs.lang.queued.Value.Replace("@1", tracks.Count.ToString(CultureInfo.InvariantCulture)));
            }
            else
            {
                MultiplayerManager.RequestPlay(target, tracks, 0);
            }
        }

        /// <summary>
        /// Takes a whole number and clamps it to 0-100. "150" sets 100 and "-5" sets 0, while
        /// "50%", "12.5" or an empty text only bring the usage text.
        /// </summary>
        private static void SetVolume(BoomboxTrackPlayer target, string text)
        {
            int percent;
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out percent))
            {
                Say(Configs.lang.volumeUsage.Value);
                return;
            }

            // Clamped here too, so the chat reports the value actually set.
            percent = Mathf.Clamp(percent, 0, 100);
            target.SetVolumePercent(percent);
            Say(Configs.lang.volumeSet.Value.Replace("@1", percent.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Every terminal action goes through here, so none runs without a target.
        /// </summary>
        private static void WithTarget(Action<BoomboxTrackPlayer> action)
        {
            BoomboxTrackPlayer target = FindTarget();
            if (target == null)
            {
                Say(Configs.lang.noBoombox.Value);
                return;
            }

            action(target);
        }

        private static bool LooksLikeLink(string text)
        {
            if (text.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Another "scheme:rest" is a link too, refused with its reason. Words with spaces
            // ("Song: Remix") and a typed "ytsearch5:" stay searches.
            Uri uri;
            int colon = text.IndexOf(':');
            return colon > 0 && !text.Any(char.IsWhiteSpace) &&
                   !text.StartsWith("ytsearch", StringComparison.OrdinalIgnoreCase) &&
                   Uri.TryCreate(text, UriKind.Absolute, out uri) &&
                   string.Equals(uri.Scheme, text.Substring(0, colon), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rounds to whole seconds and never splits off hours: 185.6 gives "3:06", 3725 gives
        /// "62:05", and zero or less gives "?:??".
        /// </summary>
        private static string FormatDuration(double seconds)
        {
            if (seconds <= 0)
            {
                return "?:??";
            }

            int total = (int)Math.Round(seconds);
            return (total / 60) + ":" + (total % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        private static void Say(string text)
        {
            // Finds the class BoomboxController in the parent namespace, as in BoomboxTrackPlayer.
            BoomboxController.Notify(text, "Boombox");
        }
    }
}
