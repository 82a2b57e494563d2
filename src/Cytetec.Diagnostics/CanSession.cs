/*
 * Wraps an ICanChannel in a session. ConnectAsync opens the channel and starts a background pump
 * that reads frames, stamps them from a shared sequence counter and fans them out to bounded
 * per-subscriber channels. SendAsync transmits one frame at a time through the same channel and
 * publishes each sent frame to subscribers as well. The _sync lock orders receive-side publishing,
 * subscription registration and fault or close state changes. A fault completes every subscription
 * with the error and cancels the lifetime token, and DisposeAsync closes only once, awaiting the
 * pump before it disposes the channel.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using Cytetec.Can;

namespace Cytetec.Diagnostics;
public sealed class CanSession : IAsyncDisposable
{
    /// <summary>
    /// Cancelled by SetFault or by closing; its token is Lifetime, which ends the pump's read loop
    /// and any SendAsync that is waiting or in flight.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Lets only one SendAsync use the channel at a time, and makes CloseCoreAsync wait for an
    /// in-flight send before it disposes the channel.
    /// </summary>
    private readonly SemaphoreSlim _ioGate = new(1, 1);
    private readonly ConcurrentDictionary<Guid, FrameSubscription> _subscriptions = new();
    private readonly ICanChannel _channel;
    private readonly object _sync = new();
    /// <summary>
    /// Holds the single close task, so repeated DisposeAsync calls share it.
    /// </summary>
    private Task _dispose;
    /// <summary>
    /// Starts as a completed task so Completion and CloseCoreAsync can await it even when
    /// ConnectAsync fails before the pump is started.
    /// </summary>
    private Task _pump = Task.CompletedTask;
    /// <summary>
    /// _sequence is shared by received and transmitted frames, which gives both directions one
    /// increasing order; _lastRx holds a Stopwatch timestamp, with 0 meaning nothing received yet.
    /// </summary>
    private long _rx, _tx, _sequence, _overflows, _lastRx;
    private volatile ConnectionState _state;

    internal SemaphoreSlim DiagnosticGate { get; } = new(1, 1);
    internal CancellationToken Lifetime => _stop.Token;

    public CanChannelConfiguration Configuration { get; }
    public CanDeviceDescriptor Device => _channel.Device;
    public ConnectionState State => _state;
    public Exception LastError { get; private set; }
    public Task Completion => _pump;

    public CanStatistics Statistics
    {
        get
        {
            var received = Interlocked.Read(ref _rx);
            var transmitted = Interlocked.Read(ref _tx);
            var overflows = Interlocked.Read(ref _overflows);
            var lastRx = Interlocked.Read(ref _lastRx);
            // A zero _lastRx becomes a null LastReceiveTicks, meaning no frame has arrived yet.
            return new CanStatistics(received, transmitted, overflows, lastRx == 0 ? null : (long?)lastRx);
        }
    }

    private CanSession(ICanChannel channel, CanChannelConfiguration configuration)
    {
        _channel = channel;
        Configuration = configuration;
    }

    public static async Task<CanSession> ConnectAsync(
        ICanChannel channel,
        CanChannelConfiguration configuration,
        CancellationToken cancellationToken = default,
        Action<CanSession> beforeReceive = null)
    {
        ArgumentNullException.ThrowIfNull(channel);
        ArgumentNullException.ThrowIfNull(configuration);
        var session = new CanSession(channel, configuration);
        try
        {
            // These checks run after the session exists, so the catch below disposes it and also
            // closes the channel.
            if (configuration.Bitrate == 0) throw new ArgumentOutOfRangeException(nameof(configuration));
            if (configuration.Protocol != CanProtocol.ClassicalCan) throw new NotSupportedException("CAN FD is not implemented in this release.");
            await channel.OpenAsync(configuration, cancellationToken).ConfigureAwait(false);
            // Runs after the channel is open but before the pump starts, so subscriptions created
            // here also see the first received frame.
            beforeReceive?.Invoke(session);
            // A cancellation that arrives during the callback still aborts the connect, and the
            // opened channel is disposed in the catch.
            cancellationToken.ThrowIfCancellationRequested();
            session._pump = Task.Run(session.PumpAsync);
            return session;
        }
        catch
        {
            await session.DisposeAsync();
            throw;
        }
    }

    public FrameSubscription Subscribe(int capacity = 4096, Func<CanFrame, bool> filter = null)
    {
        // The bounded channel needs a positive size; 0 or a negative value is rejected before the
        // session state is checked.
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        lock (_sync)
        {
            EnsureConnected();
            var subscription = new FrameSubscription(capacity, id =>
            {
                _subscriptions.TryRemove(id, out _);
            }, filter);
            // EnsureConnected and this registration share the _sync lock with SetFault, so no
            // subscription can be added after a fault has already cleared the dictionary.
            _subscriptions[subscription.Id] = subscription;
            return subscription;
        }
    }

    public async ValueTask SendAsync(CanFrame frame, CancellationToken cancellationToken = default)
    {
        // Validation happens before waiting on the gate, so a malformed frame fails immediately.
        frame.ValidateClassical();
        // The send stops on either the caller's cancellation or the session's stop.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, Lifetime);
        await _ioGate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            EnsureConnected();
            if (Configuration.ListenOnly) throw new InvalidOperationException("Listen-only mode cannot transmit or issue UDS requests.");
            // Copying Data keeps later changes to the caller's buffer away from subscribers. The
            // frame also gets the next shared sequence number, the Tx direction and a fresh
            // software timestamp, and its hardware timestamp is cleared.
            var normalized = frame with
            {
                Data = frame.Data.ToArray(),
                Sequence = Interlocked.Increment(ref _sequence),
                Direction = CanDirection.Tx,
                TimestampTicks = Stopwatch.GetTimestamp(),
                HardwareTimestampMicroseconds = null
            };
            await _channel.SendAsync(normalized, linked.Token).ConfigureAwait(false);
            // Counted only after the channel has accepted the frame.
            Interlocked.Increment(ref _tx);
            Publish(normalized);
        }
        catch (IOException error)
        {
            // Only I/O errors fault the session; cancellation and validation errors propagate
            // without changing its state.
            SetFault(error);
            throw;
        }
        finally
        {
            _ioGate.Release();
        }
    }

    private async Task PumpAsync()
    {
        try
        {
            // Binding the enumeration to Lifetime lets a stop or dispose end the loop through the
            // OperationCanceledException handled below.
            await using var enumerator = _channel.ReadAllAsync(Lifetime).ConfigureAwait(false).GetAsyncEnumerator();
            while (await enumerator.MoveNextAsync())
            {
                var frame = enumerator.Current;
                // Hardware-controlled data is untrusted. Normalize it to the core's owned,
                // explicit classical model before any UDS parser or subscriber can see it.
                frame.ValidateClassical();
                lock (_sync)
                {
                    // Stops taking frames once the session is faulted or closed, even if the
                    // channel still yields them.
                    if (_state is ConnectionState.Faulted or ConnectionState.Closed) break;
                    Interlocked.Increment(ref _rx);
                    Interlocked.Exchange(ref _lastRx, Stopwatch.GetTimestamp());
                    _state = ConnectionState.Receiving;
                    Publish(frame with
                    {
                        Data = frame.Data.ToArray(),
                        Direction = CanDirection.Rx,
                        Sequence = Interlocked.Increment(ref _sequence)
                    });
                }
            }
            // A stream that ends without a stop request is treated as a fault.
            if (!_stop.IsCancellationRequested) SetFault(new IOException("CAN receive stream ended unexpectedly."));
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception error)
        {
            // Any other error, including one thrown while validating a received frame, faults the
            // whole session.
            SetFault(error);
        }
    }

    private void Publish(CanFrame frame)
    {
        // Values of a ConcurrentDictionary can be enumerated while entries are removed inside the
        // loop.
        foreach (var subscription in _subscriptions.Values)
        {
            try
            {
                if (subscription.Filter is not null && !subscription.Filter(frame)) continue;
            }
            catch (Exception error)
            {
                // The failing subscription owns the predicate. Isolate it without
                // interrupting the shared receive pump, diagnostics, or peers.
                _subscriptions.TryRemove(subscription.Id, out _);
                subscription.Writer.TryComplete(error);
                continue;
            }

            // In wait mode TryWrite fails when the buffer is full. With capacity 4096, the 4097th
            // unread frame ends that subscription. The TryRemove guard counts and completes each
            // overflowing subscription only once.
            if (!subscription.Writer.TryWrite(frame) && _subscriptions.TryRemove(subscription.Id, out _))
            {
                Interlocked.Increment(ref _overflows);
                subscription.Writer.TryComplete(new CanBufferOverflowException("subscriber"));
            }
        }
    }

    private void SetFault(Exception error)
    {
        lock (_sync)
        {
            // The first fault wins; later errors, and any error after closing, are ignored.
            if (_state is ConnectionState.Faulted or ConnectionState.Closed) return;
            LastError = error;
            _state = ConnectionState.Faulted;
            // Readers see the error as the completion of their channel.
            foreach (var subscription in _subscriptions.Values) subscription.Writer.TryComplete(error);
            _subscriptions.Clear();
            _stop.Cancel();
        }
    }

    private void EnsureConnected()
    {
        // Carries LastError as the inner exception, so callers see what faulted the session.
        if (_state is ConnectionState.Faulted or ConnectionState.Closed)
            throw new InvalidOperationException($"CAN session is {_state}.", LastError);
    }

    public ValueTask DisposeAsync()
    {
        // The lock with ??= starts CloseCoreAsync only once, however many callers dispose the
        // session.
        lock (_sync)
            return new ValueTask(_dispose ??= CloseCoreAsync());
    }

    private async Task CloseCoreAsync()
    {
        // Setting Closed first makes the pump's loop check and SetFault ignore anything that
        // happens later.
        _state = ConnectionState.Closed;
        _stop.Cancel();
        // Returns to DisposeAsync so that its lock on _sync is released before the remaining close
        // steps run.
        await Task.Yield();
        // Waiting for the pump means no received frame is published after the subscriptions are
        // completed below.
        await _pump.ConfigureAwait(false);
        // Completing without an error signals a normal end to readers.
        foreach (var subscription in _subscriptions.Values) subscription.Writer.TryComplete();
        _subscriptions.Clear();
        // Waits for any in-flight send; later sends fail on the cancelled Lifetime token.
        await _ioGate.WaitAsync().ConfigureAwait(false);
        try { await _channel.DisposeAsync().ConfigureAwait(false); }
        finally { _ioGate.Release(); }
    }
}
/// <summary>
/// A snapshot of the counters; LastReceiveTicks is in Stopwatch ticks, or null before the first
/// received frame.
/// </summary>
public sealed record CanStatistics(
    long Received,
    long Transmitted,
    long SubscriptionOverflows,
    long? LastReceiveTicks);
