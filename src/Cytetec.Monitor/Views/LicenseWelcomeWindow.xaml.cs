/*
 * Hosts several license paths in one window: an activation-code form, purchased-license and
 * pending-access recovery panels, a computer-bound trial controller, an email enrollment
 * controller and a self-recovery controller. Each controller raises PropertyChanged, and its
 * handler moves to the dispatcher and copies the controller's message and flags into text, button
 * states and visibility. Async handlers keep the controller they started with and reload the
 * dashboard license only if the window is still open and that same controller is still attached.
 * Closing the window cancels the shared preparation token, unsubscribes and disposes the trial,
 * enrollment and recovery controllers, closes both panels, then calls Dispose.
 */
using Cytetec.Monitor.Services;
using System;
using System.Threading;
using System.Windows;
using Cytetec.Monitor.ViewModels;

namespace Cytetec.Monitor.Views;

/// <summary>
/// WPF window that guides the user through license provisioning or recovery
/// of their computer-bound trial/licence.
/// </summary>
public partial class LicenseWelcomeWindow : Window, IDisposable
{
    /// <summary>
    /// Replaced only through AttachTrial and cleared by DetachTrial, which also disposes it, so
    /// handlers compare it by reference after each await.
    /// </summary>
    private ComputerTrialController? trial;
    /// <summary>
    /// When null, the self-recovery panel is never made visible and the recovery handlers return at
    /// once.
    /// </summary>
    private readonly ComputerTrialRecoveryController? recovery;
    /// <summary>
    /// Builds a fresh trial controller after recovery reports that the original references were
    /// retained.
    /// </summary>
    private readonly Func<ComputerTrialController> createTrial;
    /// <summary>
    /// Swapped only through AttachEnrollment, so the previous controller is always unsubscribed and
    /// disposed first.
    /// </summary>
    private MonitorTrialEnrollmentController? enrollment;
    /// <summary>
    /// Set first in the Closed handler and checked after awaits, so late continuations do not write
    /// to a closed window.
    /// </summary>
    private bool windowClosed;
    /// <summary>
    /// Passed to preparation and activation calls; cancelled on close and again in Dispose.
    /// </summary>
    private readonly CancellationTokenSource preparationLifetime = new();
    /// <summary>
    /// Blocks a second trial preparation while one is still awaited.
    /// </summary>
    private bool preparing;
    private bool disposed;
    /// <summary>
    /// Assigned in the full constructor; the null! initializer only satisfies nullable analysis.
    /// </summary>
    private readonly DashboardViewModel viewModel = null!;

