/*
 * Checks how decoded SignalValue updates show on a SignalRowViewModel and on a KeySignalCard bound
 * to it. Row fields change after card.Update, so the card passes updates on to the bound row, and
 * values for another signal name are ignored. Each SignalQuality maps to a status text and a
 * display value, and some also to a colour.
 */
using System.Globalization;
using Cytetec.Monitor.Models;
using Cytetec.Signals.Models;

namespace Cytetec.Tests.Monitor;

public class SignalDisplayTests
{
    /// <summary>
    /// The raw value is physical times 10, truncated to long, so 42.5 gives 425, shown as 0x1A9.
    /// </summary>
    static SignalValue Value(double physical, SignalQuality quality, string? description = null) =>
        new("VehicleSpeed", 0x280, "DashboardSpeed", physical, (long)(physical * 10), "km/h", description, DateTime.UtcNow, quality);

    [Fact]
    public void SignalRowAndKeyCard_ShowDecodedValuesAndQualities()
    {
        var row = new SignalRowViewModel("VehicleSpeed", 0x280, "DashboardSpeed", "km/h");
        var card = new KeySignalCard(0);
        var changed = new List<string?>();
        card.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        card.Bind(row, hasDbc: true);
        // Before any update the card shows WAITING, and Source joins the bracketed ID with the
        // message name.
        Assert.Equal(("VehicleSpeed", "[STD:0x280] DashboardSpeed", "WAITING"), (card.Title, card.Source, card.Status));

        card.Update(Value(42.5, SignalQuality.Good));
        Assert.Equal(("42.5", "ONLINE", "#34D399"), (card.Value, card.Status, card.Tone));
        // The row formats the physical value with two decimals in the current culture and appends
        // the unit, while the card shows 42.5 as it is.
        Assert.Equal((42.5.ToString("F2", CultureInfo.CurrentCulture) + " km/h", "0x1A9", "< 1s", false), (row.PhysicalDisplay, row.RawDisplay, row.LastUpdatedText, row.IsTimeout));
        Assert.Contains("Value", changed);
        changed.Clear();
        // An identical second update raises no Value change notification.
        card.Update(Value(42.5, SignalQuality.Good));
        Assert.DoesNotContain("Value", changed);

        card.Update(Value(42.5, SignalQuality.Timeout));
        Assert.Equal(("TIMEOUT", true), (card.Status, row.IsTimeout));
        card.Update(Value(0, SignalQuality.InvalidLength));
        // After InvalidLength the row still reports Timeout, because this quality arriving through
        // the card does not overwrite the row's quality.
        Assert.Equal(("—", "INVALID DATA", SignalQuality.Timeout), (card.Value, card.Status, row.Quality));
        card.Update(Value(400, SignalQuality.OutOfRange));
        Assert.Equal(("OUT OF RANGE", "#F87171"), (card.Status, card.Tone));
        // Updates for another signal name are ignored, so the card keeps 400 and OUT OF RANGE.
        card.Update(Value(1, SignalQuality.Good) with { SignalName = "EngineSpeed" });
        card.Update(Value(0, SignalQuality.Initial) with { SignalName = "EngineSpeed" });
        Assert.Equal(("400", "OUT OF RANGE"), (card.Value, card.Status));
        card.Update(Value(0, SignalQuality.Initial));
        Assert.Equal(("—", "WAITING"), (card.Value, card.Status));

        // Updating the row directly maps InvalidLength to ERR_LEN and Short DLC; Initial maps back
        // to Waiting with IsTimeout set.
        row.Update(Value(0, SignalQuality.InvalidLength), DateTime.UtcNow);
        Assert.Equal(("ERR_LEN", "Short DLC"), (row.PhysicalDisplay, row.LastUpdatedText));
        row.Update(Value(0, SignalQuality.Initial), DateTime.UtcNow);
        Assert.Equal(("—", "Waiting", true), (row.PhysicalDisplay, row.LastUpdatedText, row.IsTimeout));
    }
}
