/*
 * Holds a bundled DBC text, parses it once, and synthesizes payloads from it. GeneratePayload
 * looks up the message for an id, computes a sine-driven physical value for each signal by name,
 * and packs the raw value into 8 bytes; ids without a message get a counter byte instead.
 * GenerateDemoAscContent calls GeneratePayload for every parsed message at each step to build an
 * ASC-style text log.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Cytetec.Dbc.Parsers;
using Cytetec.Dbc.Models;

namespace Cytetec.Monitor.Services;

/// <summary>Bundled demo traffic definition; decoding remains generic and descriptor-driven.</summary>
public static class DemoVehicleDbc
{
	/// <summary>
	/// Static initialization parses Content once, and the demo channel's producer and
	/// GenerateDemoAscContent share the result.
	/// </summary>
	private static readonly DbcDatabase PayloadDatabase = CreateDatabase();

	public const string Content = """
VERSION "1.0"
NS_ :
BS_:
BU_: VCU BMS MCU CLUSTER

BO_ 384 MotorStatus: 8 MCU
 SG_ MotorSpeed : 0|16@1+ (0.5,0) [0|10000] "rpm" Vector__XXX
 SG_ MotorTorque : 16|16@1- (0.1,0) [-500|500] "Nm" Vector__XXX
 SG_ MotorTemp : 32|8@1- (1,-40) [-40|150] "degC" Vector__XXX

BO_ 640 DashboardSpeed: 8 VCU
 SG_ VehicleSpeed : 0|16@1+ (0.05625,0) [0|300] "km/h" Vector__XXX
 SG_ EngineSpeed : 16|16@1+ (0.25,0) [0|8000] "rpm" Vector__XXX
 SG_ GearState : 40|4@1+ (1,0) [0|15] "" Vector__XXX
 SG_ AmbientTemp : 48|8@1- (1,-40) [-40|85] "degC" Vector__XXX

BO_ 897 BatteryStatus: 8 BMS
 SG_ BatteryVoltage : 0|16@1+ (0.1,0) [0|1000] "V" Vector__XXX
 SG_ BatteryCurrent : 16|16@1- (0.1,0) [-1000|1000] "A" Vector__XXX
 SG_ BatterySoc : 32|8@1+ (0.5,0) [0|100] "%" Vector__XXX
 SG_ BatteryTemp : 40|8@1- (1,-40) [-40|100] "degC" Vector__XXX

BO_ 2566844672 CCVS_CruiseControl: 8 VCU
 SG_ WheelBasedVehicleSpeed : 8|16@1+ (0.00390625,0) [0|250] "km/h" Vector__XXX

BO_ 2566843904 EngineTemperature: 8 VCU
 SG_ CoolantTemperature : 0|8@1+ (1,-40) [-40|210] "degC" Vector__XXX

VAL_ 640 GearState 0 "Neutral" 1 "Drive" 2 "Reverse" 3 "Park" ;
CM_ SG_ 640 VehicleSpeed "Current vehicle speed displayed on instrument cluster" ;
CM_ SG_ 897 BatterySoc "State of charge percentage of traction battery" ;
""";

	public static DbcDatabase CreateDatabase() => DbcParser.Parse(Content);

	public static byte[] GeneratePayload(uint id, double seconds)
	{
		if (!double.IsFinite(seconds) || seconds < 0) throw new ArgumentOutOfRangeException(nameof(seconds));
		var payload = new byte[8];
		var message = PayloadDatabase.FindMessage(id, id > 0x7FF);
		// Unknown ids carry only a counter in byte 0: 3.0 s gives 300 % 256 = 44, and the other
		// bytes stay zero.
		if (message is null) { payload[0] = (byte)((long)(seconds * 100) % 256); return payload; }
		// Physical signal synthesis intentionally stays demo-specific.
		var wave = Math.Sin(seconds / 4.0);
		foreach (var signal in message.Signals)
		{
			// Every signal needs a named case, so adding a signal to Content without one makes
			// this throw for that message. GearState steps through 0–3 every 3 s.
			var physical = signal.Name switch
			{
				"MotorSpeed" => 2400 + 1600 * wave,
				"MotorTorque" => 150 * wave,
				"MotorTemp" => 55 + 10 * wave,
				"VehicleSpeed" or "WheelBasedVehicleSpeed" => 60 + 40 * wave,
				"EngineSpeed" => 2000 + 1000 * wave,
				"GearState" => (int)(seconds / 3) % 4,
				"AmbientTemp" => 25 + 5 * wave,
				"BatteryVoltage" => 380 + 15 * wave,
				"BatteryCurrent" => 100 * wave,
				"BatterySoc" => 70 + 15 * wave,
				"BatteryTemp" => 30 + 5 * wave,
				"CoolantTemperature" => 70 + 10 * wave,
				_ => throw new InvalidOperationException("No demo generator for signal " + signal.Name + ".")
			};
			// The raw value goes through long so that negatives become two's complement:
			// MotorTorque −150 Nm gives −1500, whose low 16 bits are 0xFA24.
			var raw = (ulong)(long)Math.Round((physical - signal.Offset) / signal.Factor);
			// Bit k of raw goes to payload bit StartBit + k, little-endian within each byte, and
			// only Length bits are copied. MotorTemp 55 °C gives raw 95 at StartBit 32, so
			// payload[4] = 0x5F.
			for (var bit = 0; bit < signal.Length; bit++)
			{
				var position = signal.StartBit + bit;
				if ((raw & ((ulong)1 << bit)) != 0) payload[position / 8] |= (byte)(1 << (position % 8));
			}
		}
		return payload;
	}

	public static string GenerateDemoAscContent(int steps = 120)
	{
		var builder = new StringBuilder();
		builder.AppendLine("date Wed Sep 9 12:00:00 PM 2026");
		builder.AppendLine("base hex  timestamps absolute");
		builder.AppendLine("no internal events logged");
		// Each step is 50 ms, so the default 120 steps cover 6 s; a step count of 0 or less yields
		// only the header.
		for (var step = 0; step < steps; step++)
		{
			var time = step * 0.05;
			var offset = 0;
			foreach (var message in PayloadDatabase.Messages)
			{
				var payload = GeneratePayload(message.Id, time);
				var id = message.Id.ToString("X", CultureInfo.InvariantCulture) + (message.IsExtended ? "x" : "");
				// Each message within a step is shifted another 5 ms, so the third message at step
				// 2 is stamped 0.110000; extended ids get an x suffix.
				builder.AppendLine(string.Format(CultureInfo.InvariantCulture,
					"{0:F6} 1 {1} Rx d 8 {2}", time + (offset++ * 0.005), id,
					string.Join(" ", payload.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)))));
			}
		}
		return builder.ToString();
	}
}
