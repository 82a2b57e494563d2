/*
 * Reads a small JSON startup file from the program directory and validates it strictly. It then
 * turns it into a launch result: a code, a user-facing message and, on success, a binding.
 * ReadSidecar loads the bytes and maps file errors to codes, and Parse enforces the exact property
 * set and contract values. Resolve then checks that every supplied source agrees with the
 * configured source reference and origin. ReadUnifiedFromDirectory instead builds one owned source
 * tied to the computer identity seen at startup. Validation failures surface as closed results
 * carrying one shared message rather than as exceptions.
 */
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Cytetec.Monitor.Services;

/// <summary>
/// Resolve needs ComputerIdentity plus at least one of Contexts, Enrollment, PendingRecovery or
/// Paid; any other combination is a closed result.
/// </summary>
public sealed record MonitorTrialLaunchSources(IMonitorTrialTrustedContextSource Contexts, Func<Cytetec.Licensing.TrialDeviceIdentityV2> ComputerIdentity)
{
    public IMonitorTrialEnrollmentSource Enrollment { get; init; }
    public IMonitorPendingAccessRecoverySource PendingRecovery { get; init; }
    public IMonitorPaidSource Paid { get; init; }
}

/// <summary>
/// Binding is set only on the dependencies-bound path; every other code leaves it null.
/// </summary>
public sealed record MonitorTrialLaunchResult(string Code, string Message, MonitorTrialLaunchBinding Binding = null);

public sealed class MonitorTrialStartupConfiguration
{
    public const string Contract = "monitor-trial-startup-v1", FileName = "monitor-trial-startup.json";
    public const int MaximumBytes = 4096;
    public bool Enabled { get; } public Uri Origin { get; } public string SourceRef { get; }
    private MonitorTrialStartupConfiguration(bool enabled, Uri origin, string source) { Enabled = enabled; Origin = origin; SourceRef = source; }

    public static MonitorTrialStartupConfiguration Parse(ReadOnlySpan<byte> bytes)
    {
        // Two bytes is the smallest possible object, "{}"; the upper bound matches the size check
        // in ReadSidecar.
        if (bytes.Length is < 2 or > MaximumBytes) throw new ArgumentException("TRIAL_STARTUP_CONFIGURATION_INVALID");
        // Deeper nesting makes parsing throw JsonException, which callers map to the
        // invalid-configuration code.
        using var document = JsonDocument.Parse(bytes.ToArray(), new JsonDocumentOptions { MaxDepth = 2 });
        var root = document.RootElement;
        string[] expected = ["contractId", "product", "enabled", "serviceOrigin", "sourceRef"];
        if (root.ValueKind != JsonValueKind.Object) throw new ArgumentException("TRIAL_STARTUP_CONFIGURATION_INVALID");
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject())
        {
            // JsonDocument keeps duplicate property names, so the set is what rejects a repeated
            // key as well as an unknown one.
            if (!expected.Contains(property.Name, StringComparer.Ordinal) || !names.Add(property.Name))
                throw new ArgumentException("TRIAL_STARTUP_CONFIGURATION_INVALID");
        }
        // With unknowns and duplicates already rejected, a count of five proves every expected
        // name is present; GetString throws InvalidOperationException on a non-string value.
        if (names.Count != expected.Length || root.GetProperty("contractId").GetString() != Contract ||
            root.GetProperty("product").GetString() != "Cytetec CAN Monitor")
            throw new ArgumentException("TRIAL_STARTUP_CONFIGURATION_INVALID");
        // A non-boolean "enabled" throws InvalidOperationException, which callers treat as invalid
        // configuration.
        bool enabled = root.GetProperty("enabled").GetBoolean();
        var origin = root.GetProperty("serviceOrigin").GetString();
        var source = root.GetProperty("sourceRef").GetString();
        if (!enabled)
        {
            // A disabled file must leave both serviceOrigin and sourceRef null or empty.
            if (!string.IsNullOrEmpty(origin) || !string.IsNullOrEmpty(source))
                throw new ArgumentException("TRIAL_STARTUP_DISABLED_FIELDS_REQUIRED");
            return new(false, null, null);
        }
        // A null or relative origin fails TryCreate, so the reference check only matters once the
        // origin is absolute.
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var parsedOrigin) || !Cytetec.Licensing.ConfirmedComputerTrial.Reference(source))
            throw new ArgumentException("TRIAL_STARTUP_CONFIGURATION_INVALID");
        // Exceptions thrown here are not caught in Parse and reach the caller's handlers.
        MonitorComputerTrialClient.ValidateOrigin(parsedOrigin);
        return new(true, parsedOrigin, source);
    }
}

