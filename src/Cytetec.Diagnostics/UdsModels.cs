/*
 * Result and error types for the UDS client: DTC status bit flags, single DTC records, report and
 * count results, a negative-response exception carrying the service and code, and a
 * connection-state enum.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Cytetec.Diagnostics;

public enum ConnectionState { OpenNoTraffic, Receiving, Faulted, Closed }

[Flags]
public enum DtcStatus : byte
{
    None = 0,
    TestFailed = 1 << 0,
    TestFailedThisOperationCycle = 1 << 1,
    PendingDtc = 1 << 2,
    ConfirmedDtc = 1 << 3,
    TestNotCompletedSinceLastClear = 1 << 4,
    TestFailedSinceLastClear = 1 << 5,
    TestNotCompletedThisOperationCycle = 1 << 6,
    WarningIndicatorRequested = 1 << 7,
    /// <summary>
    /// All sets every status bit.
    /// </summary>
    All = 0xFF
}

public sealed record DtcRecord(uint Code, DtcStatus Status)
{
    /// <summary>
    /// Six zero-padded uppercase hex digits, e.g. 0x00ABCD gives "00ABCD".
    /// </summary>
    public string HexCode => $"{Code:X6}";
}

public sealed record DtcReport(DtcStatus StatusAvailabilityMask, IReadOnlyList<DtcRecord> Records, byte[] RawResponse);
public sealed record DtcCount(DtcStatus StatusAvailabilityMask, byte FormatIdentifier, ushort Count);

/// <summary>
/// Derives from IOException, so handlers for I/O failures also catch negative responses.
/// </summary>
public sealed class UdsNegativeResponseException(byte service, byte responseCode)
    : IOException($"UDS negative response to service 0x{service:X2}: NRC 0x{responseCode:X2}.")
{
    public byte Service { get; } = service;
    public byte ResponseCode { get; } = responseCode;
}
