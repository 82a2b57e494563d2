/*
 * Finds, checks and loads the native XL driver library, then runs single-channel CAN sessions
 * through it. VectorDiscovery probes candidate paths in order and keeps the first one that
 * validates, loads and exports every required function. It then points the assembly's DllImport
 * lookups for the two library names at that handle. VectorRuntime opens the driver on the first
 * lease and closes it when the last lease is released. VectorPortSession.Open takes a lease, opens
 * a port, sets bitrate and output mode and activates the channel; Dispose undoes these steps in
 * reverse.
 */
using System.IO;
using System.Runtime.InteropServices;
using Cytetec.Can;
using Cytetec.Can.VendorSecurity;

namespace Cytetec.Hardware.Vector;

internal static class VectorDiscovery
{
    /// <summary>
    /// A loaded candidate must export every one of these names, or ProbeCandidate frees it and
    /// reports LoadFailed.
    /// </summary>
    internal static readonly string[] RequiredExports =
    [
        "xlOpenDriver", "xlCloseDriver", "xlGetDriverConfig", "xlOpenPort", "xlClosePort",
        "xlCanSetChannelBitrate", "xlCanSetChannelOutput", "xlActivateChannel", "xlDeactivateChannel",
        "xlCanTransmit", "xlReceive"
    ];

    private static readonly object SyncLock = new();
    private static VendorApiSetup _setup = new(VendorApiState.Missing, "API not found in supported installation locations.");
    /// <summary>
    /// Set before probing starts, so a failed search is not repeated on every property read; only
    /// CheckSetup clears it again, and only while nothing is available.
    /// </summary>
    private static bool _initialized;
    private static bool _isAvailable;
    /// <summary>
    /// Kept in a field because the import resolver installed in TryResolveAndHook returns it on
    /// every lookup.
    /// </summary>
    private static nint _loadedHandle;
    private static VendorValidationResult? _validationResult;
    /// <summary>
    /// Reading this runs discovery first; it stays null until a candidate reaches Ready.
    /// </summary>
    internal static VendorValidationResult? ValidationResult { get { EnsureInitialized(); return _validationResult; } }

    internal static bool IsAvailable { get { EnsureInitialized(); return _isAvailable; } }

    internal static VendorApiSetup CheckSetup()
    {
        lock (SyncLock)
        {
            // Discovery is retried only while no library has been hooked; once one is available
            // the cached setup is returned without probing again. EnsureInitialized takes SyncLock
            // again, which is allowed because Monitor locks are reentrant.
            if (!_isAvailable) { _initialized = false; _setup = new(VendorApiState.Missing, "API not found in supported installation locations."); }
            EnsureInitialized();
            return _setup;
        }
    }

    private static void EnsureInitialized()
    {
        if (_initialized) { return; }
        // Double-checked: the flag is tested again under the lock so that concurrent first readers
        // run TryResolveAndHook only once.
        lock (SyncLock) { if (_initialized) { return; } _initialized = true; TryResolveAndHook(); }
    }

    private static void TryResolveAndHook()
    {
        // File checks and probing are passed in as delegates, so ResolveCandidates itself does not
        // touch the file system or load anything.
        var resolution = ResolveCandidates(GetCandidatePaths(), File.Exists, ProbeCandidate);
        _setup = resolution.Setup;
        if (resolution.Handle == nint.Zero) { return; }
        _loadedHandle = resolution.Handle;
        _validationResult = resolution.Validation;
        // Only library names matching vxlapi64.dll or vxlapi.dll, ignoring case, map to the loaded
        // handle; any other name gets zero. This is installed at most once, because _isAvailable
        // then stops CheckSetup from starting discovery again.
        NativeLibrary.SetDllImportResolver(typeof(VectorNative).Assembly, (name, _, _) =>
            name.Equals("vxlapi64.dll", StringComparison.OrdinalIgnoreCase) || name.Equals("vxlapi.dll", StringComparison.OrdinalIgnoreCase) ? _loadedHandle : nint.Zero);
        // Set last, so the flag is true only after the handle and the resolver are in place.
        _isAvailable = true;
    }

