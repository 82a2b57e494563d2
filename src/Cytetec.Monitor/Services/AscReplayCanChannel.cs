/*
 * Replays recorded CAN traffic, either preloaded frames or frames streamed from an ASC trace file,
 * as a receive-only ICanChannel. OpenAsync starts a background loop that spaces each frame by its
 * recorded timestamp divided by the speed multiplier. The loop wraps each frame as a CanFrame and
 * writes it into a bounded channel that ReadAllAsync drains. Pause, Resume and the Update methods
 * change state that the loop reads again for every frame. Progress snapshots go out through
 * ProgressChanged under a lock. An instance plays once: CloseAsync cancels and awaits the loop,
 * and a second open throws.
 */
using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Cytetec.Can;

namespace Cytetec.Monitor.Services;

/// <summary>
/// One frame as it was recorded, with its time in trace seconds; Channel is the trace channel that
/// ChannelFilter is compared against.
/// </summary>
public sealed record AscRecordedFrame(
    double TimestampSeconds,
    int Channel,
    uint Id,
    bool IsExtendedId,
    CanDirection Direction,
    bool IsRemoteFrame,
    byte Dlc,
    ReadOnlyMemory<byte> Data);

public sealed class AscReplayCanChannel : ICanChannel, IAsyncDisposable
{
    private readonly string _filePath;
    /// <summary>
    /// Null when streaming from the file; when it is non-null, the preloaded path is used.
    /// </summary>
    private readonly IReadOnlyList<AscRecordedFrame>? _recordedFrames;
    /// <summary>
    /// Holds at most 8192 frames, so when consumers fall behind, WriteAsync in the loop waits and
    /// playback pacing stalls with it.
    /// </summary>
    private readonly Channel<CanFrame> _frames = Channel.CreateBounded<CanFrame>(8192);
    /// <summary>
    /// Set once by OpenAsync; once it is non-null the instance counts as used and cannot be
    /// reopened.
    /// </summary>
    private CancellationTokenSource? _stop;
    private Task _playbackTask = Task.CompletedTask;
    /// <summary>
    /// Incremented with Interlocked before use, so the first replayed frame gets sequence 1.
    /// </summary>
    private long _sequence;
    private volatile bool _isPaused;
    private AscReplayProgress _lastProgress;
    private readonly object _progressLock = new();
    /// <summary>
    /// Zero when unknown; progress then falls back to the frames and seconds actually played.
    /// </summary>
    private readonly long _estimatedTotalFrames;
    private readonly double _estimatedDuration;

    public AscReplayOptions Options { get; private set; }
    public CanDeviceDescriptor Device { get; }
    public CanCapabilities Capabilities { get; } = new(ClassicalCan: true, CanFd: false, ExtendedIdentifiers: true, ChannelCount: 1);
    public int ChannelIndex => 0;
    public bool IsOpen { get; private set; }
    public bool IsPaused => _isPaused;
    public event Action<AscReplayProgress>? ProgressChanged;

    /// <summary>
    /// Without metadata both estimates stay zero, and the descriptor reads "Streaming file" instead
    /// of a frame count; the default options are speed 1, no loop and filter 0.
    /// </summary>
    public AscReplayCanChannel(string filePath, AscReplayOptions? options = null, AscTraceFileMetadata? metadata = null)
    {
        _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
        _recordedFrames = null;
        Options = options ?? new AscReplayOptions(1d, false, 0);
        if (metadata != null)
        {
            _estimatedTotalFrames = metadata.TotalFrames;
            _estimatedDuration = metadata.DurationSeconds;
        }

        // An empty or whitespace path is shown as "In-Memory ASC" rather than passed to
        // Path.GetFileName.
        string fileName = string.IsNullOrWhiteSpace(filePath) ? "In-Memory ASC" : Path.GetFileName(filePath);
        string frameCountPhrase = _estimatedTotalFrames > 0 ? $"{_estimatedTotalFrames:N0} frames" : "Streaming file";
        Device = new CanDeviceDescriptor("REPLAY", "ASC", $"Replay · {fileName}", 1, true, frameCountPhrase);
        _lastProgress = new AscReplayProgress(0, _estimatedTotalFrames, 0, _estimatedDuration, false, false, false, 1);
    }

