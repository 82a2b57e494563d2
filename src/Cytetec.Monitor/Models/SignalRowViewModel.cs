/*
 * Holds the latest decoded value of one signal, identified by message id, frame format and signal
 * name, as bindable properties. Update copies the raw fields from a SignalValue and derives the
 * display text, a hex colour and an age label. Update uses a switch on Quality, and any quality
 * not listed falls through to the normal live display. Before the first Update, the fields already
 * show the same placeholder, grey tone and "Waiting" text as the Initial case.
 */
using System.Globalization;
using Cytetec.Monitor.ViewModels;
using Cytetec.Signals.Models;

namespace Cytetec.Monitor.Models;

/// <summary>
/// One row of the live signal table: the latest decoded value of a signal
/// together with its display text, quality colour and age.
/// </summary>
public sealed class SignalRowViewModel : ObservableObject
{
    private const string Placeholder = "—";
    private const string WaitingTone = "#64748B";
    private const string WaitingText = "Waiting";

    private double _physicalValue;
    private long _rawValue;
    private string _valueDescription;
    private SignalQuality _quality;
    private string _physicalDisplay = Placeholder;
    private string _rawDisplay = Placeholder;
    private string _qualityTone = WaitingTone;
    private string _lastUpdatedText = WaitingText;
    /// <summary>
    /// This starts as true to match the waiting state, so a row that never received data is not
    /// shown as live.
    /// </summary>
    private bool _isTimeout = true;

    public SignalRowViewModel(string signalName, uint messageId, string messageName, string unit, bool isExtended = false)
    {
        SignalName = signalName;
        MessageId = messageId;
        MessageName = messageName;
        Unit = unit;
        IsExtended = isExtended;
    }

    public string SignalName { get; }

    public uint MessageId { get; }

    public bool IsExtended { get; }

    public string MessageName { get; }

    /// <summary>
    /// For example, id 0x1A3 in standard format with name "Status" gives "[STD:0x1A3] Status".
    /// </summary>
    public string MessageDisplay => $"[{(IsExtended ? "EXT" : "STD")}:0x{MessageId:X}] {MessageName}";

    public string Unit { get; }

    /// <summary>
    /// A new key is built on each read from the identity values set in the constructor.
    /// </summary>
    public SignalKey Key => new(MessageId, IsExtended, SignalName);

    public double PhysicalValue
    {
        get => _physicalValue;
        private set => Set(ref _physicalValue, value, nameof(PhysicalValue));
    }

    public long RawValue
    {
        get => _rawValue;
        private set => Set(ref _rawValue, value, nameof(RawValue));
    }

    public string PhysicalDisplay
    {
        get => _physicalDisplay;
        private set => Set(ref _physicalDisplay, value, nameof(PhysicalDisplay));
    }

    public string RawDisplay
    {
        get => _rawDisplay;
        private set => Set(ref _rawDisplay, value, nameof(RawDisplay));
    }

    public string ValueDescription
    {
        get => _valueDescription;
        private set => Set(ref _valueDescription, value, nameof(ValueDescription));
    }

    public SignalQuality Quality
    {
        get => _quality;
        private set => Set(ref _quality, value, nameof(Quality));
    }

    public string QualityTone
    {
        get => _qualityTone;
        private set => Set(ref _qualityTone, value, nameof(QualityTone));
    }

    public string LastUpdatedText
    {
        get => _lastUpdatedText;
        private set => Set(ref _lastUpdatedText, value, nameof(LastUpdatedText));
    }

    public bool IsTimeout
    {
        get => _isTimeout;
        private set => Set(ref _isTimeout, value, nameof(IsTimeout));
    }

    /// <summary>
    /// now is subtracted from LastUpdatedUtc without regard to DateTimeKind, so both must come from
    /// the same clock for the ages to be correct. All properties are reassigned on every call;
    /// nothing is accumulated between updates.
    /// </summary>
    public void Update(SignalValue value, DateTime now)
    {
        PhysicalValue = value.PhysicalValue;
        RawValue = value.RawValue;
        Quality = value.Quality;
        ValueDescription = value.ValueDescription;
        // A row counts as timed out either when the value says so or when nothing has arrived yet;
        // Initial never shows as live.
        IsTimeout = value.IsTimeout || value.Quality == SignalQuality.Initial;

        // An empty or blank unit adds no trailing space.
        string unitSuffix = string.IsNullOrWhiteSpace(Unit) ? "" : " " + Unit;
        // Magnitudes below 1000 show two decimals, and larger ones show grouped whole numbers. For
        // example, 12.345 gives "12.35" and 1234.7 gives "1,235" in an en-US culture.
        string format = Math.Abs(value.PhysicalValue) < 1000d ? "F2" : "N0";
        string number = value.PhysicalValue.ToString(format, CultureInfo.CurrentCulture);
        // This is clamped to zero so a timestamp slightly ahead of now never shows a negative age.
        double ageSeconds = Math.Max(0d, (now - value.LastUpdatedUtc).TotalSeconds);

        switch (value.Quality)
        {
            case SignalQuality.Initial:
                // These values match the field initialisers, resetting the row to its pre-data
                // look even if it had shown values before.
                PhysicalDisplay = Placeholder;
                RawDisplay = Placeholder;
                QualityTone = WaitingTone;
                LastUpdatedText = WaitingText;
                return;

            case SignalQuality.Timeout:
                // The last value stays visible but greyed, and the label shows how long ago it
                // arrived.
                PhysicalDisplay = number + unitSuffix;
                RawDisplay = $"0x{value.RawValue:X}";
                QualityTone = "#94A3B8";
                LastUpdatedText = $"Timeout ({ageSeconds:F1}s)";
                return;

            case SignalQuality.OutOfRange:
                PhysicalDisplay = number + unitSuffix;
                RawDisplay = $"0x{value.RawValue:X}";
                QualityTone = "#F87171";
                LastUpdatedText = $"{ageSeconds:F1}s ago";
                return;

            case SignalQuality.InvalidLength:
                // The frame was too short to decode, so no number or raw value is shown.
                PhysicalDisplay = "ERR_LEN";
                RawDisplay = Placeholder;
                QualityTone = "#FB7185";
                LastUpdatedText = "Short DLC";
                return;
        }

        // This is the path for every quality not handled above. A value description, when present,
        // is appended in brackets after the number and unit.
        PhysicalDisplay = string.IsNullOrEmpty(value.ValueDescription)
            ? number + unitSuffix
            : $"{number}{unitSuffix} ({value.ValueDescription})";
        RawDisplay = $"0x{value.RawValue:X}";
        QualityTone = "#34D399";
        // Ages under one second read "< 1s". For example, 2.36 s gives "2.4s ago".
        LastUpdatedText = ageSeconds < 1d ? "< 1s" : $"{ageSeconds:F1}s ago";
    }
}
