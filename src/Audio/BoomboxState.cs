using System.Collections.Generic;

namespace BoomboxController.Audio;

/// <summary>Byte values go on the wire (at most 3).</summary>
public enum PlaybackPhase : byte
{
    Idle = 0,
    Loading = 1,
    Playing = 2,
    Paused = 3
}

public enum TrackLoadStatus
{
    None,
    Loading,
    Ready,
    Failed
}

/// <summary>
/// What one boombox plays, as the host decides it. Public fields, because the message reader
/// fills them with out arguments.
/// </summary>
public sealed class BoomboxState
{
    public ulong BoomboxId;
    /// <summary>Bumped for each new playlist, so late results of an older one are recognised.</summary>
    public int Generation;
    public int Index;
    public PlaybackPhase Phase;
    /// <summary>Server time at which position 0 of the current track played.</summary>
    public double StartServerTime;
    public double PausedPosition;
    public bool PlayWhenReady;
    public bool Loop;
    public List<TrackInfo> Queue = new List<TrackInfo>();

    public bool HasQueue => Queue != null && Queue.Count > 0;

    public TrackInfo CurrentTrack =>
        Queue != null && Index >= 0 && Index < Queue.Count ? Queue[Index] : null;

    /// <summary>A copy with its own queue list; the entries themselves are immutable.</summary>
    public BoomboxState Clone()
    {
        var copy = (BoomboxState)MemberwiseClone();
        copy.Queue = Queue == null ? new List<TrackInfo>() : new List<TrackInfo>(Queue);
        return copy;
    }

    public double PositionAt(double now)
    {
        switch (Phase)
        {
            case PlaybackPhase.Playing:
                return now - StartServerTime;
            case PlaybackPhase.Paused:
                return PausedPosition;
            default:
                return 0;
        }
    }
}
