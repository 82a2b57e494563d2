/*
 * Wraps an open device file handle and a WinUSB interface handle, together with the bulk IN and
 * OUT endpoint addresses. It offers vendor control transfers, blocking or overlapped bulk reads,
 * blocking bulk writes and a read abort. The blocking calls throw through
 * CandleLightNative.LastIoException on failure, while the overlapped pair returns the Win32 error
 * code so the caller can tell pending I/O from a real failure. Dispose frees the WinUSB handle
 * before closing the file handle.
 */
using Microsoft.Win32.SafeHandles;

using System.Runtime.InteropServices;

namespace Cytetec.Hardware.CandleLight;

internal sealed class CandleLightUsbDevice : IDisposable
{
    private readonly SafeFileHandle _file;
    private readonly nint _winUsb;
    private readonly byte _bulkIn;
    private readonly byte _bulkOut;

    internal CandleLightUsbDevice(SafeFileHandle file, nint winUsb, byte bulkIn, byte bulkOut, ushort bulkInMaxPacketSize)
    {
        _file = file;
        _winUsb = winUsb;
        _bulkIn = bulkIn;
        _bulkOut = bulkOut;
        BulkInMaxPacketSize = bulkInMaxPacketSize;
    }

    internal ushort BulkInMaxPacketSize { get; }

    /// <summary>
    /// The setup packet's value is always 0. The checked cast throws OverflowException for data
    /// longer than 65535 bytes, and a short transfer is treated as a failure.
    /// </summary>
    internal void ControlOut(byte request, ushort index, byte[] data)
    {
        var setupPacket = new CandleLightNative.WinUsbSetupPacket(
            requestType: CandleLightProtocol.BmRequestOutVendorInterface,
            request: request,
            value: 0,
            index: index,
            length: checked((ushort)data.Length));

        if (!CandleLightNative.WinUsb_ControlTransfer(_winUsb, setupPacket, data, data.Length, out int transferred, 0) ||
            transferred != data.Length)
        {
            throw CandleLightNative.LastIoException($"CandleLight control request {request} failed");
        }
    }

    /// <summary>
    /// The device may return fewer bytes than requested, so the result is trimmed; for example,
    /// asking for 12 bytes and receiving 8 returns an 8-byte array.
    /// </summary>
    internal byte[] ControlIn(byte request, ushort index, int length)
    {
        byte[] buffer = new byte[length];
        var setupPacket = new CandleLightNative.WinUsbSetupPacket(
            requestType: CandleLightProtocol.BmRequestInVendorInterface,
            request: request,
            value: 0,
            index: index,
            length: checked((ushort)length));

        if (!CandleLightNative.WinUsb_ControlTransfer(_winUsb, setupPacket, buffer, buffer.Length, out int transferred, 0))
        {
            throw CandleLightNative.LastIoException($"CandleLight control request {request} failed");
        }

        return transferred == buffer.Length ? buffer : buffer[..transferred];
    }

    /// <summary>
    /// Blocking read with no OVERLAPPED structure. It returns the number of bytes transferred,
    /// which the caller must use instead of buffer.Length.
    /// </summary>
    internal int Read(byte[] buffer)
    {
        if (!CandleLightNative.WinUsb_ReadPipe(_winUsb, _bulkIn, buffer, buffer.Length, out int transferred, nint.Zero))
        {
            throw CandleLightNative.LastIoException("CandleLight USB read failed");
        }

        return transferred;
    }

    /// <summary>Issue an overlapped (asynchronous) bulk read; returns true if completed without pending I/O (then use the synchronous result).</summary>
    internal bool StartReadPipe(nint bufferPtr, int bufferLength, nint overlappedPtr, out int transferred, out int errorCode)
    {
        // The error code is captured straight after the failed call, before any other interop can
        // overwrite the thread's last-error value.
        if (!CandleLightNative.WinUsb_ReadPipe(_winUsb, _bulkIn, bufferPtr, bufferLength, out transferred, overlappedPtr))
        {
            errorCode = Marshal.GetLastWin32Error();
            return false;
        }

        errorCode = 0;
        return true;
    }

    /// <summary>Retrieve the result of an overlapped read. Returns false if the read has not completed yet (still pending).</summary>
    internal bool GetOverlappedResult(nint overlappedPtr, out int transferred, bool wait, out int errorCode)
    {
        // With wait set to false this returns immediately, giving false plus an error code while
        // the read is still in flight; with wait set to true it blocks until the read finishes.
        if (!CandleLightNative.WinUsb_GetOverlappedResult(_winUsb, overlappedPtr, out transferred, wait))
        {
            errorCode = Marshal.GetLastWin32Error();
            return false;
        }

        errorCode = 0;
        return true;
    }

    internal void Write(byte[] buffer)
    {
        if (!CandleLightNative.WinUsb_WritePipe(_winUsb, _bulkOut, buffer, buffer.Length, out int transferred, 0) ||
            transferred != buffer.Length)
        {
            throw CandleLightNative.LastIoException("CandleLight USB write failed");
        }
    }

    /// <summary>
    /// Cancels outstanding transfers on the bulk IN pipe, which releases a blocked Read or a
    /// pending overlapped read; the result of the native call is ignored.
    /// </summary>
    internal void AbortRead()
    {
        CandleLightNative.WinUsb_AbortPipe(_winUsb, _bulkIn);
    }

    public void Dispose()
    {
        // The WinUSB handle is freed before its underlying device file handle is closed.
        CandleLightNative.WinUsb_Free(_winUsb);
        _file.Dispose();
    }
}
