// RefusingTrialServer stands in for the trial and licence service, which is not reachable here:
// it answers every request 403 and records the paths asked for.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using Cytetec.Licensing;
using Cytetec.Monitor.Services;

namespace Cytetec.Tests.Monitor;

/// <summary>
/// Answers inside the HttpClient pipeline without calling base.SendAsync, so no request leaves the
/// process. Paths is a ConcurrentQueue because requests may arrive on any thread, and its enqueue
/// order is the order the tests compare against.
/// </summary>
sealed class RefusingTrialServer : HttpMessageHandler
{
    /// <summary>
    /// Only the absolute path is kept, without host or query, so asserts list paths such as
    /// /v1/enrollment/bootstrap in request order.
    /// </summary>
    public ConcurrentQueue<string> Paths { get; } = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Paths.Enqueue(request.RequestUri!.AbsolutePath);
        // Every request, whatever its path, gets 403 with no content, and the tests check how each
        // caller maps that refusal.
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden));
    }
}

/// <summary>
/// A folder under the test output, a licence service and reference store in it, and trial clients
/// that reach only the refusing server.
/// </summary>
sealed class TrialFixture : IDisposable
{
    /// <summary>
    /// Contains no spaces, unlike the bearer the client rejects as invalid input in
    /// TrialRulesTests.
    /// </summary>
    public const string Bearer = "signed-in-bearer";
    /// <summary>
    /// An https DNS root with no path or port, the form ValidateOrigin accepts; it matches
    /// serviceOrigin in the Enabled sidecar.
    /// </summary>
    public static readonly Uri Origin = new("https://trial.example.com/");
    /// <summary>
    /// Built from the same fixed inputs as in MonitorLicenseServiceTests, so both classes see the
    /// same BindingDigest, exposed here as Hash.
    /// </summary>
    public static readonly TrialDeviceIdentityV2 Computer = TrialDeviceIdentityV2.Evaluate("4c4c4544-0042-3510-8051-b2c04f4b3332", ["BOARD-1"], null).Identity!;
    public static string Hash => Computer.BindingDigest;
    /// <summary>
    /// The one original request pair reused across tests; the reference store keeps the first
    /// original it is given.
    /// </summary>
    public static readonly ComputerTrialRequest Original = new("monitor-request-1", "session-1");
    // A throwaway P-256 key: not the program's, and nothing signed with it passes any check.
    static readonly byte[] ThrowawayKey = NewKey();

    /// <summary>
    /// A new folder for each fixture, created in the constructor; Dispose leaves it on disk.
    /// </summary>
    public string Folder { get; } = Path.Combine(AppContext.BaseDirectory, "monitor-trial", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The fixture never writes this file, and tests check that it stays absent after refused trial
    /// steps.
    /// </summary>
    public string LicensePath => Path.Combine(Folder, "license.lic");
    public RefusingTrialServer Server { get; } = new();
    public MonitorLicenseService Licenses { get; }
    public MonitorTrialReferenceStore References { get; }

    /// <summary>
    /// The folder must exist before the licence service and the reference store are built inside
    /// it.
    /// </summary>
    public TrialFixture()
    {
        Directory.CreateDirectory(Folder);
        Licenses = new MonitorLicenseService(LicensePath, () => Computer);
        References = new MonitorTrialReferenceStore(Path.Combine(Folder, "references"));
    }

    /// <summary>
    /// Each call builds a new client, but all of them share Server, Licenses and ThrowawayKey, so
    /// Server.Paths counts the requests of every client a test makes. Callers dispose each client.
    /// </summary>
    public MonitorComputerTrialClient Client() =>
        new(Origin, Licenses, Hash, ThrowawayKey, "cytetec-2026-v2", () => DateTimeOffset.UtcNow, Server, TimeSpan.FromSeconds(2));

    /// <summary>
    /// Only the public key is exported; the ECDsa holding the private key is disposed on return, so
    /// nothing can be signed for it afterwards.
    /// </summary>
    static byte[] NewKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return key.ExportSubjectPublicKeyInfo();
    }

    /// <summary>
    /// Disposes only the licence service; the folder and its files remain.
    /// </summary>
    public void Dispose() => Licenses.Dispose();
}

