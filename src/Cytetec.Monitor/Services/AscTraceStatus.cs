/*
 * Immutable snapshot of recording state, current file, counts, size and message.
 */
namespace Cytetec.Monitor.Services;

public sealed record AscTraceStatus(
    bool IsRecording,
    string? FilePath,
    long FrameCount,
    long FileSizeBytes,
    int PartNumber,
    string Message);
