/*
 * Gives read-only access to a copied table of decoded signals. SignalKey identifies a signal by
 * message ID, extended flag and name. SignalSnapshot indexes the values both by that key and by
 * name alone, ignoring case, and its accessors fall back to defaults when a signal is missing or,
 * for physical values, not valid.
 */
namespace Cytetec.Signals.Models;

/// <summary>
/// シグナル識別キー（CAN ID + 拡張フラグ + シグナル名）。
/// </summary>
public readonly record struct SignalKey(uint MessageId, bool IsExtended, string SignalName)
{
    /// <summary>
    /// For example, extended ID 0x1ABCDE and signal Speed format as "[EXT:0x1ABCDE] Speed".
    /// </summary>
    public override string ToString() => $"[{(IsExtended ? "EXT" : "STD")}:0x{MessageId:X}] {SignalName}";
}

/// <summary>
/// デコードされた全信号の読み取り専用スナップショット。
/// </summary>
public sealed class SignalSnapshot
{
    private readonly IReadOnlyDictionary<SignalKey, SignalValue> _signalsByKey;
    private readonly IReadOnlyDictionary<string, SignalValue> _signalsByName;

    /// <summary>
    /// スナップショット生成時刻（UTC）。
    /// </summary>
    public DateTime TimestampUtc { get; }

    public int Count => _signalsByKey.Count;

    public IEnumerable<SignalValue> AllSignals => _signalsByKey.Values;
    
    /// <summary>
    /// キーに対する完全なマッピングへのアクセス用。
    /// </summary>
    public IReadOnlyDictionary<SignalKey, SignalValue> SignalsByKey => _signalsByKey;

    /// <summary>
    /// The dictionary is stored by reference, and GetSnapshot passes in a fresh copy.
    /// </summary>
    public SignalSnapshot(IReadOnlyDictionary<SignalKey, SignalValue> signalsByKey, DateTime timestampUtc)
    {
        _signalsByKey = signalsByKey;
        TimestampUtc = timestampUtc;
        
        // When names repeat across messages, the most recently updated value wins, and on a tie
        // the first one enumerated is kept. For example, if Speed in 0x100 was updated at t=1 s
        // and Speed in 0x200 at t=2 s, the 0x200 value wins.
        var byName = new Dictionary<string, SignalValue>(StringComparer.OrdinalIgnoreCase);
        foreach (var kvp in signalsByKey)
        {
             if (!byName.TryGetValue(kvp.Key.SignalName, out var existing) || kvp.Value.LastUpdatedUtc > existing.LastUpdatedUtc)
             {
                 byName[kvp.Key.SignalName] = kvp.Value;
             }
        }
        _signalsByName = byName;
    }

    public bool TryGetSignal(SignalKey key, out SignalValue? value)
    {
        if (_signalsByKey.TryGetValue(key, out var v))
        {
            value = v;
            return true;
        }
        value = null;
        return false;
    }

    public bool TryGetSignal(uint messageId, bool isExtended, string signalName, out SignalValue? value)
    {
        return TryGetSignal(new SignalKey(messageId, isExtended, signalName), out value);
    }
    
    /// <summary>
    /// The name lookup ignores case and returns whichever duplicate the constructor selected.
    /// </summary>
    public bool TryGetSignal(string signalName, out SignalValue? value)
    {
        if (_signalsByName.TryGetValue(signalName, out var v))
        {
            value = v;
            return true;
        }
        value = null;
        return false;
    }

    /// <summary>
    /// 物理値を取得する（安全な取得、取得できない場合はdefaultValue）。
    /// </summary>
    public double GetPhysical(SignalKey key, double defaultValue = 0.0)
    {
        // Initial, InvalidLength and Timeout values return defaultValue even though a stored
        // number exists. OutOfRange values are returned.
        if (TryGetSignal(key, out var v) && v != null && v.IsValid)
        {
            return v.PhysicalValue;
        }
        return defaultValue;
    }

    public double GetPhysical(string signalName, double defaultValue = 0.0)
    {
        if (TryGetSignal(signalName, out var v) && v != null && v.IsValid)
        {
            return v.PhysicalValue;
        }
        return defaultValue;
    }
    
    /// <summary>
    /// 値の説明を取得する。
    /// </summary>
    public string? GetDescription(SignalKey key)
    {
        // Quality is not checked here, so a timed-out signal still returns its last description,
        // and an Initial signal returns the description for raw value 0.
        if (TryGetSignal(key, out var v) && v != null)
        {
            return v.ValueDescription;
        }
        return null;
    }

    public string? GetDescription(string signalName)
    {
        if (TryGetSignal(signalName, out var v) && v != null)
        {
            return v.ValueDescription;
        }
        return null;
    }
}
