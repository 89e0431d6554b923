using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BoomboxController.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace BoomboxController.Audio;

/// <summary>
/// Loads track files into AudioClips. Boomboxes playing the same file share one clip, counted by
/// references; the file stays pinned in the cache while its clip lives. All bookkeeping happens
/// on the main thread, so it needs no lock.
/// </summary>
public static class AudioManager
{
    private sealed class SharedClip
    {
        public string Path;
        public int Refs;
        public Task<AudioClip> Load;
        public AudioClip Clip;
    }

    private static readonly Dictionary<string, SharedClip> ByPath =
        new Dictionary<string, SharedClip>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<int, SharedClip> ByClip = new Dictionary<int, SharedClip>();

    public static string ToFileUri(string path)
    {
        return new Uri(Path.GetFullPath(path)).AbsoluteUri;
    }

    /// <summary>Formats the engine loads straight from a file, without ffmpeg.</summary>
    public static bool IsDirectlyLoadable(string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        return extension == ".ogg" || extension == ".wav";
    }

    /// <summary>Each successful call holds one reference; give it back with <see cref="Release"/>.</summary>
    public static async Task<AudioClip> AcquireClipAsync(string file, string name, CancellationToken ct)
    {
        await MainThreadDispatcher.SwitchToMainThread();
        ct.ThrowIfCancellationRequested();

        // The full path, because cache cleanup compares pins with FileInfo.FullName.
        string path = Path.GetFullPath(file);
        if (ByPath.TryGetValue(path, out SharedClip entry))
        {
            entry.Refs++;
        }
        else
        {
            // Counted before the load starts, in case the request completes synchronously.
            entry = new SharedClip { Path = path, Refs = 1 };
            ByPath[path] = entry;
            CacheManager.Pin(path);
            entry.Load = LoadAsync(entry, name);
        }

        try
        {
            return await entry.Load.WithCancellation(ct);
        }
        catch (Exception)
        {
            // A cancellation may resume on another thread; the count is main-thread state.
            await MainThreadDispatcher.SwitchToMainThread();
            Drop(entry);
            throw;
        }
    }

    public static void Release(AudioClip clip)
    {
        if ((object)clip == null) return;
        if (ByClip.TryGetValue(clip.GetInstanceID(), out SharedClip entry)) Drop(entry);
    }

    /// <summary>Session end: every clip goes, whoever still holds it.</summary>
    public static void ReleaseAll()
    {
        foreach (SharedClip entry in ByPath.Values.ToList())
        {
            // Zero also tells a load still running to destroy its clip when it finishes.
            entry.Refs = 0;
            Discard(entry);
        }

        ByClip.Clear();
    }

    private static async Task<AudioClip> LoadAsync(SharedClip entry, string name)
    {
        using UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(ToFileUri(entry.Path), TypeOf(entry.Path));
        var done = new TaskCompletionSource<bool>();
        // The engine raises completed on the main thread, so the method continues there.
        request.SendWebRequest().completed += _ => done.TrySetResult(true);
        await done.Task;

        if (request.result != UnityWebRequest.Result.Success)
        {
            throw new TrackDownloadException("could not load the audio file: " + request.error);
        }

        AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
        if (clip == null)
        {
            throw new TrackDownloadException("the audio file holds no playable audio");
        }

        if (entry.Refs == 0)
        {
            // Everybody gave up (or the session ended) while it loaded.
            UnityEngine.Object.Destroy(clip);
            throw new OperationCanceledException();
        }

        clip.name = name;
        entry.Clip = clip;
        ByClip[clip.GetInstanceID()] = entry;
        return clip;
    }

    // Only .ogg and .wav files get here: ffmpeg's output, or a local file loaded as it is.
    private static AudioType TypeOf(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() == ".wav" ? AudioType.WAV : AudioType.OGGVORBIS;
    }

    private static void Drop(SharedClip entry)
    {
        // Zero already: ReleaseAll discarded it.
        if (entry.Refs <= 0 || --entry.Refs > 0) return;
        Discard(entry);
    }

    private static void Discard(SharedClip entry)
    {
        // A failed load goes too, so the next acquire of that file tries again.
        ByPath.Remove(entry.Path);
        CacheManager.Unpin(entry.Path);
        if (entry.Clip != null)
        {
            ByClip.Remove(entry.Clip.GetInstanceID());
            UnityEngine.Object.Destroy(entry.Clip);
            entry.Clip = null;
        }
    }
}