public class TrialServicesTests
{
    /// <summary>
    /// An enabled sidecar whose serviceOrigin equals TrialFixture.Origin and whose sourceRef is the
    /// source-1 that RefusedBootstrap uses.
    /// </summary>
    const string Enabled = "{\"contractId\":\"monitor-trial-startup-v1\",\"product\":\"Cytetec CAN Monitor\",\"enabled\":true,\"serviceOrigin\":\"https://trial.example.com/\",\"sourceRef\":\"source-1\"}";
    /// <summary>
    /// The same contract with enabled set to false and no origin or source.
    /// </summary>
    const string Disabled = "{\"contractId\":\"monitor-trial-startup-v1\",\"product\":\"Cytetec CAN Monitor\",\"enabled\":false,\"serviceOrigin\":null,\"sourceRef\":null}";

    /// <summary>
    /// Writes the Enabled sidecar, then reads it with the fixture's identity, the system clock and
    /// the reference store, passing null! for one dependency. The caller owns the returned owner
    /// and must dispose it.
    /// </summary>
    static MonitorTrialLaunchResult Launch(TrialFixture f, out MonitorUnifiedTrialSource owner)
    {
        File.WriteAllText(Path.Combine(f.Folder, MonitorTrialStartupConfiguration.FileName), Enabled);
        return MonitorTrialApplicationBootstrap.ReadUnifiedFromDirectory(f.Folder, () => TrialFixture.Computer, null!,
            TimeProvider.System, f.References, out owner, useServicePairingCode: true);
    }

    // The pending-session bootstrap a refused service leaves behind: its original request is kept on disk.
    static async Task RefusedBootstrap(TrialFixture f)
    {
        using var client = f.Client();
        // The 403 to /v1/enrollment/bootstrap makes CreatePendingSourceAsync return null, yet the
        // original request stays in f.References, as the Found read in a later test shows.
        Assert.Null(await client.CreatePendingSourceAsync("source-1", "pairing-1", () => TrialFixture.Hash, f.References, TimeProvider.System));
    }

    [Fact]
    public async Task ComputerTrial_RefusedRefresh_ShowsNotConfirmed()
    {
        using var f = new TrialFixture();
        await using var controller = new ComputerTrialController(f.Client(), TrialFixture.Original, () => TrialFixture.Bearer);
        // One history request is sent and refused, so the message says the original is not
        // confirmed and retrieval stays off.
        await controller.RefreshAsync();
        Assert.StartsWith("Original trial result is not confirmed.", controller.Message);
        Assert.False(controller.CanRetrieve);
        Assert.Equal(["/v1/me/computer-trials/history"], f.Server.Paths);
    }

    [Fact]
    public async Task ComputerTrial_RefusedRetrieve_LeavesTheLicenceUnchanged()
    {
        using var f = new TrialFixture();
        Assert.False(File.Exists(f.LicensePath));
        await using var controller = new ComputerTrialController(f.Client(), TrialFixture.Original, () => TrialFixture.Bearer);
        // The refresh is refused, so no retrieve request follows it.
        await controller.RefreshAndRetrieveAsync();
        Assert.StartsWith("Original website confirmation is not confirmed.", controller.Message);
        // A direct RetrieveAsync also sends nothing: Paths still holds only the refused refresh.
        await controller.RetrieveAsync();
        Assert.Single(f.Server.Paths);
        // No licence file appears, and the service's status stays Missing.
        Assert.False(File.Exists(f.LicensePath));
        Assert.Equal(LicenseStatus.Missing, f.Licenses.Current.Status);
    }

    [Fact]
    public async Task ComputerTrial_SignedOut_SendsNothing()
    {
        using var f = new TrialFixture();
        // A null bearer means signed out: refresh and retrieve both stop before any request and
        // leave the message as it was.
        await using var controller = new ComputerTrialController(f.Client(), TrialFixture.Original, () => null);
        var before = controller.Message;
        await controller.RefreshAndRetrieveAsync();
        Assert.Equal(before, controller.Message);
        Assert.Empty(f.Server.Paths);
    }