    /// <summary>
    /// Builds the recovery, trial-factory and enrollment controllers from the view model, then
    /// attaches the given purchased-license controller or one from the view model; the panel is
    /// shown only when one exists.
    /// </summary>
    public LicenseWelcomeWindow(DashboardViewModel viewModel, ComputerTrialController? trial = null, MonitorPurchasedLicenseController? purchased = null)
        : this(viewModel, trial, viewModel.CreateTrialRecoveryController(), viewModel.CreateTrialController, viewModel.CreateTrialEnrollmentController())
    {
        var controller = purchased ?? viewModel.CreatePurchasedLicenseController();
        if (controller is not null) { PurchasedLicenses.Attach(controller); PurchasedLicenses.Visibility = Visibility.Visible; }
    }
    /// <summary>
    /// Passes no enrollment, so the enrollment panel gets a controller only later, from
    /// TrialContextChanged or StartTrial.
    /// </summary>
    internal LicenseWelcomeWindow(DashboardViewModel viewModel, ComputerTrialController? trial,
        ComputerTrialRecoveryController recovery, Func<ComputerTrialController> createTrial)
        : this(viewModel, trial, recovery, createTrial, null)
    {
    }
    internal LicenseWelcomeWindow(DashboardViewModel viewModel, ComputerTrialController? trial,
        ComputerTrialRecoveryController recovery, Func<ComputerTrialController> createTrial,
        MonitorTrialEnrollmentController? enrollment)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Each time content is rendered, the scroll view returns to the top.
        ContentRendered += (_, _) => WelcomeContent.ScrollToTop();
        this.viewModel = viewModel;
        // A newly applied purchased license reloads dashboard license state unless the window has
        // closed meanwhile.
        PurchasedLicenses.LicenseApplied += async (_, _) =>
        {
            if (!windowClosed) await viewModel.RefreshLicenseAsync();
        };
        this.recovery = recovery;
        this.createTrial = createTrial;
        var ownerRecovery = viewModel.CreatePendingAccessRecoveryController();
        if (ownerRecovery is not null)
        {
            PendingAccessRecovery.Attach(ownerRecovery); PendingAccessRecovery.Visibility = Visibility.Visible;
        }
        Closed += (_, _) =>
        {
            PendingAccessRecovery.Close(); PurchasedLicenses.Close();
        };
        // The immediate RecoveryChanged call fills the status and button state before any property
        // change arrives.
        if (recovery is not null)
        {
            SelfRecoveryPanel.Visibility = Visibility.Visible;
            recovery.PropertyChanged += RecoveryChanged;
            RecoveryChanged(null, EventArgs.Empty);
        }
        // Unsubscribed on close, so view-model notifications stop reaching this window.
        viewModel.TrialContextChanged += TrialContextChanged;
        // windowClosed is set before anything else so in-flight continuations stop;
        // AttachEnrollment(null) disposes enrollment and clears its fields; the final Dispose
        // skips Close because windowClosed is already true.
        Closed += (_, _) =>
        {
            windowClosed = true;
            preparationLifetime.Cancel();
            viewModel.TrialContextChanged -= TrialContextChanged;
            AttachEnrollment(null);
            EnrollmentCode.Clear();
            EnrollmentEmail.Clear();
            if (recovery is not null)
            {
                recovery.PropertyChanged -= RecoveryChanged;
                recovery.Dispose();
            }
            DetachTrial();
            Dispose();
        };
        this.trial = null;
        // With no trial controller but a recovery message, the trial steps show that message
        // instead.
        if (trial is null && !string.IsNullOrEmpty(viewModel.TrialRecoveryMessage))
        {
            AvailabilityMessage.Text = viewModel.TrialRecoveryMessage; TrialSteps.Visibility = Visibility.Visible;
        }
        AttachTrial(trial);
        AttachEnrollment(enrollment);
        // Preparation is possible but nothing is attached yet, so the hint explains that Start
        // only prepares verification.
        if (enrollment is null && viewModel.CanPrepareTrial)
        {
            ServiceUnavailableBanner.Visibility = Visibility.Collapsed;
            WebsiteHint.Text = "Choose Start to prepare email verification on this computer. This does not start the trial or request a verification email.";
        }
        // Caps the window at the work area but never below its minimum; for example MinHeight 600
        // and a 540-pixel work area give MaxHeight 600.
        MaxHeight = Math.Max(MinHeight, SystemParameters.WorkArea.Height);
        MaxWidth = Math.Max(MinWidth, SystemParameters.WorkArea.Width);
    }
    /// <summary>
    /// Resets email, code and consent even when next is null; a non-null controller hides the
    /// unavailable banner, is subscribed, synced once, and picks a hint by EmailVerified.
    /// </summary>
    private void AttachEnrollment(MonitorTrialEnrollmentController? next)
    {
        if (enrollment is not null) { enrollment.PropertyChanged -= EnrollmentChanged; enrollment.Dispose(); }
        enrollment = next; EnrollmentEmail.Clear(); EnrollmentCode.Clear(); EnrollmentConsent.IsChecked = false;
        if (next is null) return;
        ServiceUnavailableBanner.Visibility = Visibility.Collapsed;
        next.PropertyChanged += EnrollmentChanged;
        EnrollmentChanged(null, EventArgs.Empty);
        WebsiteHint.Text = next.EmailVerified
            ? "Use this computer's verified context. Starting a trial still requires explicit confirmation; an existing request keeps its original period."
            : "Verify your email here, then explicitly confirm activation. Preparing setup does not start the trial.";
    }
    /// <summary>
    /// The event may come from another thread, so work is queued to the dispatcher and the checks
    /// are repeated there, because the window may close or an enrollment may attach before the
    /// queued action runs.
    /// </summary>
    private void TrialContextChanged(object? sender, EventArgs e)
    {
        if (windowClosed || Dispatcher.HasShutdownStarted) return;
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (windowClosed || enrollment is not null) return;
            AttachEnrollment(viewModel.CreateTrialEnrollmentController());
            // The panel switches over only if the factory actually returned a controller.
            if (enrollment is not null) { EnrollmentPanel.Visibility = Visibility.Visible; TrialSteps.Visibility = Visibility.Collapsed; }
        });
    }
    /// <summary>
    /// Consent is checked before the code; the code is copied and the box cleared before awaiting,
    /// and the button stays disabled until finally, which prevents double submission.
    /// </summary>
    private async void ActivateKeygen(object sender, RoutedEventArgs e)
    {
        if (KeygenConsent.IsChecked != true)
        {
            KeygenStatus.Text = "Confirm the target computer before activating."; return;
        }
        if (string.IsNullOrWhiteSpace(KeygenCode.Password))
        {
            KeygenStatus.Text = "Enter your activation code."; return;
        }
        var code = KeygenCode.Password;
        KeygenCode.Clear();
        KeygenActivateButton.IsEnabled = false;
        KeygenStatus.Text = "Verifying activation and downloading the signed machine license…";
        try
        {
            await viewModel.ActivateKeygenAsync(code, preparationLifetime.Token);
            if (!windowClosed) KeygenStatus.Text = "License verified and saved. Offline use is available until the displayed expiry.";
        }
        catch (OperationCanceledException)
        {
            if (!windowClosed) KeygenStatus.Text = "Activation stopped. Retry on this computer to check the original result.";
        }
        catch (Exception ex)
        {
            // InvalidOperationException messages are shown as they are; any other failure gets
            // generic text.
            if (!windowClosed) KeygenStatus.Text = ex is InvalidOperationException
                ? ex.Message : "Activation could not be completed. Your existing license is unchanged.";
        }
        finally
        {
            code = string.Empty; if (!windowClosed) KeygenActivateButton.IsEnabled = true;
        }
    }
    private void ShowPurchasedLicenses(object sender, RoutedEventArgs e)
    {
        // Finds the panel's offset relative to the scroll content root and scrolls so the panel's
        // top sits at the top of the viewport.
        var panelPosition = KeygenActivationPanel.TranslatePoint(new Point(0, 0), (UIElement)WelcomeContent.Content);
        WelcomeContent.ScrollToVerticalOffset(panelPosition.Y);
        KeygenCode.Focus();
    }
    /// <summary>
    /// Three branches: show an attached enrollment, prepare a new one when the view model allows,
    /// or otherwise refresh the existing trial.
    /// </summary>
    private async void StartTrial(object sender, RoutedEventArgs e)
    {
        if (enrollment is not null)
        {
            EnrollmentPanel.Visibility = Visibility.Visible;
            TrialSteps.Visibility = Visibility.Collapsed;
            EnrollmentPanel.BringIntoView();
            return;
        }
        if (viewModel.CanPrepareTrial)
        {
            if (preparing || windowClosed) return;
            preparing = true;
            StartTrialButton.IsEnabled = false;
            TrialSteps.Visibility = Visibility.Visible;
            AvailabilityMessage.Text = "Preparing a temporary verification session. The trial has not started.";
            try
            {
                var preparation = await viewModel.PrepareTrialAsync(preparationLifetime.Token);
                if (windowClosed) return;
                // Only these two results lead to enrollment; any other string, or a null
                // controller from the factory, falls through to the read-only recovery message.
                if (preparation == "PENDING_READY" || preparation == "VERIFIED_READY")
                {
                    AttachEnrollment(viewModel.CreateTrialEnrollmentController());
                    if (enrollment is not null)
                    {
                        EnrollmentPanel.Visibility = Visibility.Visible; TrialSteps.Visibility = Visibility.Collapsed;
                        EnrollmentPanel.BringIntoView();
                        return;
                    }
                }
                AvailabilityMessage.Text = "Setup is unconfirmed or an original request already exists. Keep the original reference and use read-only recovery below. No replacement request or email was sent.";
                var ownerRecovery = viewModel.CreatePendingAccessRecoveryController();
                if (ownerRecovery is not null)
                {
                    PendingAccessRecovery.Attach(ownerRecovery);
                    PendingAccessRecovery.Visibility = Visibility.Visible;
                }
            }
            catch
            {
                if (!windowClosed) AvailabilityMessage.Text = "Setup is unconfirmed. Keep the original reference; do not submit a replacement request.";
            }
            finally { preparing = false; if (!windowClosed) StartTrialButton.IsEnabled = enrollment is not null; }
            return;
        }
        // No preparation is possible, so the existing trial is refreshed and its license
        // retrieved, and the dashboard reloads only if that trial is still current.
        TrialSteps.Visibility = Visibility.Visible; TrialSteps.BringIntoView();
        var current = trial;
        if (current is not null)
        {
            await current.RefreshAndRetrieveAsync();
            if (!windowClosed && ReferenceEquals(trial, current)) await viewModel.RefreshLicenseAsync();
        }
    }
    /// <summary>
    /// Invoke runs synchronously on the UI thread; the check inside repeats because the window or
    /// enrollment may change before it runs.
    /// </summary>
    private void EnrollmentChanged(object? sender, EventArgs e)
    {
        if (enrollment is null) return;
        Dispatcher.Invoke(() =>
        {
            if (windowClosed || enrollment is null) return;
            EnrollmentStatus.Text = enrollment.Message;
            SendCodeButton.IsEnabled = enrollment.CanSendCode;
            EnrollmentEmail.IsEnabled = enrollment.CanSendCode;
            VerifyCodeButton.IsEnabled = enrollment.CanVerify; EnrollmentCode.IsEnabled = enrollment.CanVerify;
            ActivateEnrollmentButton.IsEnabled = enrollment.CanStart; EnrollmentConsent.IsEnabled = enrollment.CanStart;
            ActivateEnrollmentButton.Visibility = EnrollmentConsent.Visibility =
                enrollment.CanStart ? Visibility.Visible : Visibility.Collapsed;
            EnrollmentVerificationFields.Visibility = enrollment.EmailVerified ? Visibility.Collapsed : Visibility.Visible;
            // Once the email is verified, the entered values are cleared and the send and verify
            // buttons hidden.
            if (enrollment.EmailVerified) { EnrollmentEmail.Clear(); EnrollmentCode.Clear(); SendCodeButton.Visibility = VerifyCodeButton.Visibility = Visibility.Collapsed; }
            // While CanCheck is true, the Start button's label changes to a check of the original
            // request.
            StartTrialButton.Content = enrollment.CanCheck ? "Check original trial request" : "Start 30-day trial";
            CheckEnrollmentButton.Visibility = enrollment.CanCheck ? Visibility.Visible : Visibility.Collapsed;
            CheckEnrollmentButton.IsEnabled = enrollment.CanCheck;
            CancelRetrievalButton.Visibility = enrollment.CanCancelAutomaticRetrieval ? Visibility.Visible : Visibility.Collapsed;
            CancelRetrievalButton.IsEnabled = enrollment.CanCancelAutomaticRetrieval;
            // Scrolling is deferred to Loaded priority so layout applies the visibility changes
            // first, and it is skipped while the controller is busy.
            if (!enrollment.Busy && EnrollmentPanel.IsVisible)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (IsLoaded && EnrollmentPanel.IsVisible) EnrollmentStatus.BringIntoView();
                }, System.Windows.Threading.DispatcherPriority.Loaded);
            }
        });
    }
    private async void SendEnrollmentCode(object sender, RoutedEventArgs e)
    {
        if (enrollment is not null) await enrollment.SendCodeAsync(EnrollmentEmail.Text);
    }
    private async void VerifyEnrollmentCode(object sender, RoutedEventArgs e)
    {
        if (enrollment is not null)
        {
            // The code is read and cleared before the await, so it does not stay on screen during
            // verification.
            var code = EnrollmentCode.Text;
            EnrollmentCode.Clear();
            await enrollment.VerifyAsync(code);
        }
    }
    private async void ActivateEnrollment(object sender, RoutedEventArgs e)
    {
        // Captured so the license reload happens only if this same controller finished and is
        // still attached.
        var current = enrollment;
        if (current is not null)
        {
            // Consent is passed as a bool; the controller decides what an unchecked box means.
            await current.StartAsync(EnrollmentConsent.IsChecked == true);
            if (!windowClosed && ReferenceEquals(enrollment, current) && current.Completed)
                await viewModel.RefreshLicenseAsync();
        }
    }
    private async void CheckEnrollment(object sender, RoutedEventArgs e)
    {
        var current = enrollment;
        if (current is not null)
        {
            await current.CheckAsync(); if (!windowClosed && ReferenceEquals(enrollment, current) && current.Completed) await viewModel.RefreshLicenseAsync();
        }
    }
    /// <summary>
    /// Does nothing when no enrollment is attached.
    /// </summary>
    private void CancelRetrieval(object sender, RoutedEventArgs e) => enrollment?.CancelAutomaticRetrieval();
    /// <summary>
    /// Copies the trial message and refresh/retrieve availability to the UI synchronously on the
    /// dispatcher.
    /// </summary>
    private void TrialChanged(object? sender, EventArgs e)
    {
        if (trial is null) return;
        Dispatcher.Invoke(() =>
        {
            AvailabilityMessage.Text = trial.Message;
            RefreshTrialButton.IsEnabled = trial.CanRefresh;
            RetrieveTrialButton.IsEnabled = trial.CanRetrieve;
        });
    }
    private async void RefreshTrial(object sender, RoutedEventArgs e)
    {
        var currentTrial = trial;
        // Same capture-and-compare pattern as StartTrial, so a trial swapped during the await does
        // not trigger a reload.
        if (currentTrial is not null) { await currentTrial.RefreshAndRetrieveAsync(); if (!windowClosed && ReferenceEquals(trial, currentTrial)) await viewModel.RefreshLicenseAsync(); }
    }
    private async void RetrieveTrial(object sender, RoutedEventArgs e)
    {
        // Unlike RefreshTrial, this does not reload the dashboard license afterwards.
        if (trial is not null) await trial.RetrieveAsync();
    }
    /// <summary>
    /// Hides the connected actions even when no trial was attached.
    /// </summary>
    private void DetachTrial()
    {
        if (trial is not null) { trial.PropertyChanged -= TrialChanged; trial.Dispose(); trial = null; }
        ConnectedTrialActions.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// Disposes any current trial first, then subscribes the new one and syncs its state once; null
    /// leaves the trial actions hidden.
    /// </summary>
    private void AttachTrial(ComputerTrialController? controller)
    {
        DetachTrial();
        trial = controller;
        if (trial is null) return;
        ServiceUnavailableBanner.Visibility = Visibility.Collapsed;
        ConnectedTrialActions.Visibility = Visibility.Visible;
        trial.PropertyChanged += TrialChanged;
        TrialChanged(null, EventArgs.Empty);
    }
    private void RecoveryChanged(object? sender, EventArgs e)
    {
        // Writes the recovery message and whether Find is allowed to the UI.
        if (recovery is null) return;
        Dispatcher.Invoke(() =>
        {
            RecoveryStatus.Text = recovery.Message;
            FindTrialButton.IsEnabled = recovery.CanFind;
        });
    }
    private async void FindExistingTrial(object sender, RoutedEventArgs e)
    {
        if (recovery is null) return;
        // The current trial is detached before searching so its controller is not used alongside
        // the recovered references.
        DetachTrial();
        await recovery.FindAsync();
        // Stops if the window was unloaded while the search ran.
        if (!IsLoaded) return;
        if (recovery.Result?.Retained == true)
        {
            // A retained result moves enrollment to its verified stage and attaches a freshly
            // created trial controller.
            enrollment?.RefreshVerifiedStage(); AttachTrial(createTrial());
            TrialSteps.Visibility = Visibility.Visible;
            AvailabilityMessage.Text = "Original trial references recovered. Refresh the original result before retrieving its license; do not start a new trial.";
            // Waits for Loaded priority so the newly shown steps are laid out before scrolling.
            await Dispatcher.InvokeAsync(() => SelfRecoveryPanel.BringIntoView(),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
        else if (IsLoaded) enrollment?.BlockUnconfirmedRecovery();
    }
    private void CloseWelcome(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The disposed flag makes repeat calls return at once; a direct call on an open window runs
    /// Close, whose handler calls Dispose again and stops at that flag before the token is
    /// cancelled and disposed.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (!windowClosed) Close();
        preparationLifetime.Cancel();
        preparationLifetime.Dispose();
        GC.SuppressFinalize(this);
    }
}
