/*
 * Checks that verification fails when no key is installed. Creating the default public key throws,
 * and verifying an envelope with a blank 64-byte signature returns false with a null document
 * instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;
using Cytetec.Licensing;

namespace Cytetec.Tests.Licensing;

public class CytetecSignerTests
{
    [Fact]
    public void Verification_FailsClosedWithoutAnInstalledKey()
    {
        var error = Assert.Throws<CryptographicException>(() => CytetecKeys.CreateDefaultPublicKey());
        Assert.Contains("No Cytetec verification key is installed", error.Message);
        var envelope = Encoding.UTF8.GetBytes("{\"payload\":{\"state\":\"Confirmed\"},\"signature\":\"" + Convert.ToBase64String(new byte[64]) + "\"}");
        Assert.False(CytetecSigner.TryVerifyCanonicalEnvelope(envelope, CytetecKeys.PublicKey, out var document));
        Assert.Null(document);
    }
}
