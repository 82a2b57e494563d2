/*
 * Decodes CAN frames against a DBC database into a concurrent table holding the latest value of
 * each signal, seeded at construction with every defined signal in Initial quality. Start runs two
 * background loops that share this table and one cancellation source. One loop drains a frame
 * channel through DecodeFrame, and the other periodically marks stale Good or OutOfRange entries
 * as Timeout. DecodeFrame can also be called directly, and GetSnapshot copies the table for
 * readers. DisposeAsync cancels both loops and waits for them to finish.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Channels;
using Cytetec.Can;
using Cytetec.Dbc.Models;
using Cytetec.Dbc.Parsers;
using Cytetec.Signals.Models;

namespace Cytetec.Signals;

/// <summary>
/// DBC信号デコーダ。受信CANフレームから物理値を抽出し、最新値を管理する。
/// 2秒タイムアウトも含む。
/// </summary>
public sealed class DbcSignalDecoder : IAsyncDisposable
{
    private readonly DbcDatabase _database;
    private readonly ConcurrentDictionary<SignalKey, SignalValue> _currentSignals = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly TimeSpan _timeoutThreshold;
    private readonly TimeSpan _checkInterval;

    private Task? _consumerTask;
    private Task? _timeoutCheckerTask;

    public DbcDatabase Database => _database;

    public DbcSignalDecoder(DbcDatabase database, TimeSpan? timeoutThreshold = null, TimeSpan? checkInterval = null)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _timeoutThreshold = timeoutThreshold ?? TimeSpan.FromSeconds(2);
        // The default check interval is a third of the threshold, clamped to 50–500 ms. For
        // example, the 2 s default gives 666.7 ms, which clamps to 500 ms, and a 90 ms threshold
        // gives 30 ms, which clamps to 50 ms.
        _checkInterval = checkInterval ?? TimeSpan.FromMilliseconds(Math.Clamp(_timeoutThreshold.TotalMilliseconds / 3, 50, 500));

        // DBCで定義されている全信号を初期化（受信前は0 Quality=Initial）
        var now = DateTime.UtcNow;
        foreach (var msg in _database.Messages)
        {
            foreach (var sig in msg.Signals)
            {
                // The extended flag is part of the key, so a standard and an extended message with
                // the same numeric ID never share an entry.
                var key = new SignalKey(msg.Id, msg.IsExtended, sig.Name);
                _currentSignals[key] = new SignalValue(
                    SignalName: sig.Name,
                    MessageId: msg.Id,
                    MessageName: msg.Name,
                    PhysicalValue: sig.Offset, // 生値0に対応する物理値
                    RawValue: 0,
                    Unit: sig.Unit,
                    ValueDescription: sig.GetValueDescription(0),
                    LastUpdatedUtc: now,
                    Quality: SignalQuality.Initial,
                    IsExtended: msg.IsExtended);
            }
        }
    }

    /// <summary>
    /// CAN受信タスクを開始する。
    /// </summary>
    public void Start(ChannelReader<CanFrame> framesReader)
    {
        ArgumentNullException.ThrowIfNull(framesReader);
        // Start may succeed only once per instance, because a second call finds the consumer task
        // already set.
        if (_consumerTask != null) throw new InvalidOperationException("Decoder is already running.");

        // Both loops observe the same token, so the single Cancel in DisposeAsync stops both of
        // them.
        _consumerTask = Task.Run(() => ConsumeLoopAsync(framesReader, _cts.Token));
        _timeoutCheckerTask = Task.Run(() => TimeoutCheckLoopAsync(_cts.Token));
    }

    /// <summary>
    /// 1つのフレームをデコードして状態を更新する。UIスレッドから同期的に呼ぶことも可能。
    /// DBCで未定義のフレームは無視する。
    /// </summary>
    public void DecodeFrame(CanFrame frame)
    {
        var msg = _database.FindMessage(frame.Id, frame.IsExtendedId);
        if (msg == null)
        {
            return; // 未定義メッセージは破棄
        }

        var now = DateTime.UtcNow;

        var data = frame.Data.Span;

        // マルチプレクサのMux値を事前に抽出（マルチプレクサがない場合はスキップ）
        var muxSignal = msg.Signals.FirstOrDefault(s => s.MultiplexerType == DbcMultiplexerType.Multiplexer);
        long? currentMuxValue = null;
        if (muxSignal != null)
        {
            // If extracting the mux value throws, currentMuxValue stays null. All multiplexed
            // signals are then skipped for this frame, while plain signals still decode.
            try { currentMuxValue = SignalExtractor.ExtractRaw(data, muxSignal); } catch { }
        }

        foreach (var sig in msg.Signals)
        {
            var key = new SignalKey(msg.Id, msg.IsExtended, sig.Name);

            // 下位信号の場合、現在のMuxと不一致ならスキップ（前回値を維持し、Timeoutしないようにする）
            if (sig.MultiplexerType == DbcMultiplexerType.MultiplexedSignal)
            {
                // A skipped signal keeps its stored value and LastUpdatedUtc unchanged. For
                // example, with a mux value of 2, a signal defined for mux 3 is not touched.
                if (currentMuxValue == null) continue;
                if (currentMuxValue.Value != sig.MultiplexerValue) continue;
            }

            try
            {
                var raw = SignalExtractor.ExtractRaw(data, sig);
                var phys = sig.RawToPhysical(raw);

                // 範囲チェック
                var quality = SignalQuality.Good;
                // The range check applies only when Minimum is below Maximum, so a DBC range such
                // as [0|0] disables it. With a range of 0–100, a value of 120 becomes OutOfRange
                // but is still stored.
                if (sig.Minimum < sig.Maximum)
                {
                    if (phys < sig.Minimum || phys > sig.Maximum)
                    {
                        quality = SignalQuality.OutOfRange;
                    }
                }

                var desc = sig.GetValueDescription(raw);

                // Every signal decoded from one frame gets the same timestamp, now.
                _currentSignals[key] = new SignalValue(
                    sig.Name, msg.Id, msg.Name,
                    PhysicalValue: phys,
                    RawValue: raw,
                    Unit: sig.Unit,
                    ValueDescription: desc,
                    LastUpdatedUtc: now,
                    Quality: quality,
                    IsExtended: msg.IsExtended);
            }
            catch (SignalPayloadTooShortException)
            {
                // DLCが不足
                UpdateSignalQuality(key, SignalQuality.InvalidLength, now);
            }
            catch
            {
                // 他のエラーも同様
                UpdateSignalQuality(key, SignalQuality.InvalidLength, now);
            }
        }
    }

    /// <summary>
    /// 現在の最新スナップショットを取得する。
    /// </summary>
    public SignalSnapshot GetSnapshot()
    {
        // 浅いコピーを作って返す（SignalValueはイミュータブルなrecordなので安全にスナップショット化できる）
        return new SignalSnapshot(new Dictionary<SignalKey, SignalValue>(_currentSignals), DateTime.UtcNow);
    }

    /// <summary>
    /// Only keys already in the table are updated. The value and raw fields are kept, and only
    /// quality and time change, so a failed decode leaves the last good numbers in place.
    /// </summary>
    private void UpdateSignalQuality(SignalKey key, SignalQuality quality, DateTime time)
    {
        if (_currentSignals.TryGetValue(key, out var current))
        {
            _currentSignals[key] = current with { Quality = quality, LastUpdatedUtc = time };
        }
    }

    private async Task ConsumeLoopAsync(ChannelReader<CanFrame> reader, CancellationToken token)
    {
        // Cancellation ends the loop quietly. Any other exception is swallowed only when the
        // channel itself completed with a fault. A normal completion makes WaitToReadAsync return
        // false, which ends the loop.
        try
        {
            while (await reader.WaitToReadAsync(token).ConfigureAwait(false))
            {
                // The inner loop drains every buffered frame before waiting again.
                while (reader.TryRead(out var frame))
                {
                    DecodeFrame(frame);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) when (reader.Completion.IsFaulted) { }
    }

    private async Task TimeoutCheckLoopAsync(CancellationToken token)
    {
        // The using statement disposes the timer when the loop exits.
        using var timer = new PeriodicTimer(_checkInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                var now = DateTime.UtcNow;
                foreach (var kvp in _currentSignals)
                {
                    var val = kvp.Value;
                    // Initial, InvalidLength and Timeout entries are skipped. This means a signal
                    // that was never received never times out, and a signal already in Timeout is
                    // not rewritten on each tick.
                    if (val.Quality == SignalQuality.Good || val.Quality == SignalQuality.OutOfRange)
                    {
                        // Because checks run only on ticks, Timeout appears between the threshold
                        // and threshold plus interval after the last update. With the defaults,
                        // that is between 2 s and about 2.5 s.
                        if (now - val.LastUpdatedUtc > _timeoutThreshold)
                        {
                            // The timestamp is kept, so age since the last real update stays
                            // visible after Timeout is set. A value decoded since it was read is
                            // left as it is.
                            _currentSignals.TryUpdate(kvp.Key, val with { Quality = SignalQuality.Timeout }, val);
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        // If Start was never called, both tasks are null and only the token source is cancelled
        // and disposed.
        if (_consumerTask != null) await _consumerTask.ConfigureAwait(false);
        if (_timeoutCheckerTask != null) await _timeoutCheckerTask.ConfigureAwait(false);
        _cts.Dispose();
    }
}
