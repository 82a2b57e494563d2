/*
 * Feeds KeygenMachineLicense machine files it must reject and checks the exact Invalid message
 * each one produces. The files are built in the armored format by MachineFile and vary the
 * fingerprint, armor, encoding, algorithm, key length and signature length.
 */
using System.Text;
using System.Text.Json;
using Cytetec.Licensing;

namespace Cytetec.Tests.Licensing;

public class KeygenMachineLicenseTests
{
    // Ids and keys here are arbitrary: nothing was ever signed with them, so no file can pass.
    static KeygenTrust Trust(int keyBytes = 32) => new(Convert.ToHexString(Enumerable.Range(1, keyBytes).Select(i => (byte)i).ToArray()), "acct", "prod", "pol", "env", true);

    /// <summary>
    /// Builds the armor around base64 of a JSON wrapper. The wrapper holds enc, which is base64 of
    /// an empty data object, a signature of all-zero bytes of the chosen length, and the algorithm
    /// name.
    /// </summary>
    static string MachineFile(string alg = "base64+ed25519", int signatureBytes = 64)
    {
        var body = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"data\":{}}"));
        var wrapper = JsonSerializer.Serialize(new { enc = body, sig = Convert.ToBase64String(new byte[signatureBytes]), alg });
        return "-----BEGIN MACHINE FILE-----\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes(wrapper)) + "\n-----END MACHINE FILE-----\n";
    }

    [Fact]
    public void Validate_RefusesEveryFileItCannotVerify()
    {
        var now = DateTimeOffset.UtcNow;
        // Each refusal must give status Invalid, exactly the expected message, and an inactive
        // result.
        void Refused(KeygenTrust trust, string file, string message, string fingerprint = "FP")
        {
            var result = new KeygenMachineLicense(trust).Validate(file, fingerprint, now);
            Assert.Equal(LicenseStatus.Invalid, result.Status);
            Assert.Equal(message, result.Message);
            Assert.False(result.IsActive);
        }
        Assert.True(KeygenMachineLicense.IsMachineFile(MachineFile()));
        Assert.False(KeygenMachineLicense.IsMachineFile("{\"payload\":{}}"));
        // A blank fingerprint is refused with the identity message even when the file itself is
        // well formed.
        Refused(Trust(), MachineFile(), "The machine file or local device identity is invalid.", fingerprint: " ");
        Refused(Trust(), "{\"enc\":\"e30=\"}", "A Keygen machine certificate is required.");
        // The armor is present but its body is not base64, which gives the malformed message.
        Refused(Trust(), "-----BEGIN MACHINE FILE-----\n@@not base64@@\n-----END MACHINE FILE-----", "The Keygen machine file is malformed, unsupported or untrusted.");
        // Any algorithm other than base64+ed25519 is refused before signature checking.
        Refused(Trust(), MachineFile(alg: "aes-256-gcm+ed25519"), "Unsupported machine file signing algorithm.");
        // A 31-byte key, a 63-byte signature and correctly sized but unsigned data all yield the
        // same signature message. Ed25519 uses 32-byte keys and 64-byte signatures.
        Refused(Trust(keyBytes: 31), MachineFile(), "The Keygen machine file signature is invalid.");
        Refused(Trust(), MachineFile(signatureBytes: 63), "The Keygen machine file signature is invalid.");
        Refused(Trust(), MachineFile(), "The Keygen machine file signature is invalid.");
    }
}
