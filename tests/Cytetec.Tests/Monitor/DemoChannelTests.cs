/*
 * Runs DemoCanChannel through a CanSession into a MonitorBuffer. The demo emits eight fixed IDs,
 * five 11-bit and three 29-bit, all received with DLC 8. A demo channel instance refuses a second
 * OpenAsync both while its session is open and after the session is disposed. The buffer's
 * snapshots are then checked in the default aggregate mode, in ChronoTrace mode, with an
 * identifier text filter and with extendedOnly.
 */
using Cytetec.Can;
using Cytetec.Diagnostics;
using Cytetec.Monitor.Models;
using Cytetec.Monitor.Services;

namespace Cytetec.Tests.Monitor;

public class DemoChannelTests
{
    [Fact]
    public async Task DemoTraffic_FillsMonitorBuffer_AndTheChannelOpensOnlyOnce()
    {
        var demo = new DemoCanChannel();
        var configuration = new CanChannelConfiguration(500_000);
        var buffer = new MonitorBuffer();
        await using (var session = await CanSession.ConnectAsync(demo, configuration))
        {
            var subscription = session.Subscribe();
            var ids = new HashSet<uint>();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // Reading stops once all eight IDs have been seen; the ten-second token fails the test
            // if one never arrives.
            while (ids.Count < 8)
            {
                var frame = await subscription.Reader.ReadAsync(timeout.Token);
                buffer.Add(frame);
                ids.Add(frame.Id);
            }
            Assert.Equal(new uint[] { 0x180, 0x280, 0x381, 0x482, 0x601, 0x18F00AA5, 0x18FEEE00, 0x18FEF200 }, ids.Order());
            await Assert.ThrowsAsync<InvalidOperationException>(() => demo.OpenAsync(configuration, CancellationToken.None));
        }

        var aggregate = buffer.Snapshot();
        Assert.Equal(8, aggregate.UniqueIds);
        // Aggregate rows start with the lowest ID, formatted as 0x followed by upper-case hex.
        Assert.Equal("0x180", aggregate.Rows[0].Identifier);
        Assert.All(aggregate.Rows, row => Assert.Equal(("RX", 8), (row.Direction, (int)row.Dlc)));
        var trace = buffer.Snapshot(mode: MonitorDisplayMode.ChronoTrace);
        Assert.True(trace.Rows.Count >= 8);
        Assert.True(trace.Rows[0].Count > trace.Rows[^1].Count);
        // The filter 0x18F0 matches only 0x18F00AA5; 0x18FEEE00 and 0x18FEF200 differ from it at
        // the sixth character.
        Assert.Equal(["0x18F00AA5"], buffer.Snapshot("0x18F0").Rows.Select(r => r.Identifier));
        // Three rows, one for each 29-bit ID.
        Assert.Equal(3, buffer.Snapshot(extendedOnly: true).Rows.Count);
        await Assert.ThrowsAsync<InvalidOperationException>(() => demo.OpenAsync(configuration, CancellationToken.None));
    }
}
