/*
 * Hosts the email-recovery dialogue as a thin view over a MonitorPendingAccessRecoveryController
 * that Attach hands in and Close detaches and disposes. Each Changed notification, and each attach
 * or close, runs RefreshUi, which rebuilds every enabled flag, visibility and text from the
 * controller's current state. Buttons only forward input to the controller's async steps, so the
 * order Send, Verify, Restore follows from the Can* flags the controller exposes.
 */
using System.Windows;
using System.Windows.Controls;
using Cytetec.Monitor.Services;

namespace Cytetec.Monitor.Views;

/// <summary>Bounded email-recovery dialogue with explicit Verify and Restore steps.</summary>
public partial class PendingAccessRecoveryPanel : UserControl
{
    private MonitorPendingAccessRecoveryController? controller;

    public PendingAccessRecoveryPanel()
    {
        InitializeComponent();
        // Both hooks ask the controller to reload whenever the panel is loaded or shown again;
        // until Attach runs, controller is null and nothing happens.
        Loaded += (_, _) => controller?.Refresh();
        IsVisibleChanged += (_, _) => { if (IsVisible) controller?.Refresh(); };
        RefreshUi();
    }

    internal void Attach(MonitorPendingAccessRecoveryController next)
    {
        // Close runs first so any previous controller is unsubscribed and disposed before the new
        // one is stored; the panel owns whatever it is given.
        Close();
        controller = next;
        controller.PropertyChanged += Changed;
        RefreshUi();
    }

    private void Changed(object? sender, EventArgs e)
    {
        // Property changes may be raised off the UI thread; Invoke blocks that thread until
        // RefreshUi has run on the dispatcher.
        if (Dispatcher.CheckAccess()) RefreshUi();
        else Dispatcher.Invoke(RefreshUi);
    }

    private void RefreshUi()
    {
        // With no controller every control is disabled and these fallback texts show.
        OriginalReference.Text = controller?.OriginalRequest ?? "Recovery is unavailable in this build.";
        EmailBox.IsEnabled = SendButton.IsEnabled = controller?.CanSendCode == true;
        CodeBox.IsEnabled = VerifyButton.IsEnabled = controller?.CanVerify == true;
        RestoreButton.IsEnabled = controller?.CanRecover == true;
        CheckButton.IsEnabled = controller?.CanCheck == true;
        CheckButton.Visibility = controller?.CanCheck == true ? Visibility.Visible : Visibility.Collapsed;
        ReadButton.IsEnabled = controller?.CanReadOriginal == true;
        ContinueButton.Visibility = controller?.ContinuationAvailable == true
            ? Visibility.Visible
            : Visibility.Collapsed;
        ContinueButton.IsEnabled = controller?.CanContinue == true;
        Status.Text = controller?.Message ?? "No recovery service has been connected.";
        History.Text = controller?.HistoryText ?? "";
        // After the email step reports EmailVerified, the typed code and address are wiped so they
        // don't stay on screen.
        if (controller?.Phase == "EmailVerified")
        {
            CodeBox.Clear();
            EmailBox.Clear();
        }
        if (controller is { Busy: false } && IsVisible)
        {
            // Deferred to Loaded priority so layout has settled before the status line is scrolled
            // into view, and only when the controller is idle.
            _ = Dispatcher.BeginInvoke(() =>
            {
                if (IsLoaded && IsVisible) Status.BringIntoView();
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    private async void Send(object sender, RoutedEventArgs e)
    {
        if (controller is not null) await controller.SendCodeAsync(EmailBox.Text);
    }

    private async void Verify(object sender, RoutedEventArgs e)
    {
        if (controller is null) return;
        var code = CodeBox.Text;
        // The code is copied and the box cleared before awaiting, so the entered code is gone from
        // the UI while verification runs.
        CodeBox.Clear();
        await controller.VerifyAsync(code);
    }

    private async void Restore(object sender, RoutedEventArgs e)
    {
        if (controller is not null) await controller.RecoverAsync();
    }

    private async void Check(object sender, RoutedEventArgs e)
    {
        if (controller is not null) await controller.CheckAsync();
    }

    private async void Read(object sender, RoutedEventArgs e)
    {
        if (controller is not null) await controller.ReadOriginalAsync();
    }

    private async void Continue(object sender, RoutedEventArgs e)
    {
        if (controller is not null) await controller.ContinueAsync(true);
    }

    internal void Close()
    {
        if (controller is not null)
        {
            controller.PropertyChanged -= Changed;
            controller.Dispose();
            controller = null;
        }
        // The input boxes are cleared even with no controller, so RefreshUi then shows the
        // unconnected state with empty fields.
        CodeBox.Clear();
        EmailBox.Clear();
        RefreshUi();
    }
}
