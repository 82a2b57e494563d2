/*
 * Shows retained monitoring sessions in a dialog: picking one from the selector makes that
 * snapshot the DataContext and plots its rates in HistoryChart.
 */
using System.Windows;
using System.Windows.Controls;
using Cytetec.Monitor.Models;

namespace Cytetec.Monitor.Views;

/// <summary>Own the read-only dialog window that picks from retained session history.</summary>
public partial class SessionHistoryWindow : Window
{
    public SessionHistoryWindow(System.Collections.ObjectModel.ReadOnlyObservableCollection<MonitorSessionSnapshot> sessions)
    {
        InitializeComponent();
        // The window is capped to the screen's work area but never below its own minimum size.
        MaxHeight = Math.Max(MinHeight, SystemParameters.WorkArea.Height);
        MaxWidth = Math.Max(MinWidth, SystemParameters.WorkArea.Width);
        SessionSelector.ItemsSource = sessions;
        EmptyHistory.Visibility = sessions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The newest-first order isn't assumed; the first entry is simply selected so a chart
        // shows at once.
        if (sessions.Count > 0) SessionSelector.SelectedIndex = 0;
    }

    private void SelectSession(object sender, SelectionChangedEventArgs e)
    {
        DataContext = SessionSelector.SelectedItem;
        // The chart is skipped while HistoryChart is null; without a selection it gets an empty
        // array rather than null.
        if (HistoryChart is not null)
            HistoryChart.Values = (SessionSelector.SelectedItem as MonitorSessionSnapshot)?.Rates.ToArray()
                ?? Array.Empty<double>();
    }

    private void CloseHistory(object sender, RoutedEventArgs e) => Close();
}
