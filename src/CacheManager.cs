/*
 * Keeps the on-disk track cache in ModPaths.CacheDir. A finished track is found by its id and one
 * of two extensions, and its last-write time also serves as a last-used stamp. A reference count
 * of pinned paths keeps files in use from being deleted. Lookups refresh the stamp through Touch,
 * so Cleanup's age limit and oldest-first size trimming remove the least recently used files.
 * ScheduleCleanup merges bursts of requests into one delayed background Cleanup, and Cleanup and
 * ClearAll share a lock so two deletion passes never overlap. Pin and Unpin must be called in
 * pairs, because a path stays protected until its count reaches zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BoomboxController.Core;

namespace BoomboxController;

public static class CacheManager
{
    /// <summary>
    /// Guards Pins, which Pin and Unpin change and IsPinned reads, possibly from the background
    /// cleanup task.
    /// </summary>
    private static readonly object PinLock = new object();
    /// <summary>
    /// Serializes Cleanup and ClearAll so the directory is never scanned and trimmed by two passes
    /// at once.
    /// </summary>
    private static readonly object CleanupLock = new object();
    /// <summary>
    /// Maps a path to its pin count, with keys compared case-insensitively; a path counts as pinned
    /// for as long as it has an entry.
    /// </summary>
    private static readonly Dictionary<string, int> Pins = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Order matters: TryGetCached returns the .ogg file before the .wav one when both exist.
    /// </summary>
    private static readonly string[] FinalExtensions = { ".ogg", ".wav" };
    /// <summary>
    /// Cleanup treats temp files untouched for longer than this as orphaned.
    /// </summary>
    private static readonly TimeSpan TempFileMaxAge = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Holds 1 while a delayed cleanup is pending or running and 0 otherwise; it is changed only
    /// through Interlocked.
    /// </summary>
    private static int _cleanupScheduled;

    /// <summary>
    /// Falls back to .ogg when the config is not loaded yet.
    /// </summary>
    public static string OutputExtension =>
        Plugin.config != null && Plugin.config.IsWavOutput ? ".wav" : ".ogg";

    public static string GetFinalPath(string trackId)
    {
        // Builds the path a new track is written to, which uses only the current output format,
        // unlike TryGetCached.
        return Path.Combine(ModPaths.CacheDir, trackId + OutputExtension);
    }

    /// <summary>
    /// Looks for a finished file of any supported format and marks it as
    /// recently used.
    /// </summary>
    public static bool TryGetCached(string trackId, out string path)
    {
        path = null;
        if (string.IsNullOrEmpty(trackId))
        {
            return false;
        }

        try
        {
            foreach (string extension in FinalExtensions)
            {
                string candidate = Path.Combine(ModPaths.CacheDir, trackId + extension);
                FileInfo info = new FileInfo(candidate);
                // Zero-length files are skipped, so a file that was created but never written is
                // not returned as cached.
                if (info.Exists && info.Length > 0)
                {
                    // Refreshing the write time marks the file as just used, which moves it to the
                    // back of Cleanup's deletion order.
                    Touch(candidate);
                    path = candidate;
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception is logged and reported as a miss instead of being thrown.
            ModLog.Warn("Cache lookup failed for " + trackId + ": " + ex.Message);
        }

        return false;
    }

    // Files used by an active boombox are never deleted by age or size cleanup.

    public static void Pin(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        lock (PinLock)
        {
            // TryGetValue leaves count at 0 for a new path, so the first Pin stores 1.
            Pins.TryGetValue(path, out int count);
            Pins[path] = count + 1;
        }
    }

    public static void Unpin(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        lock (PinLock)
        {
            // Unpinning a path that was never pinned, or was already fully released, does nothing.
            if (!Pins.TryGetValue(path, out int count))
            {
                return;
            }

            // The entry is removed at the last release because IsPinned only checks whether the
            // key exists.
            if (count <= 1)
            {
                Pins.Remove(path);
            }
            else
            {
                Pins[path] = count - 1;
            }
        }
    }

    private static bool IsPinned(string path)
    {
        lock (PinLock)
        {
            return Pins.ContainsKey(path);
        }
    }

    public static void ScheduleCleanup()
    {
        // Several playbacks can finish at nearly the same time; one cleanup
        // pass a few seconds later covers all of them.
        if (Interlocked.Exchange(ref _cleanupScheduled, 1) == 1)
        {
            return;
        }

        Task.Run(async () =>
        {
            try
            {
                await Task.Delay(3000).ConfigureAwait(false);
                Cleanup();
            }
            catch (Exception ex)
            {
                ModLog.Warn("Cache cleanup failed: " + ex.Message);
            }
            finally
            {
                // The flag is reset in finally so that a failed pass still lets later calls
                // schedule a new one. Calls made while Cleanup is running are dropped too.
                Interlocked.Exchange(ref _cleanupScheduled, 0);
            }
        });
    }

    /// <summary>
    /// Removes orphaned temp files, then finished files that are older than
    /// the configured age and/or push the cache over its size limit.
    /// Least recently used files are removed first.
    /// </summary>
    public static void Cleanup()
    {
        lock (CleanupLock)
        {
            DirectoryInfo dir = new DirectoryInfo(ModPaths.CacheDir);
            if (!dir.Exists)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            // The size limit never goes below 50 MB. A setting of 20 gives 50 * 1024 * 1024 =
            // 52,428,800 bytes, and 1024 MB is used when no config is loaded.
            long maxBytes = Math.Max(50, Plugin.config != null ? Plugin.config.maxCacheSizeMB.Value : 1024) *
                1024L * 1024L;
            // A value of zero or less turns off removal by age; 14 days applies when there is no
            // config.
            int maxAgeDays = Plugin.config != null ? Plugin.config.maxCacheAgeDays.Value : 14;

            List<FileInfo> remaining = new List<FileInfo>();
            foreach (FileInfo file in dir.GetFiles())
            {
                // Temp names are checked before the extension, so temp files never count toward
                // the size limit and are removed only by age.
                if (IsTempFile(file.Name))
                {
                    if (now - file.LastWriteTimeUtc > TempFileMaxAge && !IsPinned(file.FullName))
                    {
                        TryDelete(file);
                    }

                    continue;
                }

                string extension = file.Extension.ToLowerInvariant();
                // Files with any other extension are left alone and are not part of the size
                // total.
                if (!FinalExtensions.Contains(extension))
                {
                    continue;
                }

                remaining.Add(file);
            }

            int removed = 0;
            if (maxAgeDays > 0)
            {
                TimeSpan maxAge = TimeSpan.FromDays(maxAgeDays);
                // Iterates over a copy because matching files are removed from remaining inside
                // the loop.
                foreach (FileInfo file in remaining.ToList())
                {
                    // A file whose delete fails stays in remaining and still counts toward the
                    // size total.
                    if (now - file.LastWriteTimeUtc > maxAge && !IsPinned(file.FullName) && TryDelete(file))
                    {
                        remaining.Remove(file);
                        removed++;
                    }
                }
            }

            long totalBytes = remaining.Sum(f => f.Length);
            if (totalBytes > maxBytes)
            {
                // Goes from the oldest write time up, which Touch makes least recently used first.
                // Pinned files are skipped, so the total stays above the limit if pinned files
                // alone exceed it.
                foreach (FileInfo file in remaining.OrderBy(f => f.LastWriteTimeUtc))
                {
                    if (totalBytes <= maxBytes)
                    {
                        break;
                    }

                    if (IsPinned(file.FullName))
                    {
                        continue;
                    }

                    // The length is read before deleting so that the total drops only for files
                    // actually removed.
                    long length = file.Length;
                    if (TryDelete(file))
                    {
                        totalBytes -= length;
                        removed++;
                    }
                }
            }

            if (removed > 0)
            {
                // Integer division rounds the reported size down to whole megabytes.
                ModLog.Info("Cache cleanup removed " + removed + " file(s); cache size now " +
                            totalBytes / (1024 * 1024) + " MB.");
            }
        }
    }

    /// <summary>
    /// Removes every file that is not currently required by an active
    /// boombox.
    /// </summary>
    public static long ClearAll()
    {
        long freed = 0;
        lock (CleanupLock)
        {
            DirectoryInfo dir = new DirectoryInfo(ModPaths.CacheDir);
            if (!dir.Exists)
            {
                return 0;
            }

            // Unlike Cleanup, this removes every unpinned file, including temp files and files
            // with other extensions; the result is the total length of the files actually deleted.
            foreach (FileInfo file in dir.GetFiles())
            {
                if (IsPinned(file.FullName))
                {
                    continue;
                }

                long length = file.Length;
                if (TryDelete(file))
                {
                    freed += length;
                }
            }
        }

        return freed;
    }

    public static long GetCacheSizeBytes()
    {
        try
        {
            DirectoryInfo dir = new DirectoryInfo(ModPaths.CacheDir);
            // Counts every file, temp files included, so the result can exceed the total Cleanup
            // compares with its limit; any error gives 0.
            return dir.Exists ? dir.GetFiles().Sum(f => f.Length) : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    public static void DeleteTempFiles(string trackId)
    {
        try
        {
            DirectoryInfo dir = new DirectoryInfo(ModPaths.CacheDir);
            if (!dir.Exists)
            {
                return;
            }

            // The pattern matches names that start with the id and a dot. Only those that also
            // look like temp files are deleted, and pins are not checked.
            foreach (FileInfo file in dir.GetFiles(trackId + ".*"))
            {
                if (IsTempFile(file.Name))
                {
                    TryDelete(file);
                }
            }
        }
        catch (Exception ex)
        {
            ModLog.Debug("Could not clear temp files for " + trackId + ": " + ex.Message);
        }
    }

    private static bool IsTempFile(string name)
    {
        // ".src." and ".tmp" match anywhere in the name, while ".part" and ".ytdl" match only at
        // the end: abc.src.webm and abc.ogg.part both count as temp.
        return name.IndexOf(".src.", StringComparison.OrdinalIgnoreCase) >= 0 ||
               name.IndexOf(".tmp", StringComparison.OrdinalIgnoreCase) >= 0 ||
               name.EndsWith(".part", StringComparison.OrdinalIgnoreCase) ||
               name.EndsWith(".ytdl", StringComparison.OrdinalIgnoreCase);
    }

    private static void Touch(string path)
    {
        try
        {
            // A failure is ignored, and the file is still returned with its older stamp.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
        }
        catch (Exception)
        {
        }
    }

    private static bool TryDelete(FileInfo file)
    {
        try
        {
            file.Delete();
            return true;
        }
        catch (Exception ex)
        {
            // Failures are logged at debug level and return false, so callers keep counting the
            // file.
            ModLog.Debug("Could not delete cache file " + file.Name + ": " + ex.Message);
            return false;
        }
    }
}
