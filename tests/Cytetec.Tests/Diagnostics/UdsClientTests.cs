/*
 * Runs UdsClient and IsoTpTransport against a scripted Ecu on a loopback session. The Ecu
 * reassembles each request from single or segmented ISO-TP frames, granting flow control as it
 * goes, and sends each reply the handler returns. The tests cover single-frame and multi-frame
 * exchanges, block size and separation time, a pending reply before the real one, negative
 * replies, timeouts and malformed DTC reports.
 */
using System.Diagnostics;
using Cytetec.Can;
using Cytetec.Diagnostics;

namespace Cytetec.Tests.Diagnostics;

public class UdsClientTests
{
    static readonly DiagnosticAddress Address = new(0x7E0, 0x7E8);

    /// <summary>
    /// An ECU played on the session's loopback: it reads ISO-TP requests looped back on the request
    /// id (granting flow control with the given block size and STmin) and answers each with the
    /// replies the handler gives, on the response id.
    /// </summary>
    sealed class Ecu
    {
        readonly CanSession _session;
        readonly FrameSubscription _requests;
        readonly byte _blockSize, _stMin;
        public readonly List<long> ConsecutiveFrameTicks = new();
        public readonly List<long> FlowControlTicks = new();

        public Ecu(CanSession session, Func<byte[], IEnumerable<byte[]>> handler, byte blockSize = 0, byte stMin = 0)
        {
            _session = session;
            _blockSize = blockSize;
            _stMin = stMin;
            // The client's requests come back through the loopback as Rx frames on the request id.
            // The Ecu's own replies and the Tx copies therefore never reach this reader.
            _requests = session.Subscribe(filter: f => f.Direction == CanDirection.Rx && f.Id == Address.RequestId);
            // Runs for the life of the session, handling one request after another. A handler that
            // returns no replies leaves the request unanswered.
            _ = Task.Run(async () =>
            {
                while (true)
                    foreach (var reply in handler(await ReceiveRequestAsync()))
                        await SendReplyAsync(reply);
            });
        }

        async Task<byte[]> Read() => (await _requests.Reader.ReadAsync()).Data.ToArray();
        Task Send(params byte[] data) => _session.SendAsync(CanFrame.Create(Address.ResponseId, data)).AsTask();

        async Task<byte[]> ReceiveRequestAsync()
        {
            var first = await Read();
            // A high nibble of 0 marks a single frame, and its low nibble is the payload length.
            // For example, first byte 0x03 means the next three bytes are the request.
            if (first[0] >> 4 == 0) return first[1..(1 + (first[0] & 0x0F))];
            // The first frame's length uses 12 bits, the low nibble of byte 0 and all of byte 1.
            // For example, 0x10 0x28 gives 40, and the first six of those bytes travel in this
            // frame.
            var request = new byte[((first[0] & 0x0F) << 8) | first[1]];
            Array.Copy(first, 2, request, 0, 6);
            for (int offset = 6, inBlock = 0; offset < request.Length; inBlock++)
            {
                // The first grant comes before any consecutive frame. Later grants come after
                // every blockSize frames, and a block size of 0 means one grant covers the whole
                // message. With block size 2, inBlock values 0, 2 and 4 each send a grant.
                if (inBlock == 0 || (_blockSize > 0 && inBlock % _blockSize == 0))
                {
                    // A later block is granted late, so a sender that did not wait would show.
                    if (inBlock > 0) await Task.Delay(50);
                    FlowControlTicks.Add(Stopwatch.GetTimestamp());
                    await Send(0x30, _blockSize, _stMin, 0, 0, 0, 0, 0);
                }
                var received = await _requests.Reader.ReadAsync();
                var frame = received.Data.ToArray();
                ConsecutiveFrameTicks.Add(received.TimestampTicks);
                // Each consecutive frame carries up to seven bytes after its sequence byte, and
                // the last one may carry fewer.
                var length = Math.Min(7, request.Length - offset);
                Array.Copy(frame, 1, request, offset, length);
                offset += length;
            }
            return request;
        }

        /// <summary>
        /// Replies of up to seven bytes go out as a single frame. Longer ones send a first frame,
        /// wait for one flow control from the client on the request id, then send every consecutive
        /// frame, with a sequence nibble that wraps after 15. For example, an 11-byte reply goes
        /// out as a first frame with six bytes and one consecutive frame with five.
        /// </summary>
        async Task SendReplyAsync(byte[] reply)
        {
            if (reply.Length <= 7)
            {
                await Send([(byte)reply.Length, .. reply]);
                return;
            }
            await Send([(byte)(0x10 | (reply.Length >> 8)), (byte)reply.Length, .. reply[..6]]);
            var flowControl = await Read();
            Assert.Equal(0x30, flowControl[0]);
            for (int offset = 6, sequence = 1; offset < reply.Length; offset += 7, sequence++)
                await Send([(byte)(0x20 | (sequence & 0x0F)), .. reply[offset..Math.Min(offset + 7, reply.Length)]]);
        }
    }

