/*
 * Builds UDS ReadDataByIdentifier (0x22) and ReadDTCInformation (0x19, subfunctions 0x01 and 0x02)
 * requests and sends each through one IsoTpTransport with the constructor's address and timing.
 * RequestAsync is the shared path: it turns 0x7F replies into UdsNegativeResponseException and
 * requires the reply service to equal the request service plus 0x40. Each public method then
 * checks the echoed bytes and parses what follows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cytetec.Can;

namespace Cytetec.Diagnostics;

/// <summary>
/// Canonical UDS over ISO-TP. All functional methods use one request id,
/// one response id, one padding byte and one timing profile.
/// </summary>
public sealed class UdsClient(
    CanSession session,
    DiagnosticAddress address,
    DiagnosticTiming? timing = null)
{
    private readonly IsoTpTransport _transport = new(session);

    public async Task<byte[]> ReadDidAsync(
        ushort did,
        CancellationToken cancellationToken = default)
    {
        // DID 0xF190 is sent as [0x22, 0xF1, 0x90].
        byte[] response = await RequestAsync(
            [0x22, (byte)(did >> 8), (byte)did],
            cancellationToken).ConfigureAwait(false);
        if (response.Length < 3 ||
            response[1] != (byte)(did >> 8) ||
            response[2] != (byte)did)
            throw new InvalidDataException("UDS DID response does not match the request.");
        // Data after the echoed identifier is returned, which is empty when the reply is only 3
        // bytes.
        return response[3..];
    }

    public async Task<DtcReport> ReadDtcsAsync(
        DtcStatus mask = DtcStatus.All,
        CancellationToken cancellationToken = default)
    {
        if (mask == 0) throw new ArgumentOutOfRangeException(nameof(mask));
        var response = await RequestAsync(
            [0x19, 0x02, (byte)mask],
            cancellationToken).ConfigureAwait(false);
        return ParseDtcReport(response);
    }

    public async Task<DtcCount> ReadDtcCountAsync(
        DtcStatus mask = DtcStatus.All,
        CancellationToken cancellationToken = default)
    {
        if (mask == 0) throw new ArgumentOutOfRangeException(nameof(mask));
        var response = await RequestAsync(
            [0x19, 0x01, (byte)mask],
            cancellationToken).ConfigureAwait(false);
        // The reply must be 0x59, 0x01, availability mask, format identifier and a big-endian
        // count. For example, count bytes 0x00 0x05 give 5.
        if (response.Length != 6 || response[1] != 0x01)
            throw new InvalidDataException("Malformed DTC count response.");
        return new((DtcStatus)response[2], response[3], (ushort)((response[4] << 8) | response[5]));
    }

    public static DtcReport ParseDtcReport(byte[] response)
    {
        ArgumentNullException.ThrowIfNull(response);
        // The reply is a 3-byte header followed by 4-byte records, so a header-only reply yields
        // an empty list.
        if (response.Length < 3 || response[0] != 0x59 ||
            response[1] != 0x02 || ((response.Length - 3) % 4) != 0)
            throw new InvalidDataException("Malformed UDS 0x19/0x02 DTC response.");
        var records = new List<DtcRecord>();
        // Example record 0x12 0x34 0x56 0x09 gives code 0x123456 with TestFailed | ConfirmedDtc.
        for (var offset = 3; offset < response.Length; offset += 4)
            records.Add(new(
                ((uint)response[offset] << 16) |
                ((uint)response[offset + 1] << 8) |
                response[offset + 2],
                (DtcStatus)response[offset + 3]));
        return new((DtcStatus)response[2], records.AsReadOnly(), response.ToArray());
    }

    private async Task<byte[]> RequestAsync(byte[] request, CancellationToken token)
    {
        var response = await _transport.ExchangeAsync(address, request, timing, token)
            .ConfigureAwait(false);
        // The transport has already required negative replies to be exactly 3 bytes, so indexes 1
        // and 2 exist.
        if (response[0] == 0x7F) throw new UdsNegativeResponseException(response[1], response[2]);
        // Example: request 0x22 must be answered by 0x62.
        if (response[0] != request[0] + 0x40)
            throw new InvalidDataException("Unexpected UDS response service.");
        return response;
    }
}
