namespace Cytetec.Monitor.Services;

/// <summary>Replay settings; a speed of 0 plays as fast as possible and a channel filter of 0 plays every channel.</summary>
public sealed record AscReplayOptions(double SpeedMultiplier, bool Loop, int ChannelFilter);

/// <summary>Replay position as reported by AscReplayCanChannel.ProgressChanged.</summary>
public sealed record AscReplayProgress(
    long CurrentFrameIndex,
    long TotalFrames,
    double ElapsedSeconds,
    double TotalDurationSeconds,
    bool IsPlaying,
    bool IsPaused,
    bool IsCompleted,
    int LoopIteration);