    /// <summary>
    /// Duplicate paths are dropped ignoring case, keeping the first. Example: A not found, B
    /// WrongArchitecture, C Unauthorized gives Unauthorized with C's details, followed by one line
    /// for each of the three. Missing is used only when no candidate existed.
    /// </summary>
    internal static Resolution ResolveCandidates(IEnumerable<string> paths, Func<string, bool> exists, Func<string, CandidateProbe> probe)
    {
        // Ranks failures so the most specific one is reported. Because the test is strictly
        // greater, a tie keeps the earlier candidate, and the first probed result is always taken
        // as a starting point.
        static int Priority(VendorApiState state) => state switch { VendorApiState.LoadFailed => 3, VendorApiState.Unauthorized => 2, VendorApiState.WrongArchitecture => 1, _ => 0 };
        var probeDetails = new List<string>(); CandidateProbe? best = null;
        foreach (var candidate in paths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!exists(candidate)) { probeDetails.Add($"{candidate}; not found"); continue; }
            var result = probe(candidate); probeDetails.Add($"{candidate}; {result.State}; {result.Details}");
            // A Ready probe with a zero handle is not accepted; it only competes for best at
            // priority 0.
            if (result.State == VendorApiState.Ready && result.Handle != nint.Zero) { return new(new(VendorApiState.Ready, $"Selected: {candidate}; {result.Details}\nCandidates:\n{string.Join("\n", probeDetails)}"), result.Handle, result.Validation); }
            if (best is null || Priority(result.State) > Priority(best.State)) { best = result; }
        }
        return new(new(best?.State ?? VendorApiState.Missing, (best?.Details ?? "API not found in supported installation locations.") + "\nCandidates:\n" + string.Join("\n", probeDetails)), nint.Zero, null);
    }

    private static CandidateProbe ProbeCandidate(string candidate)
    {
        var identity = VendorSecurityPolicy.ValidateLibrary(candidate, PeArchitecture.X64, "Vector");
        // An x86 image is reported as WrongArchitecture; every other validation failure counts as
        // Unauthorized.
        if (!identity.IsSuccess) { return new(identity.Architecture == PeArchitecture.X86 ? VendorApiState.WrongArchitecture : VendorApiState.Unauthorized, $"{candidate}; architecture={identity.Architecture}; {identity.FailureReason}"); }
        var details = $"{identity.ResolvedPath}; version={identity.FileVersion}; architecture={identity.Architecture}";
        // Loads from the resolved path that validation returned, not from the raw candidate
        // string.
        if (!VendorSecurityPolicy.SafeLoadVerifiedLibrary(identity.ResolvedPath, out var handle, out var loadedPath, out var error)) { return new(VendorApiState.LoadFailed, $"{details}; {error}"); }
        var missing = RequiredExports.Where(name => !NativeLibrary.TryGetExport(handle, name, out _)).ToArray();
        // The handle is freed here, so only a Ready probe leaves a library loaded.
        if (missing.Length > 0) { NativeLibrary.Free(handle); return new(VendorApiState.LoadFailed, $"{details}; missing exports: {string.Join(", ", missing)}"); }
        return new(VendorApiState.Ready, $"{details}; loaded={loadedPath}; required exports verified", handle, identity);
    }

    /// <summary>
    /// Order matters because the first Ready candidate wins: registry paths, then common documents,
    /// Program Files, the System folder and finally the 32-bit name.
    /// </summary>
    private static IEnumerable<string> GetCandidatePaths()
    {
        foreach (var path in GetRegistryPaths()) { yield return path; }
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
        if (!string.IsNullOrEmpty(docs))
        {
            var vectorDocs = Path.Combine(docs, "Vector");
            // Every matching library folder under the common documents Vector folder contributes
            // its bin\vxlapi64.dll.
            if (Directory.Exists(vectorDocs)) { foreach (var dir in Directory.GetDirectories(vectorDocs, "XL Driver Library*")) { yield return Path.Combine(dir, "bin", "vxlapi64.dll"); } }
        }

        var progFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (!string.IsNullOrEmpty(progFiles))
        {
            yield return Path.Combine(progFiles, "Vector XL Driver Library", "bin", "vxlapi64.dll");
            yield return Path.Combine(progFiles, "Vector", "XL Driver Library", "bin", "vxlapi64.dll");
        }

        var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        if (!string.IsNullOrEmpty(system)) { yield return Path.Combine(system, "vxlapi64.dll"); }
        // Always yielded, even when the folder lookup is empty; it exists only to produce a
        // WrongArchitecture diagnosis, because validation requires Amd64.
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "vxlapi.dll");
    }

    /// <summary>
    /// Each of the three subkeys that has a non-blank InstallPath adds two candidates,
    /// bin\vxlapi64.dll and vxlapi64.dll at the root. A key that throws is skipped.
    /// </summary>
    private static IEnumerable<string> GetRegistryPaths()
    {
        var pathValues = new List<string>();
        foreach (var subKey in new[] { @"SOFTWARE\Vector\XL Driver Library", @"SOFTWARE\WOW6432Node\Vector\XL Driver Library", @"SOFTWARE\Vector Informatik GmbH\XL Driver Library" })
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey);
                if (key?.GetValue("InstallPath") is string installPath && !string.IsNullOrWhiteSpace(installPath))
                {
                    pathValues.Add(Path.Combine(installPath, "bin", "vxlapi64.dll"));
                    pathValues.Add(Path.Combine(installPath, "vxlapi64.dll"));
                }
            }
            catch { }
        }
        return pathValues;
    }

    internal sealed record CandidateProbe(VendorApiState State, string Details, nint Handle = 0, VendorValidationResult? Validation = null);
    internal sealed record Resolution(VendorApiSetup Setup, nint Handle, VendorValidationResult? Validation);
}

