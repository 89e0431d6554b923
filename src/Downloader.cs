/*
 * Prepares the external download and conversion tools, and turns links or search text into cached
 * audio files. EnsureToolsAsync runs one shared setup task that migrates old copies, downloads
 * tools with SHA-256 checks, self-updates yt-dlp and reads its version. The resolve and produce
 * paths block on that task through WaitForTools before they start any process. Resolve checks the
 * input against the domain allow list and has yt-dlp print one line per track. GetTrackFileAsync
 * runs one job per track id through InFlight and the Slots semaphore. ProduceAsync fetches the
 * remote source or finds the local file, and Transcode writes the cache file through a temp name
 * and ReplaceFile. The tools task, in-flight map, semaphore and detected yt-dlp version are shared
 * static state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BoomboxController.Audio;
using BoomboxController.Core;
using UnityEngine;

namespace BoomboxController
{
    /// <summary>
    /// Every member is static and shared by all callers, so locks and a concurrent map guard the
    /// fields that several threads touch.
    /// </summary>
    public static class Downloader
    {
        private const string YtDlpUrl =
            "https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe";
        private const string YtDlpChecksumsUrl =
            "https://github.com/yt-dlp/yt-dlp/releases/latest/download/SHA2-256SUMS";
        private const string FfmpegZipName = "ffmpeg-master-latest-win64-gpl.zip";
        private const string FfmpegZipUrl =
            "https://github.com/yt-dlp/FFmpeg-Builds/releases/download/latest/" + FfmpegZipName;
        private const string FfmpegChecksumsUrl =
            "https://github.com/yt-dlp/FFmpeg-Builds/releases/download/latest/checksums.sha256";
        private const string DenoZipName = "deno-x86_64-pc-windows-msvc.zip";
        private const string DenoZipUrl =
            "https://github.com/denoland/deno/releases/latest/download/" + DenoZipName;
        private const string DenoChecksumUrl =
            "https://github.com/denoland/deno/releases/latest/download/" + DenoZipName + ".sha256sum";
        // Active YouTube formats and the n-challenge are answered by an external JavaScript
        // runtime since yt-dlp 2025.11.12.
        private const string MinYtDlpVersionForJsRuntimes = "2025.11.12";
        private const string DefaultAllowList = "youtube.com,youtu.be,soundcloud.com";
        /// <summary>
        /// Guards the read and replacement of _toolsTask, so concurrent callers of EnsureToolsAsync
        /// share a single setup task.
        /// </summary>
        private static readonly object ToolsLock = new object();
        /// <summary>
        /// Maps a track id to the one job producing its file. Lazy runs the job factory once even
        /// if GetOrAdd races and builds two wrappers. StartJob removes the entry when the job ends,
        /// so a failed track can be tried again.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Lazy<Task<string>>> InFlight =
            new ConcurrentDictionary<string, Lazy<Task<string>>>();
        /// <summary>
        /// Matches a standalone token of 64 hex digits, which is the text form of a SHA-256 digest
        /// in checksum listings.
        /// </summary>
        private static readonly Regex Sha256Regex = new Regex("\\b[0-9a-fA-F]{64}\\b", RegexOptions.Compiled);
        /// <summary>
        /// Holds the latest setup task. It is null until EnsureToolsAsync first runs, and is
        /// replaced only after a run that did not succeed.
        /// </summary>
        private static Task<bool> _toolsTask;
        private static readonly object SlotsLock = new object();
        /// <summary>
        /// Created on first use from the config and never rebuilt, so a later change to
        /// maxConcurrentDownloads does not resize this instance.
        /// </summary>
        private static SemaphoreSlim _slots;
        /// <summary>
        /// Set by ReadYtDlpVersion. While it is empty it compares below any version string, so
        /// AppendCommonArguments leaves out the JavaScript runtime option.
        /// </summary>
        private static string _ytDlpVersion = string.Empty;

        /// <summary>
        /// Runs once before Downloader is first used. The OR assignment adds TLS 1.2 and keeps any
        /// protocols that were already enabled.
        /// </summary>
        static Downloader()
        {
            try
            {
                // .NET Framework defaults to SSL3/TLS 1.0; GitHub requires TLS 1.2.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch (Exception ex)
            {
                // A failure is only logged, and the HTTPS downloads may then fail on their own.
                ModLog.Warn("Could not enable TLS 1.2: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks only that the yt-dlp and ffmpeg files exist. deno is optional and does not count
        /// toward readiness.
        /// </summary>
        public static bool ToolsReady
        {
            get
            {
                return File.Exists(ModPaths.YtDlpPath) && File.Exists(ModPaths.FfmpegPath);
            }
        }

        public static bool ToolsBusy
        {
            get
            {
                // Reads the field once into a local, so a concurrent replacement cannot change it
                // between the null check and IsCompleted.
                Task<bool> t = _toolsTask;
                return t != null && !t.IsCompleted;
            }
        }

        private static SemaphoreSlim Slots
        {
            get
            {
                lock (SlotsLock)
                {
                    if (_slots == null)
                    {
                        // Uses two slots when there is no config. Math.Max turns a zero or
                        // negative setting into one slot, because a semaphore with no slots could
                        // never be entered.
                        int n = Plugin.config != null ? Math.Max(1, Plugin.config.maxConcurrentDownloads.Value) : 2;
                        _slots = new SemaphoreSlim(n, n);
                    }
                    return _slots;
                }
            }
        }

        private static TimeSpan ProcessTimeout
        {
            get
            {
                // Limits the long download and conversion runs, and is 240 seconds without config.
                // The update, version and resolve runs use their own fixed limits.
                return TimeSpan.FromSeconds(Plugin.config != null ? Plugin.config.downloadTimeout.Value : 240);
            }
        }

        /// <summary>
        /// Returns the shared setup task and starts it on the first call. A finished task that
        /// succeeded is reused. A fault, a cancel or a false result starts a fresh attempt, so a
        /// later request can recover once the network returns or the tools are placed by hand.
        /// </summary>
        public static Task<bool> EnsureToolsAsync()
        {
            lock (ToolsLock)
            {
                // The || chain short-circuits, so Result is read only after IsFaulted and
                // IsCanceled are ruled out, and it cannot throw here.
                bool retry = _toolsTask != null && _toolsTask.IsCompleted
                             && (_toolsTask.IsFaulted || _toolsTask.IsCanceled || _toolsTask.Result == false);
                if (_toolsTask == null || retry)
                {
                    // Task.Run moves the synchronous start of the async method, including folder
                    // creation and migration, off the caller's thread. The unwrapped Task<bool> is
                    // the value stored.
                    _toolsTask = Task.Run(delegate
                    {
                        return EnsureToolsCoreAsync(MainThreadDispatcher.ShutdownToken);
                    });
                }
                return _toolsTask;
            }
        }

        /// <summary>
        /// Blocking bridge for worker-thread callers that waits for setup and returns its result.
        /// The caller's cancellation propagates, and any other setup exception is logged and
        /// treated as not ready.
        /// </summary>
        private static bool WaitForTools(CancellationToken cancellationToken)
        {
            Task<bool> task = EnsureToolsAsync();
            try
            {
                // Only this caller stops waiting when its token fires. The shared setup task keeps
                // running on the shutdown token.
                task.Wait(cancellationToken);
                return task.Result;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                ModLog.Error("Tool preparation failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Runs the setup steps in order: migrate old copies, get or update yt-dlp, get ffmpeg and
        /// ffprobe, optionally get deno, then read the yt-dlp version. An exception in one step
        /// skips all later steps. Readiness is then decided only by whether both required files
        /// exist, so a partly finished run can still report ready.
        /// </summary>
        private static async Task<bool> EnsureToolsCoreAsync(CancellationToken ct)
        {
            ModPaths.EnsureDirectory(ModPaths.ToolsDir);
            MigrateLegacyTools();

            // Without a config, the defaults apply and automatic download is on.
            bool autoDownload = Plugin.config == null || Plugin.config.autoDownloadTools.Value;
            try
            {
                if (!File.Exists(ModPaths.YtDlpPath))
                {
                    if (!autoDownload)
                    {
                        ModLog.Error("yt-dlp.exe is missing in " + ModPaths.ToolsDir +
                                     " and AutoDownloadTools is disabled.");
                    }
                    else
                    {
                        ModLog.Info("Downloading yt-dlp...");
                        await DownloadVerifiedAsync(YtDlpUrl, ModPaths.YtDlpPath, YtDlpChecksumsUrl,
                            "yt-dlp.exe", ct).ConfigureAwait(false);
                        // A fresh download counts as up to date, so the stale check skips the
                        // self-update for the next 24 hours.
                        WriteUpdateStamp();
                    }
                }
                else
                {
                    // An existing copy goes through the stamp-based self-update check instead of a
                    // download.
                    UpdateYtDlpIfStale(ct);
                }

                if (!File.Exists(ModPaths.FfmpegPath))
                {
                    if (!autoDownload)
                    {
                        ModLog.Error("ffmpeg.exe is missing in " + ModPaths.ToolsDir +
                                     " and AutoDownloadTools is disabled.");
                    }
                    else
                    {
                        ModLog.Info("Downloading ffmpeg (~100 MB, only once)...");
                        // The archive is saved in the tools folder and deleted after its entries
                        // are extracted.
                        string zip = Path.Combine(ModPaths.ToolsDir, FfmpegZipName);
                        await DownloadVerifiedAsync(FfmpegZipUrl, zip, FfmpegChecksumsUrl, FfmpegZipName, ct)
                            .ConfigureAwait(false);
                        // Keys are bare file names compared without case, so the folder layout
                        // inside the archive does not matter and only these two files are written.
                        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        map["ffmpeg.exe"] = ModPaths.FfmpegPath;
                        map["ffprobe.exe"] = ModPaths.FfprobePath;
                        ExtractEntries(zip, map);
                        TryDeleteFile(zip);
                    }
                }

                // deno is optional. A deno failure is only a warning and does not block readiness,
                // but cancellation still aborts the whole setup.
                bool downloadDeno = Plugin.config == null || Plugin.config.downloadDeno.Value;
                if (!File.Exists(ModPaths.DenoPath) && downloadDeno && autoDownload)
                {
                    try
                    {
                        ModLog.Info("Downloading deno (JavaScript runtime needed by yt-dlp for YouTube)...");
                        string zip = Path.Combine(ModPaths.ToolsDir, DenoZipName);
                        await DownloadVerifiedAsync(DenoZipUrl, zip, DenoChecksumUrl, DenoZipName, ct)
                            .ConfigureAwait(false);
                        ExtractEntries(zip, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        {
                            {"deno.exe", ModPaths.DenoPath}
                        });
                        TryDeleteFile(zip);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        ModLog.Warn("deno could not be downloaded (YouTube may return fewer formats or HTTP 403): " +
                                    ex.Message);
                    }
                }
                else if (!File.Exists(ModPaths.DenoPath))
                {
                    // Reached when deno is absent and either the deno download or automatic
                    // download is turned off.
                    ModLog.Warn("deno.exe not found in " + ModPaths.ToolsDir +
                                ". yt-dlp >= 2025.11 needs it for full YouTube support.");
                }

                // Runs last, so the stored version reflects any update made above.
                // AppendCommonArguments reads it to decide on the JavaScript runtime option.
                ReadYtDlpVersion(ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns false, which EnsureToolsAsync treats as a reason to retry
                // on the next call.
                return false;
            }
            catch (Exception ex)
            {
                ModLog.Error("Could not prepare the external tools", ex);
            }

            bool ready = ToolsReady;
            if (ready)
            {
                ModLog.Info("External tools ready (yt-dlp " + _ytDlpVersion + ", deno " +
                            (File.Exists(ModPaths.DenoPath) ? "present" : "missing") + ").");
            }
            else
            {
                ModLog.Error("External tools are NOT ready. " +
                             "See DEPENDENCIES.md to install them manually in: " + ModPaths.ToolsDir);
            }
            return ready;
        }

        // 1.x kept the downloaded tools in the mod folder itself. Move them if present so
        // nothing is downloaded twice after an upgrade.
        private static void MigrateLegacyTools()
        {
            // Copies each file only if the new location lacks it. Any I/O error abandons the rest
            // of the migration, and setup then continues with normal downloads.
            try
            {
                string legacyFfmpeg = Path.Combine(ModPaths.LegacyToolsDir, "ffmpeg.exe");
                if (!File.Exists(ModPaths.FfmpegPath) && File.Exists(legacyFfmpeg))
                {
                    File.Copy(legacyFfmpeg, ModPaths.FfmpegPath);
                    ModLog.Info("Migrated ffmpeg.exe from the 1.x folder.");
                }
                string legacyYtDlp = Path.Combine(ModPaths.LegacyToolsDir, "yt-dlp.exe");
                if (!File.Exists(ModPaths.YtDlpPath) && File.Exists(legacyYtDlp))
                {
                    File.Copy(legacyYtDlp, ModPaths.YtDlpPath);
                    // Removing the stamp makes the next stale check run the self-update on the
                    // migrated copy.
                    TryDeleteFile(UpdateStampPath);
                    ModLog.Info("Migrated yt-dlp.exe from the 1.x folder (it will be updated).");
                }
            }
            catch (Exception ex)
            {
                ModLog.Warn("Legacy tool migration skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// The file holds the UTC tick count of the last successful yt-dlp download or self-update.
        /// </summary>
        private static string UpdateStampPath
        {
            get { return Path.Combine(ModPaths.ToolsDir, ".yt-dlp-last-update"); }
        }

        private static void WriteUpdateStamp()
        {
            try
            {
                File.WriteAllText(UpdateStampPath,
                    DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                ModLog.Debug("Could not write update stamp: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs yt-dlp's own -U update unless the config turns it off or the stamp is recent.
        /// Success writes a new stamp. Failure is only logged and the existing copy stays in use.
        /// Cancellation propagates to the setup task.
        /// </summary>
        private static void UpdateYtDlpIfStale(CancellationToken ct)
        {
            if (Plugin.config != null && !Plugin.config.autoUpdateYtDlp.Value)
            {
                return;
            }
            try
            {
                long stamp;
                // Example: a stamp written 23 hours ago returns early, while one from 25 hours
                // ago, or a file holding non-numeric text, falls through to the update. A stamp in
                // the future gives a negative age and also returns early.
                if (File.Exists(UpdateStampPath) &&
                    long.TryParse(File.ReadAllText(UpdateStampPath).Trim(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out stamp) &&
                    DateTime.UtcNow - new DateTime(stamp, DateTimeKind.Utc) < TimeSpan.FromHours(24))
                {
                    return;
                }

                ModLog.Info("Checking for yt-dlp updates...");
                // --ignore-config keeps yt-dlp configuration files from altering the command. The
                // run uses the tools folder as working directory and as the first PATH entry.
                ProcessResult result = ProcessRunner.Run(ModPaths.YtDlpPath, "--ignore-config -U",
                    ModPaths.ToolsDir, TimeSpan.FromSeconds(120), ct, BuildEnvironment());
                // Logs the last line of output, preferring stdout and falling back to stderr.
                string line = LastNonEmptyLine(result.StdOut) ?? LastNonEmptyLine(result.StdErr) ?? "(no output)";
                if (result.ExitCode == 0 && !result.TimedOut)
                {
                    WriteUpdateStamp();
                    ModLog.Info("yt-dlp: " + line);
                }
                else
                {
                    ModLog.Warn("yt-dlp self-update failed (exit " + result.ExitCode + "): " + line);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                ModLog.Warn("yt-dlp update check failed: " + ex.Message);
            }
        }

        private static void ReadYtDlpVersion(CancellationToken ct)
        {
            if (!File.Exists(ModPaths.YtDlpPath))
            {
                return;
            }
            try
            {
                ProcessResult result = ProcessRunner.Run(ModPaths.YtDlpPath, "--ignore-config --version",
                    ModPaths.ToolsDir, TimeSpan.FromSeconds(30), ct, BuildEnvironment());
                // Takes the last non-empty stdout line. If stdout is empty the version becomes
                // empty, which turns the JavaScript runtime option off.
                _ytDlpVersion = (LastNonEmptyLine(result.StdOut) ?? string.Empty).Trim();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                ModLog.Warn("Could not read the yt-dlp version: " + ex.Message);
            }
        }

        // Downloads to a temp file and checks SHA-256 when a checksum file published over HTTPS
        // is available. This pins the binaries to the upstream release pipeline against
        // corrupted downloads and mirror/cache tampering (a full TLS MITM is out of scope).
        private static async Task DownloadVerifiedAsync(string url, string destination,
                                                        string checksumUrl, string checksumEntry,
                                                        CancellationToken ct)
        {
            // The download lands in destination plus .download and replaces the destination only
            // after the hash check. An interrupted or rejected download therefore never sits under
            // the real name, and the finally removes the temp copy in every outcome.
            string temp = destination + ".download";
            TryDeleteFile(temp);
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.UserAgent] = "BoomboxController/2.1.0";
                    // Starting at -10 makes the first event, even at 0 %, produce a log line.
                    // After that a line is written each time progress gains at least 10 points;
                    // events at 0, 5, 10, 23, 30 and 33 log 0, 10, 23 and 33.
                    int lastReported = -10;
                    client.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e)
                    {
                        if (e.ProgressPercentage >= lastReported + 10)
                        {
                            lastReported = e.ProgressPercentage;
                            ModLog.Info("  " + Path.GetFileName(destination) + ": " + e.ProgressPercentage + "%");
                        }
                    };
                    // The registration lets the token abort the transfer through CancelAsync. It
                    // is disposed right after the await, together with the client.
                    using (ct.Register(client.CancelAsync))
                    {
                        await client.DownloadFileTaskAsync(new Uri(url), temp).ConfigureAwait(false);
                    }
                }
                // Checks the token again before hashing, so a cancel that arrives after the
                // transfer still stops here.
                ct.ThrowIfCancellationRequested();

                // Only an explicit mismatch rejects the file. A missing checksum lets it through
                // with a warning.
                bool? ok = await VerifySha256Async(temp, checksumUrl, checksumEntry, ct).ConfigureAwait(false);
                if (ok == false)
                {
                    throw new InvalidDataException("SHA-256 mismatch for " + Path.GetFileName(destination) +
                                                   "; the download was discarded.");
                }
                if (ok == null)
                {
                    ModLog.Warn("No published checksum could be read for " + Path.GetFileName(destination) +
                                "; accepted over HTTPS only.");
                }

                ReplaceFile(temp, destination);
            }
            finally
            {
                TryDeleteFile(temp);
            }
        }

        // true = verified, false = mismatch, null = no usable checksum was published.
        private static async Task<bool?> VerifySha256Async(string file, string checksumUrl,
                                                           string entryName, CancellationToken ct)
        {
            // Fetches the checksum text and takes the digest from the first line that names
            // entryName. If no line names it, the first digest anywhere in the body is used, which
            // suits a file that lists a single digest. The downloaded file is then hashed and
            // compared.
            string body;
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.UserAgent] = "BoomboxController/2.1.0";
                    using (ct.Register(client.CancelAsync))
                    {
                        body = await client.DownloadStringTaskAsync(new Uri(checksumUrl)).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed fetch during cancellation becomes OperationCanceledException, so the
                // caller sees a cancel rather than a missing checksum.
                if (ct.IsCancellationRequested)
                {
                    throw new OperationCanceledException(ct);
                }
                ModLog.Debug("Checksum download failed: " + ex.Message);
                return null;
            }

            string expected = null;
            string[] lines = body.Split('\n');
            foreach (string line in lines)
            {
                // Skips lines that do not contain the file name, so a listing with one digest per
                // release asset yields the digest for this asset only.
                if (line.IndexOf(entryName, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                Match match = Sha256Regex.Match(line);
                if (match.Success)
                {
                    expected = match.Value;
                    break;
                }
            }
            if (expected == null)
            {
                // Fallback for a body whose digest line does not repeat the file name.
                Match any = Sha256Regex.Match(body);
                if (any.Success)
                {
                    expected = any.Value;
                }
            }
            if (expected == null)
            {
                return null;
            }

            string actual;
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(file))
            {
                // The comparison ignores case, so published digests in upper or lower case both
                // match the computed hex.
                actual = TrackInfo.ToHex(sha.ComputeHash(fs));
            }
            return string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes each entry whose bare file name is a key of the map, first to a .extract temp
        /// file and then through ReplaceFile. If the archive holds the same name twice, the later
        /// entry wins. If nothing matched it throws, so setup fails instead of silently leaving the
        /// tool missing.
        /// </summary>
        private static void ExtractEntries(string zipPath, IDictionary<string, string> entryToDestination)
        {
            int extracted = 0;
            using (var fs = File.OpenRead(zipPath))
            using (var archive = new ZipArchive(fs, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string destination;
                    if (!entryToDestination.TryGetValue(entry.Name, out destination))
                    {
                        continue;
                    }
                    string temp = destination + ".extract";
                    using (Stream input = entry.Open())
                    using (var output = File.Create(temp))
                    {
                        input.CopyTo(output);
                    }
                    ReplaceFile(temp, destination);
                    extracted++;
                }
            }
            if (extracted == 0)
            {
                throw new InvalidDataException("None of the expected files were found in " +
                                               Path.GetFileName(zipPath));
            }
        }

        public static bool TryParseAllowedUrl(string text, out Uri uri, out string reason)
        {
            // Uses the allow list as it stands in the config at call time.
            return TryParseAllowedUrl(text, CurrentAllowList(), out uri, out reason);
        }

        public static bool TryParseAllowedUrl(string text, string allowList, out Uri uri, out string reason)
        {
            uri = null;
            reason = null;
            // The length limit applies to the untrimmed text.
            if (string.IsNullOrWhiteSpace(text) || text.Length > 1024)
            {
                reason = "invalid URL";
                return false;
            }
            Uri parsed;
            if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out parsed)
                || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
            {
                reason = "only http(s) links are supported";
                return false;
            }
            if (!IsHostAllowed(parsed.Host, allowList))
            {
                reason = "domain not allowed: " + parsed.Host;
                return false;
            }
            uri = parsed;
            return true;
        }

        public static bool IsHostAllowed(string host)
        {
            return IsHostAllowed(host, CurrentAllowList());
        }

        /// <summary>
        /// An empty host or empty list allows nothing, and a lone * allows every host. Otherwise
        /// the entries are split on commas, semicolons or spaces, and any leading dot is removed.
        /// Each entry matches the host exactly or as a parent domain. With 'youtube.com',
        /// 'music.youtube.com' passes but 'notyoutube.com' fails, because the suffix test includes
        /// the dot.
        /// </summary>
        public static bool IsHostAllowed(string host, string allowList)
        {
            if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(allowList))
            {
                return false;
            }
            if (allowList.Trim() == "*")
            {
                return true;
            }
            // Drops the trailing dot of a fully qualified name, so 'youtube.com.' still matches.
            host = host.ToLowerInvariant().TrimEnd('.');
            string[] entries = allowList.Split(new[] { ',', ';', ' ' },
                StringSplitOptions.RemoveEmptyEntries);
            foreach (string raw in entries)
            {
                // A '.youtube.com' entry is treated the same as 'youtube.com'.
                string entry = raw.Trim().ToLowerInvariant().TrimStart('.');
                if (entry.Length == 0)
                {
                    continue;
                }
                if (host == entry || host.EndsWith("." + entry, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// yt-dlp search key that returns only the first hit. IsSearchQuery recognizes queries by
        /// it.
        /// </summary>
        public const string SearchPrefix = "ytsearch1:";
        public const int MaxSearchLength = 200;

        public static bool TryBuildSearchQuery(string text, out string query, out string reason)
        {
            return TryBuildSearchQuery(text, CurrentAllowList(), out query, out reason);
        }

        /// <summary>
        /// Turns free text into a single-result search. It strips a ytsearch prefix the user typed,
        /// up to the first colon, removes control characters and trims, then requires 1 to 200
        /// characters and an allowed youtube.com. 'ytsearch5: lofi\tbeats' becomes
        /// 'ytsearch1:lofibeats', and 'ytsearchfoo' with no colon is rejected as empty.
        /// </summary>
        public static bool TryBuildSearchQuery(string text, string allowList, out string query, out string reason)
        {
            query = null;
            reason = null;
            string value = (text ?? string.Empty).Trim();
            if (value.StartsWith("ytsearch", StringComparison.OrdinalIgnoreCase))
            {
                int colon = value.IndexOf(':');
                value = colon >= 0 ? value.Substring(colon + 1).Trim() : string.Empty;
            }
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (!char.IsControl(c))
                {
                    sb.Append(c);
                }
            }
            value = sb.ToString().Trim();
            if (value.Length == 0)
            {
                reason = "empty search";
                return false;
            }
            if (value.Length > MaxSearchLength)
            {
                reason = "search is too long";
                return false;
            }
            if (!IsHostAllowed("www.youtube.com", allowList))
            {
                reason = "domain not allowed: youtube.com";
                return false;
            }
            query = SearchPrefix + value;
            return true;
        }

        public static bool IsSearchQuery(string value)
        {
            // The match is ordinal and case-sensitive, so only the exact lowercase prefix counts
            // as a search.
            return value != null && value.StartsWith(SearchPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Reads the config on every call, so an edited allow list applies to the next check.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string CurrentAllowList()
        {
            if (Plugin.config == null)
            {
                return DefaultAllowList;
            }
            return Plugin.config.allowedDomains.Value;
        }

        public static string AllowedDomainsText
        {
            get { return CurrentAllowList(); }
        }

        /// <summary>
        /// A youtube.com path starting with /playlist, or a SoundCloud path containing /sets/,
        /// counts as a playlist. A watch URL that carries a list parameter does not, and it is
        /// resolved with --no-playlist.
        /// </summary>
        private static bool IsPlaylistUrl(Uri uri)
        {
            string host = uri.Host.ToLowerInvariant();
            string path = uri.AbsolutePath.ToLowerInvariant();
            if (host.Contains("youtube.com"))
            {
                return path.StartsWith("/playlist", StringComparison.Ordinal);
            }
            return host.Contains("soundcloud.com") && path.Contains("/sets/");
        }

        public static Task<List<TrackInfo>> ResolveAsync(string url, CancellationToken ct)
        {
            // Runs the blocking resolve on the thread pool. A token that is already cancelled
            // keeps it from starting.
            return Task.Run(delegate { return Resolve(url, ct); }, ct);
        }

        /// <summary>
        /// Validates the input, waits for the tools, then runs yt-dlp without downloading so it
        /// prints one tab-separated line per track. Each line is checked against the allow list
        /// again, filtered by length and capped at the playlist limit. An empty result throws with
        /// yt-dlp's last error plus a hint.
        /// </summary>
        private static List<TrackInfo> Resolve(string url, CancellationToken ct)
        {
            bool isSearch = IsSearchQuery(url);
            Uri allowed = null;
            string reason;
            string target;
            if (isSearch)
            {
                if (!TryBuildSearchQuery(url, out target, out reason))
                {
                    throw new TrackDownloadException(reason);
                }
            }
            else if (!TryParseAllowedUrl(url, out allowed, out reason))
            {
                throw new TrackDownloadException(reason);
            }
            else
            {
                target = allowed.AbsoluteUri;
            }
            // Both the setup result and the executable's presence must hold before yt-dlp is
            // started.
            if (!WaitForTools(ct) || !File.Exists(ModPaths.YtDlpPath))
            {
                throw new TrackDownloadException("yt-dlp is not available");
            }

            // allowed is non-null here, because the non-search branch above either set it or
            // threw.
            bool playlist = !isSearch && IsPlaylistUrl(allowed);
            int limit = Plugin.config != null ? Plugin.config.maxPlaylistItems.Value : 25;
            var args = new StringBuilder("--ignore-config --no-warnings --encoding utf-8 --skip-download ");
            args.Append("--socket-timeout 20 ");
            if (playlist)
            {
                // --flat-playlist reads each entry's listing data without visiting every video. A
                // limit of 25 gives '--playlist-items 1:25'.
                args.Append("--flat-playlist --playlist-items 1:").Append(limit).Append(' ');
            }
            else
            {
                args.Append("--no-playlist ");
            }
            // Prints the page URL, falling back to the media URL, then the duration (0 if unknown)
            // and the title (Unknown if missing), separated by tabs.
            args.Append("--print ").Append(ProcessRunner.Quote("%(webpage_url,url)s\t%(duration|0)s\t%(title|Unknown)s")).Append(' ');
            AppendCommonArguments(args);
            // '--' ends option parsing, so a target that starts with a dash is read as input and
            // not as an option.
            args.Append("-- ").Append(ProcessRunner.Quote(target));

            ProcessResult result = ProcessRunner.Run(ModPaths.YtDlpPath, args.ToString(),
                ModPaths.ToolsDir, TimeSpan.FromSeconds(120), ct, BuildEnvironment());
            if (result.TimedOut)
            {
                throw new TrackDownloadException("yt-dlp timed out while reading the link");
            }

            var tracks = new List<TrackInfo>();
            string[] lines = result.StdOut.Split('\n');
            foreach (string raw in lines)
            {
                string line = raw.Trim(new[] { '\r', ' ' });
                if (line.Length == 0)
                {
                    continue;
                }
                // A limit of three parts keeps any tabs inside a title in the third part.
                string[] parts = line.Split(new[] { '\t' }, 3);
                if (parts.Length < 1)
                {
                    continue;
                }
                Uri entry;
                string entryReason;
                if (!TryParseAllowedUrl(parts[0], out entry, out entryReason))
                {
                    continue; // flat entries can include removed or blocked videos
                }
                double duration = 0;
                if (parts.Length > 1)
                {
                    // An unparsable duration stays 0 and passes the length filter.
                    double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out duration);
                }
                string title = parts.Length > 2 ? parts[2] : entry.AbsoluteUri;
                // 60 minutes gives 3600 seconds, so a 3601.5-second entry is skipped and logged.
                int maxSeconds = (Plugin.config != null ? Plugin.config.maxTrackMinutes.Value : 60) * 60;
                if (duration > maxSeconds)
                {
                    ModLog.Info("Skipping '" + title + "' (" + (int)duration + " s is longer than MaxTrackMinutes).");
                    continue;
                }
                tracks.Add(TrackInfo.CreateRemote(entry.AbsoluteUri, title, duration));
                // With a limit of zero or less, the loop stops after the first track is added, so
                // at most one is returned.
                if (tracks.Count >= limit)
                {
                    break;
                }
            }
            if (tracks.Count == 0)
            {
                // Prefers yt-dlp's own ERROR line and otherwise reports the exit code.
                string error = ExtractError(result.StdErr)
                               ?? "yt-dlp returned no playable track (exit " + result.ExitCode + ")";
                ModLog.Warn("Resolve failed for " + target + ":\n" + Truncate(result.StdErr, 2000));
                throw new TrackDownloadException(AddHint(error));
            }
            ModLog.Info("Resolved " + tracks.Count + " track(s) from " + target);
            return tracks;
        }

        /// <summary>
        /// Returns a cached file at once. Otherwise it joins or starts the single job for this
        /// track id. The job runs on the shutdown token, so this caller's token only ends its own
        /// wait through WithCancellation.
        /// </summary>
        public static Task<string> GetTrackFileAsync(TrackInfo track, CancellationToken ct)
        {
            if (track == null)
            {
                throw new ArgumentNullException("track");
            }
            string cached;
            if (CacheManager.TryGetCached(track.Id, out cached))
            {
                return Task.FromResult(cached);
            }
            Lazy<Task<string>> job = InFlight.GetOrAdd(track.Id, delegate(string id)
            {
                // The factory captures the first caller's TrackInfo, and callers that join later
                // share the result for the same id.
                return new Lazy<Task<string>>(delegate { return StartJob(track); });
            });
            return job.Value.WithCancellation(ct);
        }

        /// <summary>
        /// Starts or joins the track's job in the background without waiting. Failures are logged
        /// only at debug level.
        /// </summary>
        public static void Prefetch(TrackInfo track)
        {
            if (track == null)
            {
                return;
            }
            string cached;
            if (CacheManager.TryGetCached(track.Id, out cached))
            {
                return;
            }
            GetTrackFileAsync(track, CancellationToken.None).ContinueWith(delegate(Task<string> t)
            {
                if (t.IsFaulted && t.Exception != null)
                {
                    ModLog.Debug("Prefetch failed for " + track + ": " + t.Exception.GetBaseException().Message);
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Runs production on the thread pool and removes the InFlight entry when the job ends in
        /// any state. A later request then either hits the cache or starts a fresh attempt.
        /// </summary>
        private static Task<string> StartJob(TrackInfo track)
        {
            Task<string> task = Task.Run(delegate { return ProduceAsync(track, MainThreadDispatcher.ShutdownToken); });
            task.ContinueWith(delegate
            {
                Lazy<Task<string>> ignored;
                InFlight.TryRemove(track.Id, out ignored);
                if (task.IsFaulted && task.Exception != null)
                {
                    ModLog.Debug("Job for " + track.Id + " faulted: " + task.Exception.GetBaseException().Message);
                }
            }, TaskScheduler.Default);
            return task;
        }

        private static async Task<string> ProduceAsync(TrackInfo track, CancellationToken ct)
        {
            // Waits for a free slot before any work, so no more than the configured number of
            // downloads or conversions run at once.
            await Slots.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                string cached;
                // Checks the cache again, because the file may have appeared after the caller's
                // check and before a slot was free.
                if (CacheManager.TryGetCached(track.Id, out cached))
                {
                    return cached;
                }
                var watch = System.Diagnostics.Stopwatch.StartNew();
                string output = track.Source == TrackSource.Local
                    ? await ProduceLocalAsync(track, ct).ConfigureAwait(false)
                    : ProduceRemote(track, ct);
                ModLog.Info("Track ready in " + watch.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) +
                            " s: " + track.DisplayName);
                // Runs after each successful production, so the cache is trimmed as it grows.
                CacheManager.ScheduleCleanup();
                return output;
            }
            finally
            {
                // Released in finally, so a failed or cancelled job still returns its slot.
                Slots.Release();
            }
        }

        /// <summary>
        /// Checks the stored URL against the current allow list again, since the list may have
        /// changed after the track was resolved. It then downloads the best audio stream into a
        /// .src file, locates that file and transcodes it. The source file is deleted whether or
        /// not conversion succeeds.
        /// </summary>
        private static string ProduceRemote(TrackInfo track, CancellationToken ct)
        {
            Uri uri;
            string reason;
            if (!TryParseAllowedUrl(track.Url, out uri, out reason))
            {
                throw new TrackDownloadException("blocked by your AllowedDomains (" + reason + ")");
            }
            if (!WaitForTools(ct))
            {
                throw new TrackDownloadException("yt-dlp/ffmpeg are not available");
            }
            ModPaths.EnsureDirectory(ModPaths.CacheDir);
            // Removes leftovers of an earlier attempt for this id, so FindSourceFile cannot pick
            // up an old file.
            CacheManager.DeleteTempFiles(track.Id);

            int maxSeconds = (Plugin.config != null ? Plugin.config.maxTrackMinutes.Value : 60) * 60;

            // Downloads the best audio-only stream WITHOUT asking ffmpeg to extract it
            // (recode_formats), so yt-dlp never invokes ffprobe. All conversion happens in
            // a single ffmpeg pass below.
            string outputTemplate = Path.Combine(ModPaths.CacheDir, track.Id + ".src.%(ext)s");
            var args = new StringBuilder("--ignore-config --no-warnings --encoding utf-8 --no-playlist --no-progress --no-mtime --no-simulate ");
            // Prefers an audio-only stream and falls back to the best combined format.
            args.Append("-f ").Append(ProcessRunner.Quote("bestaudio/best")).Append(' ');
            args.Append("--max-filesize 300M ");
            // Skips live streams and entries longer than the limit, and '<=?' lets entries without
            // a known duration pass. For 60 minutes the filter reads '!is_live & duration <=?
            // 3600'.
            args.Append("--match-filter ").Append(ProcessRunner.Quote("!is_live & duration <=? " + maxSeconds)).Append(' ');
            args.Append("--socket-timeout 20 --retries 3 --fragment-retries 3 ");
            args.Append("--ffmpeg-location ").Append(ProcessRunner.Quote(ModPaths.ToolsDir)).Append(' ');
            args.Append("-o ").Append(ProcessRunner.Quote(outputTemplate)).Append(' ');
            // Prints the final file path after any move, and FindReportedFile reads it from
            // stdout.
            args.Append("--print after_move:filepath ");
            AppendCommonArguments(args);
            args.Append("-- ").Append(ProcessRunner.Quote(uri.AbsoluteUri));

            ModLog.Info("Downloading: " + track.DisplayName);
            ProcessResult result = ProcessRunner.Run(ModPaths.YtDlpPath, args.ToString(),
                ModPaths.CacheDir, ProcessTimeout, ct, BuildEnvironment());
            if (result.TimedOut)
            {
                CacheManager.DeleteTempFiles(track.Id);
                throw new TrackDownloadException("download timed out");
            }

            // If no printed line is an existing path, the cache folder is scanned for the source
            // file.
            string downloaded = FindReportedFile(result.StdOut) ?? FindSourceFile(track.Id);
            if (downloaded == null)
            {
                string error = ExtractError(result.StdErr);
                // Exit code 0 with no file and no ERROR line means the match filter skipped the
                // entry.
                if (error == null && result.ExitCode == 0)
                {
                    error = "skipped (live stream, or longer than " + (maxSeconds / 60) + " min)";
                }
                if (error == null)
                {
                    error = "yt-dlp exit code " + result.ExitCode;
                }
                ModLog.Warn("yt-dlp failed for " + uri.AbsoluteUri + ":\n" + Truncate(result.StdErr, 2000));
                CacheManager.DeleteTempFiles(track.Id);
                throw new TrackDownloadException(AddHint(error));
            }

            try
            {
                return Transcode(downloaded, track.Id, ct);
            }
            finally
            {
                TryDeleteFile(downloaded);
            }
        }

        /// <summary>
        /// Finds the file by its hash in the local library. It prefers a normalized copy made by
        /// ffmpeg and loads the original directly only if ffmpeg is absent and the format can be
        /// read as it is. Otherwise it throws.
        /// </summary>
        private static async Task<string> ProduceLocalAsync(TrackInfo track, CancellationToken ct)
        {
            LocalLibrary.Entry entry =
                await LocalLibrary.FindByHashAsync(track.LocalHash, ct).ConfigureAwait(false);
            if (entry == null)
            {
                throw new TrackDownloadException("you don't have this file in your local folder");
            }
            // Give ffmpeg a chance to produce one normalized cache entry. A missing ffmpeg is
            // not a reason to give up outright: the original is loaded directly when the codec
            // allows it.
            WaitForTools(ct);
            // The WaitForTools result is ignored on purpose, and only the presence of ffmpeg
            // decides the path.
            if (File.Exists(ModPaths.FfmpegPath))
            {
                return Transcode(entry.FullPath, track.Id, ct);
            }
            if (AudioManager.IsDirectlyLoadable(entry.FullPath))
            {
                ModLog.Warn("ffmpeg missing; loading '" + entry.FileName + "' without conversion.");
                return entry.FullPath;
            }
            throw new TrackDownloadException("ffmpeg is missing and " +
                Path.GetExtension(entry.FullPath) + " can't be loaded by Unity directly");
        }

        /// <summary>
        /// Converts any input to stereo 48 kHz audio in one ffmpeg run, writing trackId.tmp plus
        /// the extension first. The temp file is renamed only after a zero exit and a non-empty
        /// result, so the real cache name never holds a half-written file. The config chooses WAV
        /// or Ogg Vorbis, with Vorbis quality 4 by default.
        /// </summary>
        private static string Transcode(string sourcePath, string trackId, CancellationToken ct)
        {
            if (!File.Exists(ModPaths.FfmpegPath))
            {
                throw new TrackDownloadException("ffmpeg is not available");
            }
            bool wav = Plugin.config != null && Plugin.config.IsWavOutput;
            string extension = wav ? ".wav" : ".ogg";
            string output = Path.Combine(ModPaths.CacheDir, trackId + extension);
            string temp = Path.Combine(ModPaths.CacheDir, trackId + ".tmp" + extension);
            TryDeleteFile(temp);

            int quality = Plugin.config != null ? Plugin.config.vorbisQuality.Value : 4;
            // Single pass: strip video, subtitles, data streams and tags, keep audio only, convert.
            string filters = Plugin.config == null || Plugin.config.normalizeAudio.Value
                ? "-af loudnorm=I=-16:TP=-1.5:LRA=11 " : string.Empty;
            string codec = wav ? "-c:a pcm_s16le -f wav" : "-c:a libvorbis -q:a " + quality.ToString(CultureInfo.InvariantCulture) + " -f ogg";
            // -map 0:a:0 keeps only the first audio stream, -map_metadata -1 drops tags, and -y
            // overwrites the temp file. The filter part is empty when normalization is off.
            string args = "-hide_banner -nostdin -loglevel error -y " +
                          "-i " + ProcessRunner.Quote(sourcePath) + " " +
                          "-vn -sn -dn -map 0:a:0 -map_metadata -1 -ac 2 -ar 48000 " +
                          filters + codec + " " + ProcessRunner.Quote(temp);

            // Uses the shared long timeout and no custom environment.
            ProcessResult result = ProcessRunner.Run(ModPaths.FfmpegPath, args, ModPaths.CacheDir,
                ProcessTimeout, ct, null);
            if (result.TimedOut || result.ExitCode != 0 || !File.Exists(temp) || new FileInfo(temp).Length <= 0)
            {
                TryDeleteFile(temp);
                // Reports a timeout, else ffmpeg's last stderr line, else the exit code.
                string detail = result.TimedOut ? "timed out" : (LastNonEmptyLine(result.StdErr) ?? "exit code " + result.ExitCode);
                throw new TrackDownloadException("ffmpeg conversion failed: " + detail);
            }
            ReplaceFile(temp, output);
            return output;
        }

        /// <summary>
        /// Adds the options shared by resolve and download: a cookies.txt if present, a browser
        /// name for cookie import, deno when present and yt-dlp is new enough, then the extra user
        /// arguments as written. All of these come before the caller's '--' and target.
        /// </summary>
        private static void AppendCommonArguments(StringBuilder args)
        {
            // A cookies.txt placed in the plugin folder is used automatically.
            if (File.Exists(ModPaths.CookiesFilePath))
            {
                args.Append("--cookies ").Append(ProcessRunner.Quote(ModPaths.CookiesFilePath)).Append(' ');
            }
            string browser = (Plugin.config != null ? Plugin.config.cookiesFromBrowser.Value : null) ?? string.Empty;
            browser = browser.Trim();
            if (browser.Length > 0)
            {
                // The browser value is appended without quoting, so it must be 1 to 64 letters,
                // digits or : + _ -. 'firefox' passes, while a value containing spaces or quotes
                // is ignored with a warning.
                if (Regex.IsMatch(browser, "^[A-Za-z0-9:+_\\-]{1,64}$"))
                {
                    args.Append("--cookies-from-browser ").Append(browser).Append(' ');
                }
                else
                {
                    ModLog.Warn("CookiesFromBrowser contains invalid characters and was ignored.");
                }
            }
            if (File.Exists(ModPaths.DenoPath) &&
                string.CompareOrdinal(_ytDlpVersion, MinYtDlpVersionForJsRuntimes) >= 0)
            {
                args.Append("--js-runtimes ").Append(ProcessRunner.Quote("deno:" + ModPaths.DenoPath)).Append(' ');
            }
            string extra = (Plugin.config != null ? Plugin.config.extraYtDlpArgs.Value : null) ?? string.Empty;
            extra = extra.Trim();
            if (extra.Length > 0)
            {
                args.Append(extra).Append(' ');
            }
        }

        /// <summary>
        /// Puts the tools folder first on PATH, so yt-dlp finds ffmpeg and deno there. The two
        /// Python variables force UTF-8 I/O, so titles with non-ASCII characters come through
        /// intact.
        /// </summary>
        private static IDictionary<string, string> BuildEnvironment()
        {
            string path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            var env = new Dictionary<string, string>();
            env["PATH"] = ModPaths.ToolsDir + Path.PathSeparator + path;
            env["PYTHONIOENCODING"] = "utf-8";
            env["PYTHONUTF8"] = "1";
            return env;
        }

        /// <summary>
        /// Walks stdout from the last line back and returns the first line that names an existing
        /// file after trimming CR, spaces and quotes. Lines that are not valid paths throw
        /// ArgumentException and are skipped.
        /// </summary>
        private static string FindReportedFile(string stdout)
        {
            if (string.IsNullOrEmpty(stdout))
            {
                return null;
            }
            string[] lines = stdout.Split('\n');
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                string line = lines[i].Trim(new[] { '\r', ' ', '"' });
                if (line.Length == 0)
                {
                    continue;
                }
                try
                {
                    if (File.Exists(line))
                    {
                        return line;
                    }
                }
                catch (ArgumentException)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Picks the largest non-empty trackId.src.* file and ignores .part and .ytdl leftovers.
        /// Any I/O error returns null.
        /// </summary>
        private static string FindSourceFile(string trackId)
        {
            try
            {
                return new DirectoryInfo(ModPaths.CacheDir).GetFiles(trackId + ".src.*")
                    .Where(delegate(FileInfo f)
                    {
                        return !f.Name.EndsWith(".part", StringComparison.OrdinalIgnoreCase)
                               && !f.Name.EndsWith(".ytdl", StringComparison.OrdinalIgnoreCase)
                               && f.Length > 0;
                    })
                    .OrderByDescending(delegate(FileInfo f) { return f.Length; })
                    .Select(delegate(FileInfo f) { return f.FullName; })
                    .FirstOrDefault();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps the last ERROR: line without its prefix, cut to 250 characters. 'ERROR: [youtube]
        /// x: Video unavailable' gives '[youtube] x: Video unavailable'.
        /// </summary>
        private static string ExtractError(string stderr)
        {
            if (string.IsNullOrEmpty(stderr))
            {
                return null;
            }
            string found = null;
            string[] lines = stderr.Split('\n');
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.StartsWith("ERROR:", StringComparison.OrdinalIgnoreCase))
                {
                    found = line.Substring(6).Trim();
                }
            }
            return found == null ? null : Truncate(found, 250);
        }

        /// <summary>
        /// Appends one hint from the first matching keyword group, tested in this order. An error
        /// that mentions both 403 and sign in gets only the 403 hint.
        /// </summary>
        private static string AddHint(string error)
        {
            string lower = error.ToLowerInvariant();
            if (lower.Contains("403") || lower.Contains("forbidden"))
            {
                return error + " (YouTube blocked the request: keep yt-dlp updated and deno.exe installed)";
            }
            if (lower.Contains("sign in") || lower.Contains("bot"))
            {
                return error + " (set CookiesFromBrowser in the config or place a cookies.txt in the plugin folder)";
            }
            if (lower.Contains("javascript") || lower.Contains("js runtime"))
            {
                return error + " (deno.exe is missing from the plugin bin folder)";
            }
            return error;
        }

        private static string LastNonEmptyLine(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            string[] lines = text.Split('\n');
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                string line = lines[i].Trim();
                if (line.Length > 0)
                {
                    return line;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns an empty string for null. With max 5, 'abcdefg' becomes 'abcde...'.
        /// </summary>
        private static string Truncate(string text, int max)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= max)
            {
                return text ?? string.Empty;
            }
            return text.Substring(0, max) + "...";
        }

        /// <summary>
        /// Deletes the destination first because File.Move will not overwrite it. Between the
        /// delete and the move, the destination is briefly absent.
        /// </summary>
        private static void ReplaceFile(string source, string destination)
        {
            if (File.Exists(destination))
            {
                File.Delete(destination);
            }
            File.Move(source, destination);
        }

        /// <summary>
        /// Best effort only: a missing path or a failed delete never throws, and failures are
        /// logged at debug level.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                ModLog.Debug("Could not delete " + path + ": " + ex.Message);
            }
        }
    }
}
