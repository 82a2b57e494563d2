/*
 * Lets the user prepare, list and activate paid licenses through a
 * MonitorPurchasedLicenseController supplied by Attach. Changed funnels every controller
 * notification onto the UI thread, where RefreshUi sets enabled flags, visibility, the unit list
 * and the status text. After activation or a check, LicenseApplied is raised only if the
 * controller reports Completed.
 */
using System.Windows;
using System.Windows.Controls;
using Cytetec.Monitor.Services;

namespace Cytetec.Monitor.Views;

/// <summary>Paid-license ownership deliberately requires the user's original account session.</summary>
public partial class PurchasedLicensesPanel : UserControl
{
    private MonitorPurchasedLicenseController? controller;

    /// <summary>
    /// Raised after an activation or check finishes with the controller's Completed set.
    /// </summary>
    internal event EventHandler? LicenseApplied;

    public PurchasedLicensesPanel()
    {
        InitializeComponent();
        RefreshUi();
    }

    internal void Attach(MonitorPurchasedLicenseController next)
    {
        // Detaches and disposes any previous controller first; the panel owns the one it holds.
        Close();
        controller = next;
        controller.PropertyChanged += Changed;
        RefreshUi();
    }

    private void Changed(object? sender, EventArgs e)
    {
        if (Dispatcher.CheckAccess()) RefreshUi();
        else Dispatcher.Invoke(RefreshUi);
    }

    private void RefreshUi()
    {
        PreparePurchaseButton.IsEnabled = controller?.CanPrepare == true;
        ReadPurchasesButton.IsEnabled = controller?.CanRead == true;
        UnitsBox.IsEnabled = controller?.CanRead == true;
        // The list is only rebound when the controller hands out a different collection, which
        // keeps the current selection instead of rebuilding the list on every refresh.
        if (!ReferenceEquals(UnitsBox.ItemsSource, controller?.Units))
            UnitsBox.ItemsSource = controller?.Units;
        ActivationConsent.IsEnabled = ActivatePaidButton.IsEnabled = controller?.CanActivate == true;
        // The consent box and Activate button are hidden outright, not just disabled, while
        // activation isn't allowed.
        ActivationConsent.Visibility = ActivatePaidButton.Visibility = controller?.CanActivate == true
            ? Visibility.Visible
            : Visibility.Collapsed;
        CheckPaidButton.Visibility = controller?.CanCheck == true ? Visibility.Visible : Visibility.Collapsed;
        CheckPaidButton.IsEnabled = controller?.CanCheck == true;
        PurchaseStatus.Text = controller?.Message ??
            "Purchased-license sign-in is not connected in this build. Import an existing signed license below, or contact support.";
    }

    private async void ActivatePaid(object sender, RoutedEventArgs e)
    {
        // The controller is captured in a local so that if Attach or Close swaps it during the
        // await, Completed is read from the one that actually ran.
        var current = controller;
        if (current is null) return;
        await current.ActivateAsync(ActivationConsent.IsChecked == true);
        // Consent is unchecked after every attempt, successful or not, so each activation needs a
        // fresh confirmation.
        ActivationConsent.IsChecked = false;
        if (current.Completed) LicenseApplied?.Invoke(this, EventArgs.Empty);
    }

    private async void CheckPaid(object sender, RoutedEventArgs e)
    {
        var current = controller;
        if (current is null) return;
        await current.CheckOriginalAsync();
        if (current.Completed) LicenseApplied?.Invoke(this, EventArgs.Empty);
    }

    private async void ReadPurchases(object sender, RoutedEventArgs e)
    {
        if (controller is not null) await controller.ReadAsync();
    }

    private async void PreparePurchase(object sender, RoutedEventArgs e)
    {
        if (controller is not null) await controller.PrepareAsync();
    }

    private void SelectUnit(object sender, SelectionChangedEventArgs e)
        => controller?.Select(UnitsBox.SelectedItem as MonitorPurchasedUnit);

    internal void Close()
    {
        if (controller is not null)
        {
            controller.PropertyChanged -= Changed;
            controller.Dispose();
            controller = null;
        }
        RefreshUi();
    }
}
