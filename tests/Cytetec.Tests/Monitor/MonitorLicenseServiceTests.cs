/*
 * Exercises MonitorLicenseService with a licence path in a fresh folder, a fixed computer identity
 * and no usable verification keys. Without a licence the service stays Missing and refuses
 * hardware. Exporting a request writes this identity's digest as JSON. Every import that cannot be
 * verified throws and leaves both the stored file and the Current state object as they were, and
 * activation is refused without changing the state.
 */
using System.Text;
using System.Text.Json;
using Cytetec.Licensing;
using Cytetec.Monitor.Services;

namespace Cytetec.Tests.Monitor;

public class MonitorLicenseServiceTests
{
    /// <summary>
    /// Evaluate gets fixed inputs, so every test sees the same identity and digest; the ! asserts
    /// that evaluation returned an identity.
    /// </summary>
    static readonly TrialDeviceIdentityV2 Computer = TrialDeviceIdentityV2.Evaluate("4c4c4544-0042-3510-8051-b2c04f4b3332", ["BOARD-1"], null).Identity!;
    /// <summary>
    /// The request JSON is read back with camel-case property names, and the asserts below pass
    /// only if the file uses them.
    /// </summary>
    static readonly JsonSerializerOptions Camel = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    static (MonitorLicenseService Service, string Folder) Create()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "monitor-license", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // The licence path is handed out unwritten, and the identity callback always returns
        // Computer.
        return (new MonitorLicenseService(Path.Combine(folder, "license.lic"), () => Computer), folder);
    }

    [Fact]
    public async Task WithNoLicense_StateStaysMissingAndHardwareIsRefused()
    {
        var (service, _) = Create();
        using (service)
        {
            Assert.Equal(LicenseStatus.Missing, service.Current.Status);
            // RefreshAsync with no file on disk still yields Missing rather than throwing.
            Assert.Equal(LicenseStatus.Missing, (await service.RefreshAsync()).Status);
            await Assert.ThrowsAsync<InvalidOperationException>(service.RequireHardwareAsync);
            Assert.False(service.Current.IsActive);
        }
    }

    [Fact]
    public async Task ExportRequest_WritesThisComputersFingerprint()
    {
        var (service, folder) = Create();
        using (service)
        {
            var path = Path.Combine(folder, "CytetecMonitor.request");
            await service.ExportRequestAsync(path);
            var request = JsonSerializer.Deserialize<LicenseRequest>(File.ReadAllText(path), Camel)!;
            // The request carries the identity's BindingDigest, the same value the unsigned
            // licence below puts in DeviceFingerprintHash.
            Assert.Equal(Computer.BindingDigest, request.DeviceFingerprintHash);
            Assert.Equal("Cytetec CAN Monitor", request.Product);
            Assert.True(Guid.TryParse(request.RequestId, out _));
        }
    }

    [Fact]
    public async Task Import_RefusesWhatItCannotVerifyAndKeepsTheStoredLicense()
    {
        var (service, folder) = Create();
        using (service)
        {
            var stored = Path.Combine(folder, "license.lic");
            // The stored file holds content that is not a licence; before captures the state it
            // gives, for comparison after each refused import.
            File.WriteAllText(stored, "previous");
            var before = await service.RefreshAsync();
            var now = DateTimeOffset.UtcNow;
            // A well-formed licence for this computer whose signature no installed key can verify.
            var unsigned = JsonSerializer.Serialize(new LicenseDocument
            {
                Payload = new LicensePayload { LicenseId = "L-1", Product = "Cytetec CAN Monitor", Edition = "Professional", CustomerName = "Test", DeviceFingerprintHash = Computer.BindingDigest, IssuedAtUtc = now, NotBeforeUtc = now.AddDays(-1), ExpiresAtUtc = now.AddDays(30) },
                Signature = Convert.ToBase64String(new byte[64])
            }, Camel);
            // A machine-file wrapper: JSON with enc, sig and alg fields, base64-encoded and framed
            // by BEGIN and END lines, with a signature of 64 zero bytes.
            var wrapper = JsonSerializer.Serialize(new { enc = "e30=", sig = Convert.ToBase64String(new byte[64]), alg = "base64+ed25519" });
            var machine = "-----BEGIN MACHINE FILE-----\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes(wrapper)) + "\n-----END MACHINE FILE-----\n";
            // Three inputs, each refused for its own reason named in the message: unparseable
            // text, a licence document whose signature cannot be checked, and the machine file.
            foreach (var (content, reason) in new[] { ("{not json", "malformed"), (unsigned, "no Cytetec verification key"), (machine, "no Keygen verification key") })
            {
                // The same import path is overwritten on each iteration.
                var file = Path.Combine(folder, "import.lic");
                File.WriteAllText(file, content);
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.ImportAsync(file));
                Assert.Contains(reason, error.Message);
                Assert.Equal("previous", File.ReadAllText(stored));
                // Assert.Same checks identity, so a refused import must not even replace Current
                // with an equal object.
                Assert.Same(before, service.Current);
            }
        }
    }

    [Fact]
    public async Task ActivateKeygen_RefusesWithAUserMessage()
    {
        var (service, _) = Create();
        using (service)
        {
            // With no installed key the activation code is rejected, and the status stays Missing.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.ActivateKeygenAsync("CODE-1234", CancellationToken.None));
            Assert.Contains("no Keygen verification key is installed", error.Message);
            Assert.Equal(LicenseStatus.Missing, service.Current.Status);
        }
    }
}
