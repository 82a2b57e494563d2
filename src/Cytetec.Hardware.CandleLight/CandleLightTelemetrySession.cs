/*
 * Records one CSV row per USB bulk read completion while keeping running totals that callers can
 * read at any time. Record runs on the reading thread: it updates counters, a byte-length
 * histogram and three lock-free maxima, then hands a TelemetryEntry to a bounded channel without
 * waiting; if the channel is full it counts a dropped entry instead. WriteLoopAsync starts in the
 * constructor, drains the channel in batches of up to 512, converts tick spans to microseconds and
 * flushes after each batch. DisposeAsync completes the channel so the loop can finish, append a
 * totals footer and close the file.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Channels;

namespace Cytetec.Hardware.CandleLight;

/// <summary>
/// Per-session CANDLELIGHT device telemetry used to isolate bottlenecks in the custom WinUSB
/// read path. Writes a dedicated CSV under
/// Documents/CytetecMonitor/CAN_Data/Cytetec/Telemetry/. Recording never blocks a read
/// completion or running SDO timeout: entries go to a bounded queue that a background
/// writer drains, and overflow is counted in-process and written as a summary footer.
/// </summary>
internal sealed class CandleLightTelemetrySession : IAsyncDisposable
{
    /// <summary>
    /// The channel options declare a single writer and a single reader, so Record must not be
    /// called from several threads at once.
    /// </summary>
    private readonly Channel<TelemetryEntry> _channel;
    private readonly Task _writerTask;
    private readonly string _filePath;
    private readonly string _readMode;
    private long _droppedEntries;
    private long _totalReads;
    private long _totalBytes;
    private readonly ConcurrentDictionary<int, long> _lengthHistogram = new();
    private long _maxReadDurationTicks;
    private long _maxIntervalTicks;
    /// <summary>
    /// Zero means no completion has been seen yet, so the first Record sets no interval maximum.
    /// </summary>
    private long _lastCompleteTicks;
    /// <summary>
    /// Zero means no hardware timestamp has been seen yet. A timestamp lower than its predecessor,
    /// such as after a counter wrap, is skipped rather than turned into a huge unsigned gap.
    /// </summary>
    private ulong _lastHwTimestampUs;
    private long _maxHwGapUs;

    public CandleLightTelemetrySession(ushort maxPacketSize, string readMode)
    {
        _readMode = readMode;
        string root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "CytetecMonitor", "CAN_Data", "Cytetec", "Telemetry");
        Directory.CreateDirectory(root);
        // The file name carries the local start time to the second. The directory is created
        // first, but the file itself is only opened later by the writer task.
        _filePath = Path.Combine(root, $"Cytetec_Telemetry_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
        // With FullMode Wait, TryWrite returns false instead of blocking once 32768 entries are
        // pending, which is what lets Record count drops without stalling.
        _channel = Channel.CreateBounded<TelemetryEntry>(new BoundedChannelOptions(32768)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleWriter = true,
            SingleReader = true
        });

        // The constructor returns before the file is opened, because the writer loop runs on a
        // pool thread.
        _writerTask = Task.Run(WriteLoopAsync);
    }

    public string FilePath => _filePath;

    public long TotalReads => Volatile.Read(ref _totalReads);

    public long DroppedEntries => Volatile.Read(ref _droppedEntries);

    public IReadOnlyDictionary<int, long> LengthHistogram => _lengthHistogram;

    /// <summary>
    /// Converts ticks to milliseconds; for example, 50,000 ticks at a 10 MHz Stopwatch frequency
    /// gives 5 ms.
    /// </summary>
    public double MaxReadDurationMs => Volatile.Read(ref _maxReadDurationTicks) * 1000.0 / Stopwatch.Frequency;

    public double MaxIntervalMs => Volatile.Read(ref _maxIntervalTicks) * 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// The gap is stored as a long so UpdateMax can use Interlocked on it. Only non-negative gaps
    /// are stored, so the cast back to ulong is lossless.
    /// </summary>
    public ulong MaxHwGapUs => (ulong)Volatile.Read(ref _maxHwGapUs);

    public void Record(long sequence, int slotId, long submitTicks, long completeTicks, int lengthTransferred, int frameCount,
        ulong? hwTimestampUs, string completionStatus = "Completed", int win32Error = 0, int residualBytes = 0, long processedTicks = 0,
        uint? rawCanId = null, byte? rawDlc = null, uint? rawHardwareTimestampUs = null, byte? rawFlags = null, bool? isOverflow = null,
        long publishTicks = 0L, int backlogCount = 0, long interReadTicks = 0L, byte[]? rawErrorData = null,
        bool usbInOverflow = false, bool canRxFail = false, bool legacyRxOverflow = false, int errorFrameCount = 0)
    {
        Interlocked.Increment(ref _totalReads);
        Interlocked.Add(ref _totalBytes, lengthTransferred);
        // Keys are exact byte counts; for example, reads of 0, 20 and 20 bytes give {0:1, 20:2}.
        _lengthHistogram.AddOrUpdate(lengthTransferred, 1, (_, count) => count + 1);

        UpdateMax(ref _maxReadDurationTicks, completeTicks - submitTicks);

        // Exchange stores this completion and returns the previous one in a single step, so each
        // interval is measured against exactly one predecessor.
        long previousComplete = Interlocked.Exchange(ref _lastCompleteTicks, completeTicks);
        if (previousComplete > 0)
        {
            UpdateMax(ref _maxIntervalTicks, completeTicks - previousComplete);
        }

        if (hwTimestampUs.HasValue)
        {
            ulong hwTimestamp = hwTimestampUs.Value;
            ulong previousHw = Interlocked.Exchange(ref _lastHwTimestampUs, hwTimestamp);
            // For example, a previous value of 1,000,000 and a current value of 1,004,500 record a
            // 4,500 µs gap. A current value of 500 after a wrap is ignored, but it still becomes
            // the new baseline.
            if (previousHw > 0 && hwTimestamp >= previousHw)
            {
                UpdateMax(ref _maxHwGapUs, (long)(hwTimestamp - previousHw));
            }
        }

        // The single hardware timestamp fills both the first and last columns. When isOverflow is
        // not given, it is derived from the overflow bit in rawFlags, and it stays null when
        // neither is known.
        if (!_channel.Writer.TryWrite(new TelemetryEntry(
            sequence, slotId, submitTicks, completeTicks, lengthTransferred, frameCount, hwTimestampUs, hwTimestampUs,
            completionStatus, win32Error, residualBytes, processedTicks,
            rawCanId, rawDlc, rawHardwareTimestampUs, rawFlags,
            isOverflow ?? (rawFlags.HasValue ? (rawFlags.Value & CandleLightProtocol.FlagOverflow) != 0 : null),
            publishTicks, backlogCount, interReadTicks, rawErrorData,
            usbInOverflow, canRxFail, legacyRxOverflow, errorFrameCount)))
        {
            // A dropped entry is still counted in every aggregate above; only its CSV row is lost.
            Interlocked.Increment(ref _droppedEntries);
        }
    }

    /// <summary>
    /// Lock-free maximum: it retries the compare-exchange until it stores the value, or until
    /// another thread has stored something at least as large, at which point the loop condition
    /// fails.
    /// </summary>
    private static void UpdateMax(ref long location, long value)
    {
        long current = Volatile.Read(ref location);
        while (value > current)
        {
            long exchanged = Interlocked.CompareExchange(ref location, value, current);
            if (exchanged == current) break;
            current = exchanged;
        }
    }

    private async Task WriteLoopAsync()
    {
        try
        {
            // FileShare.Read lets the CSV be opened for viewing while it is being written; the
            // file uses a 64 KB buffer and asynchronous I/O.
            using var fileStream = new FileStream(_filePath, FileMode.Create, FileAccess.Write, FileShare.Read, 65536, useAsync: true);
            using var writer = new StreamWriter(fileStream, Encoding.UTF8);
            // The column order here must match the row format string below, field for field.
            await writer.WriteLineAsync(
                "SubmissionSequence,SlotId,SubmitTicks,CompleteTicks,LengthTransferred,FrameCount,FirstHardwareTimestampUs,LastHardwareTimestampUs,CompletionStatus,WindowsErrorCode,ResidualBytes,ProcessedTicks,ReadMode,RawCanIdHex,RawDlc,RawHardwareTimestampUs,RawFlagsHex,IsOverflow,PublishLatencyUs,BacklogCount,ReadPipeDurationUs,InterReadDurationUs,RawErrorDataHex,UsbInOverflow,CanRxFail,LegacyRxOverflow,ErrorFrameCount")
                .ConfigureAwait(false);

            var batch = new List<TelemetryEntry>(512);
            // WaitToReadAsync returns false only after the channel is completed and empty, so
            // every entry queued before disposal is written before the footer.
            while (await _channel.Reader.WaitToReadAsync().ConfigureAwait(false))
            {
                // Capping a batch at 512 entries bounds how much is written between flushes while
                // the producer keeps adding.
                while (batch.Count < 512 && _channel.Reader.TryRead(out var entry))
                {
                    batch.Add(entry);
                }

                if (batch.Count > 0)
                {
                    for (int i = 0; i < batch.Count; i++)
                    {
                        var entry = batch[i];
                        long durationUs = (long)((entry.CompleteTicks - entry.SubmitTicks) * 1_000_000.0 / Stopwatch.Frequency);
                        // A PublishTicks of zero means no publish time was given, so the column is
                        // left empty; for example, a completion at 1,000 ticks and a publish at
                        // 1,250 ticks at 10 MHz give 25 µs.
                        long publishDelayUs = entry.PublishTicks == 0L ? 0L : (long)((entry.PublishTicks - entry.CompleteTicks) * 1_000_000.0 / Stopwatch.Frequency);
                        long interReadUs = (long)(entry.InterReadTicks * 1_000_000.0 / Stopwatch.Frequency);
                        // Null values become empty fields. The inter-read duration is filled only
                        // when the session read mode is exactly "Sync".
                        await writer.WriteLineAsync(
                            $"{entry.Sequence},{entry.SlotId},{entry.SubmitTicks},{entry.CompleteTicks},{entry.LengthTransferred},{entry.FrameCount},{entry.FirstHwTimestampUs?.ToString() ?? ""},{entry.LastHwTimestampUs?.ToString() ?? ""},{entry.CompletionStatus},{entry.WindowsErrorCode},{entry.ResidualBytes},{entry.ProcessedTicks},{_readMode},{(entry.RawCanId.HasValue ? entry.RawCanId.Value.ToString("X8") : "")},{entry.RawDlc?.ToString() ?? ""},{entry.RawHardwareTimestampUs?.ToString() ?? ""},{(entry.RawFlags.HasValue ? entry.RawFlags.Value.ToString("X2") : "")},{entry.IsOverflow?.ToString() ?? ""},{(entry.PublishTicks == 0L ? "" : publishDelayUs.ToString())},{entry.BacklogCount},{durationUs},{(_readMode == "Sync" ? interReadUs.ToString() : "")},{(entry.RawErrorData is null ? "" : Convert.ToHexString(entry.RawErrorData))},{entry.UsbInOverflow},{entry.CanRxFail},{entry.LegacyRxOverflow},{entry.ErrorFrameCount}")
                            .ConfigureAwait(false);
                    }
                    await writer.FlushAsync().ConfigureAwait(false);
                    batch.Clear();
                }
            }

            // The leading '#' marks the footer apart from data rows. It is reached only when the
            // loop ends normally, and its counts include the entries that were dropped.
            await writer.WriteLineAsync($"# TotalReads={TotalReads},DroppedEntries={DroppedEntries},StopwatchFrequency={Stopwatch.Frequency}").ConfigureAwait(false);
            await writer.FlushAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any I/O error ends the loop. After that the channel is no longer drained, so once it
            // fills, Record counts every further entry as dropped.
            Trace.TraceWarning("CandleLight telemetry writer error: " + ex.Message);
        }
    }

    /// <summary>Complete the channel and wait for the writer task to finish flushing.</summary>
    public async ValueTask DisposeAsync()
    {
        // TryComplete does not throw if the channel is already completed, so calling DisposeAsync
        // twice is tolerated.
        _channel.Writer.TryComplete();
        try
        {
            // Waits until the footer has been flushed and the file closed; the empty catch keeps
            // disposal from throwing.
            await _writerTask.ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Immutable snapshot of one read, built by Record and consumed only by the writer loop.
    /// </summary>
    private readonly struct TelemetryEntry
    {
        public readonly long Sequence;
        public readonly int SlotId;
        public readonly long SubmitTicks;
        public readonly long CompleteTicks;
        public readonly int LengthTransferred;
        public readonly int FrameCount;
        public readonly ulong? FirstHwTimestampUs;
        public readonly ulong? LastHwTimestampUs;
        public readonly string CompletionStatus;
        public readonly int WindowsErrorCode;
        public readonly int ResidualBytes;
        public readonly long ProcessedTicks;
        public readonly uint? RawCanId;
        public readonly byte? RawDlc;
        public readonly uint? RawHardwareTimestampUs;
        public readonly byte? RawFlags;
        public readonly bool? IsOverflow;
        public readonly long PublishTicks;
        public readonly int BacklogCount;
        public readonly long InterReadTicks;
        public readonly byte[]? RawErrorData;
        public readonly bool UsbInOverflow;
        public readonly bool CanRxFail;
        public readonly bool LegacyRxOverflow;
        public readonly int ErrorFrameCount;

        public TelemetryEntry(long sequence, int slotId, long submitTicks, long completeTicks,
            int lengthTransferred, int frameCount, ulong? firstHwTimestampUs, ulong? lastHwTimestampUs,
            string completionStatus, int windowsErrorCode, int residualBytes, long processedTicks,
            uint? rawCanId, byte? rawDlc, uint? rawHardwareTimestampUs, byte? rawFlags, bool? isOverflow, long publishTicks, int backlogCount, long interReadTicks, byte[]? rawErrorData,
            bool usbInOverflow, bool canRxFail, bool legacyRxOverflow, int errorFrameCount)
        {
            Sequence = sequence;
            SlotId = slotId;
            SubmitTicks = submitTicks;
            CompleteTicks = completeTicks;
            LengthTransferred = lengthTransferred;
            FrameCount = frameCount;
            FirstHwTimestampUs = firstHwTimestampUs;
            LastHwTimestampUs = lastHwTimestampUs;
            CompletionStatus = completionStatus;
            WindowsErrorCode = windowsErrorCode;
            ResidualBytes = residualBytes;
            ProcessedTicks = processedTicks;
            RawCanId = rawCanId;
            RawDlc = rawDlc;
            RawHardwareTimestampUs = rawHardwareTimestampUs;
            RawFlags = rawFlags;
            IsOverflow = isOverflow;
            PublishTicks = publishTicks;
            BacklogCount = backlogCount;
            InterReadTicks = interReadTicks;
            RawErrorData = rawErrorData;
            UsbInOverflow = usbInOverflow;
            CanRxFail = canRxFail;
            LegacyRxOverflow = legacyRxOverflow;
            ErrorFrameCount = errorFrameCount;
        }
    }
}
