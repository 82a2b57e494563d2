/*
 * Checks the ASC text trace path end to end. AscTraceParser.ParseLine sorts single lines into
 * statuses and builds frames. AscTraceRecorder writes frames from a channel reader into .asc
 * files, AscTraceReader analyses and loads those files, and AscReplayCanChannel feeds a file back
 * through a CanSession. The recorder test chains all of these, so a format change on either the
 * writing or the reading side shows up there. The rollover test drives the recorder from a bare
 * unbounded channel and checks part sizes, part numbering and cleanup.
 */
using System.Globalization;
using Cytetec.Can;
using Cytetec.Diagnostics;
using Cytetec.Monitor.Services;

namespace Cytetec.Tests.Monitor;

public class AscTraceTests
{
    /// <summary>
    /// Each call returns a new, empty folder under the test output, as asc/name/ followed by 32 hex
    /// digits. Tests that list or count *.asc files therefore never see files left by another test
    /// or an earlier run. It is internal static, so other classes in the test assembly can reach
    /// it.
    /// </summary>
    internal static string NewFolder(string name)
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "asc", name, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void ParseLine_GivesEachStatus()
    {
        // Every failure case expects a null Frame as well as the status. The truncated cases show
        // that the DLC decides how many bytes are required: DLC 8 with two bytes fails, and so
        // does DLC 3 with two bytes followed by Length = 123, so trailing words are not counted as
        // payload. The malformed IDs are 0x800, one above the 11-bit maximum 0x7FF, and 20000000x,
        // one above the 29-bit maximum 0x1FFFFFFF. DLC 9 is beyond a classic frame's 8, and q is
        // neither d nor r.
        var cases = new (string Line, AscLineParseStatus Status)[]
        {
            ("date Wed Sep 9 12:00:00 PM 2026", AscLineParseStatus.SkippedHeaderOrComment),
            ("// comment", AscLineParseStatus.SkippedHeaderOrComment),
            ("Begin Triggerblock", AscLineParseStatus.SkippedHeaderOrComment),
            ("", AscLineParseStatus.SkippedHeaderOrComment),
            ("1.5 1 123 Rx d 8 11 22", AscLineParseStatus.TruncatedPayload),
            ("1.5 1 123 Rx d 3 11 22 Length = 123", AscLineParseStatus.TruncatedPayload),
            ("1.5 CANFD 1 Rx 123 1 0 8 8 11 22 33 44 55 66 77 88", AscLineParseStatus.CanFdNotSupported),
            ("1.5 1 123 Xx d 1 11", AscLineParseStatus.UnsupportedDirection),
            ("1.5 1 ErrorFrame", AscLineParseStatus.Malformed),
            ("1.5 1 800 Rx d 1 11", AscLineParseStatus.Malformed),
            ("1.5 1 20000000x Rx d 1 11", AscLineParseStatus.Malformed),
            ("1.5 1 123 Rx d 9 11 22 33 44 55 66 77 88 99", AscLineParseStatus.Malformed),
            ("1.5 1 123 Rx q 1 11", AscLineParseStatus.Malformed),
        };
        // The is var r pattern binds the tuple result inside the expression, and passing line as
        // the message names the failing input when the assert fails.
        foreach (var (line, status) in cases)
            Assert.True(AscTraceParser.ParseLine(line) is var r && r.Status == status && r.Frame is null, line);

        // Leading and repeated spaces are tolerated, and payload bytes are hex, so 0A gives 10.
        // The timestamp 0.250000 reads as 0.25 seconds. Once the DLC's 3 bytes are taken, the
        // trailing Length and BitCount words are ignored.
        var (parsed, frame) = AscTraceParser.ParseLine("   0.250000 2  1A3             Tx   d 3 01 02 0A  Length = 1 BitCount = 2");
        Assert.Equal(AscLineParseStatus.Parsed, parsed);
        Assert.Equal((0.25, 2, 0x1A3u, false, CanDirection.Tx, false, (byte)3), (frame!.TimestampSeconds, frame.Channel, frame.Id, frame.IsExtendedId, frame.Direction, frame.IsRemoteFrame, frame.Dlc));
        Assert.Equal(new byte[] { 1, 2, 10 }, frame.Data.ToArray());
        (_, frame) = AscTraceParser.ParseLine("3.0 1 18FEF200x Rx d 0");
        Assert.Equal((0x18FEF200u, true, 0), (frame!.Id, frame.IsExtendedId, frame.Data.Length));
        (_, frame) = AscTraceParser.ParseLine("3.1 1 7DF Rx r 4");
        Assert.Equal((true, (byte)4, 0), (frame!.IsRemoteFrame, frame.Dlc, frame.Data.Length));
        (_, frame) = AscTraceParser.ParseLine("3.2 1 7DF Rx r");
        Assert.Equal((true, (byte)0), (frame!.IsRemoteFrame, frame.Dlc));
    }

