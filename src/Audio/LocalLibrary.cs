using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using BoomboxController.Core;

namespace BoomboxController.Audio;

/// <summary>
/// The player's own music in <see cref="ModPaths.LocalMusicDir"/>; each sub-folder is a pack.
/// Local tracks travel by SHA-256 only, and every peer finds the file in its own folder.
/// </summary>
public static class LocalLibrary
{
    public sealed class Entry
    {
        public string FullPath;
        public string FileName;
    }

    public sealed class Pack
    {
        public string Name;
        /// <summary>Full paths, in name order.</summary>
        public List<string> Files;
    }

    private static readonly HashSet<string> AudioExtensions =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".ogg", ".wav", ".mp3", ".flac", ".m4a", ".opus", ".aac" };

    /// <summary>Hash per full path, valid while the file keeps its length and write time.</summary>
    private static readonly ConcurrentDictionary<string, (long Length, DateTime Written, string Hash)> Hashes =
        new ConcurrentDictionary<string, (long, DateTime, string)>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Sub-folders with at least one audio file, in name order.</summary>
    public static List<Pack> GetPacks()
    {
        var packs = new List<Pack>();
        var root = new DirectoryInfo(ModPaths.LocalMusicDir);
        if (!root.Exists) return packs;

        foreach (DirectoryInfo dir in root.GetDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
        {
            List<string> files = dir.GetFiles()
                .Where(f => AudioExtensions.Contains(f.Extension))
                .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .Select(f => f.FullName)
                .ToList();
            if (files.Count > 0) packs.Add(new Pack { Name = dir.Name, Files = files });
        }

        return packs;
    }

    /// <summary>The pack's files as local tracks; unreadable files are left out.</summary>
    public static Task<List<TrackInfo>> GetPackTracksAsync(Pack pack, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            var tracks = new List<TrackInfo>();
            foreach (string file in pack.Files)
            {
                ct.ThrowIfCancellationRequested();
                string hash = TryHash(new FileInfo(file));
                if (hash != null)
                    tracks.Add(TrackInfo.CreateLocal(hash, Path.GetFileNameWithoutExtension(file), 0));
            }

            return tracks;
        }, ct);
    }

    /// <summary>The audio file anywhere in the local folder with that SHA-256; null when none.</summary>
    public static Task<Entry> FindByHashAsync(string hash, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            var root = new DirectoryInfo(ModPaths.LocalMusicDir);
            if (!TrackInfo.IsValidHash(hash) || !root.Exists) return null;

            foreach (FileInfo file in root.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                ct.ThrowIfCancellationRequested();
                if (!AudioExtensions.Contains(file.Extension)) continue;
                if (string.Equals(TryHash(file), hash, StringComparison.OrdinalIgnoreCase))
                    return new Entry { FullPath = file.FullName, FileName = file.Name };
            }

            return null;
        }, ct);
    }

    private static string TryHash(FileInfo file)
    {
        try
        {
            file.Refresh();
            if (Hashes.TryGetValue(file.FullName, out var known) &&
                known.Length == file.Length && known.Written == file.LastWriteTimeUtc)
            {
                return known.Hash;
            }

            string hash;
            using (var sha = SHA256.Create())
            using (FileStream fs = file.OpenRead())
            {
                hash = TrackInfo.ToHex(sha.ComputeHash(fs));
            }

            Hashes[file.FullName] = (file.Length, file.LastWriteTimeUtc, hash);
            return hash;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            ModLog.Warn("Could not read local track " + file.FullName + ": " + ex.Message);
            return null;
        }
    }
}
