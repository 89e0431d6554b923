using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BoomboxController.Audio;

/// <summary>Where a track comes from. The byte value goes on the wire.</summary>
public enum TrackSource : byte
{
    Remote = 0,
    /// <summary>A file in the player's own local music folder, identified by its SHA-256.</summary>
    Local = 1
}

/// <summary>Its message is shown to the player as it is.</summary>
public class TrackDownloadException : Exception
{
    public TrackDownloadException(string message) : base(message)
    {
    }
}

/// <summary>One queue entry. Immutable, so states can share entries between copies.</summary>
public sealed class TrackInfo
{
    private const int MaxTitleLength = 100;
    /// <summary>A tool's reason (kept up to 250 characters) fits whole, with the words around it.</summary>
    public const int MaxErrorLength = 400;
    private static readonly Regex TagRegex = new Regex("<[^<>]*>", RegexOptions.Compiled);

    /// <summary>Names the cache files: file-name safe and the same for the same link or file.</summary>
    public string Id { get; }
    public string Url { get; }
    /// <summary>Lower-case SHA-256 hex of a local file; empty for remote tracks.</summary>
    public string LocalHash { get; }
    public string Title { get; }
    public double DurationSeconds { get; }
    public TrackSource Source { get; }

    /// <summary>Title as it can be shown; untitled tracks show their link.</summary>
    public string DisplayName
    {
        get
        {
            string name = SanitizeTitle(Title);
            if (name.Length > 0) return name;
            return Source == TrackSource.Local ? "local track" : SanitizeTitle(Url);
        }
    }

    private TrackInfo(TrackSource source, string id, string url, string hash, string title, double duration)
    {
        Source = source;
        Id = id;
        Url = url ?? string.Empty;
        LocalHash = hash ?? string.Empty;
        Title = title ?? string.Empty;
        // Durations come from yt-dlp or the wire; anything unusable means "unknown".
        DurationSeconds = double.IsFinite(duration) && duration > 0 ? duration : 0;
    }

    public static TrackInfo CreateRemote(string url, string title, double duration)
    {
        string id = "r" + ToHex(SHA256.HashData(Encoding.UTF8.GetBytes(url))).Substring(0, 24);
        return new TrackInfo(TrackSource.Remote, id, url, null, title, duration);
    }

    public static TrackInfo CreateLocal(string hash, string title, double duration)
    {
        hash = hash.ToLowerInvariant();
        return new TrackInfo(TrackSource.Local, "l" + hash.Substring(0, 24), null, hash, title, duration);
    }

    /// <summary>Rebuilds an entry from a message; null for entries that can't be played.</summary>
    public static TrackInfo FromWire(byte source, string url, string hash, string title, double duration)
    {
        switch ((TrackSource)source)
        {
            case TrackSource.Remote:
                return string.IsNullOrEmpty(url) ? null : CreateRemote(url, title, duration);
            case TrackSource.Local:
                return IsValidHash(hash) ? CreateLocal(hash, title, duration) : null;
            default:
                return null;
        }
    }

    /// <summary>A SHA-256 in hex; anything else could put path characters into the cache id.</summary>
    internal static bool IsValidHash(string hash)
    {
        if (hash == null || hash.Length != 64) return false;
        foreach (char c in hash)
        {
            if (!Uri.IsHexDigit(c)) return false;
        }

        return true;
    }

    /// <summary>Text safe for chat and the terminal: no rich-text tags or control characters.</summary>
    public static string SanitizeTitle(string text, int maxLength = MaxTitleLength)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;

        // Repeated, because removing one tag can join the pieces of another ("<<b>b>").
        string previous;
        do
        {
            previous = text;
            text = TagRegex.Replace(text, string.Empty);
        } while (text != previous);

        var sb = new StringBuilder(Math.Min(text.Length, maxLength * 2));
        foreach (char c in text)
        {
            if (!char.IsControl(c)) sb.Append(c);
        }

        string result = sb.ToString().Trim();
        return result.Length > maxLength ? result.Substring(0, maxLength).TrimEnd() : result;
    }

    public static string ToHex(byte[] bytes)
    {
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public override string ToString()
    {
        return Source == TrackSource.Local
            ? "[local " + Id + "] " + DisplayName
            : "[remote " + Id + "] " + DisplayName + " <" + Url + ">";
    }
}
