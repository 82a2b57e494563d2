/*
 * Simulates receive-only CAN traffic. OpenAsync starts a background producer that writes a few
 * synthetic frames every 20 ms into a bounded channel, which ReadAllAsync exposes. Closing cancels
 * the producer, whose finally completes the channel writer so that reader enumeration ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Cytetec.Can;

namespace Cytetec.Monitor.Services;

/// <summary>Local read-only CAN source used only by the explicit offline dashboard demonstration.</summary>
public sealed class DemoCanChannel : ICanChannel, IAsyncDisposable
{
	/// <summary>
	/// Bounded at 4096 with the default wait mode, so the producer's WriteAsync pauses when readers
	/// fall behind.
	/// </summary>
	private readonly Channel<CanFrame> _frames = Channel.CreateBounded<CanFrame>(4096);
	private CancellationTokenSource _stop;
	private Task _producer = Task.CompletedTask;

	public CanDeviceDescriptor Device { get; } = new("DEMO", "SAMPLE", "Offline Demo · Simulated CAN Traffic",
		1, true, "No vehicle connection or hardware driver required");
	public CanCapabilities Capabilities { get; } = new(true, false, true, 1);
	public int ChannelIndex => 0;
	public bool IsOpen { get; private set; }

	public Task OpenAsync(CanChannelConfiguration configuration, CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		// After a close, _stop stays set and the writer has been completed, so each instance can
		// be opened only once.
		if (IsOpen || _stop is not null) throw new InvalidOperationException("Create a new demo channel to reconnect.");
		if (configuration.Protocol != CanProtocol.ClassicalCan) throw new NotSupportedException();
		IsOpen = true;
		_stop = new CancellationTokenSource();
		// CancellationToken.None ensures Task.Run always starts the producer; stopping goes
		// through _stop.
		_producer = Task.Run(() => ProduceAsync(_stop.Token), CancellationToken.None);
		return Task.CompletedTask;
	}

	private async Task ProduceAsync(CancellationToken token)
	{
		var ids = new uint[] { 0x180, 0x280, 0x381, 0x482, 0x18F00AA5, 0x18FEF200, 0x18FEEE00, 0x601 };
		long tick = 0;
		try
		{
			using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
			while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
			{
				// A slow sine sets the frame count between 3 and 7 per tick; at tick 0, sin is 0,
				// giving 3 + 2 = 5.
				var count = 3 + (int)((1 + Math.Sin(tick / 130.0)) * 2);
				for (var i = 0; i < count; i++)
				{
					// tick advances once per frame, not once per timer tick, so ids rotate
					// round-robin and payload time is tick × 0.005 s.
					var id = ids[(int)(tick % ids.Length)];
					await _frames.Writer.WriteAsync(CanFrame.Create(id,
						DemoVehicleDbc.GeneratePayload(id, tick * 0.005), id > 0x7FF, tick++) with
					{ Direction = CanDirection.Rx, TimestampTicks = Stopwatch.GetTimestamp() }, token).ConfigureAwait(false);
				}
			}
		}
		catch (OperationCanceledException) when (token.IsCancellationRequested) { }
		finally { _frames.Writer.TryComplete(); }
	}

	/// <summary>
	/// These return faulted tasks instead of throwing, so the error appears when the task is
	/// awaited.
	/// </summary>
	public ValueTask SendAsync(CanFrame frame, CancellationToken cancellationToken) =>
	ValueTask.FromException(new NotSupportedException("The dashboard demo is receive-only."));

	public IAsyncEnumerable<CanFrame> ReadAllAsync(CancellationToken cancellationToken) =>
	_frames.Reader.ReadAllAsync(cancellationToken);

	public Task ResetAsync(CancellationToken cancellationToken) => Task.FromException(new NotSupportedException("Reconnect to reset."));

	public async Task CloseAsync(CancellationToken cancellationToken)
	{
		IsOpen = false;
		_stop?.Cancel();
		// Rethrows any non-cancellation fault from the producer; before OpenAsync, _producer is
		// already complete.
		await _producer.ConfigureAwait(false);
	}

	public async ValueTask DisposeAsync()
	{
		await CloseAsync(CancellationToken.None);
		_stop?.Dispose();
	}
}
