/*
 * Lets the user tick which DBC signals to monitor. The constructor flattens every signal of every
 * message into SignalSelectionItem rows, pre-ticked from the earlier keys, and shows them through
 * a filtered collection view driven by the search box. Each row's IsSelected change updates the
 * count text; Confirm copies the ticked rows' keys into SelectedSignalKeys before closing with
 * DialogResult true.
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Cytetec.Dbc.Models;
using Cytetec.Monitor.ViewModels;
using Cytetec.Signals.Models;

namespace Cytetec.Monitor.Views;

/// <summary>
/// One row per DBC signal, identified by message id, frame type and signal name.
/// </summary>
public sealed class SignalSelectionItem : ObservableObject
{
    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    public string SignalName { get; }
    public uint MessageId { get; }
    public bool IsExtended { get; }
    public string MessageName { get; }
    /// <summary>
    /// For example, standard id 0x1A0 named Engine shows as "[STD:0x1A0] Engine".
    /// </summary>
    public string MessageDisplay => $"[{(IsExtended ? "EXT" : "STD")}:0x{MessageId:X}] {MessageName}";
    public string Unit { get; }
    public string UnitDisplay => !string.IsNullOrWhiteSpace(Unit) ? $"[{Unit}]" : "";
    public string BitInfo { get; }
    public string Comment { get; }
    /// <summary>
    /// Built fresh on each read from the three identifying fields, so equal rows yield equal keys.
    /// </summary>
    public SignalKey Key => new(MessageId, IsExtended, SignalName);

    public SignalSelectionItem(string signalName, uint messageId, bool isExtended, string messageName, string unit, string bitInfo, string comment, bool isSelected)
    {
        SignalName = signalName;
        MessageId = messageId;
        IsExtended = isExtended;
        MessageName = messageName;
        Unit = unit;
        BitInfo = bitInfo;
        Comment = comment;
        // The backing field is set directly, so building a row raises no change notification.
        _isSelected = isSelected;
    }
}

public sealed partial class SignalSelectionDialog : Window
{
    private readonly System.Collections.Generic.List<SignalSelectionItem> _allItems = new();
    private ICollectionView? _view;

    public System.Collections.Generic.HashSet<SignalKey> SelectedSignalKeys { get; private set; } = new();
    /// <summary>
    /// Drops message identity and folds names case-insensitively, so same-named signals from
    /// different messages collapse into one entry.
    /// </summary>
    public System.Collections.Generic.HashSet<string> SelectedSignalNames => SelectedSignalKeys.Select(k => k.SignalName).ToHashSet(StringComparer.OrdinalIgnoreCase);

    public SignalSelectionDialog(DbcDatabase database, System.Collections.Generic.IEnumerable<SignalKey> previouslySelectedKeys)
    {
        InitializeComponent();
        var previousSet = new System.Collections.Generic.HashSet<SignalKey>(previouslySelectedKeys);
        foreach (var message in database.Messages)
        {
            foreach (var signal in message.Signals)
            {
                var key = new SignalKey(message.Id, message.IsExtended, signal.Name);
                // An empty previous set means nothing was chosen before, so every signal starts
                // ticked.
                bool isSelected = previousSet.Contains(key) || previousSet.Count == 0;
                // BitInfo reads start|length@, then the first letter of the byte-order name, then
                // + or - for unsigned or signed; start 8, length 16, unsigned gives "8|16@" plus
                // that letter plus "+".
                var item = new SignalSelectionItem(
                    signal.Name, message.Id, message.IsExtended, message.Name, signal.Unit,
                    $"{signal.StartBit}|{signal.Length}@{signal.ByteOrder.ToString()[0]}{(signal.IsSigned ? '-' : '+')}",
                    signal.Comment ?? "", isSelected);
                // Any tick change, from a click or a bulk button, recounts all rows.
                item.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(SignalSelectionItem.IsSelected)) UpdateCount(); };
                _allItems.Add(item);
            }
        }
        _view = CollectionViewSource.GetDefaultView(_allItems);
        _view.Filter = FilterItem;
        SignalsList.ItemsSource = _view;
        UpdateCount();
    }

    private bool FilterItem(object obj)
    {
        if (obj is not SignalSelectionItem item) return false;
        // SearchBox may still be null while InitializeComponent builds the view, in which case
        // every row passes.
        string term = SearchBox?.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(term)) return true;
        return item.SignalName.Contains(term, StringComparison.OrdinalIgnoreCase) ||
               item.MessageName.Contains(term, StringComparison.OrdinalIgnoreCase) ||
               item.MessageId.ToString("X", CultureInfo.InvariantCulture).Contains(term, StringComparison.OrdinalIgnoreCase);
    }

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e) => _view?.Refresh();
    private void OnSelectAllClicked(object sender, RoutedEventArgs e) { foreach (var item in _allItems) item.IsSelected = true; UpdateCount(); }
    private void OnDeselectAllClicked(object sender, RoutedEventArgs e) { foreach (var item in _allItems) item.IsSelected = false; UpdateCount(); }
    private void OnSelectCoreClicked(object sender, RoutedEventArgs e)
    {
        string[] coreKeywords = { "Speed", "Rpm", "Soc", "Temp", "Voltage", "Current", "Torque", "Gear" };
        // Replaces the whole selection: rows whose names contain none of the keywords are
        // unticked, and substring matching lets "Temp" pick up "CoolantTemperature".
        foreach (var item in _allItems) item.IsSelected = coreKeywords.Any(k => item.SignalName.Contains(k, StringComparison.OrdinalIgnoreCase));
        UpdateCount();
    }
    private void UpdateCount()
    {
        int count = _allItems.Count(i => i.IsSelected);
        SelectionCountText.Text = $"{count} of {_allItems.Count} signal(s) selected";
    }
    private void OnConfirmClicked(object sender, RoutedEventArgs e)
    {
        // The result is only set on confirm, so a cancel leaves SelectedSignalKeys empty.
        SelectedSignalKeys = _allItems.Where(i => i.IsSelected).Select(i => i.Key).ToHashSet();
        DialogResult = true;
        Close();
    }
    private void OnCancelClicked(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
