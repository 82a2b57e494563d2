/*
 * Drives AscReplayCanChannel end to end through CanSession. The tests cover a full-speed replay of
 * a generated demo trace, and a channel filter, looping, pause and resume, and a mid-pass speed
 * change on a hand-written trace. They also check that a missing file faults the session.
 * WriteTrace puts each trace in a fresh folder, and Connect subscribes inside the beforeReceive
 * hook. Read waits for an exact frame count under one shared ten-second timeout, and Until polls
 * the collected progress reports. In AscReplayOptions the first value is the speed (0 is full
 * speed), the second turns looping on, and the third selects a channel (0 replays all).
 */
using System.Collections.Concurrent;
using Cytetec.Can;
using Cytetec.Diagnostics;
using Cytetec.Monitor.Services;

namespace Cytetec.Tests.Monitor;

public class AscReplayTests
{
    static readonly CanChannelConfiguration Configuration = new(500_000);

    static string WriteTrace(string content)
    {
        var path = Path.Combine(AscTraceTests.NewFolder("replay"), "trace.asc");
        File.WriteAllText(path, content);
        return path;
    }

    // Subscribes before the pump starts, so no replayed frame is missed.
    static async Task<(CanSession Session, FrameSubscription Frames)> Connect(ICanChannel channel, Action? beforeReceive = null)
    {
        // Assigned inside the beforeReceive callback and returned once ConnectAsync completes.
        FrameSubscription frames = null!;
        var session = await CanSession.ConnectAsync(channel, Configuration, beforeReceive: s => { frames = s.Subscribe(); beforeReceive?.Invoke(); });
        return (session, frames);
    }

    static async Task<List<CanFrame>> Read(FrameSubscription subscription, int count)
    {
        // One ten-second budget covers every read, so a stalled replay throws
        // OperationCanceledException rather than hanging.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var frames = new List<CanFrame>();
        while (frames.Count < count) frames.Add(await subscription.Reader.ReadAsync(timeout.Token));
        return frames;
    }

    static async Task<AscReplayProgress> Until(ConcurrentQueue<AscReplayProgress> reports, Func<AscReplayProgress, bool> condition)
    {
        // Polls a snapshot of the queue up to 500 times at 10 ms intervals, about five seconds,
        // before throwing TimeoutException.
        for (var i = 0; i < 500; i++)
        {
            if (reports.FirstOrDefault(condition) is { } found) return found;
            await Task.Delay(10);
        }
        throw new TimeoutException();
    }

    [Fact]
    public async Task DemoTrace_ReplaysEveryFrameInOrderAtFullSpeed_AndCompletes()
    {
        var path = WriteTrace(DemoVehicleDbc.GenerateDemoAscContent(20));
        var metadata = await AscTraceReader.AnalyzeFileAsync(path);
        var expected = await AscTraceReader.LoadAllFramesAsync(path);
        // The frame count from analysis must match a full load, and the start date comes from the
        // trace's date header.
        Assert.Equal(metadata.TotalFrames, expected.Count);
        Assert.Equal(new DateTime(2026, 9, 9, 12, 0, 0), metadata.StartDate);

        var replay = new AscReplayCanChannel(path, new AscReplayOptions(0, false, 0), metadata);
        var reports = new ConcurrentQueue<AscReplayProgress>();
        replay.ProgressChanged += reports.Enqueue;
        var (session, subscription) = await Connect(replay);
        await using var _ = session;
        var frames = await Read(subscription, expected.Count);

        // Frames are compared by id, extended flag and hex data, in order.
        Assert.Equal(expected.Select(f => (f.Id, f.IsExtendedId, Convert.ToHexString(f.Data.Span))),
            frames.Select(f => (f.Id, f.IsExtendedId, Convert.ToHexString(f.Data.Span))));
        var done = await Until(reports, p => p.IsCompleted);
        // On completion the frame index equals the total and the pass count is 1.
        Assert.Equal((metadata.TotalFrames, metadata.TotalFrames, 1), (done.CurrentFrameIndex, done.TotalFrames, done.LoopIteration));
    }