/// <summary>
/// Each call returns the native status code; VectorRuntime.EnsureSuccess treats anything other than
/// 0 as failure.
/// </summary>
internal interface IVectorControlApi
{
    int OpenDriver();
    int CloseDriver();
    int GetDriverConfig(ref VectorNative.XLdriverConfig config);
    int OpenPort(ref int handle, ulong mask, ref ulong permission);
    int SetBitrate(int handle, ulong mask, uint bitrate);
    int SetOutput(int handle, ulong mask, byte mode);
    int Activate(int handle, ulong mask);
    int Deactivate(int handle, ulong mask);
    int ClosePort(int handle);
    int Reset(int handle, ulong mask);
}

internal sealed class VectorControlApi : IVectorControlApi
{
    public int OpenDriver() => VectorNative.xlOpenDriver();
    public int CloseDriver() => VectorNative.xlCloseDriver();
    public int GetDriverConfig(ref VectorNative.XLdriverConfig config) => VectorNative.xlGetDriverConfig(ref config);
    /// <summary>
    /// Opens the port with a fixed application name, queue argument, interface version and the CAN
    /// bus type.
    /// </summary>
    public int OpenPort(ref int handle, ulong mask, ref ulong permission) => VectorNative.xlOpenPort(ref handle, "CytetecApp", mask, ref permission, 4096u, VectorNative.XL_INTERFACE_VERSION, VectorNative.XL_BUS_TYPE_CAN);
    public int SetBitrate(int handle, ulong mask, uint bitrate) => VectorNative.xlCanSetChannelBitrate(handle, mask, bitrate);
    public int SetOutput(int handle, ulong mask, byte mode) => VectorNative.xlCanSetChannelOutput(handle, mask, mode);
    public int Activate(int handle, ulong mask) => VectorNative.xlActivateChannel(handle, mask, VectorNative.XL_BUS_TYPE_CAN, 0u);
    public int Deactivate(int handle, ulong mask) => VectorNative.xlDeactivateChannel(handle, mask);
    public int ClosePort(int handle) => VectorNative.xlClosePort(handle);
    /// <summary>
    /// Throws rather than returning a status, so VectorPortSession.Reset raises
    /// NotSupportedException.
    /// </summary>
    public int Reset(int handle, ulong mask) => throw new NotSupportedException("Vector channel reset is not implemented. Disconnect and reconnect explicitly; Monitor will not substitute a different native operation.");
}

internal sealed class VectorRuntime
{
    /// <summary>
    /// Shared by default; the constructor accepts any IVectorControlApi, so the reference counting
    /// can be driven through another implementation.
    /// </summary>
    internal static VectorRuntime Shared { get; } = new(new VectorControlApi());
    private readonly object sync;
    private int references;

    public VectorRuntime(IVectorControlApi api) { Api = api; sync = new object(); }
    internal IVectorControlApi Api { get; }

    internal IDisposable Acquire()
    {
        lock (sync)
        {
            // If OpenDriver fails, EnsureSuccess throws before the count is raised, so the count
            // stays 0 and the next Acquire tries again.
            if (references == 0) { EnsureSuccess(Api.OpenDriver(), "xlOpenDriver"); }
            references++;
            return new DriverLease(this);
        }
    }

