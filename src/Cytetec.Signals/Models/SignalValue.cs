namespace Cytetec.Signals.Models;

/// <summary>
/// デコードされた信号の最新値を表すレコード。
/// </summary>
/// <param name="SignalName">信号名。</param>
/// <param name="MessageId">属するメッセージのID。</param>
/// <param name="MessageName">属するメッセージ名。</param>
/// <param name="PhysicalValue">変換後の物理値。</param>
/// <param name="RawValue">元の生ビット値。</param>
/// <param name="Unit">物理値の単位。</param>
/// <param name="ValueDescription">DBCの値定義から引いた値の説明。</param>
/// <param name="LastUpdatedUtc">最終更新日時（UTC）。</param>
/// <param name="Quality">信号の品質状態（Good, Timeout等）。</param>
/// <param name="IsExtended">拡張ID(29ビット)かどうか。</param>
public sealed record SignalValue(
    string SignalName,
    uint MessageId,
    string MessageName,
    double PhysicalValue,
    long RawValue,
    string Unit,
    string? ValueDescription,
    DateTime LastUpdatedUtc,
    SignalQuality Quality,
    bool IsExtended = false)
{
    /// <summary>
    /// 一意な識別キーを取得する。
    /// </summary>
    public SignalKey Key => new(MessageId, IsExtended, SignalName);
    
    /// <summary>
    /// タイムアウトしているかどうか。
    /// </summary>
    public bool IsTimeout => Quality == SignalQuality.Timeout;
    
    /// <summary>
    /// 値が信頼できるかどうか（Good または OutOfRange）。
    /// </summary>
    public bool IsValid => Quality == SignalQuality.Good || Quality == SignalQuality.OutOfRange;
}

/// <summary>
/// 信号の品質状態。
/// </summary>
public enum SignalQuality
{
    /// <summary>初期状態（まだ受信していない）。</summary>
    Initial,
    
    /// <summary>正常に値が受信され、範囲内。</summary>
    Good,
    
    /// <summary>値は受信したが、DBCで定義された範囲外。</summary>
    OutOfRange,
    
    /// <summary>ペイロード長不足でデコード失敗。</summary>
    InvalidLength,
    
    /// <summary>規定時間(既定2秒)値が来ない。</summary>
    Timeout
}
