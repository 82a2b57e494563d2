// Reads DTCs, their count and a DID over UDS/ISO-TP. The ECU is played on the same virtual
// loopback: a request looped back on the request id is answered on the response id.
using Cytetec.Can;
using Cytetec.Diagnostics;

var address = new DiagnosticAddress(0x7E0, 0x7E8);
byte[] dtcs = [0x01, 0x23, 0x45, 0x09, 0xC0, 0x01, 0x00, 0x08, 0x4A, 0x11, 0x22, 0x2F];
byte[] vin = "CYTETEC0000000001"u8.ToArray();

await using var session = await CanSession.ConnectAsync(new VirtualCanChannel(), new CanChannelConfiguration(500_000, ListenOnly: false));
var requests = session.Subscribe(filter: f => f.Direction == CanDirection.Rx && f.Id == address.RequestId);
_ = Task.Run(async () =>
{
    while (true)
    {
        var request = (await requests.Reader.ReadAsync()).Data.ToArray();
        if (request[0] >> 4 != 0) continue; // only single-frame requests; flow control is read below
        byte[] reply = request[1..(1 + request[0])] switch
        {
            [0x19, 0x02, _] => [0x59, 0x02, 0xFF, .. dtcs],
            [0x19, 0x01, _] => [0x59, 0x01, 0xFF, 0x01, 0x00, (byte)(dtcs.Length / 4)],
            [0x22, 0xF1, 0x90] => [0x62, 0xF1, 0x90, .. vin],
            [var service, ..] => [0x7F, service, 0x11],
            _ => [],
        };
        await SendReplyAsync(reply);
    }
});

var client = new UdsClient(session, address);
foreach (var dtc in (await client.ReadDtcsAsync()).Records)
    Console.WriteLine($"DTC {dtc.HexCode} status {dtc.Status}");
Console.WriteLine($"DTC count: {(await client.ReadDtcCountAsync()).Count}");
Console.WriteLine($"VIN (DID 0xF190): {System.Text.Encoding.ASCII.GetString(await client.ReadDidAsync(0xF190))}");

async Task SendReplyAsync(byte[] reply)
{
    Task Send(byte[] data) => session.SendAsync(CanFrame.Create(address.ResponseId, data)).AsTask();
    if (reply.Length <= 7) { await Send([(byte)reply.Length, .. reply]); return; }
    await Send([(byte)(0x10 | (reply.Length >> 8)), (byte)reply.Length, .. reply[..6]]);
    // Wait for the tester's flow control (block size 0: the rest goes in one run).
    while ((await requests.Reader.ReadAsync()).Data.Span[0] >> 4 != 3) { }
    for (int offset = 6, sequence = 1; offset < reply.Length; offset += 7, sequence++)
        await Send([(byte)(0x20 | (sequence & 0x0F)), .. reply[offset..Math.Min(offset + 7, reply.Length)]]);
}