    /// <summary>
    /// The last release closes the driver; its status is ignored.
    /// </summary>
    private void Release() { lock (sync) { if (--references == 0) { Api.CloseDriver(); } } }

    private sealed class DriverLease(VectorRuntime owner) : IDisposable
    {
        private VectorRuntime? runtime = owner;
        /// <summary>
        /// Exchange clears the owner, so a second Dispose finds null and the count is never
        /// decremented twice.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref runtime, null)?.Release();
    }

    internal static void EnsureSuccess(int status, string operation)
    {
        if (status != 0) { throw new IOException($"Vector {operation} failed with status {status}. Check device availability and other applications; do not assume a missing driver."); }
    }

}

internal sealed class VectorPortSession : IDisposable
{
    private readonly VectorRuntime runtime;
    private readonly ulong mask;
    private IDisposable? driver;
    private bool active;
    /// <summary>
    /// -1 means no port is held, both before open and after Dispose.
    /// </summary>
    internal int Handle { get; private set; } = -1;

    private VectorPortSession(VectorRuntime runtime, ulong mask) { this.runtime = runtime; this.mask = mask; }

    internal static VectorPortSession Open(VectorRuntime runtime, ulong mask, uint bitrate, bool listenOnly, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The mask must be a nonzero power of two: 0b0100 & 0b0011 is 0 and passes, while 0b0110 &
        // 0b0101 is 0b0100 and is rejected.
        if (mask == 0 || (mask & (mask - 1)) != 0) { throw new ArgumentException("Select exactly one Vector channel."); }
        if (bitrate == 0) { throw new ArgumentOutOfRangeException(nameof(bitrate)); }
        var session = new VectorPortSession(runtime, mask);
        try
        {
            session.driver = runtime.Acquire();
            token.ThrowIfCancellationRequested();
            // Permission starts as the requested mask; the driver writes back the channels that
            // were granted init access.
            var handle = -1; ulong permission = mask;
            var openStatus = runtime.Api.OpenPort(ref handle, mask, ref permission);
            // Stored before the status check, so the cleanup Dispose in the catch can close a
            // handle that was returned alongside a failing status.
            session.Handle = handle;
            VectorRuntime.EnsureSuccess(openStatus, "xlOpenPort");
            if (handle < 0) { throw new IOException("Vector xlOpenPort returned success without a valid port handle."); }
            // Without init access the bitrate and output mode could not be known, so opening stops
            // here instead of activating.
            if ((permission & mask) != mask)
            {
                throw new IOException("Vector channel initialization permission was not granted. Close the application that owns the channel and retry. Monitor will not activate with unverified bitrate or listen-only settings.");
            }
            token.ThrowIfCancellationRequested();
            VectorRuntime.EnsureSuccess(runtime.Api.SetBitrate(handle, mask, bitrate), "xlCanSetChannelBitrate");
            token.ThrowIfCancellationRequested();
            VectorRuntime.EnsureSuccess(runtime.Api.SetOutput(handle, mask, listenOnly ? VectorNative.XL_OUTPUT_MODE_SILENT : VectorNative.XL_OUTPUT_MODE_NORMAL), "xlCanSetChannelOutput");
            token.ThrowIfCancellationRequested();
            VectorRuntime.EnsureSuccess(runtime.Api.Activate(handle, mask), "xlActivateChannel");
            // Set only after activation succeeded, so Dispose deactivates only a channel that was
            // actually activated.
            session.active = true;
            token.ThrowIfCancellationRequested();
            return session;
        }
        catch
        {
            // Errors from cleanup are swallowed so that the rethrow passes on the original
            // exception.
            try { session.Dispose(); }
            catch { }
            throw;
        }
    }

    internal void Reset()
    {
        VectorRuntime.EnsureSuccess(
            runtime.Api.Reset(Handle, mask),
            "xlCanResetBus");
    }

    public void Dispose()
    {
        // Handle is cleared first, so a repeated Dispose skips the port calls.
        var handle = Handle; Handle = -1;
        // ClosePort runs even if Deactivate throws, and the outer finally still releases the
        // driver lease if ClosePort throws. Native statuses are ignored here.
        try { if (handle >= 0) { try { if (active) { runtime.Api.Deactivate(handle, mask); } } finally { runtime.Api.ClosePort(handle); } } }
        finally { active = false; Interlocked.Exchange(ref driver, null)?.Dispose(); }
    }
}