    [Fact]
    public async Task Recorder_OnASessionSubscription_WritesATraceTheReaderReadsBack()
    {
        var folder = NewFolder("record");
        // Taken before recording starts, so it bounds the header date from below.
        var startedAt = DateTime.Now;
        // A non-English culture must not change the date header the invariant reader expects.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        var recorder = new AscTraceRecorder(new AscTraceRecorderOptions(folder));
        await using (var session = await CanSession.ConnectAsync(new VirtualCanChannel(), new CanChannelConfiguration(500_000, ListenOnly: false)))
        {
            // The recorder consumes the reader of a fresh session subscription, taken before any
            // frame is sent.
            recorder.Start(session.Subscribe().Reader);
            await session.SendAsync(CanFrame.Create(0x123, new byte[] { 1, 2, 3 }));
            await session.SendAsync(CanFrame.Create(0x18FEF200, new byte[] { 0xAA }, extended: true));
            await session.SendAsync(CanFrame.Create(0x7DF, Array.Empty<byte>()) with { IsRemoteFrame = true, Dlc = 4 });
            while (recorder.FrameCount < 6) await Task.Delay(10);
            await recorder.StopAsync();
        }

        var metadata = await AscTraceReader.AnalyzeFileAsync(recorder.CurrentFilePath);
        // Six lines, all parsed, none malformed or truncated, so every frame the recorder wrote
        // reads back cleanly, the remote one included.
        Assert.Equal((6L, 6L, 0L, 0L), (metadata.TotalFrames, metadata.ParsedFrames, metadata.MalformedLines, metadata.TruncatedFrames));
        // UniqueCanIds lists each ID once in ascending numeric order, mixing 11-bit and 29-bit
        // IDs: 0x123 < 0x7DF < 0x18FEF200.
        Assert.Equal(new uint[] { 0x123, 0x7DF, 0x18FEF200 }, metadata.UniqueCanIds);
        Assert.Equal([1], metadata.Channels);
        Assert.NotNull(metadata.StartDate);
        // The header date was written under de-DE and must parse back to a time within two seconds
        // of the recording window.
        Assert.InRange(metadata.StartDate!.Value, startedAt.AddSeconds(-2), DateTime.Now.AddSeconds(2));
        var frames = await AscTraceReader.LoadAllFramesAsync(recorder.CurrentFilePath);
        Assert.Equal(3, frames.Count(f => f.Direction == CanDirection.Tx));
        Assert.Equal(3, frames.Count(f => f.Direction == CanDirection.Rx));
        Assert.All(frames.Where(f => f.Id == 0x7DF), f => Assert.Equal((true, (byte)4), (f.IsRemoteFrame, f.Dlc)));
        Assert.All(frames.Where(f => f.Id == 0x18FEF200), f => Assert.True(f.IsExtendedId));
        Assert.Equal(new byte[] { 1, 2, 3 }, frames.First(f => f.Id == 0x123).Data.ToArray());

        // The recorded file replays through a session frame by frame, remote frame included.
        FrameSubscription replayed = null!;
        // The replay channel reads the recorded file as its source. The subscription is taken in
        // the beforeReceive callback, and the loop below uses replayed after ConnectAsync returns,
        // so the callback has to have run by then.
        await using var replay = await CanSession.ConnectAsync(new AscReplayCanChannel(recorder.CurrentFilePath, new AscReplayOptions(0, false, 0)),
            new CanChannelConfiguration(500_000), beforeReceive: s => replayed = s.Subscribe());
        // One token bounds all the reads to ten seconds in total, so a missing frame fails the
        // test instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        foreach (var expected in frames)
        {
            var frame = await replayed.Reader.ReadAsync(timeout.Token);
            // Frames must come back in file order. Payloads are compared as hex strings, so the
            // test compares their bytes rather than the memory objects.
            Assert.Equal((expected.Id, expected.IsRemoteFrame, expected.Dlc, Convert.ToHexString(expected.Data.Span)),
                (frame.Id, frame.IsRemoteFrame, frame.Dlc, Convert.ToHexString(frame.Data.Span)));
        }
    }

    [Fact]
    public async Task Recorder_RollsOverAtMaxFileBytes_AndCleanupKeepsTheNewestFiles()
    {
        var folder = NewFolder("rollover");
        // A 1024-byte limit with 60 eight-byte frames forces several parts, and the asserts below
        // require at least three.
        var recorder = new AscTraceRecorder(new AscTraceRecorderOptions(folder, MaxFileBytes: 1024));
        var statuses = new List<AscTraceStatus>();
        recorder.StatusChanged += statuses.Add;
        // Frames go straight into an unbounded channel with no session, so TryWrite never has to
        // wait for room.
        var frames = System.Threading.Channels.Channel.CreateUnbounded<CanFrame>();
        recorder.Start(frames.Reader);
        for (var i = 0; i < 60; i++)
            frames.Writer.TryWrite(CanFrame.Create((uint)i, new byte[8], sequence: i) with { Direction = CanDirection.Rx });
        while (recorder.FrameCount < 60) await Task.Delay(10);
        await recorder.StopAsync();

        // Parts are sorted by name; the cleanup check below relies on name order matching the
        // order the parts were written.
        var files = Directory.GetFiles(folder, "*.asc").Order().ToArray();
        Assert.True(files.Length >= 3, $"{files.Length} part(s)");
        // Every part stays within 1024 bytes, so a part rolls over before a line would take it
        // past the limit.
        Assert.All(files, file => Assert.True(new FileInfo(file).Length <= 1024));
        long total = 0;
        foreach (var file in files) total += (await AscTraceReader.AnalyzeFileAsync(file)).TotalFrames;
        // Summed across parts the count is exactly 60, so no frame is lost or written twice at a
        // rollover.
        Assert.Equal(60, total);
        // The last status reports a part number equal to the file count, so parts are numbered
        // from 1.
        Assert.Equal(files.Length, statuses[^1].PartNumber);

        // Keeping 2 deletes all but the last two files in name order; a negative count is rejected
        // with ArgumentOutOfRangeException.
        recorder.CleanupOldFiles(2);
        Assert.Equal(files[^2..], Directory.GetFiles(folder, "*.asc").Order());
        Assert.Throws<ArgumentOutOfRangeException>(() => recorder.CleanupOldFiles(-1));
    }
}
