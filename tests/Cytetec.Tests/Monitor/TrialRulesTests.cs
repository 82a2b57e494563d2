/*
 * Checks the trial rules that hold before or without any answer from the service. ValidateOrigin
 * and the client's input and consent checks reject bad requests with a code, and the refusing
 * server records no request. A 403 to a confirmation is remembered, so the same original is not
 * sent again. The reference store hands out one enrollment operation per scope and keeps only the
 * first paired original. A signed envelope verifies only against the key that signed it.
 */
using System.Security.Cryptography;
using System.Text;
using Cytetec.Licensing;
using Cytetec.Monitor.Services;

namespace Cytetec.Tests.Monitor;

public class TrialRulesTests
{
    /// <summary>
    /// Each store lives in its own new folder, so no test sees another's references.
    /// </summary>
    static MonitorTrialReferenceStore NewStore() =>
        new(Path.Combine(AppContext.BaseDirectory, "monitor-trial-references", Guid.NewGuid().ToString("N")));

    [Fact]
    public void ValidateOrigin_AcceptsOnlyAnHttpsDnsRoot()
    {
        MonitorComputerTrialClient.ValidateOrigin(TrialFixture.Origin);
        // Rejected: plain http, an IP literal, localhost, a path below the root and a non-default
        // port, all with the same message.
        foreach (var origin in new[] { "http://trial.example.com/", "https://192.0.2.10/", "https://localhost/", "https://trial.example.com/api/", "https://trial.example.com:8443/" })
            Assert.Equal("EXPLICIT_HTTPS_TRIAL_ORIGIN_REQUIRED",
                Assert.Throws<ArgumentException>(() => MonitorComputerTrialClient.ValidateOrigin(new Uri(origin))).Message);
    }

    [Fact]
    public async Task Client_RefusesBeforeSending()
    {
        // The fixture's client is wired to RefusingTrialServer, so any request that got out would
        // show in Server.Paths.
        using var f = new TrialFixture();
        using var client = f.Client();
        // Consent false, ConfirmAsync even with consent, a bearer containing spaces, a pairing
        // reference with a slash and an empty credential are each answered locally with a code.
        Assert.Equal("EXPLICIT_CONSENT_REQUIRED", (await client.ConfirmInMonitorAsync(TrialFixture.Bearer, TrialFixture.Original, false)).Code);
        Assert.Equal("USE_WEBSITE_EXPLICIT_CONFIRMATION", (await client.ConfirmAsync(TrialFixture.Bearer, TrialFixture.Original, true)).Code);
        Assert.Equal("TRIAL_INPUT_INVALID", (await client.ReadOriginalAsync("bearer with spaces", TrialFixture.Original)).Code);
        Assert.Equal("TRIAL_RECOVERY_CONTEXT_REQUIRED", (await client.FindOriginalAsync(TrialFixture.Bearer, "pairing/1")).Code);
        Assert.Equal("PURCHASES_CREDENTIAL_REQUIRED", (await client.ReadPurchasedUnitsAsync("", CancellationToken.None)).Code);
        Assert.Empty(f.Server.Paths);
    }

    [Fact]
    public async Task Confirm_IsSentOncePerOriginal()
    {
        using var f = new TrialFixture();
        using var client = f.Client();
        // The first confirmation reaches the server, and its 403 maps to Forbidden.
        var refused = await client.ConfirmInMonitorAsync(TrialFixture.Bearer, TrialFixture.Original, true);
        Assert.Equal((ComputerTrialClientState.Forbidden, "TRIAL_FORBIDDEN"), (refused.State, refused.Code));
        // The second call on the same client is not sent; instead it reports that the original
        // request is retained and needs reconciliation.
        var again = await client.ConfirmInMonitorAsync(TrialFixture.Bearer, TrialFixture.Original, true);
        Assert.Equal((ComputerTrialClientState.ReconciliationRequired, "ORIGINAL_REQUEST_RETAINED"), (again.State, again.Code));
        Assert.Equal(["/v1/me/computer-trials/confirm"], f.Server.Paths);
    }

    [Fact]
    public void ReferenceStore_BeginEnrollment_IsNewThenExisting()
    {
        var store = NewStore();
        // When the callback returns false the store blocks enrollment and gives no operation. With
        // true, the first call creates an operation and later calls return that same operation as
        // Existing.
        Assert.Equal(("Blocked", (string?)null), store.BeginEnrollment(TrialFixture.Origin, "scope-1", () => false));
        var first = store.BeginEnrollment(TrialFixture.Origin, "scope-1", () => true);
        Assert.Equal("New", first.Outcome);
        Assert.Equal(("Existing", first.Operation), store.BeginEnrollment(TrialFixture.Origin, "scope-1", () => true));
    }

    [Fact]
    public void ReferenceStore_KeepsTheFirstOriginalAndRefusesAnother()
    {
        var store = NewStore();
        Assert.Equal(TrialReferenceState.Missing, store.Read(TrialFixture.Origin, "scope-1").State);
        Assert.Equal(TrialReferenceState.Saved, store.SavePairedOriginal(TrialFixture.Origin, "scope-1", TrialFixture.Original).State);
        // Assert.Equal against a new instance passes, so Found carries an original equal to the
        // saved one.
        Assert.Equal(new TrialReferenceRead(TrialReferenceState.Found, TrialFixture.Original), store.Read(TrialFixture.Origin, "scope-1"));
        // A different original for the same origin and scope is a Conflict, and the saved one is
        // kept.
        Assert.Equal(TrialReferenceState.Conflict, store.SavePairedOriginal(TrialFixture.Origin, "scope-1", new("monitor-request-2", "session-2")).State);
        Assert.Equal(TrialFixture.Original, store.Read(TrialFixture.Origin, "scope-1").Original);
    }

    [Fact]
    public void Envelope_SignedWithAKeyTheProgramDoesNotHold_IsRefused()
    {
        using var throwaway = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        const string payload = "{\"state\":\"Confirmed\"}";
        var signature = Convert.ToBase64String(throwaway.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256));
        // The payload is embedded verbatim, so the signed bytes and the envelope's payload text
        // are identical.
        var envelope = Encoding.UTF8.GetBytes("{\"payload\":" + payload + ",\"signature\":\"" + signature + "\"}");
        // Against the signing key the envelope verifies, showing it is well formed; the disposable
        // result is then released.
        Assert.True(CytetecSigner.TryVerifyCanonicalEnvelope(envelope, throwaway.ExportSubjectPublicKeyInfo(), out var wellFormed));
        wellFormed.Dispose();
        // Against the program's own key the same envelope fails, and the out value is null.
        Assert.False(CytetecSigner.TryVerifyCanonicalEnvelope(envelope, CytetecKeys.PublicKey, out var refused));
        Assert.Null(refused);
    }
}
