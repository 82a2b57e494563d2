namespace Cytetec.Hardware.CandleLight;

/// <summary>
/// The Win32 OVERLAPPED structure. Layout:
///   0x00 Internal     (IO_STATUS_BLOCK.Status)
///   0x08 InternalHigh (IO_STATUS_BLOCK.Information / bytes transferred)
///   0x10 Offset       (LARGE_INTEGER; unused for pipes)
///   0x14 OffsetHigh
///   0x18 hEvent       (IRP.UserEvent)
/// </summary>
internal struct NativeOverlappedWin32
{
    /// <summary>
    /// Field order and pointer-sized widths must match the Win32 OVERLAPPED exactly, so hEvent
    /// lands at 0x18 on 64-bit; reordering fields breaks native I/O.
    /// </summary>
    public nint InternalLow;
    public nint InternalHigh;
    /// <summary>
    /// Two 32-bit halves so the struct stays binary-compatible with the native offset union.
    /// </summary>
    public int OffsetLow;
    public int OffsetHigh;
    public nint EventHandle;
}

/// <summary>State of one overlapped slot; drives the wait/reap state machine.</summary>
internal enum OverlappedSlotState
{
    Free,      // available; no IRP outstanding
    Pending,   // IRP submitted, may not have completed yet
    Completed, // IRP completed successfully; result recorded
    Cancelled, // CancelIoEx called; waiting for the cancellation to complete
    Failed,    // submission returned a failure (broken pipe, etc.)
}