public static partial class MonitorTrialApplicationBootstrap
{
    /// <summary>
    /// Passes no reference store or clock, so a successful binding uses the current-user store and
    /// the system clock.
    /// </summary>
    public static MonitorTrialLaunchResult ReadFromDirectory(
        string applicationDirectory,
        MonitorTrialLaunchSources sources = null) =>
        ReadSidecar(applicationDirectory, bytes => Resolve(bytes, sources));

    /// <summary>
    /// The out owner is non-null only when the returned result carries a binding; otherwise the
    /// built source is disposed here.
    /// </summary>
    internal static MonitorTrialLaunchResult ReadUnifiedFromDirectory(
        string applicationDirectory, Func<Cytetec.Licensing.TrialDeviceIdentityV2> computer,
        Func<MonitorTrialPairingContext> readPairing, TimeProvider clock, MonitorTrialReferenceStore references,
        out MonitorUnifiedTrialSource owner,
        Func<MonitorTrialBExchange, CancellationToken, Task<MonitorTrialPairingOffer>> readPairingCode = null,
        bool useServicePairingCode = false)
    {
        // Declared outside the callback so the code after ReadSidecar can dispose it when no
        // binding results.
        MonitorUnifiedTrialSource source = null;
        var result = ReadSidecar(applicationDirectory, bytes =>
        {
            MonitorTrialStartupConfiguration configuration = MonitorTrialStartupConfiguration.Parse(bytes);
            if (!configuration.Enabled) return new("TRIAL_STARTUP_DISABLED", "");
            try
            {
                var identity = computer();
                if (identity == null) return Closed("TRIAL_STARTUP_COMPUTER_UNAVAILABLE");
                // The service pairing code excludes both caller-supplied pairing readers.
                if (useServicePairingCode && (readPairingCode != null || readPairing != null))
                    return Closed("TRIAL_STARTUP_PAIRING_SOURCE_CONFLICT");
                // With no pairing reader but a code source, a fixed reference such as "pending-"
                // plus 32 hex digits is made once and reused for this source's lifetime.
                string pendingRef = readPairing == null && (readPairingCode != null | useServicePairingCode) ?
                    "pending-" + Guid.NewGuid().ToString("N") : null;
                // This delegate returns a fresh identity only while its BindingDigest equals the
                // one captured above, so a changed computer yields null.
                source = new(configuration.SourceRef, configuration.Origin, () =>
                {
                    var current = computer();
                    return current?.BindingDigest == identity.BindingDigest ? current : null;
                }, () =>
                {
                    if (readPairing == null) return pendingRef;
                    var context = readPairing(); var now = clock.GetUtcNow();
                    // A context is refused if origin or computer hash differ, if either time is
                    // not UTC, or if it expires at or before now.
                    return context == null || context.Origin != configuration.Origin ||
                        context.ComputerHash != identity.BindingDigest || now.Offset != TimeSpan.Zero ||
                        context.ExpiresUtc.Offset != TimeSpan.Zero || context.ExpiresUtc <= now ? null : context.PairingRef;
                }, clock, references) { ReadPairingCode = readPairingCode, UseServicePairingCode = useServicePairingCode };
                return source.Available ? source.Resolve(bytes) : Closed("TRIAL_STARTUP_PAIRING_UNAVAILABLE");
            }
            catch (Exception)
            {
                // Any failure while building or resolving the source becomes pairing-unavailable;
                // Parse errors above this try reach ReadSidecar's handler instead.
                return Closed("TRIAL_STARTUP_PAIRING_UNAVAILABLE");
            }
        });
        // This also covers the disabled and closed results, so no unbound source outlives the
        // call.
        if (result.Binding == null) { source?.Dispose(); source = null; }
        owner = source;
        return result;
    }