    [Fact]
    public async Task Enrollment_RefusedBootstrap_OffersNoEnrollmentAndReviewsWithoutSending()
    {
        using var f = new TrialFixture();
        var launch = Launch(f, out var owner);
        using (owner)
        using (var binding = launch.Binding!)
        {
            // Launch reads the Enabled sidecar and binds its dependencies.
            Assert.Equal("TRIAL_STARTUP_DEPENDENCIES_BOUND", launch.Code);
            using (var client = f.Client())
                Assert.Equal("TRIAL_PREPARATION_UNKNOWN", await binding.PreparePendingAsync(client));
            Assert.Equal(["/v1/enrollment/bootstrap"], f.Server.Paths);
            // No signed-in or pending access: no enrollment or purchase controller is offered, and the
            // recovery controller needs the installed Cytetec key, which this build lacks.
            Assert.Null(binding.CreateEnrollmentController(f.Licenses));
            Assert.Null(binding.CreatePurchasedController(f.Licenses));
            Assert.Null(binding.CreatePendingAccessRecoveryController(f.Licenses));
            // A controller bound to that source anyway cannot bind a pending session and goes to review.
            using var controller = new MonitorTrialEnrollmentController(TrialFixture.Origin, f.Client(),
                () => ((IMonitorTrialEnrollmentSource)owner).ReadCurrent(), f.References, TimeProvider.System, owner);
            // No pending session can be bound, so the code is not sent and the phase goes to
            // ReviewRequired; Paths still holds only the bootstrap.
            await controller.SendCodeAsync("driver@example.com");
            Assert.Equal("ReviewRequired", controller.Phase);
            Assert.StartsWith("The result is not confirmed.", controller.Message);
            Assert.Single(f.Server.Paths);
        }
    }

    [Fact]
    public async Task Enrollment_PrepareAfterARefusedBootstrap_RetainsTheOriginalAndSendsNoOther()
    {
        using var f = new TrialFixture();
        await RefusedBootstrap(f);
        // The refused bootstrap left its original in the store, keyed by origin and this
        // computer's hash.
        Assert.Equal(TrialReferenceState.Found, f.References.ReadBootstrapOriginal(TrialFixture.Origin, TrialFixture.Hash).State);
        var launch = Launch(f, out var owner);
        using (owner)
        using (var client = f.Client())
            Assert.Equal("ORIGINAL_REQUEST_RETAINED", await launch.Binding!.PreparePendingAsync(client));
        Assert.Single(f.Server.Paths);
    }

    [Fact]
    public async Task Enrollment_RefusedCode_GoesToReviewAndVerifySendsNothing()
    {
        using var f = new TrialFixture();
        // Access for one scope, identity and pairing with this computer's hash and a signed-in
        // bearer, expiring an hour from now.
        var access = new MonitorTrialEnrollmentAccess("scope-1", "identity-1", "pairing-1", TrialFixture.Hash,
            DateTimeOffset.UtcNow.AddHours(1), () => TrialFixture.Bearer);
        using var controller = new MonitorTrialEnrollmentController(TrialFixture.Origin, f.Client(), () => access, f.References, TimeProvider.System);
        // The refused code request moves the controller to ReviewRequired and turns off sending,
        // verifying and starting.
        await controller.SendCodeAsync("driver@example.com");
        Assert.Equal("ReviewRequired", controller.Phase);
        Assert.StartsWith("The result is not confirmed.", controller.Message);
        Assert.False(controller.CanSendCode || controller.CanVerify || controller.CanStart);
        // After review, VerifyAsync sends nothing, so Paths holds only the code request and the
        // email stays unverified.
        await controller.VerifyAsync("123456");
        Assert.Single(f.Server.Paths);
        Assert.False(controller.EmailVerified);
    }

