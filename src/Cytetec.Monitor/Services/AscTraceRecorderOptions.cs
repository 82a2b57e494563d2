/*
 * Recorder settings covering the output directory, file size and count limits, timing, file naming
 * and disk-space retention.
 */
using System.Threading;
using System.Threading.Channels;

namespace Cytetec.Monitor.Services;

/// <summary>
/// Only DirectoryPath is required, and every other setting has a default.
/// </summary>
public sealed record AscTraceRecorderOptions(
    string DirectoryPath,
    long MaxFileBytes = 104857600, // 100 MB
    int MaxFiles = 30,
    int FlushIntervalMilliseconds = 500,
    int ReorderWindowMilliseconds = 20,
    string FileNamePrefix = "LiveRecord",
    bool EnableAutoRetention = false,
    long MinFreeDiskSpaceBytes = 52428800, // 50 MB
    string? RetentionRootDirectory = null);
