/*
 * Checks the demo data in both directions. For each demo message, GeneratePayload builds the
 * payload at a fixed time, and the payloads are decoded with the database built by DemoVehicleDbc.
 * Every decoded signal must be Good and lie near the value expected from the same sine wave.
 */
using Cytetec.Can;
using Cytetec.Monitor.Services;
using Cytetec.Signals;
using Cytetec.Signals.Models;

namespace Cytetec.Tests.Signals;

public class DemoRoundTripTests
{
    [Fact]
    public async Task GeneratePayload_DecodesBackToTheGeneratedPhysicalValues()
    {
        // At 21 s the wave is negative (signed torque and current) and the gear step is 21 / 3 % 4 = 3.
        const double seconds = 21;
        // All expected values are derived from this one wave value, which lies in [-1, 1].
        var w = Math.Sin(seconds / 4.0);
        var expected = new Dictionary<string, double>
        {
            ["MotorSpeed"] = 2400 + 1600 * w, ["MotorTorque"] = 150 * w, ["MotorTemp"] = 55 + 10 * w,
            ["VehicleSpeed"] = 60 + 40 * w, ["WheelBasedVehicleSpeed"] = 60 + 40 * w, ["EngineSpeed"] = 2000 + 1000 * w,
            ["GearState"] = 3, ["AmbientTemp"] = 25 + 5 * w, ["BatteryVoltage"] = 380 + 15 * w, ["BatteryCurrent"] = 100 * w,
            ["BatterySoc"] = 70 + 15 * w, ["BatteryTemp"] = 30 + 5 * w, ["CoolantTemperature"] = 70 + 10 * w,
        };
        var db = DemoVehicleDbc.CreateDatabase();
        await using var decoder = new DbcSignalDecoder(db);
        foreach (var message in db.Messages)
            decoder.DecodeFrame(CanFrame.Create(message.Id, DemoVehicleDbc.GeneratePayload(message.Id, seconds), message.IsExtended));

        var snapshot = decoder.GetSnapshot();
        foreach (var signal in db.Messages.SelectMany(m => m.Signals))
        {
            Assert.True(snapshot.TryGetSignal(signal.Name, out var value));
            Assert.Equal(SignalQuality.Good, value!.Quality);
            // Allows half of one raw step (the signal's Factor) plus 1e-9 between the decoded and
            // the expected value.
            Assert.InRange(Math.Abs(value.PhysicalValue - expected[signal.Name]), 0, signal.Factor / 2 + 1e-9);
        }
        // Gear step 3 maps to "Park" in the demo value table.
        Assert.Equal("Park", snapshot.GetDescription("GearState"));
    }
}
