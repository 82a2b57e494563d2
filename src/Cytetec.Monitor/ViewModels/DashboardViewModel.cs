/*
 * Drives the CAN monitor dashboard across three workspace modes (live hardware, offline demo and
 * ASC file replay) and turns a CanSession's frames and statistics into bindable text, rows, gauges
 * and session history. Session work goes through Begin and ExecuteAsync, which let one operation
 * run at a time. ConnectAsync or StartAscReplayAsync start a reader task that fills the shared
 * MonitorBuffer; hardware connects also start an ASC recorder, and a DBC signal decoder is
 * attached whenever a DBC is loaded. A 250 ms timer calls Tick to derive rate, status and fault
 * cleanup, and a 60 s timer refreshes the license that gates hardware connects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Cytetec.Dbc.Models;
using Cytetec.Dbc.Parsers;
using Cytetec.Can;
using Cytetec.Diagnostics;
using Cytetec.Hardware.CandleLight;
using Cytetec.Hardware.Kvaser;
using Cytetec.Hardware.Pcan;
using Cytetec.Hardware.Vector;
using Cytetec.Hardware.Zlg;
using Cytetec.Monitor.Models;
using Cytetec.Monitor.Services;
using Cytetec.Monitor.Views;
using Cytetec.Signals;
using Cytetec.Signals.Models;
using Cytetec.Licensing;

namespace Cytetec.Monitor.ViewModels;

public sealed class DashboardViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// False when the view model was built without a launch binding, because the null-conditional
    /// access yields null and the comparison with true then fails.
    /// </summary>
    public bool CanPrepareTrial => trialBinding?.CanPreparePending == true;
    /// <summary>
    /// Without a launch binding this completes at once with the fixed TRIAL_SOURCE_UNAVAILABLE
    /// result instead of throwing. Otherwise the binding prepares the pending trial with this view
    /// model's license service and the caller's token.
    /// </summary>
    public Task<string> PrepareTrialAsync(CancellationToken ct)
    { return trialBinding?.PreparePendingAsync(_license, ct) ?? Task.FromResult("TRIAL_SOURCE_UNAVAILABLE"); }
    /// <summary>
    /// Handlers are forwarded to the launch binding's VerifiedContextChanged event. With no
    /// binding, adding and removing a handler do nothing, so a handler added here is never called.
    /// </summary>
    public event EventHandler TrialContextChanged
    { add { if (trialBinding is not null) trialBinding.VerifiedContextChanged += value; } remove { if (trialBinding is not null) trialBinding.VerifiedContextChanged -= value; } }
    /// <summary>
    /// These return null when the view model was built without a launch binding, because the
    /// factory delegates are assigned only when a binding exists.
    /// </summary>
    public MonitorPendingAccessRecoveryController? CreatePendingAccessRecoveryController() => createPendingAccessRecovery?.Invoke();
    public MonitorTrialEnrollmentController? CreateTrialEnrollmentController() => createEnrollment?.Invoke();
    public MonitorPurchasedLicenseController? CreatePurchasedLicenseController()
    {
        // No purchased-license controller is created during shutdown.
        if (_closing) return null;
        // Also null when there is no launch binding; otherwise the binding builds the controller
        // around this view model's license service.
        return trialBinding?.CreatePurchasedController(_license);
    }
    /// <summary>
    /// Both delegate to the trial startup object chosen in the constructor, so the kind of
    /// controller returned depends on whether a launch, a persistent recovery context or a session
    /// source was supplied.
    /// </summary>
    public ComputerTrialController CreateTrialController() => _trialStartup.CreateController();
    public ComputerTrialRecoveryController CreateTrialRecoveryController() => _trialStartup.CreateRecoveryController();
    /// <summary>
    /// A non-empty launch message wins over the startup's own recovery message. The launch message
    /// is empty when the view model was not built from a launch.
    /// </summary>
    public string TrialRecoveryMessage => string.IsNullOrEmpty(_trialLaunchMessage) ? _trialStartup.RecoveryMessage : _trialLaunchMessage;
    public TrialReferenceState RetainPairedTrialReference() => _trialStartup.RetainPairedOriginal();
    /// <summary>
    /// Public entry point for callers without a launch result. It forwards every argument to the
    /// private constructor with no launch and a null license path.
    /// </summary>
    public DashboardViewModel(MonitorLicenseService? license = null, IVendorSetupService? setupService = null, Uri? trialOrigin = null, Func<MonitorTrialSession?>? trialSession = null, Func<Cytetec.Licensing.TrialDeviceIdentityV2>? computerIdentity = null, Func<MonitorTrialPersistentContext?>? trialRecovery = null, MonitorTrialReferenceStore? trialReferences = null) : this(license, setupService, trialOrigin, trialSession, computerIdentity, trialRecovery, trialReferences, null, null) { }
    /// <summary>
    /// Builds a view model whose license identity reader, trial startup and trial controllers all
    /// come from the launch binding. Every other context source is passed as null, so the
    /// single-source check in the constructor always passes. A null launch throws before
    /// construction starts.
    /// </summary>
    internal static DashboardViewModel CreateForTrialLaunch(MonitorTrialLaunchResult launch, Func<Cytetec.Licensing.TrialDeviceIdentityV2>? localComputer = null)
        => new(null, null, null, null, localComputer, null, null, launch ?? throw new ArgumentNullException(nameof(launch)), null);
    /// <summary>
    /// The license service is created first, because the trial startup and the controller factory
    /// delegates capture it. Commands are built before the timers start, and the first license
    /// refresh is queued at the end so its result can update them.
    /// </summary>
    private DashboardViewModel(MonitorLicenseService? license, IVendorSetupService? setupService, Uri? trialOrigin, Func<MonitorTrialSession?>? trialSession, Func<Cytetec.Licensing.TrialDeviceIdentityV2>? computerIdentity, Func<MonitorTrialPersistentContext?>? trialRecovery, MonitorTrialReferenceStore? trialReferences, MonitorTrialLaunchResult? launch, string? licensePath = null)
    {
        // The wrapper exposes the private collection read-only; entries are only added or replaced
        // inside ArchiveSessionPresentation.
        SessionHistory = new ReadOnlyObservableCollection<MonitorSessionSnapshot>(_sessionHistory);
        _setupService = setupService ?? new VendorSetupService();
        // The license service is disposed on shutdown only if this view model created it.
        _ownsLicense = license is null;
        // When a launch binding is given, its computer-identity reader replaces the
        // computerIdentity argument.
        _license = license ?? new MonitorLicenseService(licensePath, localComputerIdentity: launch?.Binding is { } readBinding ? readBinding.ReadComputerIdentity : computerIdentity);
        // Kept so TrialRecoveryMessage can prefer it over the startup's message; without a launch
        // it stays empty.
        _trialLaunchMessage = launch?.Message ?? "";
        trialBinding = launch?.Binding;
        // The delegates capture trialBinding and _license instead of creating controllers now, so
        // each public Create call asks the binding again at that moment.
        if (trialBinding is not null) createEnrollment = () => trialBinding.CreateEnrollmentController(_license);
        if (trialBinding is not null) createPendingAccessRecovery = () => trialBinding.CreatePendingAccessRecoveryController(_license);
        // Exactly one source of trial context is allowed. trialReferences needs trialRecovery, and
        // trialRecovery cannot be combined with trialSession.
        if (trialRecovery is null && trialReferences is not null || trialRecovery is not null && trialSession is not null) throw new ArgumentException("EXPLICIT_SINGLE_TRIAL_CONTEXT_SOURCE_REQUIRED");
        // Startup is chosen in this order: with a launch, the binding's startup, or a license-only
        // startup when the launch has no binding; without a launch, a persistent startup when a
        // recovery context is given, which then requires trialOrigin; otherwise a startup built
        // from the license, the origin and the optional session source.
        _trialStartup = launch is null ? trialRecovery is not null ? MonitorTrialStartup.CreatePersistent(_license, trialOrigin ?? throw new ArgumentException("TRIAL_ORIGIN_REQUIRED"), trialRecovery, trialReferences) : new MonitorTrialStartup(_license, trialOrigin, trialSession) : launch.Binding?.CreateStartup(_license) ?? new MonitorTrialStartup(_license);
        // The first entry has no factory and stands for the offline demo; StartDemoCoreAsync and
        // the demo restore rely on it being Vendors[0]. The last entry is marked reserved, so it
        // is listed among hardware vendors but refresh and connect refuse it.
        Vendors = new[]
        {
            new VendorChoice("Offline Demo / DEMO", null),
            new VendorChoice("PEAK · PCAN", new PcanAdapterFactory()),
            new VendorChoice("ZLG", new ZlgAdapterFactory()),
            new VendorChoice("Kvaser", new KvaserAdapterFactory()),
            new VendorChoice("Vector", new VectorAdapterFactory()),
            new VendorChoice("CANable / CandleLight（gs_usb）", new CandleLightAdapterFactory()),
            new VendorChoice("Cytetec") { IsReserved = true }
        };
        // The placeholder is written to the field directly, so the SelectedVendor setter's resets
        // and status text do not run during construction.
        _selectedVendor = AdapterPlaceholder;
        // Refresh is only possible in Live Monitor with a real vendor factory, and not during a
        // setup check.
        RefreshCommand = new Command(() => _setupOperation = DiscoverAsync(), () => IsLiveWorkspace && CanConfigure && !IsCheckingSetup && !SelectedVendor.IsReserved && SelectedVendor.Factory is not null);
        // A hardware connect needs an active license. The demo, which has no factory, does not.
        ConnectCommand = new Command(() => Begin(ConnectAsync), () => IsLiveWorkspace && CanConfigureHardware && SelectedDevice?.Device.IsAvailable == true && SelectedBitrate.HasValue && (SelectedVendor.Factory is null || _licenseState.IsActive));
        // Disconnect needs an open session and no running operation; the same method also ends
        // replays and demos.
        DisconnectCommand = new Command(() => Begin(DisconnectAsync), () => IsConnected && !IsBusy);
        DemoCommand = new Command(() => Begin(StartDemoCoreAsync), () => CanConfigure);
        // Resuming refreshes the rows at once, because Tick leaves the rows and chart untouched
        // while the view is paused.
        PauseCommand = new Command(() => { IsPaused = !IsPaused; if (!IsPaused) RefreshRows(); }, () => IsConnected);
        // Flipping IsTraceMode switches DisplayMode between the chronological trace and the ID
        // aggregate; it is always allowed.
        ToggleModeCommand = new Command(() => IsTraceMode = !IsTraceMode, () => true);
        // Clearing only empties the view buffer. Recording and the session counters go on.
        ClearCommand = new Command(() => { _buffer.Clear(); RefreshRows(); AddEvent("Frame view cleared; ASC recording and receive counters continue."); });
        // Has no CanExecute, so the record folder can be opened in any state; a failure is logged
        // as an event rather than thrown.
        OpenRecordFolderCommand = new Command(OpenRecordFolder);
        // License import and request export go through Begin like connects, so they are refused
        // while another operation runs or shutdown has begun.
        ImportLicenseCommand = new Command(() => Begin(ImportLicenseAsync), () => !IsBusy && !_closing);
        ExportLicenseRequestCommand = new Command(() => Begin(ExportLicenseRequestAsync), () => !IsBusy && !_closing);

        // Outside the demo only an external DBC can be loaded or cleared, and inside the demo only
        // the built-in demo DBC can be loaded. Signal selection needs only a loaded DBC.
        LoadDbcCommand = new Command(OpenDbcFileDialog, () => !IsSimulatedDemo && !IsBusy);
        LoadDemoDbcCommand = new Command(LoadDemoDbc, () => IsSimulatedDemo && !IsBusy);
        SelectSignalsCommand = new Command(OpenSignalSelectionDialog, () => HasDbc);
        ClearDbcCommand = new Command(ClearDbc, () => HasDbc && !IsSimulatedDemo && !IsBusy);
        SwitchToFramesViewCommand = new Command(() => IsSignalsView = false);
        SwitchToSignalsViewCommand = new Command(() => IsSignalsView = true);

        // Loading a trace has no CanExecute, but the analysis itself runs through Begin, so it is
        // dropped without a message while another operation is busy.
        LoadAscCommand = new Command(OpenAscFileDialog);
        LoadDemoAscCommand = new Command(LoadDemoAscTrace);
        // Starting needs a loaded trace file that still exists on disk, plus no open session and
        // no running operation.
        StartReplayCommand = new Command(() => Begin(StartAscReplayAsync), () => CanStartReplay && CanConfigure);
        // A replay is an ordinary CanSession, so stopping it runs the normal disconnect path.
        StopReplayCommand = new Command(() => Begin(DisconnectAsync), () => IsReplaying && !IsBusy);
        // Pausing is only offered while a replay session is active.
        ToggleReplayPauseCommand = new Command(ToggleReplayPause, () => IsReplaying);

        // The 250 ms UI refresh runs at background priority, below input and rendering.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(250) };
        // Tick runs even without a session, so the gauges and signal cards are refreshed or reset
        // while idle.
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        // The license is refreshed once right away and then every 60 s. Until the first result
        // arrives, _licenseState stays Missing and hardware connects remain blocked.
        _licenseTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(60) };
        _licenseTimer.Tick += (_, _) => QueueLicenseRefresh();
        _licenseTimer.Start();
        QueueLicenseRefresh();
        AddEvent("Cytetec CAN Monitor ready · Classical CAN · Hardware sessions record ASC automatically");
    }

    private readonly MonitorLicenseService _license;
    private readonly MonitorTrialStartup _trialStartup;
    /// <summary>
    /// Set only when a launch binding exists; a null delegate makes the matching public Create
    /// method return null.
    /// </summary>
    private readonly Func<MonitorTrialEnrollmentController?>? createEnrollment;
    private readonly Func<MonitorPendingAccessRecoveryController?>? createPendingAccessRecovery;
    private readonly MonitorTrialLaunchBinding? trialBinding; private readonly string _trialLaunchMessage;
    private readonly bool _ownsLicense;
    private readonly DispatcherTimer _timer;
    private readonly DispatcherTimer _licenseTimer;
    /// <summary>
    /// Frames shown in the view, with 2,048 passed as its size. The reader task adds frames from a
    /// thread-pool thread while RefreshRows and ArchiveSessionPresentation take snapshots on the UI
    /// thread.
    /// </summary>
    private readonly MonitorBuffer _buffer = new(2048);
    /// <summary>
    /// Cancelled once by ShutdownAsync. Session connects, reader stop sources, setup checks, trace
    /// analysis and activations all use or link to its token, so shutdown stops each of them.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// The pending periodic refresh. QueueLicenseRefresh checks its completion to avoid overlapping
    /// refreshes, and ShutdownAsync awaits it.
    /// </summary>
    private Task _licenseRefresh = Task.CompletedTask;
    /// <summary>
    /// Starts as Missing, so NeedsLicenseOnboarding is true and ConnectCommand refuses hardware
    /// until a refresh applies a real result.
    /// </summary>
    private LicenseValidationResult _licenseState = new(LicenseStatus.Missing, "Checking license...");
    /// <summary>
    /// Non-null exactly while a demo, hardware or replay session is open; IsConnected, CanConfigure
    /// and most labels derive from it.
    /// </summary>
    private CanSession? _session;
    /// <summary>
    /// Each of these is a separate subscription on the session: _subscription feeds the view
    /// buffer, and _dbcSubscription feeds the signal decoder.
    /// </summary>
    private FrameSubscription? _subscription;
    private FrameSubscription? _dbcSubscription;
    private DbcSignalDecoder? _signalDecoder;
    /// <summary>
    /// _readerStop cancels the reader task that drains _subscription. _reader starts as a completed
    /// task and is awaited in DisconnectAsync after the session has been disposed.
    /// </summary>
    private CancellationTokenSource? _readerStop;
    private Task _reader = Task.CompletedTask;
    /// <summary>
    /// The task last started by Begin or StartDemoAsync; ShutdownAsync awaits it before tearing the
    /// session down.
    /// </summary>
    private Task _operation = Task.CompletedTask;
    /// <summary>
    /// _rates holds up to 240 chart points. _rateSamples holds (stopwatch ticks, received count)
    /// pairs for the sliding rate window computed in Tick.
    /// </summary>
    private readonly List<double> _rates = new();
    private readonly List<(long Ticks, long Received)> _rateSamples = new();
    /// <summary>
    /// Written by the reader task on a thread-pool thread and read by Tick on the UI thread, so
    /// both sides use Volatile.
    /// </summary>
    private string? _readerError;
    /// <summary>
    /// Lets Tick queue cleanup of a faulted session only once; each new connect or replay resets
    /// it.
    /// </summary>
    private bool _faultCleanupStarted;
    private bool _closing;
    private bool _isDemo;
    private bool _isReplaying;
    /// <summary>
    /// Keeps the fault message to one event-log entry per session, although Tick rewrites the fault
    /// status on every tick.
    /// </summary>
    private bool _faultLogged;
    /// <summary>
    /// Stopwatch timestamp taken when the session is stored; Tick derives Duration from it.
    /// </summary>
    private long _connectedAt;
    private VendorChoice _selectedVendor;
    private DeviceChoice? _selectedDevice;
    private uint? _selectedBitrate;
    /// <summary>
    /// Defaults to listen-only, so the channel configuration asks for listen-only unless the user
    /// turns it off before connecting.
    /// </summary>
    private bool _listenOnly = true;
    private bool _busy;
    private bool _paused;
    private string _filter = "";
    private bool _extendedOnly;
    private string _status = "Not Connected";
    private string _statusDetail = "Choose your adapter, device/channel and matching CAN bitrate, then connect.";
    private string _deviceHint = "Select your CAN adapter to discover devices.";
    private string _tone = "#94A3B8";
    private string _received = "0";
    private string _rate = "0";
    private string _unique = "0";
    private string _overflow = "0";
    private string _duration = "00:00:00";
    private string _lastFrame = "—";
    private string _viewNote = "Chronological Trace · Retains 2,048 frames · View is not a complete trace; ASC recording is independent.";
    private MonitorDisplayMode _displayMode = MonitorDisplayMode.ChronoTrace;
    private IReadOnlyList<FrameRow> _rows = Array.Empty<FrameRow>();
    private double[] _rateHistory = Array.Empty<double>();
    private DbcDatabase? _loadedDbc;
    private string _dbcName = "None";
    private string _dbcStatus = "No DBC loaded";
    private string _dbcSummary = "Load a vehicle DBC to decode received frames.";
    /// <summary>
    /// Keys of the signals listed in SignalRows. ApplyDbc selects every signal of a new DBC, and
    /// the selection dialog or a demo restore replaces the set.
    /// </summary>
    private HashSet<SignalKey> _monitoredSignalKeys = new();
    private bool _isSignalsView;
    private string _speedValue = "—"; private string _speedUnit = "km/h"; private string _speedStatus = "WAITING"; private string _speedTone = "#64748B";
    private string _rpmValue = "—"; private string _rpmUnit = "rpm"; private string _rpmStatus = "WAITING"; private string _rpmTone = "#64748B";
    private string _socValue = "—"; private string _socUnit = "%"; private string _socStatus = "WAITING"; private string _socTone = "#64748B";
    private string _tempValue = "—"; private string _tempUnit = "°C"; private string _tempStatus = "WAITING"; private string _tempTone = "#64748B";
    private string _recordStatus = "Recorder Ready";
    /// <summary>
    /// Hardware recordings go under the user's Documents folder. OpenRecordFolder creates it on
    /// demand.
    /// </summary>
    public string RecordDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CytetecMonitor", "CAN_Data");
    private AscTraceRecorder? _recorder;
    private FrameSubscription? _recordSubscription;
    public ObservableCollection<DeviceChoice> Devices { get; } = new();
    /// <summary>
    /// Bitrates offered for hardware, in bit/s. The demo ignores the choice, and replay always uses
    /// a fixed 250,000.
    /// </summary>
    public IReadOnlyList<uint> Bitrates { get; } = new[] { 125_000u, 250_000u, 500_000u, 1_000_000u };
    public ObservableCollection<EventEntry> Events { get; } = new();
    public ObservableCollection<SignalRowViewModel> SignalRows { get; } = new();
    private string _workspaceMode = "Live Monitor";
    public IReadOnlyList<string> WorkspaceModes { get; } = new[] { "Live Monitor", "File Replay", "Demo" };
    /// <summary>
    /// A vendor entry with no factory that means nothing is chosen. Code compares against it by
    /// reference, so this single instance must be the one placed in lists.
    /// </summary>
    public VendorChoice AdapterPlaceholder { get; } = new("Select your CAN adapter…");
    /// <summary>
    /// Four cards with indexes 0 to 3; ConfigureSignalCard and RestoreSignalCards rely on this
    /// fixed count of four.
    /// </summary>
    private Task _keygenActivation = Task.CompletedTask; public ObservableCollection<KeySignalCard> KeySignalCards { get; } = new(Enumerable.Range(0, 4).Select(static i => new KeySignalCard(i)));
    public IReadOnlyList<string> FrameViews { get; } = new[] { "Chronological Trace", "ID Aggregate" };

    /// <summary>
    /// Null until a trace has been analyzed successfully; CanStartReplay and the SelectedChannel
    /// re-analysis check it.
    /// </summary>
    private string _ascReplayFilePath;
    private string _ascReplayFileName = "None";
    private string _ascReplayStatus = "No ASC trace loaded";
    private string _ascReplaySummary = "Select an ASC file to replay offline CAN traffic.";
    private double _ascReplayProgressPercent;
    private string _ascReplayProgressText = "0% (0 / 0)";
    /// <summary>
    /// 0 means all channels; a positive value is the channel number parsed from the selected entry.
    /// </summary>
    private int _selectedChannelFilter;
    private bool _ascReplayLoop;
    private bool _isReplayCompleted;
    private string _selectedReplaySpeed = "1.0x (Real-time)";
    /// <summary>
    /// Set while a replay channel exists; speed, loop and channel-filter changes are pushed to it
    /// while it runs.
    /// </summary>
    private AscReplayCanChannel? _replayChannel;
    private AscTraceFileMetadata? _ascMetadata;
    private bool _isFileReplayMode;
    /// <summary>
    /// The user's DBC, display name and signal selection saved on entering the demo; null when
    /// nothing is waiting to be restored.
    /// </summary>
    private (DbcDatabase? Database, string Name, HashSet<SignalKey> Keys)? _savedDemoDbc;
    /// <summary>
    /// Vendor chosen before the demo took over the selection; DisconnectAsync puts it back when a
    /// demo session ends.
    /// </summary>
    private VendorChoice? _demoPreviousVendor;
    public IReadOnlyList<string> ReplaySpeeds { get; } = new[] { "1.0x (Real-time)", "2.0x (Fast)", "5.0x (Rapid)", "Max (Burst)" };
    public ObservableCollection<string> AvailableChannels { get; } = new() { "All Channels" };
    private string _selectedChannel = "All Channels";
    private readonly ObservableCollection<MonitorSessionSnapshot> _sessionHistory = new();
    public const int SessionHistoryCapacity = 20;
    /// <summary>
    /// Identifies the current session presentation. Recorder status callbacks and archiving compare
    /// against it, and ResetAdapterPresentation clears it.
    /// </summary>
    private Guid? _presentationSessionId;
    private string _presentationSource = "";
    private string _presentationConfiguration = "";
    /// <summary>
    /// Written from the recorder's thread and read at disconnect, so it is accessed through
    /// Volatile.
    /// </summary>
    private string? _recordingFailure;
    private readonly IVendorSetupService _setupService;
    private CancellationTokenSource? _setupCancellation;
    private Task _setupOperation = Task.CompletedTask;
    /// <summary>
    /// Raised by every new check and every cancellation; DiscoverAsync applies results only while
    /// its captured number still matches.
    /// </summary>
    private long _setupGeneration;
    private bool _checkingSetup;
    private bool _showSetupPanel;
    private bool _setupCheckFailed;
    private string _setupLinkMessage = "";
    /// <summary>
    /// Latest setup check result; null means setup is unverified, which SetupBlocksConnection
    /// treats as blocking.
    /// </summary>
    private VendorSetupSnapshot? _setupSnapshot;
    public string SetupRetainedData { get; } = "";
    private const string ReservedAdapterHint = "Cytetec hardware and software support is coming soon. Choose an available adapter to connect.";

    /// <summary>
    /// Adds the single simulated device and selects it through the SelectedDevice setter, which
    /// also clears the bitrate the demo ignores. Callers clear Devices first, so it ends up as the
    /// only entry.
    /// </summary>
    private void SetDemoDevice()
    {
        Devices.Add(new DeviceChoice(new CanDeviceDescriptor("DEMO", "SAMPLE", "Offline Demo · Simulated CAN Traffic", 1, true, "No hardware required; demo IDs and payloads are not vehicle data.")));
        SelectedDevice = Devices[0];
    }

    /// <summary>
    /// Re-evaluates each command whose CanExecute depends on changing state, along with the setup
    /// and hint properties. Call it after any change to connection, busy, vendor, device, bitrate,
    /// setup or license state. Commands with a constant CanExecute are not listed, and the
    /// null-conditional calls let it run before the commands are built.
    /// </summary>
    private void RefreshCommands()
    {
        NotifySetupProperties();
        Raise(nameof(ConnectionHint));
        RefreshCommand?.Refresh();
        ConnectCommand?.Refresh();
        DisconnectCommand?.Refresh();
        DemoCommand?.Refresh();
        PauseCommand?.Refresh();
        OpenRecordFolderCommand?.Refresh();
        SelectSignalsCommand?.Refresh();
        ClearDbcCommand?.Refresh();
        LoadDbcCommand?.Refresh();
        LoadDemoDbcCommand?.Refresh();
        StartReplayCommand?.Refresh();
        StopReplayCommand?.Refresh();
        ToggleReplayPauseCommand?.Refresh();
        ImportLicenseCommand?.Refresh();
        ExportLicenseRequestCommand?.Refresh();
    }

    private void Begin(Func<Task> operation)
    {
        // Only one operation runs at a time. Calls that arrive while busy or closing are dropped
        // without any message.
        if (!IsBusy && !_closing) _operation = ExecuteAsync(operation);
    }

    /// <summary>
    /// Sets IsBusy for the whole operation and turns any failure other than a shutdown cancellation
    /// into the failed status plus an event entry. The finally block always clears IsBusy and
    /// re-raises the connection-derived properties, because the operation may have set or cleared
    /// _session without raising them.
    /// </summary>
    private async Task ExecuteAsync(Func<Task> operation)
    {
        IsBusy = true;
        try
        {
            await operation();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // A cancellation that is not caused by shutdown, such as a setup timeout token, also
            // ends up here and is shown as a failure.
            Status = "Operation Failed";
            StatusTone = "#FB7185";
            StatusDetail = exception.Message;
            AddEvent(exception.Message);
        }
        finally
        {
            IsBusy = false;
            Raise(nameof(IsConnected));
            Raise(nameof(CanConfigure));
            Raise(nameof(SourceLabel));
            Raise(nameof(ModeLabel));
            Raise(nameof(ShowHardwareConfiguration));
            RefreshCommands();
        }
    }

    /// <summary>
    /// Public counterpart of DemoCommand. Unlike Begin, it throws when a session is open or an
    /// operation is running, instead of dropping the call, and returns the task so the caller can
    /// await the demo start.
    /// </summary>
    public Task StartDemoAsync()
    {
        if (!CanConfigure) throw new InvalidOperationException("Disconnect before starting a demo.");
        _operation = ExecuteAsync(StartDemoCoreAsync);
        return _operation;
    }

    private async Task StartDemoCoreAsync()
    {
        // Counters and the view are reset only when entering the demo from another mode; a restart
        // inside the demo keeps them until StartSessionPresentation zeroes them during the
        // connect.
        if (_workspaceMode != "Demo")
        {
            _buffer.Clear();
            RefreshRows();
            _rates.Clear();
            _rateSamples.Clear();
            RateHistory = Array.Empty<double>();
            Received = "0";
            FrameRate = "0";
            Overflows = "0";
            Duration = "00:00:00";
            ResetGauges();
        }
        // The vendor that was selected before the demo is kept unless it is already the demo
        // entry, so repeated demo starts do not overwrite it.
        if (!ReferenceEquals(SelectedVendor, Vendors[0])) _demoPreviousVendor = SelectedVendor;
        // Mode fields are written directly because the WorkspaceMode setter refuses changes while
        // CanConfigure is false, and ExecuteAsync has already set IsBusy before this method runs.
        _workspaceMode = "Demo";
        _isFileReplayMode = false;
        Raise(nameof(WorkspaceMode));
        Raise(nameof(IsFileReplayMode));
        Raise(nameof(IsLiveWorkspace));
        // The vendor field is set directly for the same reason: the SelectedVendor setter does
        // nothing while an operation is busy.
        _selectedVendor = Vendors[0];
        Raise(nameof(SelectedVendor));
        Devices.Clear();
        SetDemoDevice();
        // The user's DBC and signal selection are saved only once, so restarting the demo does not
        // replace them with the demo DBC.
        if (_savedDemoDbc is null) _savedDemoDbc = (LoadedDbc, DbcName, new HashSet<SignalKey>(_monitoredSignalKeys));
        ApplyDbc(DemoVehicleDbc.CreateDatabase(), "Demo Vehicle DBC");
        try
        {
            // If the connect fails, the workspace stays in Demo with the demo DBC applied; the
            // demo controls are re-raised in both paths before the exception reaches ExecuteAsync.
            await ConnectAsync();
            NotifyDemoControls();
        }
        catch
        {
            NotifyDemoControls();
            throw;
        }
    }
    public string RecordStatus { get => _recordStatus; private set => Set(ref _recordStatus, value); }

    public IReadOnlyList<VendorChoice> Vendors { get; }
    public Command RefreshCommand { get; }

    public Command ImportLicenseCommand { get; }
    public Command ExportLicenseRequestCommand { get; }
    public Command ConnectCommand { get; }
    public Command DisconnectCommand { get; }
    public Command DemoCommand { get; }
    public Command PauseCommand { get; }
    public Command ToggleModeCommand { get; }
    public Command ClearCommand { get; }
    public Command OpenRecordFolderCommand { get; }
    public Command LoadDbcCommand { get; }
    public Command LoadDemoDbcCommand { get; }
    public Command SelectSignalsCommand { get; }
    public Command ClearDbcCommand { get; }
    public Command SwitchToFramesViewCommand { get; }
    public Command SwitchToSignalsViewCommand { get; }
    public Command LoadAscCommand { get; }
    public Command LoadDemoAscCommand { get; }
    public Command StartReplayCommand { get; }
    public Command StopReplayCommand { get; }
    public Command ToggleReplayPauseCommand { get; }

    public string LicenseStatusText => $"License: {_licenseState.Status}";
    public LicenseStatus CurrentLicenseStatus => _licenseState.Status;
    /// <summary>
    /// Only a Missing status counts as needing onboarding; Expired and Invalid licenses do not.
    /// </summary>
    public bool NeedsLicenseOnboarding => _licenseState.Status == LicenseStatus.Missing;

    public string LicenseSummary => FormatLicenseSummary(_licenseState);
    /// <summary>
    /// The pattern copies EffectiveExpiryUtc into expiry; a null value shows the support prompt
    /// instead of a date.
    /// </summary>
    public string LicenseExpiry => _licenseState.EffectiveExpiryUtc is var expiry && expiry is not null ? $"Expires: {expiry.Value:yyyy-MM-dd HH:mm} UTC" : "Open account support to activate";
    /// <summary>
    /// A license shows amber when 7 or fewer days are left, as well as during the grace period.
    /// </summary>
    public string LicenseTone => GetLicenseTone(_licenseState);
    public string LicenseCloseLabel => _licenseState.IsActive ? "Done / Back to Monitor" : "Close";

    /// <summary>
    /// State-free, so any validation result can be formatted the same way. A negative DaysRemaining
    /// shows as 0; for example a Trial with -3 days gives Trial · 0 days left. Missing and any
    /// unlisted status fall to License required.
    /// </summary>
    public static string FormatLicenseSummary(LicenseValidationResult state)
    {
        return state.Status switch
        {
            LicenseStatus.Trial => $"Trial · {Math.Max(0, state.DaysRemaining)} days left",
            LicenseStatus.Valid => $"Active · {Math.Max(0, state.DaysRemaining)} days left",
            LicenseStatus.Grace => "Grace period · Renewal required",
            LicenseStatus.Expired => "License expired",
            LicenseStatus.Invalid => "License invalid",
            _ => "License required"
        };
    }

    /// <summary>
    /// Arms are tested top to bottom: Expired or Invalid first, then Grace, then an active status
    /// with 7 or fewer days, then any other active status. Example: an active license with 7 days
    /// left gets the Grace tone, and with 8 days it gets the normal active tone.
    /// </summary>
    public static string GetLicenseTone(LicenseValidationResult state)
    {
        return state.Status switch
        {
            LicenseStatus.Expired or LicenseStatus.Invalid => "#F87171",
            LicenseStatus.Grace => "#FBBF24",
            _ when state.IsActive && state.DaysRemaining <= 7 => "#FBBF24",
            _ when state.IsActive => "#34D399",
            _ => "#94A3B8"
        };
    }

    public string WorkspaceMode
    {
        get => _workspaceMode;
        set
        {
            // Unknown mode names and the current mode are ignored without raising anything.
            if (value == _workspaceMode || !WorkspaceModes.Contains(value)) return;
            // Mode changes are refused while a session is connected or busy. Raising the property
            // pushes the old value back to the bound control.
            if (!CanConfigure) { Raise(nameof(WorkspaceMode)); return; }
            // A running setup check is cancelled so its result cannot land in the new mode.
            CancelSetupCheck();
            // The demo DBC is swapped back to the user's DBC before the new mode is entered.
            if (_workspaceMode == "Demo") RestoreDemoDbc();
            // This also clears the presentation id, so a late recorder status from the previous
            // mode is discarded.
            ResetAdapterPresentation();
            _workspaceMode = value;
            // Entering the demo saves the user's DBC and selection and swaps in the demo DBC;
            // leaving the demo restores them through RestoreDemoDbc above.
            if (value == "Demo")
            {
                _savedDemoDbc = (LoadedDbc, DbcName, new HashSet<SignalKey>(_monitoredSignalKeys));
                ApplyDbc(DemoVehicleDbc.CreateDatabase(), "Demo Vehicle DBC");
            }
            // The flag is derived here; the IsFileReplayMode setter routes back through this
            // setter.
            _isFileReplayMode = value == "File Replay";
            _buffer.Clear();
            RefreshRows();
            _rates.Clear();
            _rateSamples.Clear();
            RateHistory = Array.Empty<double>();
            Received = "0";
            FrameRate = "0";
            Overflows = "0";
            Duration = "00:00:00";
            ResetGauges();
            Status = value == "Demo" ? "Demo Ready" : value == "File Replay" ? "File Replay Ready" : "Not Connected";
            StatusDetail = value == "Demo"
                    ? "Simulated traffic only. Select Start Demo; no vehicle connection is used."
                    : value == "File Replay"
                        ? "Load an ASC trace to replay recorded CAN traffic."
                        : "Choose your adapter, device/channel and matching CAN bitrate, then connect.";
            Raise(nameof(WorkspaceMode));
            Raise(nameof(IsFileReplayMode));
            Raise(nameof(IsLiveWorkspace));
            Raise(nameof(ShowHardwareConfiguration));
            NotifyDemoControls();
            RefreshCommands();
        }
    }
    /// <summary>
    /// Setting false always goes to Live Monitor, never to Demo.
    /// </summary>
    public bool IsFileReplayMode
    {
        get => _isFileReplayMode;
        set => WorkspaceMode = value ? "File Replay" : "Live Monitor";
    }
    public bool IsLiveWorkspace => WorkspaceMode == "Live Monitor";
    /// <summary>
    /// Hidden while a demo session is connected; otherwise shown whenever the workspace is Live
    /// Monitor.
    /// </summary>
    public bool ShowHardwareConfiguration => IsLiveWorkspace && (!_isDemo || !IsConnected);
    public bool IsSimulatedDemo => WorkspaceMode == "Demo";
    public bool ShowExternalDbc => !IsSimulatedDemo;
    public string DisconnectLabel => IsSimulatedDemo ? "Stop Demo" : "Disconnect";
    private void NotifyDemoControls() { Raise(nameof(IsSimulatedDemo)); Raise(nameof(ShowExternalDbc)); Raise(nameof(DisconnectLabel)); LoadDbcCommand?.Refresh(); LoadDemoDbcCommand?.Refresh(); ClearDbcCommand?.Refresh(); }
    /// <summary>
    /// The saved state is cleared before it is applied, so a second call does nothing. The saved
    /// keys replace the full selection that ApplyDbc sets, and the rows are rebuilt from them.
    /// </summary>
    private void RestoreDemoDbc()
    {
        if (_savedDemoDbc is not { } saved) return;
        _savedDemoDbc = null;
        // A null saved database means no DBC was loaded before the demo, so the demo DBC is
        // cleared instead of kept.
        if (saved.Database is null) { ClearDbc(); return; }
        ApplyDbc(saved.Database, saved.Name);
        _monitoredSignalKeys = saved.Keys;
        RebuildSignalRows();
    }
    /// <summary>
    /// Rebuilt on each read: the placeholder first, then entries with a factory or marked reserved,
    /// which leaves the demo entry out. The placeholder is the same instance as AdapterPlaceholder,
    /// so reference comparisons still hold.
    /// </summary>
    public IReadOnlyList<VendorChoice> HardwareVendors => new[] { AdapterPlaceholder }.Concat(Vendors.Where(v => v.Factory is not null || v.IsReserved)).ToArray();
    /// <summary>
    /// Conditions are tested in the order of the connect steps, so the first unmet requirement is
    /// the hint shown. An unavailable device shows its own status text, and the license step passes
    /// when the vendor has no factory.
    /// </summary>
    public string ConnectionHint =>
        IsConnected ? "Monitoring is active. Disconnect before changing settings."
        : IsBusy ? "Working… please wait."
        : ReferenceEquals(SelectedVendor, AdapterPlaceholder) ? "1. Select your CAN adapter."
        : SelectedVendor.IsReserved ? ReservedAdapterHint
        : SelectedDevice is null ? DeviceHint
        : !SelectedDevice.Device.IsAvailable ? SelectedDevice.Device.Status
        : !SelectedBitrate.HasValue ? "3. Select the bitrate used by your CAN network."
        : _licenseState.IsActive || SelectedVendor.Factory is null ? "4. Ready. Click Connect and Monitor."
        : "A valid license is required. Open Account / License Support.";
    public VendorChoice SelectedVendor
    {
        get => _selectedVendor;
        set
        {
            // The vendor cannot be changed while connected or busy. Changing it resets devices,
            // the bitrate and setup state.
            if (!CanConfigure || !Set(ref _selectedVendor, value)) return;
            CancelSetupCheck();
            ResetAdapterPresentation();
            SelectedBitrate = null;
            Devices.Clear();
            SelectedDevice = null;
            // The device and bitrate are cleared above before StatusDetail is written, because
            // clearing the device through its setter also rewrites StatusDetail.
            Status = "Not Connected";
            StatusTone = "#94A3B8";
            StatusDetail = "Choose your adapter, device/channel and matching CAN bitrate, then connect.";
            // Four cases: the placeholder asks for a vendor, a reserved vendor copies its hint
            // into the status detail, a vendor without a factory (the demo entry) gets the demo
            // device at once, and any other vendor waits for Refresh.
            if (ReferenceEquals(value, AdapterPlaceholder)) DeviceHint = "Select your CAN adapter to discover devices.";
            else if (value.IsReserved) { DeviceHint = ReservedAdapterHint; StatusDetail = DeviceHint; }
            else if (value.Factory is null) SetDemoDevice();
            else DeviceHint = "Select Refresh Devices to detect the vendor driver and channels.";
            RefreshCommands();
        }
    }

    /// <summary>
    /// Any device change clears the bitrate, so it must be chosen again for each device;
    /// DiscoverAsync restores the earlier bitrate after it reselects the same device.
    /// </summary>
    public DeviceChoice? SelectedDevice
    {
        get => _selectedDevice;
        set
        {
            if (Set(ref _selectedDevice, value))
            {
                SelectedBitrate = null;
                if (value is not null) DeviceHint = value.Device.Status;
                if (!IsConnected && IsLiveWorkspace) StatusDetail = "Choose your device/channel and matching CAN bitrate, then connect.";
                Raise(nameof(SessionSummary)); Raise(nameof(CompactSessionSummary)); RefreshCommands();
            }
        }
    }

    public uint? SelectedBitrate
    {
        get => _selectedBitrate;
        set
        {
            if (Set(ref _selectedBitrate, value))
            {
                Raise(nameof(SessionSummary));
                Raise(nameof(CompactSessionSummary));
                RefreshCommands();
            }
        }
    }

    /// <summary>
    /// Read only when a channel is created; changing it while connected updates the summaries but
    /// not the open channel.
    /// </summary>
    public bool ListenOnly
    {
        get => _listenOnly;
        set
        {
            if (Set(ref _listenOnly, value))
                Raise(nameof(SessionSummary));
        }
    }

    /// <summary>
    /// Also true during a replay, which is a CanSession as well.
    /// </summary>
    public bool IsConnected => _session is not null;
    /// <summary>
    /// The setter raises CanConfigure and refreshes every command on each assignment, even when the
    /// value did not change.
    /// </summary>
    public bool IsBusy
    {
        get => _busy;
        private set { Set(ref _busy, value); Raise(nameof(CanConfigure)); RefreshCommands(); }
    }

    /// <summary>
    /// Gate for configuration changes: vendor, workspace mode, demo start and replay start all
    /// check it.
    /// </summary>
    public bool CanConfigure => !IsConnected && !IsBusy && !_closing;
    /// <summary>
    /// Freezes only the displayed rows and chart; reception, recording and rate sampling continue
    /// in Tick.
    /// </summary>
    public bool IsPaused { get => _paused; private set { Set(ref _paused, value); Raise(nameof(PauseLabel)); Raise(nameof(ViewState)); } }
    public string PauseLabel => IsPaused ? "Resume View" : "Freeze View";
    /// <summary>
    /// Replay states are checked first, then connected demo or hardware, and an empty string when
    /// nothing is open. A paused replay channel is reported before the frozen-view state.
    /// </summary>
    public string ViewState => _isReplaying 
        ? (!_isReplayCompleted 
            ? ((_replayChannel?.IsPaused ?? false) ? "Replay Paused · No new replay frames · Signals may time out" : (IsPaused ? "View Frozen · ASC replay continues · Not recorded" : "250 ms Refresh · ASC replay continues · Not recorded"))
            : "Replay Completed · No new replay frames · Not recorded") 
        : IsConnected
            ? (_isDemo 
                ? (IsPaused ? "View Frozen · Demo continues · Not recorded" : "250 ms Refresh · Demo continues · Not recorded") 
                : (IsPaused ? "View Frozen · Reception and recording continue" : "250 ms Refresh · Reception and recording continue")) 
            : "";
    /// <summary>
    /// While the view is paused, filter changes are stored and take effect when the view resumes.
    /// </summary>
    public string Filter { get => _filter; set { if (Set(ref _filter, value) && !IsPaused) RefreshRows(); } }
    public bool ExtendedOnly { get => _extendedOnly; set { if (Set(ref _extendedOnly, value) && !IsPaused) RefreshRows(); } }
    public string Status
    {
        get => _status;
        private set
        {
            if (Set(ref _status, value))
            {
                Raise(nameof(CompactStatus));
                Raise(nameof(ShowCurrentStatus));
            }
        }
    }
    /// <summary>
    /// Disconnected statuses map to an empty string, which hides the compact status through
    /// ShowCurrentStatus; three long statuses are shortened, and any other status is shown as it
    /// is.
    /// </summary>
    public string CompactStatus => Status switch
    {
        "Disconnected" or "Not Connected" => "",
        "Replaying ASC Trace" => "Replaying",
        "Replay Completed · Channel Open" => "Replay Complete",
        "Channel Open · Waiting for Traffic" => "Waiting for Traffic",
        _ => Status
    };
    /// <summary>
    /// Example: 500,000 bit/s is divided by 1000.0 and printed with the g format as 500 kbit/s.
    /// During a replay the file name and whole progress percent are shown instead.
    /// </summary>
    public string CompactSessionSummary =>
        _isReplaying ? $"{AscReplayFileName} · {AscReplayProgressPercent:F0}%"
        : !IsLiveWorkspace || SelectedDevice is null ? StatusDetail
        : $"{SelectedDevice.Device.DisplayName} · {(SelectedBitrate is null ? "Select bitrate" : $"{SelectedBitrate.Value / 1000.0:g} kbit/s")} · {(ListenOnly ? "Listen-Only" : "Normal")}";
    public string StatusDetail { get => _statusDetail; private set { if (Set(ref _statusDetail, value)) { Raise(nameof(SessionSummary)); Raise(nameof(CompactSessionSummary)); } } }

    /// <summary>
    /// Same device and bitrate text as the compact summary, with Normal CAN spelled out and the
    /// status detail appended.
    /// </summary>
    public string SessionSummary
    {
        get =>
            !IsLiveWorkspace || SelectedDevice is null
                ? StatusDetail
                : $"{SelectedDevice.Device.DisplayName} · {(SelectedBitrate is null ? "Select bitrate" : $"{SelectedBitrate.Value / 1000.0:g} kbit/s")} · {(ListenOnly ? "Listen-Only" : "Normal CAN")} · {StatusDetail}";
    }
    public string StatusTone { get => _tone; private set => Set(ref _tone, value); }
    public string DeviceHint { get => _deviceHint; private set => Set(ref _deviceHint, value); }
    public string Received { get => _received; private set => Set(ref _received, value); }
    public string FrameRate { get => _rate; private set => Set(ref _rate, value); }
    public string UniqueIds { get => _unique; private set => Set(ref _unique, value); }
    public string Overflows { get => _overflow; private set => Set(ref _overflow, value); }
    public string Duration { get => _duration; private set => Set(ref _duration, value); }
    public string LastFrame { get => _lastFrame; private set => Set(ref _lastFrame, value); }
    public string ViewNote { get => _viewNote; private set => Set(ref _viewNote, value); }
    /// <summary>
    /// Replay is checked inside the connected branch, since IsReplaying is only set after _session.
    /// </summary>
    public string SourceLabel => !IsConnected ? "OFFLINE" : !_isReplaying ? (_isDemo ? "DEMO / Simulated Traffic" : "HARDWARE / CAN Traffic") : "REPLAY / ASC Trace Replay";
    /// <summary>
    /// Listen-only or normal is read from the current ListenOnly value, not from the open channel's
    /// configuration.
    /// </summary>
    public string ModeLabel => !_isReplaying ? (_isDemo && IsConnected ? "Simulated Source" : ListenOnly ? "Hardware Listen-Only" : "Normal CAN Mode · Monitor UI receives only") : $"ASC Trace Replay ({SelectedReplaySpeed})";

    public MonitorDisplayMode DisplayMode
    {
        get => _displayMode;
        set
        {
            if (Set(ref _displayMode, value))
            {
                Raise(nameof(IsTraceMode));
                Raise(nameof(IsAggregateMode));
                Raise(nameof(DisplayModeLabel));
                Raise(nameof(SelectedFrameView));
                Raise(nameof(CountHeader));
                Raise(nameof(PeriodHeader));
                if (!IsPaused)
                    RefreshRows();
            }
        }
    }
    /// <summary>
    /// Setting false selects the aggregate view; IsAggregateMode ignores false, so one of the two
    /// modes stays selected.
    /// </summary>
    public bool IsTraceMode { get => _displayMode == MonitorDisplayMode.ChronoTrace; set => DisplayMode = value ? MonitorDisplayMode.ChronoTrace : MonitorDisplayMode.Aggregate; }
    public bool IsAggregateMode { get => _displayMode == MonitorDisplayMode.Aggregate; set { if (value) DisplayMode = MonitorDisplayMode.Aggregate; } }
    public string DisplayModeLabel => IsTraceMode ? "Chronological Trace" : "ID Aggregate";
    /// <summary>
    /// Labels not in FrameViews are ignored.
    /// </summary>
    public string SelectedFrameView { get => DisplayModeLabel; set { if (FrameViews.Contains(value)) DisplayMode = value == "Chronological Trace" ? MonitorDisplayMode.ChronoTrace : MonitorDisplayMode.Aggregate; } }
    public string CountHeader => IsTraceMode ? "Sequence" : "Count";
    public string PeriodHeader => IsTraceMode ? "Delta ms" : "Period ms";
    public string RowCount => IsTraceMode ? $"{Rows.Count:N0} chronological frames" : $"{Rows.Count:N0} aggregated ID records";
    public bool HasRows => Rows.Count != 0;
    public IReadOnlyList<FrameRow> Rows { get => _rows; private set { Set(ref _rows, value); Raise(nameof(RowCount)); Raise(nameof(HasRows)); } }
    public double[] RateHistory { get => _rateHistory; private set => Set(ref _rateHistory, value); }

    /// <summary>
    /// Connects hardware or the demo; a vendor without a factory gets a DemoCanChannel. Its checks
    /// repeat those behind ConnectCommand, since StartDemoCoreAsync calls it without that command.
    /// After the session is stored, buffer and rate state are reset, a reader task fills _buffer,
    /// and hardware sessions start the ASC recorder.
    /// </summary>
    private async Task ConnectAsync()
    {
        if (IsFileReplayMode) throw new InvalidOperationException("Stop the current session and select Live Monitor before connecting.");
        if (IsConnected)
            throw new InvalidOperationException("Stop the current session and select Live Monitor before connecting.");
        if (ReferenceEquals(SelectedVendor, AdapterPlaceholder))
            throw new InvalidOperationException("Select your CAN adapter first.");
        if (SelectedVendor.IsReserved) throw new InvalidOperationException(ReservedAdapterHint);
        DeviceChoice choice = SelectedDevice ?? throw new InvalidOperationException("Select a device first.");
        if (!choice.Device.IsAvailable)
            throw new InvalidOperationException(choice.Device.Status);
        ICanAdapterFactory? factory = SelectedVendor.Factory;
        // The demo channel always runs at 250 kbit/s and ignores the bitrate selection. Hardware
        // needs a bitrate to be chosen.
        uint bitrate = factory is null ? 250_000 : SelectedBitrate ?? throw new InvalidOperationException("Select a bitrate before connecting.");
        // This status stays until the first Tick or until ExecuteAsync writes the failure status.
        Status = "Connecting…";
        StatusDetail = choice.Device.DisplayName;
        // Only hardware connections need a hardware license. The demo works without one.
        if (factory is not null)
        {
            // An exception from the license check ends the connect before any channel exists. The
            // current license is applied right after so the license properties reflect the check.
            await _license.RequireHardwareAsync().ConfigureAwait(true);
            ApplyLicense(_license.Current);
        }
        // The channel is created and connected off the UI thread. The connect callback creates the
        // subscriptions before any frame can flow, so no frame is missed. A recording subscription
        // is made only for hardware, not for the demo channel.
        CanSession session = await Task.Run(async () =>
        {
            // For the demo vendor factory is null, so the null-conditional falls back to a
            // DemoCanChannel.
            var channel = factory?.CreateChannel(choice.Device) ?? new DemoCanChannel();
            return await CanSession.ConnectAsync(
                channel,
                new CanChannelConfiguration(bitrate, ListenOnly: ListenOnly),
                _lifetime.Token,
                connected =>
                {
                    _subscription = connected.Subscribe(capacity: 16_384);
                    if (factory is not null)
                        _recordSubscription = connected.Subscribe(capacity: 32_768);
                }).ConfigureAwait(false);
        }, _lifetime.Token).ConfigureAwait(true);
        // From here the session exists but is not yet stored in _session. If shutdown cancels or
        // attaching the decoder throws, the session has to be disposed here, or it would leak.
        try
        {
            _lifetime.Token.ThrowIfCancellationRequested();
            AttachSignalDecoder(session);
        }
        catch
        {
            await session.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        // The presentation starts before _session is set, so recorder status events from this
        // session carry the new id. Example: 500,000 bit/s divided by 1_000 in integer math prints
        // 500 kbit/s.
        StartSessionPresentation(factory?.DisplayName ?? "Offline Demo", $"{choice.Device.DisplayName} · {bitrate / 1_000} kbit/s · {(ListenOnly ? "Listen-Only" : "Normal")}");

        _session = session;
        _isDemo = factory is null;
        _buffer.Clear();
        _rates.Clear();
        _rateSamples.Clear();
        _readerError = null;
        _faultLogged = false;
        _faultCleanupStarted = false;
        // A frozen view from an earlier session does not carry over.
        IsPaused = false;
        _connectedAt = System.Diagnostics.Stopwatch.GetTimestamp();

        // Linked to _lifetime, so shutdown also stops the reader.
        _readerStop = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        FrameSubscription sub = _subscription ?? throw new InvalidOperationException("Initial frame subscription was not prepared.");
        CancellationToken token = _readerStop.Token;
        // The reader only adds frames to _buffer on the thread pool. Errors are handed to Tick
        // through _readerError instead of being thrown, and cancellation through the stop token
        // ends it quietly.
        _reader = Task.Run(async () =>
        {
            try
        {
                await foreach (CanFrame frame in sub.Reader.ReadAllAsync(token).ConfigureAwait(false))
                    _buffer.Add(frame);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception exception) when (!token.IsCancellationRequested) { Volatile.Write(ref _readerError, "Frame subscription interrupted: " + exception.Message); }
        });
        if (!_isDemo && _recordSubscription is not null)
        {
            // The file prefix joins vendor, channel and bitrate. Example: vendor name V, channel
            // label CH2 and 500,000 bit/s give V_CH2_500K.
            string recordVendor = GetRecordingVendorName(factory!.VendorId);
            string recordChannel = GetRecordingChannelLabel(factory.VendorId, choice.Device.DeviceId);
            string fileDir = RecordDirectory;
            string sessionPrefix = $"{recordVendor}_{recordChannel}_{bitrate / 1_000}K";
            // Recorder limits: 100 MiB per ASC file and 30 files kept across the whole record
            // directory. The remaining numeric options are passed through to AscTraceRecorder as
            // they stand.
            _recorder = new AscTraceRecorder(new AscTraceRecorderOptions(fileDir, 100L * 1024 * 1024, 30, 500, 20, sessionPrefix, true, 50L * 1024 * 1024, RecordDirectory));
            // The handler is attached before Start, so a status raised while starting already
            // reaches the UI.
            _recorder.StatusChanged += OnRecordStatusChanged;
            _recorder.Start(_recordSubscription.Reader);
            RecordStatus = "Starting ASC recording…";
            AddEvent($"ASC recording started (100 MiB per file, globally retain 30 ASC files including active files): {fileDir}");
        }
        else RecordStatus = "Offline Demo (Not Recorded)";
        AddEvent($"Connected: {choice.Device.DisplayName} · {bitrate / 1_000} kbit/s · {(_isDemo ? "Simulated Traffic" : ModeLabel)}");
        Raise(nameof(SourceLabel));
        Raise(nameof(ModeLabel));
        // Tick runs now so counters and status show the new session without waiting up to 250 ms.
        Tick();
    }

    private async Task DisconnectAsync()
    {
        // Fields are copied to locals and cleared first, so IsConnected turns false at once and a
        // re-entrant call cannot dispose the same objects twice.
        CanSession? session = _session; Cytetec.Monitor.Services.AscTraceRecorder? recorder = _recorder; FrameSubscription? recordSub = _recordSubscription; Cytetec.Monitor.Services.AscReplayCanChannel? replay = _replayChannel;
        _session = null; _recorder = null; _recordSubscription = null; _replayChannel = null;
        // The session is disposed before the reader is awaited. This ends the subscription stream,
        // so the reader loop can finish.
        if (session is not null) try { await session.DisposeAsync(); }
            catch (Exception exception) { AddEvent("Session cleanup error: " + exception.Message); }
        // Reader exceptions are ignored here; the reader catches its own errors and reports them
        // through _readerError.
        if (_reader is not null) { try { await _reader; } catch { } }
        // The view subscription is released only after the reader has finished reading from it.
        _subscription?.Dispose(); _subscription = null;
        // The decoder is detached before the recorder is stopped.
        await DetachSignalDecoderAsync();
        // The recorder is stopped after the session is disposed, so it can drain the remaining
        // frames before the final count is compared.
        if (recorder is not null)
        {
            // Unhooked before stopping, so any status raised while stopping does not reach
            // RecordStatus; the final record status is set below from _recordingFailure.
            recorder.StatusChanged -= OnRecordStatusChanged;
            try
            {
                await recorder.StopAsync();
            }
            catch (Exception exception) { AddEvent("ASC recording save error: " + exception.Message); }
            finally
            {
                // Disposal and release of the recording subscription run even if saving failed.
                await recorder.DisposeAsync();
                recordSub?.Dispose();
            }
        }
        if (session is not null)
        {
            // Final counts come from the closed session's statistics, so they include frames
            // received after the last Tick.
            CanStatistics finalStats = session.Statistics;
            Received = finalStats.Received.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
            Overflows = finalStats.SubscriptionOverflows.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
            // The rows are rebuilt so the last frames are shown, even if the view had been frozen.
            RefreshRows();
            if (recorder is not null)
            {
                // The received count and the recorded count should match. A difference is reported
                // as a mismatch in the event log.
                long recorded = recorder.FrameCount; AddEvent($"Final counts: received {finalStats.Received:N0}; ASC recorded {recorded:N0}.{(recorded == finalStats.Received ? "" : " Count mismatch: investigate recording/subscription errors.")}");
            }
        }
        // The progress handler is removed before the replay channel is disposed, so no progress is
        // dispatched after disposal.
        if (replay is not null) { replay.ProgressChanged -= OnReplayProgress; try { await replay.DisposeAsync(); } catch { } }
        _readerStop?.Dispose(); _readerStop = null;
        _readerError = null;
        _faultLogged = false;
        // Replay flags are cleared only after the session is gone, so labels switch straight to
        // the offline text.
        IsReplaying = false;
        _isReplayCompleted = false;
        IsPaused = false;
        FrameRate = "0";
        _rateSamples.Clear();
        // A recording failure seen during the session takes priority over the plain "Session
        // closed" outcome in history and status.
        string? failure = Volatile.Read(ref _recordingFailure); ArchiveSessionPresentation(failure ?? "Session closed"); RecordStatus = failure ?? "Recorder Ready"; Status = failure is null ? "Disconnected" : "Recording Failed"; StatusTone = failure is null ? "#94A3B8" : "#FB7185"; StatusDetail = failure ?? ""; ResetGauges();
        AddEvent("Session closed; receive task and device resources released.");
        // Ending a demo restores the adapter that was chosen before the demo started.
        if (_isDemo && _demoPreviousVendor is { } previous)
        {
            _selectedVendor = previous;
            Raise(nameof(SelectedVendor));
            ResetAdapterPresentation();
            Devices.Clear();
            SelectedDevice = null;
            // Devices are emptied, so a hardware vendor must be refreshed again before connecting.
            DeviceHint = previous.IsReserved ? ReservedAdapterHint : ReferenceEquals(previous, AdapterPlaceholder) ? "Select your CAN adapter to discover devices." : "Select Refresh Devices to detect the vendor driver and channels.";
        }
        // The demo flag is cleared only after the vendor restore above, which reads it.
        _isDemo = false;
        NotifyDemoControls();
        Raise(nameof(ShowHardwareConfiguration));
        Raise(nameof(IsConnected));
        Raise(nameof(CanConfigure));
        Raise(nameof(SourceLabel));
        Raise(nameof(ModeLabel));
        Raise(nameof(ReplayActionLabel));
        RefreshCommands();
    }

    /// <summary>
    /// DisconnectAsync sets its own Disconnected status, so the fault status is written after it
    /// returns. ArchiveSessionPresentation then changes the existing history entry's outcome rather
    /// than adding a second entry.
    /// </summary>
    private async Task CleanupFaultedSessionAsync(string detail)
    { await DisconnectAsync(); Status = "Reception Interrupted"; StatusTone = "#FB7185"; StatusDetail = detail; ArchiveSessionPresentation("Reception interrupted: " + detail); AddEvent("Faulted session recorder and device resources released."); }
    /// <summary>
    /// Without a DBC nothing is attached. Each call replaces both the decoder subscription and the
    /// decoder, so it serves both a new connection and a DBC change during a session. The decoder
    /// is built with a 2 s timeout threshold.
    /// </summary>
    private void AttachSignalDecoder(CanSession session)
    {
        if (_loadedDbc is null) return;
        _dbcSubscription?.Dispose();
        // A decoder for the previous DBC is released without being awaited, as in ClearDbc.
        if (_signalDecoder is { } previous) _ = previous.DisposeAsync().AsTask();
        _dbcSubscription = session.Subscribe(capacity: 16_384);
        _signalDecoder = new DbcSignalDecoder(_loadedDbc, timeoutThreshold: TimeSpan.FromSeconds(2.0));
        _signalDecoder.Start(_dbcSubscription.Reader);
    }
    /// <summary>
    /// The subscription is released before the decoder is disposed, and both fields end up null, so
    /// UpdateSignalsAndGauges resets the gauges on the next Tick.
    /// </summary>
    private async Task DetachSignalDecoderAsync()
    {
        _dbcSubscription?.Dispose();
        _dbcSubscription = null;
        if (_signalDecoder is not null)
        {
            await _signalDecoder.DisposeAsync();
            _signalDecoder = null;
        }
    }

    public DbcDatabase? LoadedDbc
    {
        get => _loadedDbc;
        private set
        {
            if (Set(ref _loadedDbc, value))
            {
                Raise(nameof(HasDbc));
                SelectSignalsCommand?.Refresh();
                ClearDbcCommand?.Refresh();
            }
        }
    }
    public bool HasDbc => LoadedDbc is not null;

    /// <summary>
    /// Lists every signal of every message, not only the monitored ones, so a card can be bound to
    /// any signal of the DBC; without a DBC the list is empty.
    /// </summary>
    public IReadOnlyList<SignalRowViewModel> GetCardSignals()
    {
        return LoadedDbc?.Messages.SelectMany(m => m.Signals.Select(s => new SignalRowViewModel(s.Name, m.Id, m.Name, s.Unit, m.IsExtended))).ToArray() ?? Array.Empty<SignalRowViewModel>();
    }

    /// <summary>
    /// The file name is a hash of the DBC's Sha256 text, so each DBC keeps its own card layout.
    /// When the DBC has no hash, card settings are not saved.
    /// </summary>
    private string? CardConfigurationPath => string.IsNullOrWhiteSpace(LoadedDbc?.Sha256)
        ? null
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cytetec", "SignalCards", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(LoadedDbc!.Sha256))) + ".json");

    /// <summary>
    /// A null key unbinds the card. The card is bound before the save, so a save failure leaves the
    /// card changed in memory and only logs an event. The saved JSON is the array of all four card
    /// keys in card order.
    /// </summary>
    public void ConfigureSignalCard(int index, SignalKey? key)
    {
        if (index < 0 || index >= 4 || LoadedDbc is null) throw new ArgumentException("Load a DBC and select a valid card.");
        // Signals are matched by full key, so a key that is not in the DBC is refused before any
        // card changes.
        SignalRowViewModel? signal = key is null ? null : GetCardSignals().FirstOrDefault(s => s.Key == key);
        if (key is not null && signal is null) throw new ArgumentException("Signal is not present in the loaded DBC.");
        KeySignalCards[index].Bind(signal, true);
        try
        {
            string? path = CardConfigurationPath;
            if (path is not null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // The card file is written to a unique temp file and then moved over the target,
                // so a crash cannot leave a half-written file. The temp file is removed if the
                // move fails.
                string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(temp, JsonSerializer.Serialize(KeySignalCards.Select(c => c.Key).ToArray()));
                    File.Move(temp, path, true);
                }
                finally
                {
                    if (File.Exists(temp)) File.Delete(temp);
                }
            }
        }
        catch (Exception exception)
        {
            AddEvent("Signal card configuration save failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Every card is unbound first, so a DBC without a saved layout, or one whose file cannot be
    /// read, leaves all cards empty.
    /// </summary>
    private void RestoreSignalCards()
    {
        foreach (KeySignalCard card in KeySignalCards) card.Bind(null, HasDbc);
        try
        {
            string? path = CardConfigurationPath;
            if (path is null || !File.Exists(path)) return;
            // A JSON null or an empty array binds nothing.
            SignalKey?[]? keys = JsonSerializer.Deserialize<SignalKey?[]>(File.ReadAllText(path));
            IReadOnlyList<SignalRowViewModel> signals = GetCardSignals();
            // At most four saved keys are applied. Keys that are no longer in the DBC leave their
            // card unbound.
            for (int i = 0; i < Math.Min(keys?.Length ?? 0, 4); i++)
            {
                SignalKey? key = keys![i];
                KeySignalCards[i].Bind(signals.FirstOrDefault(s => s.Key == key), true);
            }
        }
        catch (Exception exception)
        {
            AddEvent("Signal card configuration restore failed: " + exception.Message);
        }
    }

    public bool CanViewSignals => LoadedDbc?.Messages.Any(m => m.Signals.Count > 0) == true;
    public string DbcName { get => _dbcName; private set => Set(ref _dbcName, value); }
    public string DbcStatus { get => _dbcStatus; private set => Set(ref _dbcStatus, value); }
    public string DbcSummary { get => _dbcSummary; private set => Set(ref _dbcSummary, value); }
    /// <summary>
    /// Switching to signals is refused when no message has signals; switching back to frames always
    /// works.
    /// </summary>
    public bool IsSignalsView
    {
        get => _isSignalsView;
        set
        {
            if (value && !CanViewSignals) return;
            if (Set(ref _isSignalsView, value)) Raise(nameof(IsFramesView));
        }
    }
    public bool IsFramesView { get => !IsSignalsView; set => IsSignalsView = !value; }

    public string SpeedValue { get => _speedValue; private set => Set(ref _speedValue, value); }
    public string SpeedUnit { get => _speedUnit; private set => Set(ref _speedUnit, value); }
    public string SpeedStatus { get => _speedStatus; private set => Set(ref _speedStatus, value); }
    public string SpeedTone { get => _speedTone; private set => Set(ref _speedTone, value); }
    public string RpmValue { get => _rpmValue; private set => Set(ref _rpmValue, value); }
    public string RpmUnit { get => _rpmUnit; private set => Set(ref _rpmUnit, value); }
    public string RpmStatus { get => _rpmStatus; private set => Set(ref _rpmStatus, value); }
    public string RpmTone { get => _rpmTone; private set => Set(ref _rpmTone, value); }
    public string SocValue { get => _socValue; private set => Set(ref _socValue, value); }
    public string SocUnit { get => _socUnit; private set => Set(ref _socUnit, value); }
    public string SocStatus { get => _socStatus; private set => Set(ref _socStatus, value); }
    public string SocTone { get => _socTone; private set => Set(ref _socTone, value); }
    public string TempValue { get => _tempValue; private set => Set(ref _tempValue, value); }
    public string TempUnit { get => _tempUnit; private set => Set(ref _tempUnit, value); }
    public string TempStatus { get => _tempStatus; private set => Set(ref _tempStatus, value); }
    public string TempTone { get => _tempTone; private set => Set(ref _tempTone, value); }

    /// <summary>
    /// Parse failures are shown in a message box and logged. Parsing and ApplyDbc both throw before
    /// any state changes, so the current DBC stays loaded.
    /// </summary>
    private void OpenDbcFileDialog()
    {
        if (IsSimulatedDemo || IsBusy) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Select Vehicle CAN DBC File", Filter = "Vector CAN DBC Files (*.dbc)|*.dbc|All Files (*.*)|*.*", Multiselect = false };
        if (dialog.ShowDialog() == true)
        {
            try { LoadDbcFile(dialog.FileName); }
            catch (Exception ex) { MessageBox.Show("Failed to parse DBC file:\n" + ex.Message, "DBC Parse Error", MessageBoxButton.OK, MessageBoxImage.Error); AddEvent("DBC load failed: " + ex.Message); }
        }
    }
    /// <summary>
    /// Public and unguarded: parse errors and DBCs without signals propagate to the caller.
    /// </summary>
    public void LoadDbcFile(string path)
    {
        DbcDatabase db = DbcParser.ParseFile(path);
        string name = Path.GetFileName(path);
        ApplyDbc(db, name); AddEvent($"Loaded DBC: {name} ({db.Messages.Count} messages, {db.SignalCount} signals)");
    }
    /// <summary>
    /// Unlike LoadDbcFile, errors are only logged here.
    /// </summary>
    public void LoadDemoDbc()
    {
        try
        {
            DbcDatabase db = DemoVehicleDbc.CreateDatabase();
            ApplyDbc(db, "Demo Vehicle DBC"); AddEvent($"Loaded Demo DBC ({db.Messages.Count} messages, {db.Messages.Sum(m => m.Signals.Count)} signals)");
        }
        catch (Exception ex) { AddEvent("Load demo DBC error: " + ex.Message); }
    }
    /// <summary>
    /// Works in any state. LoadedDbc is cleared before RestoreSignalCards, so the cards see no DBC
    /// and CardConfigurationPath is null.
    /// </summary>
    public void ClearDbc()
    {
        IsSignalsView = false; LoadedDbc = null; RestoreSignalCards(); Raise(nameof(CanViewSignals));
        DbcName = "None"; DbcStatus = "No DBC loaded"; DbcSummary = "Load a vehicle DBC to decode received frames.";
        _monitoredSignalKeys.Clear(); SignalRows.Clear();
        // The detach runs without being awaited, because ClearDbc is synchronous.
        _ = DetachSignalDecoderAsync();
        ResetGauges();
        AddEvent("DBC unloaded.");
    }
    /// <summary>
    /// The DBC is set before RestoreSignalCards, so the cards load the layout saved for this DBC's
    /// hash. Every signal becomes monitored, replacing any earlier selection, and the signals view
    /// opens when there are signals.
    /// </summary>
    private void ApplyDbc(DbcDatabase db, string displayName)
    {
        // A DBC with no signals is rejected before any state changes, so the current DBC and
        // selection stay in place.
        if (db.SignalCount == 0) throw new System.IO.InvalidDataException("The file contains no usable CAN signals. Select a DBC with message and signal definitions. The current DBC and signal configuration have been preserved.");
        LoadedDbc = db; RestoreSignalCards();
        DbcName = displayName;
        int totalSignals = db.Messages.Sum(m => m.Signals.Count);
        // Example: a hash longer than 8 characters shows its first 8, and a shorter one is shown
        // whole.
        string sha = string.IsNullOrEmpty(db.Sha256) ? "" : " · SHA:" + db.Sha256.Substring(0, Math.Min(8, db.Sha256.Length));
        string warn = db.Diagnostics.Count > 0 ? $" · {db.Diagnostics.Count} warning(s)" : "";
        DbcStatus = $"{displayName} · {db.Messages.Count} Msgs · {totalSignals} Sigs{warn}";
        DbcSummary = $"Decodes {db.Messages.Count} messages (Ver: {(string.IsNullOrEmpty(db.Version) ? "N/A" : db.Version)}{sha}). Click Select Signals to customize.";
        _monitoredSignalKeys = db.Messages.SelectMany(m => m.Signals.Select(s => new SignalKey(m.Id, m.IsExtended, s.Name))).ToHashSet();
        RebuildSignalRows();
        // IsSignalsView is set after CanViewSignals is raised; its setter refuses true when no
        // message has signals.
        Raise(nameof(CanViewSignals)); IsSignalsView = totalSignals > 0;
        // When connected, a new decoder is attached so the new DBC takes effect without
        // reconnecting.
        if (_session is not null) AttachSignalDecoder(_session);
    }
    /// <summary>
    /// Cancelling the dialog keeps the current selection; accepting replaces it with the dialog's
    /// set and rebuilds the rows.
    /// </summary>
    private void OpenSignalSelectionDialog()
    {
        if (LoadedDbc is null) return;
        var dialog = new Cytetec.Monitor.Views.SignalSelectionDialog(LoadedDbc, _monitoredSignalKeys) { Owner = System.Windows.Application.Current?.MainWindow };
        if (dialog.ShowDialog() == true) { _monitoredSignalKeys = dialog.SelectedSignalKeys; RebuildSignalRows(); AddEvent($"Monitoring {_monitoredSignalKeys.Count} selected signals."); }
    }
    /// <summary>
    /// Rows follow the DBC's message and signal order, filtered by the monitored keys, so their
    /// order does not depend on the set.
    /// </summary>
    private void RebuildSignalRows()
    {
        SignalRows.Clear();
        if (LoadedDbc is null) return;
        foreach (DbcMessage msg in LoadedDbc.Messages)
            foreach (DbcSignal sig in msg.Signals)
            {
                var key = new SignalKey(msg.Id, msg.IsExtended, sig.Name);
                if (_monitoredSignalKeys.Contains(key))
                    SignalRows.Add(new SignalRowViewModel(sig.Name, msg.Id, msg.Name, sig.Unit, msg.IsExtended));
            }
    }
    /// <summary>
    /// Runs on every Tick, also while idle. It takes one snapshot from the decoder and updates
    /// cards, rows and the four gauges from it. Gauge fields are written through UpdateGauge's out
    /// parameters and then raised explicitly.
    /// </summary>
    private void UpdateSignalsAndGauges(DateTime now)
    {
        if (_signalDecoder is null || LoadedDbc is null) { ResetGauges(); return; }
        SignalSnapshot snap = _signalDecoder.GetSnapshot();
        // A card without a key gets a null value.
        foreach (KeySignalCard card in KeySignalCards)
        {
            SignalValue? v = null;
            if (card.Key is { } key) snap.TryGetSignal(key, out v);
            card.Update(v);
        }
        SignalValue v1, v2;
        foreach (SignalRowViewModel row in SignalRows)
        {
            // The match is by full key first. The bare signal name is the fallback.
            if (snap.TryGetSignal(row.Key, out v1)) row.Update(v1, now);
            else if (snap.TryGetSignal(row.SignalName, out v2)) row.Update(v2, now);
        }
        // Gauges use the first candidate name found in the snapshot, in the order listed.
        if (TryFindSignal(snap, ["VehicleSpeed", "WheelBasedVehicleSpeed", "WheelSpeed", "Speed"], out SignalValue? sp) && sp is not null)
            UpdateGauge(sp, "km/h", v => v.ToString("F1", System.Globalization.CultureInfo.CurrentCulture), out _speedValue, out _speedUnit, out _speedStatus, out _speedTone);
        else { _speedValue = "—"; _speedStatus = "WAITING"; _speedTone = "#64748B"; }
        // The unit keeps its last value when no candidate is found, because the fallback branch
        // above does not reset it.
        Raise(nameof(SpeedValue)); Raise(nameof(SpeedUnit)); Raise(nameof(SpeedStatus)); Raise(nameof(SpeedTone));
        if (TryFindSignal(snap, ["MotorSpeed", "EngineSpeed", "RPM", "Rpm"], out SignalValue? rp) && rp is not null)
            UpdateGauge(rp, "rpm", v => v.ToString("N0", System.Globalization.CultureInfo.CurrentCulture), out _rpmValue, out _rpmUnit, out _rpmStatus, out _rpmTone);
        else { _rpmValue = "—"; _rpmStatus = "WAITING"; _rpmTone = "#64748B"; }
        Raise(nameof(RpmValue)); Raise(nameof(RpmUnit)); Raise(nameof(RpmStatus)); Raise(nameof(RpmTone));
        if (TryFindSignal(snap, ["BatterySoc", "SOC", "Soc"], out SignalValue? soc) && soc is not null)
            UpdateGauge(soc, "%", v => v.ToString("F1", System.Globalization.CultureInfo.CurrentCulture), out _socValue, out _socUnit, out _socStatus, out _socTone);
        else { _socValue = "—"; _socStatus = "WAITING"; _socTone = "#64748B"; }
        Raise(nameof(SocValue)); Raise(nameof(SocUnit)); Raise(nameof(SocStatus)); Raise(nameof(SocTone));
        if (TryFindSignal(snap, ["BatteryTemp", "CoolantTemperature", "MotorTemp", "AmbientTemp"], out SignalValue? tmp) && tmp is not null)
            UpdateGauge(tmp, "°C", v => v.ToString("F1", System.Globalization.CultureInfo.CurrentCulture), out _tempValue, out _tempUnit, out _tempStatus, out _tempTone);
        else { _tempValue = "—"; _tempStatus = "WAITING"; _tempTone = "#64748B"; }
        Raise(nameof(TempValue)); Raise(nameof(TempUnit)); Raise(nameof(TempStatus)); Raise(nameof(TempTone));
    }
    /// <summary>
    /// Looks up by bare signal name; a name that maps to a null value counts as missing, and the
    /// next candidate is tried.
    /// </summary>
    private static bool TryFindSignal(SignalSnapshot snapshot, string[] candidateNames, [NotNullWhen(true)] out SignalValue? result)
    {
        foreach (string name in candidateNames)
        {
            if (snapshot.TryGetSignal(name, out result) && result is not null) return true;
        }
        result = null;
        return false;
    }

    /// <summary>
    /// The signal's own unit wins over the default unless it is blank. Initial values hide the
    /// number, while timeout and out-of-range still show the last value with their own status and
    /// tone.
    /// </summary>
    private static void UpdateGauge(SignalValue val, string defaultUnit, Func<double, string> format, out string displayValue, out string unit, out string status, out string tone)
    {
        unit = string.IsNullOrWhiteSpace(val.Unit) ? defaultUnit : val.Unit;
        if (val.Quality == SignalQuality.Initial) { displayValue = "—"; status = "INITIAL"; tone = "#64748B"; }
        else if (val.Quality == SignalQuality.Timeout) { displayValue = format(val.PhysicalValue); status = "TIMEOUT"; tone = "#94A3B8"; }
        else if (val.Quality == SignalQuality.OutOfRange) { displayValue = format(val.PhysicalValue); status = "RANGE"; tone = "#F87171"; }
        else { displayValue = format(val.PhysicalValue); status = "ONLINE"; tone = "#22D3EE"; }
    }

    /// <summary>
    /// Each signal row gets an Initial value with zero values and the current time, so no row keeps
    /// a live reading after a reset.
    /// </summary>
    private void ResetGauges()
    {
        foreach (KeySignalCard card in KeySignalCards) card.Reset(HasDbc);
        SpeedValue = "—"; SpeedStatus = "WAITING"; SpeedTone = "#64748B";
        RpmValue = "—"; RpmStatus = "WAITING"; RpmTone = "#64748B";
        SocValue = "—"; SocStatus = "WAITING"; SocTone = "#64748B";
        TempValue = "—"; TempStatus = "WAITING"; TempTone = "#64748B";
        foreach (SignalRowViewModel row in SignalRows)
            row.Update(new SignalValue(row.SignalName, row.MessageId, row.MessageName, 0, 0, row.Unit, null, DateTime.UtcNow, SignalQuality.Initial, false), DateTime.UtcNow);
    }

    /// <summary>
    /// Runs on the UI thread every 250 ms and once after each connect. Without a session it only
    /// refreshes the gauges. With one it derives rate, counters, duration and last-frame age from
    /// the session statistics, picks one status branch, and may queue cleanup of a faulted session.
    /// </summary>
    private void Tick()
    {
        CanSession? session = _session;
        DateTime now = DateTime.UtcNow;
        UpdateSignalsAndGauges(now);
        if (session is null)
        {
            return;
        }
        long ticks = System.Diagnostics.Stopwatch.GetTimestamp();
        CanStatistics statistics = session.Statistics;
        // Example: a last receive 0.5 s ago gives 0.5. The clamp at 0 covers a receive timestamp
        // slightly ahead of ticks.
        double idleSeconds = statistics.LastReceiveTicks is { } last ? Math.Max(0, (ticks - last) / (double)System.Diagnostics.Stopwatch.Frequency) : double.PositiveInfinity;
        double currentRate = 0;
        // The rate is treated as stale when no frame has arrived for more than 2 s, or when the
        // session is Disconnected or Faulted. In that case the samples are dropped, so a restart
        // never measures across the gap. With no frames yet, idleSeconds is infinity, so the rate
        // counts as stale until the first frame arrives.
        bool stale = idleSeconds > 2 || session.State is ConnectionState.Closed or ConnectionState.Faulted;
        if (stale)
        {
            _rateSamples.Clear(); currentRate = 0;
        }
        else
        {
            _rateSamples.Add((ticks, statistics.Received));
            long cutoffTicks = ticks - (long)(2.0 * System.Diagnostics.Stopwatch.Frequency);
            // Samples form a sliding window of about 2 s. The oldest sample is dropped only while
            // the next one is also past the cutoff, so the window always starts at or just before
            // the 2 s mark. At least two samples are always kept. At the 250 ms tick that is about
            // 9 samples.
            while (_rateSamples.Count > 2 && _rateSamples[1].Ticks <= cutoffTicks)
                _rateSamples.RemoveAt(0);
            if (_rateSamples.Count >= 2)
            {
                var (oldestTicks, oldestReceived) = _rateSamples[0];
                double elapsedSeconds = (ticks - oldestTicks) / (double)System.Diagnostics.Stopwatch.Frequency;
                // The delta is clamped at zero so the rate cannot go negative if the counter moves
                // backwards.
                long frameDelta = Math.Max(0, statistics.Received - oldestReceived);
                // Example: 1,000 frames received across a window of 2.0 s gives 500 frames/s.
                // Windows of 0.05 s or less report 0, so a sample pair taken very close together
                // cannot produce a spike.
                currentRate = elapsedSeconds > 0.05 ? frameDelta / elapsedSeconds : 0;
            }
        }
        Received = statistics.Received.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        // Three cases: a stale channel shows 0, a full window shows the rate, and a single fresh
        // sample shows a dash until the next tick adds a second one.
        FrameRate = stale ? "0" : _rateSamples.Count >= 2 ? currentRate.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) : "—";
        Overflows = statistics.SubscriptionOverflows.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        // Example: 3,725 s since connect formats as 01:02:05.
        Duration = TimeSpan.FromSeconds((ticks - _connectedAt) / (double)System.Diagnostics.Stopwatch.Frequency)
            .ToString(@"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture);
        // Before any frame arrives, idleSeconds is infinite and the text says No Frames.
        LastFrame = double.IsInfinity(idleSeconds) ? "No Frames" : $"{idleSeconds:F1} s ago";
        // The reader writes the reader error on a thread-pool thread, so it is read with Volatile.
        // A reader fault takes priority over the session's own LastError.
        string? readerFault = Volatile.Read(ref _readerError) ?? session.LastError?.Message; bool connectionFailed = readerFault is not null || session.State is ConnectionState.Closed or ConnectionState.Faulted;
        // The fault branch wins over replay and idle states, so a failed replay is reported as
        // interrupted.
        if (connectionFailed)
        {
            string faultDetail = readerFault ?? "Connection closed. Disconnect and reconnect the channel.";
            Status = "Reception Interrupted";
            StatusTone = "#FB7185";
            StatusDetail = faultDetail;
            if (!_faultLogged)
            {
                AddEvent(StatusDetail);
                _faultLogged = true;
            }
            // Cleanup of a faulted session starts at most once per session. It goes through Begin,
            // so it runs only when no other operation is busy. If an operation is running, the
            // flag is already set and cleanup is not retried on later ticks.
            if (!_faultCleanupStarted && !_closing)
            {
                _faultCleanupStarted = true;
                Begin(() => CleanupFaultedSessionAsync(faultDetail));
            }
        }
        else if (_isReplaying)
        {
            // A finished replay keeps its session open, so it is reported as completed instead of
            // silent.
            bool isPaused = _replayChannel?.IsPaused ?? false;
            Status = _isReplayCompleted ? "Replay Completed · Channel Open" : isPaused ? "Replay Paused" : "Replaying ASC Trace";
            StatusTone = _isReplayCompleted ? "#34D399" : isPaused ? "#F59E0B" : "#22D3EE";
            StatusDetail = _isReplayCompleted
                ? $"{AscReplayFileName} · {AscReplayProgressText} · Click Close Replay to release session."
                : isPaused
                    ? "ASC replay is paused. Click Pause / Resume Replay to continue. Signal values may time out while paused."
                    : $"{AscReplayFileName} · {AscReplayProgressText}";
        }
        else if (idleSeconds > 2)
        {
            // With no frames received, the channel counts as waiting; after traffic it is reported
            // as Bus Silent.
            Status = statistics.Received == 0 ? "Channel Open · Waiting for Traffic" : "Bus Silent";
            StatusTone = "#FBBF24";
            StatusDetail = "Check the vehicle network, wiring, and bitrate. An open channel does not confirm received traffic.";
        }
        else
        {
            // Demo and hardware use different text and tone so simulated traffic is never shown as
            // vehicle data.
            Status = _isDemo ? "Demo Running" : "Receiving";
            StatusTone = _isDemo ? "#FBBF24" : "#34D399";
            StatusDetail = _isDemo ? "Offline simulated frames are active; no vehicle connection or signal data is implied." : "Hardware frames received · Classical CAN · Vehicle signals decoded";
        }
        // A point goes into the rate chart only when there is a real measurement, or a zero after
        // traffic has stopped. This keeps an idle channel that has never seen traffic from filling
        // the chart with zeros. The chart holds at most 240 points, which is about one minute at
        // 250 ms.
        if (_rateSamples.Count >= 2 || (stale && statistics.Received > 0))
        {
            _rates.Add(currentRate);
            if (_rates.Count > 240) _rates.RemoveAt(0);
        }
        Raise(nameof(ViewState));
        // While paused, the chart and rows stay frozen but _rates keeps growing, so resuming shows
        // the points collected in the meantime.
        if (!IsPaused)
        {
            RateHistory = _rates.ToArray();
            RefreshRows();
        }
    }

    /// <summary>
    /// Builds rows from the buffer with the current filter, extended-only flag and display mode. A
    /// plus sign after the unique ID count marks that the snapshot reported its ID limit as
    /// reached.
    /// </summary>
    private void RefreshRows()
    {
        BufferSnapshot snapshot = _buffer.Snapshot(Filter, ExtendedOnly, DisplayMode);
        Rows = snapshot.Rows;
        UniqueIds = snapshot.UniqueIds.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + (snapshot.IdLimitReached ? "+" : "");
        ViewNote = IsTraceMode
            ? "Chronological Trace · Retains 2,048 frames · Amber marks changed bytes · View is not a complete trace"
            : $"Aggregate by ID / frame type / direction · View evictions: {snapshot.ViewEvictions:N0} · Amber marks changed bytes";
    }

    /// <summary>
    /// Runs on the recorder's thread. While recording, the text shows part, frame count and size;
    /// an error message is kept as it is; a stopped recorder with frames shows the saved summary,
    /// and otherwise its own message.
    /// </summary>
    private void OnRecordStatusChanged(Cytetec.Monitor.Services.AscTraceStatus s)
    {
        Guid? presentationId = _presentationSessionId;
        string statusText = s.IsRecording ? $"ASC Recording · Part {s.PartNumber} · {s.FrameCount:N0} frames · {FormatBytes(s.FileSizeBytes)}" : s.Message.StartsWith("Recording error:", StringComparison.Ordinal) ? s.Message : (s.FrameCount > 0 ? $"ASC Saved · {s.PartNumber} · {s.FrameCount:N0} frames · {FormatBytes(s.FileSizeBytes)}" : s.Message);
        // The failure is stored at once with Volatile, not on the dispatcher, so a disconnect that
        // has already begun still sees it.
        if (s.Message.StartsWith("Recording error:", StringComparison.Ordinal)) Volatile.Write(ref _recordingFailure, statusText);
        // Status events arrive from the recorder thread and are sent to the UI thread. The session
        // id is captured first, so a late event from a previous session is ignored.
        Application.Current?.Dispatcher.InvokeAsync(() => { if (_presentationSessionId != presentationId) return; RecordStatus = statusText; if (s.Message.StartsWith("Recording error:", StringComparison.Ordinal)) AddEvent(s.Message); });
    }

    /// <summary>
    /// Binary units. Example: 1,536 bytes gives 1.5 KB, and 5,242,880 gives 5.0 MB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1048576) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / 1048576.0:F1} MB";
    }

    /// <summary>
    /// The folder is created first so the shell always has a folder to open; UseShellExecute hands
    /// the path to the shell.
    /// </summary>
    private void OpenRecordFolder()
    {
        try
        {
            Directory.CreateDirectory(RecordDirectory);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = RecordDirectory,
                UseShellExecute = true
            });
            AddEvent("Opened recording folder: " + RecordDirectory);
        }
        catch (Exception e)
        {
            AddEvent("Open folder error: " + e.Message);
        }
    }

    /// <summary>
    /// Null or blank input gives UNKNOWN. Otherwise the text is trimmed, upper-cased and each
    /// invalid file-name character becomes an underscore; for example " ab/c " gives AB_C.
    /// </summary>
    private static string SanitizePathSegment(string? value)
    {
        string text = string.IsNullOrWhiteSpace(value) ? "UNKNOWN" : value.Trim().ToUpperInvariant();
        foreach (char c in Path.GetInvalidFileNameChars())
            text = text.Replace(c, '_');
        // Collapsing ".." keeps the segment from naming a parent directory.
        return text.Replace("..", "_", StringComparison.Ordinal);
    }

    /// <summary>
    /// Two vendor ids map to fixed names for the recording prefix; any other id is sanitized.
    /// </summary>
    private static string GetRecordingVendorName(string vendorId)
    {
        if (vendorId.Equals("PEAK", StringComparison.OrdinalIgnoreCase)) return "PCAN";
        if (vendorId.Equals("CANDLELIGHT", StringComparison.OrdinalIgnoreCase)) return "Cytetec";
        return SanitizePathSegment(vendorId);
    }

    /// <summary>
    /// The first vendor id uses the number after its fixed bus prefix. Other ids use the digits
    /// right after the last CH, ignoring case; for example "dev-ch03" gives CH03, since the digits
    /// are kept as text.
    /// </summary>
    private static string GetRecordingChannelLabel(string vendorId, string deviceId)
    {
        if (vendorId.Equals("PEAK", StringComparison.OrdinalIgnoreCase) && deviceId.StartsWith("PCAN_USBBUS", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(deviceId.Substring("PCAN_USBBUS".Length), System.Globalization.CultureInfo.InvariantCulture, out int value))
        {
            return $"CH{value}";
        }
        // The ZLG channel index starts at 0. Example: "x:0" gives "CH1".
        if (vendorId.Equals("ZLG", StringComparison.OrdinalIgnoreCase) && int.TryParse(deviceId.Split(':', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "", System.Globalization.CultureInfo.InvariantCulture, out int zlgVal))
        {
            return $"CH{zlgVal + 1}";
        }
        int index = deviceId.LastIndexOf("CH", StringComparison.OrdinalIgnoreCase);
        if (index >= 0)
        {
            string tail = new string(deviceId.Substring(index + 2).TakeWhile(char.IsDigit).ToArray());
            if (tail.Length > 0) return "CH" + tail;
        }
        // "CH1" is used when no channel number can be found in the device id.
        return "CH1";
    }

    /// <summary>
    /// Timestamps use local time of day.
    /// </summary>
    private void AddEvent(string message)
    {
        // The event list is newest first and holds at most 50 entries.
        Events.Insert(0, new EventEntry(DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), message));
        while (Events.Count > 50) Events.RemoveAt(Events.Count - 1);
    }

    /// <summary>
    /// A new path re-evaluates CanStartReplay and the start command at once.
    /// </summary>
    public string AscReplayFilePath { get => _ascReplayFilePath; private set { if (Set(ref _ascReplayFilePath, value)) { Raise(nameof(CanStartReplay)); StartReplayCommand?.Refresh(); } } }
    public string AscReplayFileName { get => _ascReplayFileName; private set => Set(ref _ascReplayFileName, value); }
    public string AscReplayStatus { get => _ascReplayStatus; private set => Set(ref _ascReplayStatus, value); }
    public string AscReplaySummary { get => _ascReplaySummary; private set => Set(ref _ascReplaySummary, value); }
    /// <summary>
    /// Also raises the compact summary, which shows the whole percent during a replay.
    /// </summary>
    public double AscReplayProgressPercent { get => _ascReplayProgressPercent; set { if (Set(ref _ascReplayProgressPercent, value)) { Raise(nameof(CompactSessionSummary)); } } }
    public string AscReplayProgressText { get => _ascReplayProgressText; private set => Set(ref _ascReplayProgressText, value); }
    public string ReplayActionLabel => _isReplayCompleted ? "Close Replay" : "Stop Replay";

    /// <summary>
    /// A running replay changes speed at once; otherwise the value is used at the next start.
    /// </summary>
    public string SelectedReplaySpeed
    {
        get => _selectedReplaySpeed;
        set
        {
            if (Set(ref _selectedReplaySpeed, value))
            {
                _replayChannel?.UpdateSpeed(ParseSpeedMultiplier(value));
                Raise(nameof(ModeLabel));
            }
        }
    }

    public string SelectedChannel
    {
        get => _selectedChannel;
        set
        {
            if (Set(ref _selectedChannel, value))
            {
                // The parsed filter goes to a running replay and is kept for the next analysis and
                // start.
                _selectedChannelFilter = ParseChannelFilter(value);
                _replayChannel?.UpdateChannelFilter(_selectedChannelFilter);
                
                // Re-analyze the loaded file for the new channel filter
                if (_ascReplayFilePath is not null && File.Exists(_ascReplayFilePath) && CanConfigure)
                {
                    // The file is analyzed again because the metadata and frame counts depend on
                    // the channel filter. This happens only while no session is open.
                    Begin(() => LoadAscFileAsync(_ascReplayFilePath, _lifetime.Token));
                }
            }
        }
    }

    /// <summary>
    /// A running replay takes the new loop setting at once; otherwise it is used at the next start.
    /// </summary>
    public bool AscReplayLoop
    {
        get => _ascReplayLoop;
        set
        {
            if (Set(ref _ascReplayLoop, value))
            {
                _replayChannel?.UpdateLoop(value);
            }
        }
    }

    /// <summary>
    /// Changes refresh the start gate, labels and commands together, because all of them depend on
    /// replay state.
    /// </summary>
    public bool IsReplaying
    {
        get => _isReplaying;
        private set
        {
            if (Set(ref _isReplaying, value))
            {
                Raise(nameof(CanStartReplay));
                Raise(nameof(SourceLabel));
                Raise(nameof(ModeLabel));
                Raise(nameof(ReplayActionLabel));
                RefreshCommands();
            }
        }
    }

    /// <summary>
    /// Reads the file system on every evaluation, so a file deleted after loading disables Start.
    /// </summary>
    public bool CanStartReplay => !IsConnected && !string.IsNullOrWhiteSpace(AscReplayFilePath) && File.Exists(AscReplayFilePath);

    /// <summary>
    /// Matches prefixes of the ReplaySpeeds labels; any other text gives real time, 1.0.
    /// </summary>
    private static double ParseSpeedMultiplier(string speedStr)
    {
        if (speedStr.StartsWith("2.0", StringComparison.Ordinal)) return 2.0;
        if (speedStr.StartsWith("5.0", StringComparison.Ordinal)) return 5.0;
        // A multiplier of 0 stands for "Max (Burst)", which is passed straight to the replay
        // channel.
        if (speedStr.StartsWith("Max", StringComparison.Ordinal)) return 0.0;
        return 1.0;
    }

    /// <summary>
    /// Example: "Channel 3" gives 3; All Channels, blank or unparsable text gives 0.
    /// </summary>
    private static int ParseChannelFilter(string? channelStr)
    {
        if (string.IsNullOrWhiteSpace(channelStr) || channelStr.StartsWith("All", StringComparison.OrdinalIgnoreCase))
            return 0;
        if (channelStr.StartsWith("Channel ", StringComparison.OrdinalIgnoreCase))
        {
            if (int.TryParse(channelStr.Substring("Channel ".Length), out int ch))
                return ch;
        }
        return 0;
    }

    /// <summary>
    /// Cancelling the dialog does nothing; a chosen file is analyzed through Begin.
    /// </summary>
    private void OpenAscFileDialog()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select Vector CAN ASC Trace File",
            Filter = "Vector CAN Trace Files (*.asc)|*.asc|All Files (*.*)|*.*",
            Multiselect = false
        };
        if (dialog.ShowDialog() == true)
        {
            Begin(() => LoadAscFileAsync(dialog.FileName, _lifetime.Token));
        }
    }

    /// <summary>
    /// Analysis runs on the thread pool with the current channel filter, and its results update the
    /// UI on the calling thread. The path is set only after analysis succeeds, so a failed load
    /// keeps the previous file. Cancellation through ct ends quietly.
    /// </summary>
    public async Task LoadAscFileAsync(string filePath, CancellationToken ct)
    {
        try
        {
            AscReplayStatus = "Analyzing ASC trace…";
            AscReplaySummary = "Scanning frames and validating Vector ASC syntax…";
            // Awaited with ConfigureAwait(true), so the property updates below run back on the UI
            // thread.
            var metadata = await Task.Run(() => AscTraceReader.AnalyzeFileAsync(filePath, _selectedChannelFilter, ct), ct).ConfigureAwait(true);
            _ascMetadata = metadata;
            AscReplayFilePath = filePath;
            AscReplayFileName = Path.GetFileName(filePath);
            _isReplayCompleted = false;

            // The field is written directly, bypassing the SelectedChannel setter, so no second
            // analysis is started from here.
            string savedSel = _selectedChannel;
            AvailableChannels.Clear();
            AvailableChannels.Add("All Channels");
            foreach (var ch in metadata.Channels)
                AvailableChannels.Add($"Channel {ch}");
            // The previous channel choice is kept if the new file still has that channel.
            // Otherwise the choice falls back to All Channels with filter 0.
            if (AvailableChannels.Contains(savedSel))
                _selectedChannel = savedSel;
            else
            {
                _selectedChannel = "All Channels";
                _selectedChannelFilter = 0;
            }
            Raise(nameof(SelectedChannel));

            string chInfo = _selectedChannelFilter > 0 ? $" (Ch {_selectedChannelFilter})" : "";
            // Example: 2 malformed lines and 1 truncated frame show 3 warning(s).
            string warn = (metadata.MalformedLines > 0 || metadata.TruncatedFrames > 0) ? $" · {metadata.MalformedLines + metadata.TruncatedFrames} warning(s)" : "";
            AscReplayStatus = $"{AscReplayFileName}{chInfo} · {metadata.TotalFrames:N0} frames";
            AscReplaySummary = $"{metadata.DurationSeconds:F1}s total duration · {metadata.UniqueCanIds.Count} unique IDs{warn}. Click Start Replay.";
            AscReplayProgressPercent = 0;
            AscReplayProgressText = $"Ready · {metadata.TotalFrames:N0} frames";
            AddEvent($"Loaded ASC trace: {AscReplayFileName}{chInfo} ({metadata.TotalFrames:N0} frames, {metadata.DurationSeconds:F1}s)");
            RefreshCommands();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            MessageBox.Show("Failed to analyze ASC trace file:\n" + ex.Message, "ASC Trace Error", MessageBoxButton.OK, MessageBoxImage.Error);
            AscReplayStatus = "ASC load failed";
            AscReplaySummary = ex.Message;
            AddEvent("ASC file load error: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes a generated 180-frame trace to a fixed file under local app data, replacing any
    /// earlier one, loads the demo DBC, then analyzes the file through Begin.
    /// </summary>
    public void LoadDemoAscTrace()
    {
        try
        {
            string appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cytetec", "Monitor", "Demo");
            Directory.CreateDirectory(appDir);
            string demoPath = Path.Combine(appDir, "DemoVehicleTrace.asc");

            File.WriteAllText(demoPath, DemoVehicleDbc.GenerateDemoAscContent(180));

            LoadDemoDbc();
            Begin(() => LoadAscFileAsync(demoPath, _lifetime.Token));
            AddEvent("Generated demo vehicle trace (180 frames with dynamic vehicle metrics).");
        }
        catch (Exception ex)
        {
            AddEvent("Generate demo trace error: " + ex.Message);
        }
    }

    /// <summary>
    /// Mirrors ConnectAsync for a replay channel, without a license check or recording, and with a
    /// fixed listen-only configuration at 250,000 bit/s. Leaving the demo restores the user's DBC
    /// before the mode switch.
    /// </summary>
    private async Task StartAscReplayAsync()
    {
        if (string.IsNullOrWhiteSpace(AscReplayFilePath) || !File.Exists(AscReplayFilePath))
            throw new InvalidOperationException("Select a valid ASC trace file first.");
        if (IsConnected)
            throw new InvalidOperationException("Stop the current session before starting replay.");
        if (_workspaceMode == "Demo") RestoreDemoDbc();
        // Mode fields are written directly because the WorkspaceMode setter refuses changes while
        // ExecuteAsync holds IsBusy.
        _workspaceMode = "File Replay"; _isFileReplayMode = true; Raise(nameof(WorkspaceMode)); Raise(nameof(IsFileReplayMode)); Raise(nameof(IsLiveWorkspace)); Raise(nameof(ShowHardwareConfiguration)); NotifyDemoControls();

        _isReplayCompleted = false;
        Raise(nameof(ReplayActionLabel));
        
        // Options are read once here; later speed, loop and channel changes reach the channel
        // through its update methods.
        var options = new AscReplayOptions(ParseSpeedMultiplier(SelectedReplaySpeed), AscReplayLoop, _selectedChannelFilter);
        // The metadata from the last analysis is passed along; it was computed with the channel
        // filter current at that time.
        var replayChannel = new AscReplayCanChannel(AscReplayFilePath, options, _ascMetadata);
        replayChannel.ProgressChanged += OnReplayProgress;
        _replayChannel = replayChannel;

        Status = "Starting Replay…";
        StatusDetail = AscReplayFileName;
        // The session connects off the UI thread, and the continuation returns to it.
        CanSession session = await Task.Run(async () =>
        {
            return await CanSession.ConnectAsync(replayChannel, new CanChannelConfiguration(250_000, ListenOnly: true), _lifetime.Token).ConfigureAwait(false);
        }, _lifetime.Token).ConfigureAwait(true);
        // As in ConnectAsync, the session is disposed if shutdown is under way or attaching fails,
        // because it is not yet stored in _session. Here the view subscription is made after the
        // connect, not in a connect callback.
        try
        {
            _lifetime.Token.ThrowIfCancellationRequested();
            _subscription = session.Subscribe(capacity: 16_384);
            AttachSignalDecoder(session);
        }
        catch
        {
            await session.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        StartSessionPresentation("ASC Replay", AscReplayFileName);

        _session = session;
        _isDemo = false;
        // Set after _session, so SourceLabel and ModeLabel see both the session and replay state.
        IsReplaying = true;
        _buffer.Clear();
        _rates.Clear();
        _rateSamples.Clear();
        _readerError = null;
        _faultLogged = false;
        _faultCleanupStarted = false;
        IsPaused = false;
        _connectedAt = System.Diagnostics.Stopwatch.GetTimestamp();
        RecordStatus = "ASC Replay (Not Recorded)";

        _readerStop = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        FrameSubscription sub = _subscription;
        CancellationToken token = _readerStop.Token;
        // Same reader as in ConnectAsync: frames go into _buffer, and errors reach Tick through
        // _readerError.
        _reader = Task.Run(async () =>
        {
            try
        {
                await foreach (CanFrame frame in sub.Reader.ReadAllAsync(token).ConfigureAwait(false))
                    _buffer.Add(frame);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception exception) when (!token.IsCancellationRequested) { Volatile.Write(ref _readerError, "Frame subscription interrupted: " + exception.Message); }
        });
        string chInfo = _selectedChannelFilter > 0 ? $", Ch {_selectedChannelFilter}" : "";
        AddEvent($"ASC replay active: {AscReplayFileName} ({SelectedReplaySpeed}{chInfo}, Loop: {AscReplayLoop})");
        Raise(nameof(IsConnected));
        Raise(nameof(CanConfigure));
        Raise(nameof(SourceLabel));
        Raise(nameof(ModeLabel));
        Raise(nameof(ReplayActionLabel));
        RefreshCommands();
        // Tick runs now so the replay status appears without waiting for the timer.
        Tick();
    }

    /// <summary>
    /// Called from the replay channel's side; all work is posted to the dispatcher. Example: 30 s
    /// elapsed of a 120 s trace gives 25%.
    /// </summary>
    private void OnReplayProgress(AscReplayProgress progress)
    {
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // Progress is based on time when the trace has a duration, and on frame count
            // otherwise. It is clamped to 0–100.
            if (progress.TotalDurationSeconds > 0)
                AscReplayProgressPercent = Math.Clamp(progress.ElapsedSeconds / progress.TotalDurationSeconds * 100.0, 0, 100);
            else if (progress.TotalFrames > 0)
                AscReplayProgressPercent = Math.Clamp((double)progress.CurrentFrameIndex / progress.TotalFrames * 100.0, 0, 100);

            // The loop prefix appears from the second pass on.
            string loopPrefix = progress.LoopIteration > 1 ? $"[Loop #{progress.LoopIteration}] " : "";
            AscReplayProgressText = $"{loopPrefix}{AscReplayProgressPercent:F0}% ({progress.CurrentFrameIndex:N0}/{progress.TotalFrames:N0}) · {progress.ElapsedSeconds:F1}s/{progress.TotalDurationSeconds:F1}s";

            if (progress.IsCompleted)
            {
                // The completion event is logged only once, even if several completed progress
                // reports arrive.
                bool wasNotCompleted = !_isReplayCompleted;
                _isReplayCompleted = true;
                Status = "Replay Completed · Channel Open";
                StatusTone = "#34D399";
                StatusDetail = $"All {progress.TotalFrames:N0} frames replayed. Click Close Replay to release session.";
                if (wasNotCompleted) AddEvent("ASC replay completed: " + AscReplayFileName);
                Raise(nameof(ReplayActionLabel));
                Raise(nameof(ViewState));
                RefreshCommands();
            }
        });
    }

    /// <summary>
    /// IsPaused is copied from the channel after the toggle, so the view freezes together with the
    /// replay source.
    /// </summary>
    private void ToggleReplayPause()
    {
        if (_replayChannel is null) return;
        _replayChannel.TogglePause();
        IsPaused = _replayChannel.IsPaused;
        Status = IsPaused ? "Replay Paused" : "Replaying ASC Trace";
        StatusTone = IsPaused ? "#F59E0B" : "#22D3EE";
        AddEvent(IsPaused ? "ASC replay paused." : "ASC replay resumed.");
    }


    /// <summary>
    /// Wraps ShutdownAsync, so a second dispose returns at once.
    /// </summary>
    public ValueTask DisposeAsync() => new(ShutdownAsync());
    public async Task ShutdownAsync()
    {
        // Shutdown runs only once. Timers stop and the lifetime is cancelled first, so no new work
        // starts. Pending tasks are then awaited before the session and the licensing objects are
        // released.
        if (_closing) return;
        _closing = true;
        _timer.Stop(); _licenseTimer.Stop(); _lifetime.Cancel();
        CancelSetupCheck();
        // The setup check was cancelled just above, and DiscoverAsync catches its own
        // cancellation, so this wait ends quickly.
        await _setupOperation;
        await _licenseRefresh;
        // An activation that failed or was cancelled by the shutdown is ignored here; its caller
        // has already reported the failure.
        try { await _keygenActivation; } catch (Exception) { }
        // The last operation is awaited first, so a connect in progress either completes and is
        // torn down below, or disposes its own session on cancellation.
        await _operation;
        // Runs even when nothing is open, ending any recorder, decoder and replay channel.
        await DisconnectAsync();
        // Trial objects and a license service this view model created are released only after all
        // work that uses them is done; a license passed in by the caller stays open.
        trialBinding?.Dispose(); await _trialStartup.DisposeAsync();
        if (_ownsLicense) _license.Dispose();
        _lifetime.Dispose();
    }

    public ReadOnlyObservableCollection<MonitorSessionSnapshot> SessionHistory { get; }
    public bool ShowCurrentStatus => !string.IsNullOrEmpty(CompactStatus);

    /// <summary>
    /// Gives each session a new id, clears any recording failure from the previous one, and zeroes
    /// the counters and view before frames arrive.
    /// </summary>
    private void StartSessionPresentation(string source, string configuration)
    {
        _presentationSessionId = Guid.NewGuid();
        Volatile.Write(ref _recordingFailure, null);
        _presentationSource = source;
        _presentationConfiguration = configuration;
        Received = "0"; UniqueIds = "0"; Overflows = "0"; Duration = "00:00:00"; LastFrame = "—"; FrameRate = "0";
        RateHistory = Array.Empty<double>();
        Rows = Array.Empty<FrameRow>();
        ResetGauges();
    }

    /// <summary>
    /// There is one history entry per presentation session id. A later call only changes the
    /// outcome, and never back to "Session closed". The history holds at most
    /// SessionHistoryCapacity entries, newest first.
    /// </summary>
    private void ArchiveSessionPresentation(string outcome)
    {
        // Without a presentation id there is nothing to archive; ResetAdapterPresentation clears
        // the id, so no entry is made until the next session starts.
        if (_presentationSessionId is not { } id) return;
        // The collection is copied to a list only to get FindIndex.
        int index = _sessionHistory.ToList().FindIndex(s => s.Id == id);
        // Rows and their byte arrays are copied into read-only arrays, so later buffer changes do
        // not alter archived history.
        static IReadOnlyList<FrameRow> Freeze(IReadOnlyList<FrameRow> rows) => Array.AsReadOnly(rows.Select(row => row with { Bytes = Array.AsReadOnly(row.Bytes.ToArray()) }).ToArray());
        if (index >= 0)
        {
            if (outcome != "Session closed")
                _sessionHistory[index] = _sessionHistory[index] with { Outcome = outcome };
            return;
        }
        // The entry keeps the current counter texts, both the trace and aggregate views without a
        // filter, the chart points, and each signal row's shown value and quality.
        var snapshot = new MonitorSessionSnapshot(id, DateTimeOffset.UtcNow, _presentationSource, _presentationConfiguration, Received, UniqueIds, Overflows, Duration, outcome, Freeze(_buffer.Snapshot("", false, MonitorDisplayMode.ChronoTrace).Rows), Freeze(_buffer.Snapshot("", false, MonitorDisplayMode.Aggregate).Rows), Array.AsReadOnly(_rates.ToArray()), Array.AsReadOnly(SignalRows.Select(s => new HistoricalSignal(s.SignalName, s.MessageDisplay, s.PhysicalDisplay, s.Unit, s.Quality.ToString())).ToArray()));
        _sessionHistory.Insert(0, snapshot);
        while (_sessionHistory.Count > SessionHistoryCapacity) _sessionHistory.RemoveAt(_sessionHistory.Count - 1);
    }

    /// <summary>
    /// Unlike StartSessionPresentation, counters show a dash meaning no session yet, and the
    /// session id is cleared instead of renewed.
    /// </summary>
    private void ResetAdapterPresentation()
    {
        _presentationSessionId = null;
        Volatile.Write(ref _recordingFailure, null);
        _buffer.Clear();
        _rates.Clear();
        _rateSamples.Clear();
        RateHistory = Array.Empty<double>();
        Rows = Array.Empty<FrameRow>();
        Received = "—"; FrameRate = "0"; UniqueIds = "—"; Overflows = "—"; Duration = "00:00:00"; LastFrame = "—"; RecordStatus = "Recorder Ready"; ResetGauges();
        Raise(nameof(ViewState));
    }

    public string SetupLinkMessage
    {
        get => _setupLinkMessage;
        set => Set(ref _setupLinkMessage, value);
    }

    public bool IsDeviceUnselected => SelectedDevice is null;
    /// <summary>
    /// Looked up by the selected vendor's id, or by null when the vendor has no factory.
    /// </summary>
    public VendorSetupProfile? SetupProfile => VendorSetupProfile.Find(SelectedVendor.Factory?.VendorId);
    public bool IsCheckingSetup => _checkingSetup;
    public bool ShowSetupEntry => IsLiveWorkspace && SetupProfile is not null && !IsConnected && (IsCheckingSetup || SetupBlocksConnection);
    public bool ShowSetupPanel
    {
        // The stored flag is combined with ShowSetupEntry on both read and write, so the panel
        // closes when the entry is hidden.
        get => _showSetupPanel && ShowSetupEntry;
        set { _showSetupPanel = value && ShowSetupEntry; Raise(nameof(ShowSetupPanel)); }
    }
    /// <summary>
    /// Setup blocks connection until a snapshot confirms that discovery is possible. Having no
    /// snapshot yet counts as blocked.
    /// </summary>
    public bool SetupBlocksConnection => IsLiveWorkspace && SetupProfile is not null && ((_setupSnapshot?.BlocksDiscovery ?? true) || _setupCheckFailed);
    public bool CanConfigureHardware => CanConfigure && !IsCheckingSetup && !SetupBlocksConnection && !SelectedVendor.IsReserved;
    public string DiscoveryButtonText => ShowSetupEntry && (IsCheckingSetup || SetupBlocksConnection) ? "Recheck" : "Refresh";
    public string DevicePlaceholder => SelectedVendor.IsReserved ? "Cytetec support coming soon" : IsCheckingSetup ? "Checking setup..." : SetupBlocksConnection ? "Device discovery unavailable" : "Select a device / channel";
    public string SetupTitle => IsCheckingSetup ? "Checking " + SetupProfile?.Name + " setup..." : _setupCheckFailed ? SetupProfile?.Name + " setup could not be verified" : SetupBlocksConnection ? SetupProfile?.Name + " setup required" : "";
    public string SetupButtonText => SetupBlocksConnection ? "Set up " + SetupProfile?.Name : "Installation Help";
    public string SetupDriverText => SetupProfile?.DriverName + ": " + (IsCheckingSetup ? "Checking..." : _setupSnapshot?.DriverText ?? "Not verified");
    public string SetupApiText => SetupProfile?.ApiName + ": " + (IsCheckingSetup ? "Checking..." : _setupSnapshot?.ApiText ?? "Not verified");
    public string SetupDetails => _setupSnapshot?.Details ?? "Select Recheck to verify the selected manufacturer's setup.";
    public bool ShowDriverLink => ShowSetupEntry && _setupSnapshot?.Driver.State == DeviceDriverState.Missing;
    /// <summary>
    /// Hidden when the driver link is already shown and both links lead to the same page, so the
    /// same target is not offered twice.
    /// </summary>
    public bool ShowApiLink => ShowSetupEntry && (_setupSnapshot is null || _setupSnapshot.Api.State != VendorApiState.Ready) && (!ShowDriverLink || DriverSetupUrl != ApiSetupUrl);
    /// <summary>
    /// The title names both driver and API only when the driver link also stands for the API page
    /// and the API is not yet ready.
    /// </summary>
    public string DriverLinkTitle => _setupSnapshot is not null && _setupSnapshot.Api.State == VendorApiState.Ready || DriverSetupUrl != ApiSetupUrl ? "Open official driver page" : "Open official driver and API page";
    public string DriverSetupUrl => SetupProfile?.DriverUrl ?? "";
    public string ApiSetupUrl => SetupProfile?.ApiUrl ?? "";
    public string SetupInstructions => $"1. Stop active CAN sessions and save your work.\n2. Open the official page for the missing component.\n3. Follow the manufacturer's instructions for {SetupProfile?.DriverName} and {SetupProfile?.ApiName}. Install only missing components; a development SDK is not required for Monitor.\n4. Follow any restart or reconnect instructions.\n5. Return to Monitor and select Recheck.\n\nInstallation may require administrator permission. Monitor does not download or execute installers. This manufacturer's drivers and API libraries are not included.\n\nIf an API already loaded in this process was repaired or updated: Restart Monitor to finish setup.";
    public string EmptyFramesTitle => SelectedVendor.IsReserved ? "Cytetec support coming soon" : ShowSetupEntry && SetupBlocksConnection ? SetupTitle : "Waiting for CAN Frames";
    public string EmptyFramesDetail => SelectedVendor.IsReserved ? ReservedAdapterHint : ShowSetupEntry && SetupBlocksConnection ? "Complete " + SetupProfile?.Name + " setup to start monitoring." : "Connect a device or start the offline demo. Check the filter when connected.";

    /// <summary>
    /// Raises each setup-derived property by name; a new setup property must be added to this list,
    /// or its binding will not update.
    /// </summary>
    private void NotifySetupProperties()
    {
        foreach (string property in new[] { nameof(SetupProfile), nameof(IsCheckingSetup), nameof(ShowSetupEntry), nameof(ShowSetupPanel), nameof(SetupBlocksConnection), nameof(CanConfigureHardware), nameof(DiscoveryButtonText), nameof(DevicePlaceholder), nameof(SetupTitle), nameof(SetupButtonText), nameof(SetupDriverText), nameof(SetupApiText), nameof(SetupDetails), nameof(ShowDriverLink), nameof(ShowApiLink), nameof(DriverLinkTitle), nameof(DriverSetupUrl), nameof(ApiSetupUrl), nameof(SetupInstructions), nameof(EmptyFramesTitle), nameof(EmptyFramesDetail), nameof(SetupRetainedData), nameof(IsDeviceUnselected) })
            Raise(property);
    }

    /// <summary>
    /// Raising the generation makes a running DiscoverAsync drop its results, and the token cancel
    /// stops its waits. The snapshot is cleared, so setup counts as blocking again for vendors with
    /// a profile until the next check.
    /// </summary>
    private void CancelSetupCheck()
    {
        _setupGeneration++;
        _setupCancellation?.Cancel();
        _setupSnapshot = null;
        _setupCheckFailed = false;
        _checkingSetup = false;
        _showSetupPanel = false;
        SetupLinkMessage = "";
        NotifySetupProperties();
    }

    private async Task DiscoverAsync()
    {
        // Vendor and factory are captured first; Current compares against this captured choice.
        VendorChoice choice = SelectedVendor;
        ICanAdapterFactory? factory = choice.Factory;
        if (!IsLiveWorkspace || !CanConfigure || IsCheckingSetup) return;
        if (factory is null || choice.IsReserved)
        {
            SelectedBitrate = null;
            Devices.Clear();
            SelectedDevice = null;
            DeviceHint = choice.IsReserved ? ReservedAdapterHint : "Select your CAN adapter first.";
            StatusDetail = DeviceHint;
            RefreshCommands();
            return;
        }
        // Each check gets a new generation number. Current() drops results if another check, a
        // vendor change, a workspace change or shutdown has happened since this check began.
        long generation = ++_setupGeneration;
        bool Current() => generation == _setupGeneration && ReferenceEquals(choice, SelectedVendor) && IsLiveWorkspace && !_closing;
        // The previous device id and bitrate are saved before the list is cleared, so they can be
        // restored after discovery.
        string? previousDeviceId = SelectedDevice?.Device.DeviceId;
        uint? previousBitrate = SelectedBitrate;
        // Cancels any earlier check; its Current test also fails because of the new generation.
        _setupCancellation?.Cancel();
        using CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _setupCancellation = cancellation;
        _checkingSetup = true;
        _setupCheckFailed = false;
        SelectedBitrate = null;
        Devices.Clear();
        SelectedDevice = null;
        DeviceHint = SetupProfile is null ? "Discovering hardware channels..." : "Checking " + SetupProfile.Name + " setup...";
        Status = "Checking Setup";
        StatusDetail = DeviceHint;
        StatusTone = "#F59E0B";
        RefreshCommands();
        try
        {
            // Vendors without a setup profile skip the check and go straight to enumeration.
            if (VendorSetupProfile.Find(factory.VendorId) is not null)
            {
                // The setup check and enumeration are each limited to 20 s. A timeout leads to the
                // failure branch and marks setup as unverified.
                VendorSetupSnapshot setup = await _setupService.CheckAsync(factory, cancellation.Token).WaitAsync(TimeSpan.FromSeconds(20), cancellation.Token).ConfigureAwait(true);
                if (!Current()) return;
                _setupSnapshot = setup;
                // A blocking result returns before enumeration; the finally block still clears the
                // checking flag.
                if (setup.BlocksDiscovery)
                {
                    Status = setup.NeedsInstallation ? "Setup Required" : "Setup Check Failed";
                    // The first matching cause sets the hint: wrong API architecture, API load
                    // failure, driver error, then a general setup prompt.
                    DeviceHint = setup.Api.State == VendorApiState.WrongArchitecture ? "A 32-bit API library was found. Monitor requires the 64-bit library." : setup.Api.State == VendorApiState.LoadFailed ? "The API could not be loaded. Review Diagnostic Details; a restart may be needed after repairing an already loaded API." : setup.Driver.State == DeviceDriverState.Error ? "Windows reports a device problem. Review Diagnostic Details; do not reinstall unrelated components." : "Complete " + setup.Profile.Name + " setup to start monitoring.";
                    StatusDetail = DeviceHint;
                    return;
                }
                // A passing check closes the setup panel and clears any link message before
                // enumeration.
                _showSetupPanel = false;
                SetupLinkMessage = "";
            }
            // Enumeration also runs on the thread pool with the same 20 s limit and the same
            // token.
            IReadOnlyList<CanDeviceDescriptor> discovered = await Task.Run(() => factory.EnumerateAsync(cancellation.Token), cancellation.Token).WaitAsync(TimeSpan.FromSeconds(20), cancellation.Token).ConfigureAwait(true);
            if (!Current()) return;
            // Placeholder entries with no channels or a driver-required or no-device id are left
            // out of the device list.
            foreach (CanDeviceDescriptor item in discovered.Where(d => d.ChannelCount > 0 && d.DeviceId is not ("DRIVER_REQUIRED" or "NO_DEVICE"))) Devices.Add(new DeviceChoice(item));
            DeviceChoice[] available = Devices.Where(static d => d.Device.IsAvailable).ToArray();
            DeviceChoice? same = available.FirstOrDefault(d => d.Device.DeviceId == previousDeviceId);
            // The previous device and bitrate are restored only if that device is still available.
            // If exactly one device is available, it is chosen automatically.
            SelectedDevice = same ?? (available.Length == 1 ? available[0] : null);
            if (same is not null) SelectedBitrate = previousBitrate;
            Status = available.Length > 0 ? "Not Connected" : "No Available Channel";
            StatusTone = "#94A3B8";
            // Three cases: at least one available channel, channels listed but none available, and
            // none listed, where the first discovered entry's status is preferred over the generic
            // text.
            DeviceHint = available.Length > 0 ? "Select a device/channel and matching CAN bitrate, then connect." : Devices.Count > 0 ? "Channels are unavailable or in use. Close other applications using the adapter, then select Refresh." : (discovered.Count > 0 ? discovered[0].Status : null) ?? "No " + choice.Name + " adapter detected. Connect your adapter and select Refresh.";
            StatusDetail = DeviceHint;
            AddEvent(choice.Name + ": " + ChannelDiscoverySummary.Format(factory.VendorId, discovered));
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
        catch (Exception exception)
        {
            // A late failure from a superseded check is dropped, like a late result.
            if (!Current()) return;
            _setupCheckFailed = true;
            Status = "Setup Check Failed";
            StatusTone = "#F59E0B";
            DeviceHint = "Setup could not be verified. Select Recheck or review Diagnostic Details.";
            StatusDetail = DeviceHint;
            VendorSetupProfile? profile = SetupProfile;
            if (profile is not null) _setupSnapshot = new VendorSetupSnapshot(profile, new DriverSetup(DeviceDriverState.Unknown, "Check incomplete."), new VendorApiSetup(VendorApiState.Unknown, exception is TimeoutException ? "Check timed out. Pending results will not be applied." : exception.Message), DateTimeOffset.Now);
            AddEvent(choice.Name + " setup check failed: " + exception.Message);
        }
        finally
        {
            // Another check may already own the field; it is cleared only if it still refers to
            // this check's source, which the using declaration disposes.
            if (ReferenceEquals(_setupCancellation, cancellation)) _setupCancellation = null;
            // Only the current check clears the checking flag; a superseded one leaves it to its
            // successor or to CancelSetupCheck.
            if (Current())
            {
                _checkingSetup = false;
                RefreshCommands();
            }
        }
    }
    /// <summary>
    /// Runs through Begin; a cancelled dialog returns without change. Failures are only logged,
    /// without a message box.
    /// </summary>
    private async Task ExportLicenseRequestAsync()
    {
        try
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export License Request",
                Filter = "License request (*.request)|*.request",
                FileName = "CytetecMonitor.request",
                AddExtension = true
            };
            if (dialog.ShowDialog() != true) return;
            await _license.ExportRequestAsync(dialog.FileName);
            AddEvent("License request (.request) saved. Send it manually to Cytetec to request a signed license (.lic). No payment or activation has occurred.");
            // The message box is owned by the active window, with the main window as fallback.
            var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive) ?? Application.Current?.MainWindow;
            MessageBox.Show(owner, "License request saved successfully.\n\nSaved to:\n" + dialog.FileName + "\n\nSend this .request file to Cytetec to request a signed license (.lic).\nNo payment or activation has occurred. Your existing license has not changed.", "License Request Exported", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            AddEvent("License request export failed: " + exception.Message);
        }
    }

    /// <summary>
    /// The dialog runs outside the try, so only import and display failures are caught. A
    /// successful import applies the returned result at once.
    /// </summary>
    private async Task ImportLicenseAsync()
    {
        OpenFileDialog dialog = new() { Title = "Import Monitor or Studio License", Filter = "License files (*.lic)|*.lic", CheckFileExists = true };
        if (dialog.ShowDialog() != true) return;
        try
        {
            LicenseValidationResult result = await _license.ImportAsync(dialog.FileName);
            ApplyLicense(result);
            AddEvent("License imported successfully.");
            var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive) ?? Application.Current?.MainWindow;
            MessageBox.Show(owner, $"License imported successfully.\n\n{LicenseSummary}\n{LicenseExpiry}\n\n{LicenseDetail}", "License Imported", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            AddEvent("License import failed: " + exception.Message);
            var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive) ?? Application.Current?.MainWindow;
            MessageBox.Show(owner, $"Unable to import the license.\n\n{exception.Message}\n\nYour existing license has not been replaced.", "License Import Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    public string LicenseDetail => _licenseState.Message + (_licenseState.EffectiveExpiryUtc is { } expiry ? $" Expiry (UTC): {expiry:yyyy-MM-dd HH:mm}." : "");
    /// <summary>
    /// Public and not routed through Begin; a second call throws instead of being dropped. The task
    /// is stored before it is awaited, so ShutdownAsync can wait for it, and the linked token lets
    /// either the caller or shutdown cancel it. A result arriving after shutdown began is not
    /// applied.
    /// </summary>
    public async Task ActivateKeygenAsync(string code, CancellationToken token)
    {
        // Only one activation may run at a time, and none may start during shutdown.
        if (_closing || !_keygenActivation.IsCompleted) throw new InvalidOperationException("Activation is already running or Monitor is closing.");
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        Task<LicenseValidationResult> activation = _license.ActivateKeygenAsync(code, linked.Token);
        _keygenActivation = activation;
        LicenseValidationResult result = await activation.ConfigureAwait(true);
        if (_closing) return;
        ApplyLicense(result); AddEvent("Keygen license verified and saved.");
    }
    /// <summary>
    /// Unlike QueueLicenseRefresh, this always starts a refresh and does not store it in
    /// _licenseRefresh.
    /// </summary>
    public Task RefreshLicenseAsync() => RefreshLicenseCoreAsync();
    private void QueueLicenseRefresh()
    {
        // License refreshes never overlap. A timer tick that fires while a refresh is still
        // running is skipped.
        if (!_closing && _licenseRefresh.IsCompleted) _licenseRefresh = RefreshLicenseCoreAsync();
    }
    /// <summary>
    /// A result that arrives after shutdown has begun is dropped.
    /// </summary>
    private async Task RefreshLicenseCoreAsync()
    {
        LicenseValidationResult result = await _license.RefreshAsync().ConfigureAwait(true);
        if (_closing) return;
        ApplyLicense(result);
    }
    /// <summary>
    /// Every license-derived property and command is refreshed on each call, even when only the
    /// message changed.
    /// </summary>
    private void ApplyLicense(LicenseValidationResult result)
    {
        // The status change is logged only when the status itself differs. Message-only refreshes
        // stay silent.
        bool changed = _licenseState.Status != result.Status;
        _licenseState = result;
        Raise(nameof(LicenseStatusText));
        Raise(nameof(CurrentLicenseStatus));
        Raise(nameof(NeedsLicenseOnboarding));
        Raise(nameof(LicenseDetail));
        Raise(nameof(LicenseSummary));
        Raise(nameof(LicenseExpiry));
        Raise(nameof(LicenseTone));
        Raise(nameof(LicenseCloseLabel));
        RefreshCommands();
        // A running session is kept when the license lapses. Only new hardware connections are
        // blocked.
        if (changed)
            AddEvent("License status: " + result.Status + (IsConnected && !result.IsActive ? ". Current session continues; new hardware connections are blocked." : "."));
    }
}
