using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Cytetec.Hardware.CandleLight;

/// <summary>
/// One outstanding overlapped IO request. The pinned buffer and native
/// OVERLAPPED structure stay valid until the slot is disposed.
/// Lifetime rules:
///   - OverlappedPtr and BufferPtr are valid for the lifetime of the slot.
///   - Each Prepare() records a fresh sequence number, resets the wait event
///     and rewrites the OVERLAPPED with the slot's event handle.
/// </summary>
internal sealed class OverlappedIoSlot : IDisposable
{
    /// <summary>
    /// Identifies the slot for its owner. Nothing in this class reads it.
    /// </summary>
    public int SlotId { get; }
    public ManualResetEvent WaitEvent { get; }
    /// <summary>Native OVERLAPPED. Must outlive every IO started against it.</summary>
    public IntPtr OverlappedPtr { get; }
    /// <summary>Caller-owned buffer for this request. Always pinned.</summary>
    public byte[] Buffer { get; }
    /// <summary>Buffer's pinned base pointer (for win32 APIs that take an IntPtr).</summary>
    public IntPtr BufferPtr { get; }
    /// <summary>Sequence number recorded by the last Prepare call.</summary>
    public long SubmissionSequence { get; private set; }
    /// <summary>Tick value recorded by the last Prepare call.</summary>
    public long SubmitTicks { get; private set; }
    /// <summary>
    /// Set to Pending by Prepare. Other transitions are made by the owner.
    /// </summary>
    public OverlappedSlotState State { get; set; }
    /// <summary>Reset on Prepare.</summary>
    public bool IoOutstanding { get; set; }
    /// <summary>
    /// Guards Dispose so the GCHandle and the HGlobal are freed only once.
    /// </summary>
    private bool _disposed;
    private readonly GCHandle _bufferHandle;
    private readonly int _structSize;

    public OverlappedIoSlot(int slotId, int bufferSize)
    {
        if (bufferSize <= 0) throw new ArgumentOutOfRangeException(nameof(bufferSize));
        // Assigned before ResetOverlappedMemory runs, because that method reads WaitEvent's
        // handle.
        SlotId = slotId;
        WaitEvent = new ManualResetEvent(false);
        Buffer = new byte[bufferSize];
        // Pinned for the slot's lifetime, so BufferPtr stays valid while the driver writes into it
        // asynchronously.
        _bufferHandle = GCHandle.Alloc(Buffer, GCHandleType.Pinned);
        BufferPtr = _bufferHandle.AddrOfPinnedObject();
        _structSize = Marshal.SizeOf<NativeOverlappedWin32>();
        OverlappedPtr = Marshal.AllocHGlobal(_structSize);
        ResetOverlappedMemory();
    }

    /// <summary>Prepare the slot for a new submission. Caller must guarantee
    /// no prior IO against this slot is outstanding.</summary>
    public void Prepare(long sequence, long submitTicks)
    {
        // Overwriting these while IO is still running would corrupt the OVERLAPPED that the kernel
        // is using.
        SubmissionSequence = sequence;
        SubmitTicks = submitTicks;
        State = OverlappedSlotState.Pending;
        IoOutstanding = false;
        // Zero the native OVERLAPPED so any leftover Internal/Offset bits from
        // a previous use of this slot don't confuse GetOverlappedResult.
        // Anonymous fields are 0; EventHandle is per-slot ManualResetEvent.
        WaitEvent.Reset();
        // The event must be reset before the OVERLAPPED is rewritten and the IO submitted.
        // Otherwise a signal left from the last use would report completion at once.
        ResetOverlappedMemory();
    }

    private void ResetOverlappedMemory()
    {
        // The event handle is taken without AddRef. It stays valid only while WaitEvent is
        // undisposed.
        var ov = new NativeOverlappedWin32
        {
            InternalLow = IntPtr.Zero,
            InternalHigh = IntPtr.Zero,
            OffsetLow = 0,
            OffsetHigh = 0,
            EventHandle = WaitEvent.SafeWaitHandle.DangerousGetHandle()
        };
        // StructureToPtr writes the marshalled representation in-place at the
        // native memory; no further marshalling needed by API callers.
        Marshal.StructureToPtr(ov, OverlappedPtr, fDeleteOld: false);
    }

    /// <summary>
    /// Frees the native memory and the pin. Callers must first make sure no IO is outstanding, or
    /// the driver could write into freed memory.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_bufferHandle.IsAllocated) _bufferHandle.Free();
        if (OverlappedPtr != IntPtr.Zero) Marshal.FreeHGlobal(OverlappedPtr);
        WaitEvent.Dispose();
    }
}