    static async Task<CanSession> Connect() =>
        await CanSession.ConnectAsync(new VirtualCanChannel(), new CanChannelConfiguration(500_000, ListenOnly: false));

    [Fact]
    public async Task ReadDid_SingleFrameExchange()
    {
        await using var session = await Connect();
        // The reply starts with 0x62 and echoes the two identifier bytes from the request.
        // ReadDidAsync returns only the data that follows them.
        _ = new Ecu(session, request => [[0x62, request[1], request[2], 0x12, 0x34]]);

        Assert.Equal(new byte[] { 0x12, 0x34 }, await new UdsClient(session, Address).ReadDidAsync(0xF190));
    }

    [Fact]
    public async Task MultiFrameRequestAndReply_HonourBlockSizeAndSeparationTime()
    {
        await using var session = await Connect();
        // The handler adds 0x40 to the first byte and echoes the rest, so the 40-byte reply is
        // segmented too.
        var ecu = new Ecu(session, request => [[(byte)(request[0] + 0x40), .. request[1..]]], blockSize: 2, stMin: 10);
        var request = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();
        request[0] = 0x2E;

        var response = await new IsoTpTransport(session).ExchangeAsync(Address, request);

        Assert.Equal([0x6E, .. request[1..]], response);
        // 34 bytes after the first frame: 5 consecutive frames in blocks of 2, each block granted.
        Assert.Equal(5, ecu.ConsecutiveFrameTicks.Count);
        Assert.Equal(3, ecu.FlowControlTicks.Count);
        // The third consecutive frame follows the delayed second grant, so the sender waited for
        // it.
        Assert.True(ecu.ConsecutiveFrameTicks[2] > ecu.FlowControlTicks[1]);
        // With a separation time of 10 ms, the gap must be at least 8 ms, which leaves room for
        // timer jitter.
        Assert.True(Stopwatch.GetElapsedTime(ecu.ConsecutiveFrameTicks[0], ecu.ConsecutiveFrameTicks[1]) >= TimeSpan.FromMilliseconds(8));
    }

    [Fact]
    public async Task ReadDtcs_MultiFrameReplyAfterResponsePending()
    {
        await using var session = await Connect();
        // The first reply is a negative reply with code 0x78, and the client keeps waiting through
        // it. The real reply follows as 11 bytes: 0x59 0x02, a mask byte, then two records of
        // three DTC bytes and one status byte each.
        _ = new Ecu(session, request => [[0x7F, 0x19, 0x78], [0x59, 0x02, 0xFF, 0x01, 0x23, 0x45, 0x09, 0xC0, 0x01, 0x00, 0x08]]);

        var report = await new UdsClient(session, Address).ReadDtcsAsync();

        Assert.Equal(["012345", "C00100"], report.Records.Select(r => r.HexCode));
        // Status 0x09 reads as TestFailed with ConfirmedDtc, and 0x08 as ConfirmedDtc alone.
        Assert.Equal([DtcStatus.TestFailed | DtcStatus.ConfirmedDtc, DtcStatus.ConfirmedDtc], report.Records.Select(r => r.Status));
    }

    [Fact]
    public async Task NegativeReplyRaisesItsCodes_AndSilenceTimesOut()
    {
        await using var session = await Connect();
        // Only the service 0x19 request gets an answer, the negative code 0x31. Any other request
        // gets no reply, which drives the 200 ms timeout.
        _ = new Ecu(session, request => request[0] == 0x19 ? [[0x7F, 0x19, 0x31]] : []);
        var client = new UdsClient(session, Address, new DiagnosticTiming { ResponseTimeout = TimeSpan.FromMilliseconds(200) });

        var error = await Assert.ThrowsAsync<UdsNegativeResponseException>(() => client.ReadDtcCountAsync());
        Assert.Equal((0x19, 0x31), (error.Service, error.ResponseCode));
        await Assert.ThrowsAsync<TimeoutException>(() => client.ReadDidAsync(0xF190));
    }

    [Fact]
    public void ParseDtcReport_RejectsMalformedResponses()
    {
        // These are refused in turn: a report with no mask byte, a sub-function other than 0x02,
        // and a record cut short after two bytes.
        Assert.Throws<InvalidDataException>(() => UdsClient.ParseDtcReport([0x59, 0x02]));
        Assert.Throws<InvalidDataException>(() => UdsClient.ParseDtcReport([0x59, 0x01, 0xFF]));
        Assert.Throws<InvalidDataException>(() => UdsClient.ParseDtcReport([0x59, 0x02, 0xFF, 0x01, 0x23]));
        // A valid header followed by no records gives an empty report rather than an error.
        Assert.Empty(UdsClient.ParseDtcReport([0x59, 0x02, 0xFF]).Records);
    }
}