    /// <summary>
    /// Duration is the last timestamp minus the first, clamped at zero; for example, frames at 1.5
    /// s and 4.0 s give 2.5 s. A null path is accepted here.
    /// </summary>
    public AscReplayCanChannel(string filePath, IReadOnlyList<AscRecordedFrame> preloadedFrames, AscReplayOptions? options = null)
    {
        _filePath = filePath!;
        _recordedFrames = preloadedFrames ?? throw new ArgumentNullException(nameof(preloadedFrames));
        Options = options ?? new AscReplayOptions(1d, false, 0);
        _estimatedTotalFrames = _recordedFrames.Count;
        if (_recordedFrames.Count > 0)
        {
            _estimatedDuration = Math.Max(0, _recordedFrames[^1].TimestampSeconds - _recordedFrames[0].TimestampSeconds);
        }

        string fileName = string.IsNullOrWhiteSpace(filePath) ? "In-Memory ASC" : Path.GetFileName(filePath);
        Device = new CanDeviceDescriptor("REPLAY", "ASC", $"Replay · {fileName}", 1, true, $"{_recordedFrames.Count} recorded frame(s)");
        _lastProgress = new AscReplayProgress(0, _estimatedTotalFrames, 0, _estimatedDuration, false, false, false, 1);
    }

    /// <summary>
    /// Always builds a Classical CAN frame with BRS and ESI cleared; if ValidateClassical throws
    /// inside the playback loop, the reader completes with that error.
    /// </summary>
    public static CanFrame CreateReplayFrame(AscRecordedFrame source, long sequence, long timestampTicks)
    {
        var frame = new CanFrame(
            Sequence: sequence,
            TimestampTicks: timestampTicks,
            Protocol: CanProtocol.ClassicalCan,
            Id: source.Id,
            IsExtendedId: source.IsExtendedId,
            IsRemoteFrame: source.IsRemoteFrame,
            BitRateSwitch: false,
            ErrorStateIndicator: false,
            Dlc: source.Dlc,
            Data: source.Data,
            Direction: source.Direction);
        frame.ValidateClassical();
        return frame;
    }

