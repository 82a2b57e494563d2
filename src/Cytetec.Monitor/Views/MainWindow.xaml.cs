using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Cytetec.Monitor.Models;
using Cytetec.Monitor.Services;
using Cytetec.Monitor.ViewModels;

namespace Cytetec.Monitor.Views;

/// <summary>Main monitor window; everything with a command is bound in XAML, the rest is here.</summary>
public partial class MainWindow : Window
{
    private readonly DashboardViewModel viewModel;
    private Task? shutdown;

    public MainWindow(DashboardViewModel viewModel)
    {
        this.viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// The first close is cancelled until the view model has shut down (sessions, recording,
    /// licence work), then the window closes for real; further close requests meanwhile wait.
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (shutdown is { IsCompleted: true }) return;
        e.Cancel = true;
        if (shutdown is not null) return;
        shutdown = viewModel.ShutdownAsync();
        try { await shutdown; }
        finally { Close(); }
    }

    /// <summary>
    /// SelectedChannel is bound one way: clearing AvailableChannels deselects the box, and that
    /// null must not reach the view model, which would reset the channel filter.
    /// </summary>
    private void SelectChannel(object sender, SelectionChangedEventArgs e)
    {
        if (ChannelBox.SelectedItem is string channel) viewModel.SelectedChannel = channel;
    }

    private void OpenSetupLink(object sender, RoutedEventArgs e)
    {
        var url = (sender as FrameworkElement)?.Tag as string ?? "";
        if (!VendorSetupProfile.IsAllowedLink(url)) { viewModel.SetupLinkMessage = "This link is not an official manufacturer page and was not opened."; return; }
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            viewModel.SetupLinkMessage = "Opened in your browser: " + url;
        }
        catch (Exception exception) { viewModel.SetupLinkMessage = "The page could not be opened: " + exception.Message + " Open " + url + " manually."; }
    }

    /// <summary>Offers the loaded DBC's signals (and "None") for one key signal card.</summary>
    private void PickCardSignal(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: KeySignalCard card } button) return;
        if (!viewModel.HasDbc) { MessageBox.Show(this, "Load a DBC to choose key signals.", "Key signals", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        var menu = new ContextMenu { PlacementTarget = button };
        var none = new MenuItem { Header = "None" };
        none.Click += (_, _) => ConfigureCard(card.Index, null);
        menu.Items.Add(none);
        foreach (SignalRowViewModel signal in viewModel.GetCardSignals())
        {
            var item = new MenuItem { Header = signal.SignalName + " · " + signal.MessageDisplay };
            item.Click += (_, _) => ConfigureCard(card.Index, signal.Key);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void ConfigureCard(int index, Cytetec.Signals.Models.SignalKey? key)
    {
        try { viewModel.ConfigureSignalCard(index, key); }
        catch (ArgumentException exception) { MessageBox.Show(this, exception.Message, "Key signals", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void OpenSessionHistory(object sender, RoutedEventArgs e)
        => new SessionHistoryWindow(viewModel.SessionHistory) { Owner = this }.Show();

    private void OpenLicenseWindow(object sender, RoutedEventArgs e)
        => new LicenseWelcomeWindow(viewModel) { Owner = this }.ShowDialog();

    private void ExitApplication(object sender, RoutedEventArgs e) => Close();
}
