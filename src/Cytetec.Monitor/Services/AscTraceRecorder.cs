/*
 * Records CAN frames from a channel reader into size-limited ASC text trace files on a background
 * task. Start launches the write loop. Every few milliseconds the loop drains the reader and holds
 * frames for a reorder window. It then writes them in timestamp order as lines with seconds since
 * session start, opening a new part file when the size limit would be passed. OpenTraceFile checks
 * disk space, keeps the target under the retention root, and under a named mutex prunes older .asc
 * files before creating a uniquely named file. StopAsync makes the loop flush all pending frames
 * and close, and progress is reported through StatusChanged.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Channels;
using Cytetec.Can;

namespace Cytetec.Monitor.Services;

public sealed class AscTraceRecorder : IAsyncDisposable
{
    private readonly AscTraceRecorderOptions _options;
    private readonly string _fileNamePrefix;
    private Task? _writerTask;
    /// <summary>
    /// Volatile so the writer task on the thread pool sees the flag set by StopAsync without
    /// locking.
    /// </summary>
    private volatile bool _stopRequested;
    /// <summary>
    /// Incremented by the writer task with Interlocked and read through FrameCount from other
    /// threads. It counts frames across all parts of one session and is reset by Start.
    /// </summary>
    private long _frameCount;
    /// <summary>
    /// Reassigned by OpenTraceFile for each part, so after rotation it names the newest part, and
    /// it keeps that value after recording ends.
    /// </summary>
    private string _currentFilePath = "";

    public AscTraceRecorder(AscTraceRecorderOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.DirectoryPath))
            throw new ArgumentException("ASC trace directory is required.", nameof(options));
        if (options.MaxFileBytes < 1024)
            throw new ArgumentOutOfRangeException(nameof(options), "ASC maximum file size must be at least 1 KiB.");
        if (options.MaxFiles < 1)
            throw new ArgumentOutOfRangeException(nameof(options), "ASC retained file count must be positive.");
        _options = options;
        // Sanitized once here and reused for every part file name.
        _fileNamePrefix = SanitizeFileNamePrefix(options.FileNamePrefix);
    }

    public event Action<AscTraceStatus>? StatusChanged;
    /// <summary>
    /// Turns false as soon as a stop is requested, even while the loop is still draining frames.
    /// </summary>
    public bool IsRecording => _writerTask is { IsCompleted: false } && !_stopRequested;
    public long FrameCount => Interlocked.Read(ref _frameCount);
    public string CurrentFilePath => _currentFilePath;

    public void Start(ChannelReader<CanFrame> frames)
    {
        // Only a running task blocks a new start, so the recorder can be reused after StopAsync,
        // with the stop flag and counter reset below.
        if (_writerTask is { IsCompleted: false })
            throw new InvalidOperationException("ASC trace recording is already active.");
        // These run on the caller's thread, so a missing drive or low disk space throws from Start
        // instead of appearing only as a status message.
        Directory.CreateDirectory(_options.DirectoryPath);
        CheckDiskSpace();
        _stopRequested = false;
        Interlocked.Exchange(ref _frameCount, 0);
        // The wall clock names the first file and fills its header. The Stopwatch timestamp is the
        // zero point for record times, which FormatRecord gets by subtracting it from each frame's
        // TimestampTicks.
        var startWallClock = DateTime.Now;
        var startTicks = Stopwatch.GetTimestamp();
        // Failures inside the loop are caught and published as status, so the task itself
        // completes normally.
        _writerTask = Task.Run(() => WriteLoopAsync(frames, startWallClock, startTicks));
    }

    public async Task StopAsync()
    {
        // Does not cancel: the loop sees the flag, writes every pending frame and exits. Awaiting
        // is skipped if Start never ran.
        _stopRequested = true;
        if (_writerTask is not null)
            await _writerTask.ConfigureAwait(false);
    }

    private async Task WriteLoopAsync(ChannelReader<CanFrame> frames, DateTime startWallClock, long startTicks)
    {
        var pending = new List<CanFrame>();
        // Converts milliseconds to Stopwatch ticks, e.g. frequency 10,000,000 and a 50 ms window
        // give 500,000 ticks. Math.Max keeps at least one tick when the setting is zero.
        var reorderTicks = Math.Max(1, Stopwatch.Frequency * _options.ReorderWindowMilliseconds / 1000);
        var flushTicks = Math.Max(1, Stopwatch.Frequency * _options.FlushIntervalMilliseconds / 1000);
        var lastFlushTicks = Stopwatch.GetTimestamp();
        // Seeded with the session origin so clamped times below never fall before it.
        var lastWrittenTimestamp = startTicks;
        var partNumber = 1;
        long currentBytes = 0;
        long framesInPart = 0;
        var dirty = false;
        StreamWriter? writer = null;
        try
        {
            // Header bytes count toward the part size, so MaxFileBytes bounds the whole file.
            writer = OpenTraceFile(startWallClock, out currentBytes);
            PublishStatus(true, currentBytes, partNumber, "Recording");
            while (true)
            {
                while (frames.TryRead(out var frame)) pending.Add(frame);
                var now = Stopwatch.GetTimestamp();
                // Read once so this whole iteration decides consistently even if StopAsync runs
                // meanwhile.
                var stopping = _stopRequested;
                // Only frames older than the reorder window are released. When stopping, every
                // pending frame qualifies.
                var emitBefore = stopping ? long.MaxValue : now - reorderTicks;
                if (pending.Count > 0)
                {
                    // This deliberately bounded window provides true chronological
                    // order for adapters delivered slightly out of sequence.
                    pending.Sort((left, right) =>
                    {
                        var byTime = left.TimestampTicks.CompareTo(right.TimestampTicks);
                        // Sequence breaks ties so frames with equal timestamps keep their arrival
                        // order.
                        return byTime == 0 ? left.Sequence.CompareTo(right.Sequence) : byTime;
                    });
                    var emitted = 0;
                    // Because the list is sorted, writing stops at the first frame still inside
                    // the window, and the rest wait for a later pass.
                    while (emitted < pending.Count && pending[emitted].TimestampTicks <= emitBefore)
                    {
                        var frame = pending[emitted++];
                        // A frame that arrives after the window with an older timestamp is clamped
                        // to the last written time, so output times never go backwards. For
                        // example, after 1.200000 s a late frame at 1.150000 s is written as
                        // 1.200000.
                        var orderedTicks = Math.Max(frame.TimestampTicks, lastWrittenTimestamp);
                        lastWrittenTimestamp = orderedTicks;
                        var line = FormatRecord(frame, orderedTicks, startTicks);
                        // Counts the newline too, matching what the ASCII writer emits, so
                        // currentBytes tracks the file length.
                        var lineBytes = Encoding.ASCII.GetByteCount(line + Environment.NewLine);
                        // Rotates only when the part already has a frame, so a line larger than
                        // the free space still lands in a fresh part instead of forcing endless
                        // new files.
                        if (framesInPart > 0 && currentBytes + lineBytes > _options.MaxFileBytes)
                        {
                            writer.Flush();
                            writer.Dispose();
                            partNumber++;
                            // Each new part gets the current wall clock for its name and header,
                            // while record times stay relative to the session start.
                            writer = OpenTraceFile(DateTime.Now, out currentBytes);
                            framesInPart = 0;
                        }
                        writer.WriteLine(line);
                        currentBytes += lineBytes;
                        framesInPart++;
                        Interlocked.Increment(ref _frameCount);
                        dirty = true;
                    }
                    // Removes only the written prefix, leaving frames still in the window.
                    if (emitted > 0) pending.RemoveRange(0, emitted);
                }
                now = Stopwatch.GetTimestamp();
                // Flushes at most once per interval unless stopping. Status is published only
                // after a flush, so reported sizes match data on disk.
                if (dirty && (stopping || now - lastFlushTicks >= flushTicks))
                {
                    writer.Flush();
                    lastFlushTicks = now;
                    dirty = false;
                    PublishStatus(true, currentBytes, partNumber, "Recording");
                }
                // Leaves only when stopping, nothing is pending and the reader has no queued
                // frame.
                if (stopping && pending.Count == 0 && !frames.TryPeek(out _)) break;
                await Task.Delay(5).ConfigureAwait(false);
            }
            writer.Flush();
            writer.Dispose();
            // Cleared so the finally block does not dispose it again.
            writer = null;

            // With zero frames no rotation can happen, so the one part holds only the header and
            // is removed.
            if (Interlocked.Read(ref _frameCount) == 0 && !string.IsNullOrEmpty(_currentFilePath) && File.Exists(_currentFilePath))
            {
                try
                {
                    File.Delete(_currentFilePath);
                    PublishStatus(false, 0, partNumber, "Empty session closed (0 frames, cleaned)");
                }
                catch (Exception ex)
                {
                    PublishStatus(false, currentBytes, partNumber, $"Empty session cleanup failed: {ex.Message}");
                }
            }
            else
            {
                PublishStatus(false, currentBytes, partNumber, "Recording saved");
            }
        }
        catch (Exception ex)
        {
            // Covers failures from OpenTraceFile too, such as the retention limit, low disk space
            // or a mutex timeout, and ends recording with a status message.
            PublishStatus(false, currentBytes, partNumber, $"Recording error: {ex.Message}");
        }
        finally
        {
            // Closes the file only when an exception skipped the normal close.
            writer?.Dispose();
        }
    }

    private StreamWriter OpenTraceFile(DateTime fileWallClock, out long headerBytes)
    {
        CheckDiskSpace();
        // Retention root defaults to the recording directory, and trailing separators are trimmed
        // so both paths compare in the same form.
        var root = Path.GetFullPath(_options.RetentionRootDirectory ?? _options.DirectoryPath).TrimEnd(Path.DirectorySeparatorChar);
        var target = Path.GetFullPath(_options.DirectoryPath).TrimEnd(Path.DirectorySeparatorChar);
        // Appending the separator stops a sibling such as root "logs" from accepting "logs2".
        if (!target.Equals(root, StringComparison.OrdinalIgnoreCase) &&
            !target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Recording directory is outside the retention root.");
        // Walks from the target up to the root, rejecting any reparse-point directory on the way.
        for (var directory = new DirectoryInfo(target); directory is not null; directory = directory.Parent)
        {
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Recording directory must not traverse a reparse point.");
            if (directory.FullName.TrimEnd(Path.DirectorySeparatorChar).Equals(root, StringComparison.OrdinalIgnoreCase))
                break;
        }
        // Hashing the upper-cased root gives every recorder sharing that root the same mutex name
        // within the session, whatever the path casing.
        var rootHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(root.ToUpperInvariant())));
        using var coordination = new Mutex(false, @"Local\CytetecAscRetention_" + rootHash);
        bool locked = false;
        try
        {
            try { locked = coordination.WaitOne(TimeSpan.FromSeconds(10)); }
            catch (AbandonedMutexException) { locked = true; }
            if (!locked) throw new IOException("ASC retention coordination timed out.");
            if (_options.EnableAutoRetention)
                CleanupOldFiles(_options.MaxFiles - 1);
            var candidate = fileWallClock;
            // Names have one-second resolution. If a name is taken, the time advances one second
            // until the name is free, e.g. _120000 becomes _120001.
            do
            {
                _currentFilePath = Path.Combine(_options.DirectoryPath,
                    $"{_fileNamePrefix}_{candidate:yyyyMMdd_HHmmss}.asc");
                candidate = candidate.AddSeconds(1);
            }
            while (File.Exists(_currentFilePath));
            // CreateNew refuses to overwrite a file that appears after the existence check.
            // Sharing only Read makes cleanup's open, which allows only delete sharing, fail on
            // this file while it is written.
            var fileStream = new FileStream(_currentFilePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            var writer = new StreamWriter(fileStream, Encoding.ASCII);
            string[] headerLines =
            {
                string.Create(CultureInfo.InvariantCulture, $"date {fileWallClock:ddd MMM d hh:mm:ss tt yyyy}"),
                "base hex  timestamps absolute",
                "no internal events logged"
            };
            headerBytes = 0;
            // On a header failure the writer is disposed and the error rethrown. The created file
            // stays on disk.
            try
            {
                foreach (var line in headerLines)
                {
                    writer.WriteLine(line);
                    headerBytes += Encoding.ASCII.GetByteCount(line + Environment.NewLine);
                }
                writer.Flush();
                return writer;
            }
            catch
            {
                writer.Dispose();
                throw;
            }
        }
        finally
        {
            // Released only after the file exists, so another recorder's cleanup counts it.
            if (locked) coordination.ReleaseMutex();
        }
    }

    private void CheckDiskSpace()
    {
        try
        {
            // Only the low-space IOException escapes. Any other failure, such as a path DriveInfo
            // cannot handle, is ignored and recording continues.
            var root = Path.GetPathRoot(Path.GetFullPath(_options.DirectoryPath));
            if (string.IsNullOrEmpty(root)) return;
            var info = new DriveInfo(root);
            if (info.AvailableFreeSpace < _options.MinFreeDiskSpaceBytes)
            {
                // Integer division truncates to whole megabytes for the message.
                var freeMb = info.AvailableFreeSpace / (1024 * 1024);
                var minMb = _options.MinFreeDiskSpaceBytes / (1024 * 1024);
                throw new IOException($"Critically low disk space on drive '{root}' ({freeMb} MB free). Minimum required is {minMb} MB.");
            }
        }
        catch (IOException) { throw; }
        catch (Exception) { }
    }

    private static string FormatRecord(CanFrame frame, long orderedTicks, long startTicks)
    {
        // Example: frequency 10,000,000 and 15,000,000 ticks after start give 1.500000.
        var seconds = Math.Max(0, orderedTicks - startTicks) / (double)Stopwatch.Frequency;
        // Extended identifiers get eight hex digits and an x, standard ones three, e.g. 0x1A
        // becomes 01A. The channel field is always 1.
        var identifier = frame.IsExtendedId
            ? $"{frame.Id:X8}x"
            : $"{frame.Id:X3}";
        var direction = frame.Direction == CanDirection.Tx ? "Tx" : "Rx";
        var line = new StringBuilder(seconds.ToString("F6", CultureInfo.InvariantCulture));
        line.Append(CultureInfo.InvariantCulture, $" 1 {identifier} {direction} {(frame.IsRemoteFrame ? 'r' : 'd')} {frame.Dlc}");
        // Bytes come from the payload rather than from Dlc, so the number written after the DLC
        // follows Data's length.
        foreach (var octet in frame.Data.Span)
            line.Append(CultureInfo.InvariantCulture, $" {octet:X2}");
        return line.ToString();
    }

    /// <summary>Deletes the oldest .asc files under the retention root until at most
    /// <paramref name="filesToKeep"/> remain; files that are still open are skipped.</summary>
    public void CleanupOldFiles(int filesToKeep)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(filesToKeep);
        var root = Path.GetFullPath(_options.RetentionRootDirectory ?? _options.DirectoryPath);
        if (!Directory.Exists(root)) return;
        // The root itself is checked here. Enumeration then skips reparse-point entries, so linked
        // subtrees are not walked.
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("ASC retention root must not be a reparse point.");
        var candidates = new DirectoryInfo(root)
            .GetFiles("*", new EnumerationOptions
            {
                RecurseSubdirectories = true,
                AttributesToSkip = FileAttributes.ReparsePoint,
                IgnoreInaccessible = false
            })
            .Where(file => file.Extension.Equals(".asc", StringComparison.OrdinalIgnoreCase))
            .OrderBy(file => file.CreationTimeUtc)
            .ThenBy(file => file.FullName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // For example, 7 files with 4 kept means 3 deletions.
        var toDelete = Math.Max(0, candidates.Length - filesToKeep);
        foreach (var file in candidates)
        {
            if (toDelete == 0) break;
            try
            {
                // Opening with only delete sharing fails while another handle writes the file,
                // such as an active part, and that IOException skips it. Holding this handle still
                // permits the delete.
                using (new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Delete))
                {
                    File.Delete(file.FullName);
                    toDelete--;
                }
            }
            catch (IOException) { }
        }
        // Throws if too few could be removed, which stops OpenTraceFile from creating the next
        // part. Files already deleted stay deleted.
        if (toDelete > 0)
            throw new IOException("ASC file limit cannot be enforced: files are active or cannot be deleted. New recording file was not created.");
    }

    private void PublishStatus(bool recording, long fileSizeBytes, int partNumber, string message) =>
        StatusChanged?.Invoke(new AscTraceStatus(recording, _currentFilePath, FrameCount, fileSizeBytes, partNumber, message));

    private static string SanitizeFileNamePrefix(string? value)
    {
        // Invalid file name characters and ".." become underscores, e.g. "a/b..c" becomes "a_b_c",
        // and the result is cut to 80 characters.
        var prefix = string.IsNullOrWhiteSpace(value) ? "LiveRecord" : value.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars())
            prefix = prefix.Replace(invalid, '_');
        prefix = prefix.Replace("..", "_", StringComparison.Ordinal);
        return prefix.Length <= 80 ? prefix : prefix[..80];
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
}