    /// <summary>
    /// Returns at once while the loop runs on the thread pool; both checks come before any state
    /// changes, so a rejected call leaves the instance unopened.
    /// </summary>
    public Task OpenAsync(CanChannelConfiguration configuration, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (IsOpen || _stop is not null)
        {
            throw new InvalidOperationException("Create a new AscReplayCanChannel instance to replay again.");
        }

        if (configuration.Protocol is not CanProtocol.ClassicalCan)
        {
            throw new NotSupportedException("ASC Replay supports Classical CAN only.");
        }

        IsOpen = true;
        _stop = new CancellationTokenSource();
        _playbackTask = Task.Run(() => RunPlaybackLoopAsync(_stop.Token));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Does nothing when closed or already paused; the loop only notices the flag at its next frame
    /// boundary.
    /// </summary>
    public void Pause()
    {
        if (!IsOpen || _isPaused) return;
        _isPaused = true;
        PublishPauseState();
    }

    public void Resume()
    {
        if (!IsOpen || !_isPaused) return;
        _isPaused = false;
        PublishPauseState();
    }

    public void TogglePause()
    {
        if (_isPaused) Resume();
        else Pause();
    }

    /// <summary>
    /// Clamped to zero or more; at zero the loop skips all waiting, so frames go out as fast as the
    /// channel accepts them.
    /// </summary>
    public void UpdateSpeed(double speedMultiplier)
    {
        Options = Options with { SpeedMultiplier = Math.Max(0d, speedMultiplier) };
    }

    public void UpdateLoop(bool loop)
    {
        Options = Options with { Loop = loop };
    }

    /// <summary>
    /// Negative values become 0; the file reader gets the filter only when a pass starts, while
    /// preloaded frames check it frame by frame.
    /// </summary>
    public void UpdateChannelFilter(int channelFilter)
    {
        Options = Options with { ChannelFilter = Math.Max(0, channelFilter) };
    }

    private async Task RunPlaybackLoopAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(20, token).ConfigureAwait(false);

            int loopIteration = 1;
            long frameIndex = 0;
            do
            {
                long playbackStartTicks = Stopwatch.GetTimestamp();
                double accumulatedPauseSeconds = 0;
                long lastProgressTicks = Stopwatch.GetTimestamp();
                double? firstTimestamp = null;
                double lastTimestamp = 0;
                // The speed the schedule was laid out for, and the trace time of the last frame
                // written, so a speed change mid-pass can rebase the schedule at that point.
                double scheduleSpeed = Options.SpeedMultiplier;
                double playedSeconds = 0;
                frameIndex = 0;

                // The trace file is read afresh on each pass, with the filter current at that
                // moment.
                var enumerable = _recordedFrames != null
                    ? GetPreloadedFramesAsync(token)
                    : AscTraceReader.ReadFramesAsync(_filePath, Options.ChannelFilter, token);

                await foreach (var frame in enumerable.WithCancellation(token).ConfigureAwait(false))
                {
                    token.ThrowIfCancellationRequested();

                    // All pacing within a pass is measured from the first frame that passes the
                    // filter.
                    firstTimestamp ??= frame.TimestampSeconds;
                    lastTimestamp = frame.TimestampSeconds;
                    frameIndex++;

                    // Pause logic
                    if (_isPaused)
                    {
                        // Waits in 20 ms steps while paused; the time spent paused is added to
                        // every later target so playback resumes where it stopped instead of
                        // bursting to catch up.
                        long pauseStart = Stopwatch.GetTimestamp();
                        while (_isPaused && !token.IsCancellationRequested)
                        {
                            await Task.Delay(20, token).ConfigureAwait(false);
                        }
                        long pauseEnd = Stopwatch.GetTimestamp();
                        accumulatedPauseSeconds += (pauseEnd - pauseStart) / (double)Stopwatch.Frequency;
                    }

                    // Clamped so that a timestamp earlier than the first frame plays immediately
                    // rather than producing a negative target.
                    double relativeSeconds = Math.Max(0, frame.TimestampSeconds - firstTimestamp.Value);

                    // Dividing by the speed allows fast-forward (e.g. 2.0x) and slow-motion (e.g. 0.5x).
                    double speed = Options.SpeedMultiplier;
                    // After UpdateSpeed the schedule restarts from the last frame written, so its
                    // trace time maps to now at the new speed and the next gap plays at that speed.
                    if (speed != scheduleSpeed && speed > 0)
                        playbackStartTicks = Stopwatch.GetTimestamp() - (long)((playedSeconds / speed + accumulatedPauseSeconds) * Stopwatch.Frequency);
                    // Kept up to date even when speed is zero, so that returning to the same speed
                    // does not rebase again.
                    scheduleSpeed = speed;
                    if (speed > 0)
                    {
                        // For example, a frame 3.0 s into the trace at speed 2 after 0.5 s of
                        // pause targets 1.5 + 0.5 = 2.0 s after playbackStartTicks.
                        double targetSeconds = relativeSeconds / speed;
                        long targetTicks = playbackStartTicks + (long)((targetSeconds + accumulatedPauseSeconds) * Stopwatch.Frequency);

                        long nowTicks = Stopwatch.GetTimestamp();
                        long remainingTicks = targetTicks - nowTicks;

                        if (remainingTicks > 0)
                        {
                            // For longer waits it sleeps until about 2 ms before the target, then
                            // spins with Thread.Yield for precision; for example, 10 ms remaining
                            // gives an 8 ms delay and then spinning, while 3 ms or less only
                            // spins.
                            int remainingMs = (int)(remainingTicks * 1000 / Stopwatch.Frequency);
                            if (remainingMs > 3)
                            {
                                await Task.Delay(remainingMs - 2, token).ConfigureAwait(false);
                            }
                            while (Stopwatch.GetTimestamp() < targetTicks && !token.IsCancellationRequested)
                            {
                                Thread.Yield();
                            }
                        }
                    }

                    // The timestamp is the moment of replay on the local Stopwatch, not the
                    // recorded trace time.
                    var replayFrame = CreateReplayFrame(frame, Interlocked.Increment(ref _sequence), Stopwatch.GetTimestamp());
                    await _frames.Writer.WriteAsync(replayFrame, token).ConfigureAwait(false);
                    // Updated only after the write succeeds, so a speed change rebases from the
                    // last frame consumers can actually see.
                    playedSeconds = relativeSeconds;

                    long currentTicks = Stopwatch.GetTimestamp();
                    // Reports on every 100th frame, or when 100 ms have passed since the last
                    // report, whichever comes first.
                    if (frameIndex % 100 == 0 || (currentTicks - lastProgressTicks) * 1000 / Stopwatch.Frequency >= 100)
                    {
                        lastProgressTicks = currentTicks;
                        long total = _estimatedTotalFrames > 0 ? _estimatedTotalFrames : frameIndex;
                        double duration = _estimatedDuration > 0 ? _estimatedDuration : relativeSeconds;
                        PublishProgress(frameIndex, total, relativeSeconds, duration, true, false, false, loopIteration);
                    }
                }

                // End of one playback pass
                double finalElapsed = firstTimestamp.HasValue ? Math.Max(0, lastTimestamp - firstTimestamp.Value) : 0;
                long finalTotal = _estimatedTotalFrames > 0 ? _estimatedTotalFrames : frameIndex;
                // Completion is flagged here only when looping is off at the end of the pass.
                PublishProgress(frameIndex, finalTotal, finalElapsed, finalElapsed, true, false, !Options.Loop, loopIteration);

                if (Options.Loop && !token.IsCancellationRequested)
                {
                    loopIteration++;
                    // A 100 ms gap separates the passes.
                    await Task.Delay(100, token).ConfigureAwait(false);
                }
            }
            while (Options.Loop && !token.IsCancellationRequested);

            // Without metadata the duration is unknown, so the last pass's reported time stands.
            double endSeconds = _estimatedDuration > 0 ? _estimatedDuration : _lastProgress.ElapsedSeconds;
            // The count comes from the last pass only, and it is used for both current and total.
            PublishProgress(frameIndex, frameIndex, endSeconds, endSeconds, false, false, true, loopIteration);
            // Idles until cancelled, so the reader stays open after playback ends and only
            // completes when CloseAsync cancels the token.
            await Task.Delay(Timeout.Infinite, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // A missing or unreadable trace, or a record that fails validation, completes the
            // reader with that error, so the session faults with it.
            _frames.Writer.TryComplete(error);
        }
        finally
        {
            // Completing the writer in every exit path ends ReadAllAsync for consumers.
            _frames.Writer.TryComplete();
        }
    }