    [Fact]
    public async Task Recovery_RefusedLookup_IsUnconfirmed()
    {
        using var f = new TrialFixture();
        // A paired context: the identity and recovery pairing references are both set, so recovery
        // may send a lookup.
        var context = new MonitorTrialPersistentContext("scope-1", TrialFixture.Hash, () => TrialFixture.Bearer) { IdentityRef = "identity-1", RecoveryPairingRef = "pairing-1" };
        // The client factory ignores its three arguments and returns a fixture client.
        await using var startup = new MonitorTrialStartup(f.Licenses, TrialFixture.Origin, () => context, f.References, (_, _, _) => f.Client());
        var recovery = startup.CreateRecoveryController()!;
        // One recover request is sent and refused. The result is unconfirmed and nothing is
        // retained, no reference is saved for scope-1 and no licence file is written.
        await recovery.FindAsync();
        Assert.Equal(("TRIAL_RECOVERY_UNCONFIRMED", false), (recovery.Result.Code, recovery.Result.Retained));
        Assert.StartsWith("The original result could not be confirmed.", recovery.Message);
        Assert.Equal(["/v1/me/computer-trials/recover"], f.Server.Paths);
        Assert.Equal(TrialReferenceState.Missing, f.References.Read(TrialFixture.Origin, "scope-1").State);
        Assert.False(File.Exists(f.LicensePath));
    }

    [Fact]
    public async Task Recovery_WithoutPairingOrWithAnUnreadableReference_SendsNothing()
    {
        using var f = new TrialFixture();
        var unpaired = new MonitorTrialPersistentContext("scope-1", TrialFixture.Hash, () => TrialFixture.Bearer);
        // A copy of unpaired with scope-2 and the pairing references set; the record file for
        // scope-2 is prepared below.
        var paired = unpaired with { ScopeRef = "scope-2", IdentityRef = "identity-1", RecoveryPairingRef = "pairing-1" };
        // The store's own record path for scope-2 is filled with an empty JSON object, which the
        // store cannot use as a reference.
        var unreadable = f.References.RecordPath(TrialFixture.Origin, "scope-2");
        // The record's folder is created first, because the store has written nothing yet.
        Directory.CreateDirectory(Path.GetDirectoryName(unreadable)!);
        File.WriteAllText(unreadable, "{}");
        foreach (var (context, code, message) in new[]
        {
            (unpaired, "TRIAL_RECOVERY_CONTEXT_REQUIRED", "Sign in and provide a fresh paired-computer context"),
            (paired, "TRIAL_REFERENCE_REVIEW_REQUIRED", "Original references or dates conflict or require review.")
        })
        {
            // A new startup for each context, disposed at the end of each iteration.
            await using var startup = new MonitorTrialStartup(f.Licenses, TrialFixture.Origin, () => context, f.References, (_, _, _) => f.Client());
            var recovery = startup.CreateRecoveryController()!;
            await recovery.FindAsync();
            Assert.Equal(code, recovery.Result.Code);
            Assert.StartsWith(message, recovery.Message);
        }
        // Neither context gets as far as sending: one lacks pairing, and the other stops for
        // review of the unreadable reference.
        Assert.Empty(f.Server.Paths);
    }

    [Fact]
    public async Task PendingAccess_RefusedRecoverySetup_IsUnconfirmed()
    {
        using var f = new TrialFixture();
        // The refused bootstrap leaves the original reference that the recovery controller needs
        // before it can send a code.
        await RefusedBootstrap(f);
        using var recovery = new MonitorPendingAccessRecoveryController(TrialFixture.Origin, f.Client(), f.References,
            () => TrialFixture.Hash, () => true, TimeProvider.System);
        Assert.True(recovery.CanSendCode);
        // The recovery bootstrap is sent and refused, which ends in ReviewRequired with every
        // action turned off.
        await recovery.SendCodeAsync("driver@example.com");
        Assert.Equal("ReviewRequired", recovery.Phase);
        Assert.StartsWith("Recovery setup is unconfirmed", recovery.Message);
        Assert.False(recovery.CanSendCode || recovery.CanVerify || recovery.CanRecover);
        // The first path comes from RefusedBootstrap and the second from this controller.
        Assert.Equal(["/v1/enrollment/bootstrap", "/v1/enrollment/recovery/bootstrap"], f.Server.Paths);
    }

