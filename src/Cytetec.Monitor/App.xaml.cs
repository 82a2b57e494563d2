using System.Windows;
using Cytetec.Deployment;
using Cytetec.Monitor.Services;
using Cytetec.Monitor.ViewModels;
using Cytetec.Monitor.Views;

namespace Cytetec.Monitor;

/// <summary>
/// Startup order: maintenance guard, trial launch from the app folder, main window, licence
/// check, then the welcome window when no licence is present. MainWindow shuts the view model
/// down when it closes; OnExit then releases the trial source and the guard.
/// </summary>
public partial class App : Application
{
    /// <summary>Held while Monitor runs, so Setup and Uninstall can see it is in use.</summary>
    internal const string ActivityName = "Global\\Cytetec.CanMonitor.Activity";

    private MonitorMaintenanceGuard? guard;
    private MonitorUnifiedTrialSource? trialSource;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try { guard = MonitorMaintenanceGuard.Enter(ActivityName, AppContext.BaseDirectory); }
        catch (InvalidOperationException exception)
        {
            MessageBox.Show(exception.Message, "Cytetec CAN Monitor", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown();
            return;
        }
        // A launch without a binding (no or disabled startup file, no computer identity) still
        // starts; trial features then stay unavailable.
        MonitorTrialLaunchResult launch = MonitorTrialApplicationBootstrap.ReadUnifiedFromDirectory(AppContext.BaseDirectory,
            WindowsTrialComputerIdentity.Read, null, TimeProvider.System, MonitorTrialReferenceStore.ForCurrentUser(), out trialSource,
            useServicePairingCode: true);
        DashboardViewModel viewModel = DashboardViewModel.CreateForTrialLaunch(launch, WindowsTrialComputerIdentity.Read);
        var window = new MainWindow(viewModel);
        MainWindow = window;
        window.Show();
        await viewModel.RefreshLicenseAsync();
        var preferences = new LicenseOnboardingPreferences();
        // Skipped if the main window was closed while the licence was being read.
        if (window.IsVisible && preferences.ShouldShow(viewModel.CurrentLicenseStatus))
        {
            new LicenseWelcomeWindow(viewModel) { Owner = window }.ShowDialog();
            preferences.RememberDismissal();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        trialSource?.Dispose();
        guard?.Dispose();
        base.OnExit(e);
    }
}