    /// <summary>
    /// Reads the filter on every frame, so UpdateChannelFilter takes effect mid-pass for preloaded
    /// frames.
    /// </summary>
    private async IAsyncEnumerable<AscRecordedFrame> GetPreloadedFramesAsync([EnumeratorCancellation] CancellationToken token)
    {
        if (_recordedFrames == null) yield break;

        foreach (var frame in _recordedFrames)
        {
            token.ThrowIfCancellationRequested();
            if (Options.ChannelFilter > 0 && frame.Channel != Options.ChannelFilter) continue;
            yield return frame;
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// The paused argument is not used; the snapshot takes _isPaused as it is at the time of the
    /// call.
    /// </summary>
    private void PublishProgress(long current, long total, double elapsed, double duration, bool playing, bool paused, bool completed, int loopIteration = 1)
    {
        lock (_progressLock)
        {
            _lastProgress = new AscReplayProgress(current, total, elapsed, duration, playing, _isPaused, completed, loopIteration);
            ProgressChanged?.Invoke(_lastProgress);
        }
    }

    /// <summary>
    /// Changes only IsPaused on the last snapshot and republishes it, so listeners see pause
    /// changes even between progress reports.
    /// </summary>
    private void PublishPauseState()
    {
        lock (_progressLock)
        {
            _lastProgress = _lastProgress with { IsPaused = _isPaused };
            ProgressChanged?.Invoke(_lastProgress);
        }
    }

    /// <summary>
    /// Fails through the returned ValueTask rather than throwing synchronously.
    /// </summary>
    public ValueTask SendAsync(CanFrame frame, CancellationToken cancellationToken)
        => ValueTask.FromException(new NotSupportedException("ASC Replay channel is receive-only."));

    public IAsyncEnumerable<CanFrame> ReadAllAsync(CancellationToken cancellationToken)
        => _frames.Reader.ReadAllAsync(cancellationToken);

    public Task ResetAsync(CancellationToken cancellationToken)
        => Task.FromException(new NotSupportedException("Create a new replay channel to reset."));

    /// <summary>
    /// Clearing _isPaused lets the pause wait loop exit; cancelling then ends the loop, which
    /// swallows its own cancellation. Before OpenAsync, _stop is null and _playbackTask is already
    /// complete.
    /// </summary>
    public async Task CloseAsync(CancellationToken cancellationToken)
    {
        IsOpen = false;
        _isPaused = false;
        _stop?.Cancel();
        await _playbackTask.ConfigureAwait(false);
    }

    /// <summary>
    /// The token source is disposed only after the loop has finished, so the loop never reads a
    /// disposed token.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await CloseAsync(CancellationToken.None).ConfigureAwait(false);
        _stop?.Dispose();
    }
}