    [Fact]
    public async Task PendingAccess_SecondSetupForTheSameOriginal_SendsNoRetry()
    {
        using var f = new TrialFixture();
        await RefusedBootstrap(f);
        // Each attempt uses a new controller and client, so whatever stops the second recovery
        // bootstrap is state shared through the fixture, not state held by the first controller.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            using var recovery = new MonitorPendingAccessRecoveryController(TrialFixture.Origin, f.Client(), f.References,
                () => TrialFixture.Hash, () => true, TimeProvider.System);
            await recovery.SendCodeAsync("driver@example.com");
            Assert.StartsWith("Recovery setup is unconfirmed", recovery.Message);
        }
        // Only one recovery bootstrap is ever sent for the same original.
        Assert.Equal(["/v1/enrollment/bootstrap", "/v1/enrollment/recovery/bootstrap"], f.Server.Paths);
    }

    [Fact]
    public void PendingAccess_WithoutAnOriginalReference_IsBlocked()
    {
        using var f = new TrialFixture();
        using var recovery = new MonitorPendingAccessRecoveryController(TrialFixture.Origin, f.Client(), f.References,
            () => TrialFixture.Hash, () => true, TimeProvider.System);
        // Without RefusedBootstrap the store holds no original, so the controller waits in
        // ReferenceRequired and offers no code.
        Assert.Equal("ReferenceRequired", recovery.Phase);
        Assert.False(recovery.CanSendCode);
    }

    [Fact]
    public async Task Purchases_RefusedRead_AreUnavailable()
    {
        using var f = new TrialFixture();
        using var purchases = new MonitorPurchasedLicenseController(f.Client(), () => TrialFixture.Bearer);
        // One units request is sent and refused: the message names PURCHASES_FORBIDDEN, no units
        // are listed and nothing can be prepared.
        await purchases.ReadAsync();
        Assert.Equal("Purchases unavailable (PURCHASES_FORBIDDEN). No activation was submitted.", purchases.Message);
        Assert.Empty(purchases.Units);
        Assert.False(purchases.CanPrepare);
        Assert.Equal(["/v1/me/trial/sign/units"], f.Server.Paths);
    }

    [Fact]
    public async Task Purchases_ActivationWithoutConsentOrPreparation_SendsNothing()
    {
        using var f = new TrialFixture();
        // The two added delegates only return null.
        using var purchases = new MonitorPurchasedLicenseController(f.Client(), () => TrialFixture.Bearer, _ => null!,
            (_, _) => Task.FromResult<MonitorPaidClaimContext>(null!));
        var before = purchases.Message;
        // Activation without consent, activation with consent but no preparation, and checking the
        // original all stop locally.
        await purchases.ActivateAsync(false);
        await purchases.ActivateAsync(true);
        await purchases.CheckOriginalAsync();
        Assert.Empty(f.Server.Paths);
        Assert.Equal(before, purchases.Message);
        Assert.False(purchases.Completed || purchases.CanCheck);
    }

    [Fact]
    public void ReadFromDirectory_WithoutAUsableSidecar_GivesNoBinding()
    {
        using var f = new TrialFixture();
        var sidecar = Path.Combine(f.Folder, MonitorTrialStartupConfiguration.FileName);
        // The null case must come first: it writes nothing, so it sees the fresh folder without a
        // sidecar, while the later cases leave their file behind.
        foreach (var (content, code) in new[] { ((string?)null, "TRIAL_STARTUP_NOT_CONFIGURED"), ("{not json", "TRIAL_STARTUP_CONFIGURATION_INVALID"), (Disabled, "TRIAL_STARTUP_DISABLED") })
        {
            if (content is not null) File.WriteAllText(sidecar, content);
            // ReadFromDirectory takes only the folder; each case yields its own code and no
            // binding.
            var result = MonitorTrialApplicationBootstrap.ReadFromDirectory(f.Folder);
            Assert.Equal(code, result.Code);
            Assert.Null(result.Binding);
        }
    }

    [Fact]
    public void ReadFromDirectory_EnabledWithoutTrustedSources_IsClosed()
    {
        using var f = new TrialFixture();
        File.WriteAllText(Path.Combine(f.Folder, MonitorTrialStartupConfiguration.FileName), Enabled);
        // Unlike ReadUnifiedFromDirectory in Launch, this call gets no identity provider or
        // reference store, and an enabled sidecar alone yields no binding.
        var result = MonitorTrialApplicationBootstrap.ReadFromDirectory(f.Folder);
        Assert.Equal("TRIAL_STARTUP_TRUSTED_SOURCES_REQUIRED", result.Code);
        Assert.StartsWith("Automatic trial enrollment is unavailable.", result.Message);
        Assert.Null(result.Binding);
    }
}
