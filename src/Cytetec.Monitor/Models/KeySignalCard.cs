/*
 * Holds one header tile's display state for a chosen signal. Bind attaches a signal row and
 * announces its derived labels, then resets the tile. Reset puts the value, tone and status back
 * to placeholders. Update turns each incoming SignalValue into text, a status word and a colour,
 * and ignores values whose key belongs to another signal.
 */
using System.Globalization;
using Cytetec.Monitor.ViewModels;
using Cytetec.Signals;
using Cytetec.Signals.Models;

namespace Cytetec.Monitor.Models;

/// <summary>A pinned header tile for one user-selected signal.</summary>
public sealed class KeySignalCard : ObservableObject
{
    private SignalRowViewModel? _signal;
    public int Index { get; }
    public SignalKey? Key => _signal?.Key;
    public string Title => _signal?.SignalName ?? "Select signal";
    public string Source => _signal?.MessageDisplay ?? "Choose a signal from the loaded DBC";
    public string Unit => _signal?.Unit ?? "";
    private string _value = "—";
    public string Value { get => _value; private set => Set(ref _value, value); }
    private string _status = "NO DBC";
    public string Status { get => _status; private set => Set(ref _status, value); }
    private string _tone = "#64748B";
    public string Tone { get => _tone; private set => Set(ref _tone, value); }

    public KeySignalCard(int index) => Index = index;

    public void Bind(SignalRowViewModel? signal, bool hasDbc)
    {
        _signal = signal;
        // Key, Title, Source and Unit are computed from _signal and have no backing fields, so
        // their change notifications must be raised by hand here.
        Raise(nameof(Key));
        Raise(nameof(Title));
        Raise(nameof(Source));
        Raise(nameof(Unit));
        Reset(hasDbc);
    }
    public void Reset(bool hasDbc)
    {
        Value = "—";
        Tone = "#64748B";
        Status = !hasDbc ? "NO DBC" : _signal is null ? "NOT CONFIGURED" : "WAITING";
    }
    public void Update(SignalValue value)
    {
        if (_signal is null) return;
        if (value is not null && value.Key != _signal.Key) return;
        // No value, or an Initial one for this card's signal, clears the card back to "WAITING".
        if (value is null || value.Quality == SignalQuality.Initial) { Reset(hasDbc: true); return; }
        if (value.Quality == SignalQuality.InvalidLength) { Value = "—"; Status = "INVALID DATA"; Tone = "#F87171"; return; }
        _signal.Update(value, DateTime.UtcNow);
        // With G6, 12.3456789 shows as "12.3457". A non-blank value description replaces the
        // number entirely.
        Value = string.IsNullOrWhiteSpace(value.ValueDescription)
            ? value.PhysicalValue.ToString("G6", CultureInfo.InvariantCulture)
            : value.ValueDescription;
        Status = value.Quality == SignalQuality.Timeout ? "TIMEOUT"
            : value.Quality == SignalQuality.OutOfRange ? "OUT OF RANGE" : "ONLINE";
        // The tone is copied from the row after the row has received this value.
        Tone = _signal.QualityTone;
    }
}