    [Fact]
    public async Task TraceFile_ReplaysWithChannelFilterLoopAndPause()
    {
        // The trace alternates channels 1 and 2. The third line is a remote frame with DLC 4, and
        // the x suffix on the last id marks it extended.
        var path = WriteTrace("date Wed Sep 9 12:00:00 PM 2026\n" +
            "0.000 1 101 Rx d 1 01\n0.010 2 202 Tx d 1 02\n0.020 1 7DF Rx r 4\n0.030 2 18DA00F1x Rx d 2 03 04\n");

        // Filtering on channel 2 keeps only 0x202 and the extended 0x18DA00F1.
        var filtered = new AscReplayCanChannel(path, new AscReplayOptions(0, false, 2));
        var (session, subscription) = await Connect(filtered);
        await using (session)
            Assert.Equal(new uint[] { 0x202, 0x18DA00F1 }, (await Read(subscription, 2)).Select(f => f.Id));

        // This constructor takes frames that are already loaded, with looping on.
        var looping = new AscReplayCanChannel(path, await AscTraceReader.LoadAllFramesAsync(path), new AscReplayOptions(0, true, 0));
        var reports = new ConcurrentQueue<AscReplayProgress>();
        looping.ProgressChanged += reports.Enqueue;
        (session, subscription) = await Connect(looping);
        await using (session)
        {
            // Eight frames are two passes over the four-frame trace, and the second pass repeats
            // the first.
            var frames = await Read(subscription, 8);
            Assert.Equal(frames.Take(4).Select(f => f.Id), frames.Skip(4).Select(f => f.Id));
            var remote = frames[2];
            Assert.Equal((true, (byte)4), (remote.IsRemoteFrame, remote.Dlc));
            // Looping keeps counting passes and never reports completion.
            await Until(reports, p => p.LoopIteration >= 2);
            Assert.DoesNotContain(reports, p => p.IsCompleted);
        }

        var paused = new AscReplayCanChannel(path, new AscReplayOptions(0, false, 0));
        reports.Clear();
        paused.ProgressChanged += reports.Enqueue;
        (session, subscription) = await Connect(paused, paused.Pause);
        await using (session)
        {
            await Task.Delay(200);
            // After 200 ms paused, nothing has been delivered and the latest report says paused.
            Assert.False(subscription.Reader.TryRead(out _));
            Assert.True(paused.IsPaused && reports.Last().IsPaused);
            paused.Resume();
            Assert.Equal(4, (await Read(subscription, 4)).Count);
            // Once resumed, all four frames arrive and the completion report is no longer paused.
            Assert.False((await Until(reports, p => p.IsCompleted)).IsPaused);
        }

        // 100x until the 30 s gap is scheduled, then 1x: the last 50 ms gap plays at once at 1x,
        // not 30 s after the pass began.
        var slowed = new AscReplayCanChannel(WriteTrace("date Wed Sep 9 12:00:00 PM 2026\n" +
            "0.000 1 101 Rx d 1 01\n30.000 1 102 Rx d 1 02\n30.050 1 103 Rx d 1 03\n"), new AscReplayOptions(100, false, 0));
        (session, subscription) = await Connect(slowed);
        await using (session)
        {
            await Read(subscription, 1);
            // At 100x the 30 s gap takes 300 ms, so this 100 ms wait ends inside it. Replaying the
            // trace's 30 s timeline at 1x would exceed Read's ten-second budget, so 0x102 and
            // 0x103 must still arrive promptly after the switch.
            await Task.Delay(100);
            slowed.UpdateSpeed(1);
            Assert.Equal(new uint[] { 0x102, 0x103 }, (await Read(subscription, 2)).Select(f => f.Id));
        }
    }

    [Fact]
    public async Task MissingTrace_FaultsTheSessionWithTheReadError()
    {
        // The path points into a fresh folder and the file is never written.
        var (session, subscription) = await Connect(new AscReplayCanChannel(Path.Combine(AscTraceTests.NewFolder("replay"), "missing.asc")));
        await using var _ = session;
        await Assert.ThrowsAnyAsync<Exception>(() => Read(subscription, 1));
        // The read fails with some exception, and the session keeps the underlying
        // FileNotFoundException as its last error.
        Assert.IsType<FileNotFoundException>(session.LastError);
    }
}
