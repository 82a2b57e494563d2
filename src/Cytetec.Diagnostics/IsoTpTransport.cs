/*
 * Carries one UDS request and its reply over ISO-TP on a shared CAN session, splitting long
 * requests into a first frame plus consecutive frames and reassembling long replies the same way.
 * ExchangeAsync takes the session's diagnostic gate, subscribes to frames on the response id,
 * sends through SendAsync and then loops on ReceiveAsync while the ECU answers "response pending"
 * (0x78). SendAsync obeys the ECU's flow control read by ReadFlowControlAsync. All reads go
 * through ReadAsync, which applies a per-read timeout under the transaction's total deadline.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cytetec.Can;

namespace Cytetec.Diagnostics;

public sealed class IsoTpTransport
{
    private readonly CanSession session;

    public IsoTpTransport(CanSession session) => this.session = session;

    public async Task<byte[]> ExchangeAsync(
        DiagnosticAddress address,
        byte[] request,
        DiagnosticTiming? timing = null,
        CancellationToken cancellationToken = default)
    {
        address.Validate();
        ArgumentNullException.ThrowIfNull(request);
        // 4095 is the largest length the 12-bit first-frame length field can carry.
        if (request.Length < 1 || request.Length > 4095) throw new ArgumentOutOfRangeException(nameof(request));
        if (session.Configuration.ListenOnly) throw new InvalidOperationException("UDS requires an active CAN connection (ListenOnly=false).");
        timing ??= new(); timing.Validate();
        // Linking to session.Lifetime makes a session shutdown abort the exchange as well as the
        // caller's token.
        using var life = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, session.Lifetime);
        // One transaction per session at a time. The wait is outside the try, so a cancelled wait
        // never releases a slot it did not take.
        await session.DiagnosticGate.WaitAsync(life.Token).ConfigureAwait(false);
        try {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(life.Token);
            // The total deadline covers sending, every pending-response round and reassembly
            // together.
            deadline.CancelAfter(timing.TotalTimeout);
            // The subscription is made before anything is sent so an early reply cannot be missed.
            // It passes only received classical data frames with the expected id and id format.
            using var sub = session.Subscribe(1024, frame => frame.Direction == CanDirection.Rx && frame.Id == address.ResponseId && frame.IsExtendedId == address.ExtendedCanId && !frame.IsRemoteFrame && frame.Protocol == CanProtocol.ClassicalCan);
            try {
                await SendAsync(sub, address, request, timing, deadline.Token).ConfigureAwait(false);
                // The first reply gets ResponseTimeout. Each 0x78 reply switches the next wait to
                // PendingResponseTimeout.
                var wait = timing.ResponseTimeout;
                while (true) {
                    var response = await ReceiveAsync(sub, address, wait, timing.FrameTimeout, deadline.Token).ConfigureAwait(false);
                    if (response[0] != 0x7F) return response;
                    // A negative response must be exactly 0x7F, the echoed request service and a
                    // code. Anything else is rejected rather than returned.
                    if (response.Length != 3 || response[1] != request[0]) throw new InvalidDataException("Malformed or mismatched UDS negative response.");
                    const byte responsePending = 0x78;
                    // Negative codes other than 0x78 are returned as-is for the caller to
                    // interpret.
                    if (response[2] != responsePending) return response;
                    wait = timing.PendingResponseTimeout;
                }
            } catch (OperationCanceledException) when (!life.IsCancellationRequested) { throw new TimeoutException("Diagnostic transaction exceeded its total timeout."); }
        } finally { session.DiagnosticGate.Release(); }
    }

    private ValueTask SendFrameAsync(DiagnosticAddress address, byte[] data, CancellationToken token)
        => session.SendAsync(CanFrame.Create(address.RequestId, data, address.ExtendedCanId), token);

    private async Task SendAsync(FrameSubscription sub, DiagnosticAddress address, byte[] request, DiagnosticTiming timing, CancellationToken token)
    {
        // Unused bytes of every frame are filled with the address padding byte. Example: a 3-byte
        // request gives [0x03, r0, r1, r2, pad, pad, pad, pad].
        var frame = Enumerable.Repeat(address.Padding, 8).ToArray();
        if (request.Length <= 7) {
            frame[0] = (byte)request.Length;
            request.CopyTo(frame.AsMemory(1));
            await SendFrameAsync(address, frame, token).ConfigureAwait(false);
            return;
        }
        // The first frame splits the 12-bit length. For 20 bytes (0x014), frame[0] = 0x10 and
        // frame[1] = 0x14. The first 6 payload bytes follow.
        frame[0] = (byte)(0x10 | ((request.Length >> 8) & 0x0F));
        frame[1] = (byte)request.Length;
        Array.Copy(request, 0, frame, 2, 6);
        await SendFrameAsync(address, frame, token).ConfigureAwait(false);

        var offset = 6;
        byte sequence = 1;
        while (offset < request.Length) {
            // A flow control frame is read before each block. A block size of 0 lets the inner
            // loop send everything left without asking again.
            var (blockSize, stMin) = await ReadFlowControlAsync(sub, timing.FrameTimeout, token).ConfigureAwait(false);
            for (var sent = 0; offset < request.Length && (blockSize == 0 || sent < blockSize); sent++) {
                if (stMin > TimeSpan.Zero) await Task.Delay(stMin, token).ConfigureAwait(false);
                // A fresh padded array keeps a short last frame from carrying bytes of the
                // previous frame. For 20 bytes, frames 0x21 and 0x22 each take 7.
                frame = Enumerable.Repeat(address.Padding, 8).ToArray();
                frame[0] = (byte)(0x20 | sequence);
                var length = Math.Min(7, request.Length - offset);
                Array.Copy(request, offset, frame, 1, length);
                await SendFrameAsync(address, frame, token).ConfigureAwait(false);
                // The sequence nibble runs 1…15, then wraps to 0.
                sequence = (byte)((sequence + 1) & 0x0F); offset += length;
            }
        }
    }

    private static async Task<(int BlockSize, TimeSpan StMin)> ReadFlowControlAsync(FrameSubscription sub, TimeSpan timeout, CancellationToken token)
    {
        const byte FlowControl = 0x30, ClearToSend = 0, Wait = 1, Overflow = 2;
        // Four flow control frames are read at most. Three WAITs are tolerated, and a fourth ends
        // the loop with a TimeoutException.
        for (var waits = 0; waits <= 3; waits++) {
            var d = await ReadAsync(sub, timeout, token).ConfigureAwait(false);
            if (d.Length < 3 || (d[0] & 0xF0) != FlowControl) throw new InvalidDataException("Invalid ISO-TP Flow Control.");
            switch (d[0] & 0x0F) {
                // STmin 0x00–0x7F is taken as milliseconds, and 0xF1–0xF9 as 1 ms. Every other
                // value is rejected.
                case ClearToSend: return (d[1], d[2] switch {
                    <= 0x7F => TimeSpan.FromMilliseconds(d[2]),
                    >= 0xF1 and <= 0xF9 => TimeSpan.FromMilliseconds(1),
                    _ => throw new InvalidDataException("Reserved ISO-TP STmin value.")
                });
                case Wait: continue;
                case Overflow: throw new IOException("ECU reported ISO-TP receive overflow.");
                default: throw new InvalidDataException("Invalid ISO-TP Flow Status.");
            }
        }
        throw new TimeoutException("ECU exceeded the ISO-TP WAIT frame limit.");
    }

    private async Task<byte[]> ReceiveAsync(FrameSubscription sub, DiagnosticAddress address, TimeSpan firstTimeout, TimeSpan frameTimeout, CancellationToken token)
    {
        const byte ConsecutiveFrame = 0x20, FlowControl = 0x30;
        // firstTimeout is the response or pending timeout chosen by ExchangeAsync. Later
        // consecutive frames use frameTimeout.
        var first = await ReadAsync(sub, firstTimeout, token).ConfigureAwait(false);
        var type = first[0] >> 4;
        // A single frame's low nibble is its length, 1–7. Only those bytes are returned and
        // trailing padding is dropped.
        if (type == 0) { var length = first[0] & 0x0F; if (length is < 1 or > 7 || first.Length < length + 1) throw new InvalidDataException("Invalid ISO-TP single-frame length."); return first[1..(length + 1)]; }
        if (type != 1 || first.Length != 8) throw new InvalidDataException("Invalid ISO-TP first frame.");
        // A multi-frame length of 7 or less would fit a single frame, so it is treated as
        // malformed.
        var total = ((first[0] & 0x0F) << 8) | first[1]; if (total <= 7) throw new InvalidDataException("Invalid ISO-TP multi-frame length.");
        var result = new byte[total]; Array.Copy(first, 2, result, 0, 6);
        // Clear-to-send with block size 0 and STmin 0 asks the ECU to stream all consecutive
        // frames with no further flow control.
        await SendFrameAsync(address, [FlowControl, 0, 0, address.Padding, address.Padding, address.Padding, address.Padding, address.Padding], token).ConfigureAwait(false);
        var offset = 6; byte sequence = 1;
        while (offset < total) {
            var frame = await ReadAsync(sub, frameTimeout, token).ConfigureAwait(false);
            var n = Math.Min(7, total - offset);
            // Each consecutive frame must carry exactly the expected sequence and at least the
            // bytes still needed. Longer, padded frames are accepted and only n bytes are copied.
            if (frame[0] != (byte)(ConsecutiveFrame | sequence) || frame.Length < n + 1) throw new InvalidDataException("Invalid ISO-TP consecutive-frame sequence/length.");
            Array.Copy(frame, 1, result, offset, n); offset += n; sequence = (byte)((sequence + 1) & 0x0F);
        }
        return result;
    }
    private static async Task<byte[]> ReadAsync(FrameSubscription sub, TimeSpan timeout, CancellationToken token)
    {
        // The per-read timer is linked to the caller's token. A TimeoutException is raised only
        // when this timer fired and the outer token did not; outer cancellation propagates as
        // OperationCanceledException.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token); deadline.CancelAfter(timeout);
        // Empty frames are rejected so every caller can read byte 0 without a length check.
        try { var frame = await sub.Reader.ReadAsync(deadline.Token).ConfigureAwait(false); if (frame.Data.Length == 0) throw new InvalidDataException("Empty ISO-TP frame."); return frame.Data.ToArray(); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new TimeoutException("Timed out waiting for an ECU response/ISO-TP frame."); }
    }
}