    public static MonitorTrialLaunchResult Resolve(
        ReadOnlySpan<byte> bytes,
        MonitorTrialLaunchSources sources = null,
        MonitorTrialReferenceStore references = null,
        TimeProvider clock = null)
    {
        try
        {
            MonitorTrialStartupConfiguration configuration = MonitorTrialStartupConfiguration.Parse(bytes);
            if (!configuration.Enabled)
                return new("TRIAL_STARTUP_DISABLED", "");
            if (sources is null || (sources.Contexts is null && sources.Enrollment is null &&
                sources.PendingRecovery is null && sources.Paid is null) || sources.ComputerIdentity is null)
                return Closed("TRIAL_STARTUP_TRUSTED_SOURCES_REQUIRED");
            var contexts = sources.Contexts;
            // Uri equality compares by value, so each non-null source must name the same reference
            // and origin as the file.
            if (contexts is not null &&
                (contexts.SourceRef != configuration.SourceRef || contexts.ServiceOrigin != configuration.Origin))
                return Closed("TRIAL_STARTUP_SOURCE_BINDING_MISMATCH");
            var enrollment = sources.Enrollment;
            if (enrollment is not null &&
                (enrollment.SourceRef != configuration.SourceRef || enrollment.ServiceOrigin != configuration.Origin))
                return Closed("TRIAL_STARTUP_SOURCE_BINDING_MISMATCH");
            var pending = sources.PendingRecovery;
            if (pending is not null &&
                (pending.SourceRef != configuration.SourceRef || pending.ServiceOrigin != configuration.Origin))
                return Closed("TRIAL_STARTUP_SOURCE_BINDING_MISMATCH");
            var paid = sources.Paid;
            if (paid != null && (paid.SourceRef != configuration.SourceRef || paid.ServiceOrigin != configuration.Origin))
                return Closed("TRIAL_STARTUP_SOURCE_BINDING_MISMATCH");
            // Missing store and clock fall back to the current-user store and the system clock.
            return new(
                "TRIAL_STARTUP_DEPENDENCIES_BOUND",
                "",
                new(configuration, sources,
                    references ?? MonitorTrialReferenceStore.ForCurrentUser(),
                    clock ?? TimeProvider.System));
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or JsonException) {
            // Parse and JSON errors map here; any other exception is reported as an unavailable
            // source.
            return Closed("TRIAL_STARTUP_CONFIGURATION_INVALID");
        }
        catch
        {
            return Closed("TRIAL_STARTUP_SOURCE_UNAVAILABLE");
        }
    }
    /// <summary>
    /// Reads the startup file beside the program, at most MaximumBytes. Without one the trial stays
    /// off; an unreadable, oversized or malformed one is a closed result, never a crash.
    /// </summary>
    private static MonitorTrialLaunchResult ReadSidecar(string directory, Func<byte[], MonitorTrialLaunchResult> resolve)
    {
        byte[] bytes;
        try
        {
            // FileShare.Read lets other readers keep the file open while it is read.
            using var stream = new FileStream(Path.Combine(directory, MonitorTrialStartupConfiguration.FileName), FileMode.Open, FileAccess.Read, FileShare.Read);
            // The size is checked before allocation, so an oversized file is never loaded.
            if (stream.Length > MonitorTrialStartupConfiguration.MaximumBytes) return Closed("TRIAL_STARTUP_CONFIGURATION_INVALID");
            bytes = new byte[stream.Length];
            // If the file shrinks after the length check, ReadExactly throws EndOfStreamException,
            // an IOException, which the handler below reports as unavailable.
            stream.ReadExactly(bytes);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file or directory means the trial is simply not configured, so no message
            // is shown.
            return new("TRIAL_STARTUP_NOT_CONFIGURED", "");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return Closed("TRIAL_STARTUP_SOURCE_UNAVAILABLE");
        }
        // Exception types other than these escape to the caller.
        try { return resolve(bytes); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or JsonException)
        {
            return Closed("TRIAL_STARTUP_CONFIGURATION_INVALID");
        }
    }
    /// <summary>
    /// Every closed code shares this message; only the code tells the cases apart.
    /// </summary>
    private static MonitorTrialLaunchResult Closed(string code) =>
        new(
            code,
            "Automatic trial enrollment is unavailable. Startup configuration and trusted sign-in/computer sources must be connected; your existing license is unchanged.");
}

public sealed record MonitorTrialARecovery(
    string State,
    string OriginalCreateOperation = null,
    string OriginalSessionRef = null,
    long OriginalVersion = 0,
    DateTimeOffset? ExpiresUtc = null)
{
    /// <summary>
    /// No constructor sets these, so HistoricalOnly is always true and the other two are always
    /// false.
    /// </summary>
    public bool HistoricalOnly { get; } = true;
    public bool CurrentEligibilityConfirmed { get; }
    public bool TokenReturned { get; }
}
