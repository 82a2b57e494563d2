/*
 * Runs ValidateLibrary on one input per refusal reason and checks that reason's text in
 * FailureReason. The inputs are a blank path, a path in the temp folder, a missing file, a file
 * that is not PE, a PE image for the wrong architecture and an unsigned PE image for the right
 * one.
 */
using Cytetec.Can.VendorSecurity;

namespace Cytetec.Tests.Can;

public class VendorSecurityPolicyTests
{
    /// <summary>
    /// Writes the fixture under the test output folder, outside the temp folder, so the
    /// temporary-path refusal does not catch it first.
    /// </summary>
    static string Fixture(string name, byte[] content)
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "vendor-fixtures");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>
    /// Builds the smallest header the test needs: the MZ mark, the offset at 0x3C pointing to 0x80,
    /// the PE signature at 0x80 and the machine field right after it. The remaining bytes stay
    /// zero, so the image carries no signature.
    /// </summary>
    static byte[] PeImage(ushort machine)
    {
        var image = new byte[0x200];
        image[0] = (byte)'M'; image[1] = (byte)'Z';
        BitConverter.GetBytes(0x80).CopyTo(image, 0x3C);
        BitConverter.GetBytes(0x00004550u).CopyTo(image, 0x80);
        BitConverter.GetBytes(machine).CopyTo(image, 0x84);
        return image;
    }

    [Fact]
    public void ValidateLibrary_RefusesEachUntrustedCase()
    {
        Assert.Contains("empty", VendorSecurityPolicy.ValidateLibrary(" ", PeArchitecture.X64, "PEAK").FailureReason);

        var temp = Path.Combine(Path.GetTempPath(), "vendor.dll");
        Assert.Contains("temporary", VendorSecurityPolicy.ValidateLibrary(temp, PeArchitecture.X64, "PEAK").FailureReason);

        var missing = Path.Combine(AppContext.BaseDirectory, "vendor-fixtures", "absent.dll");
        Assert.Contains("does not exist", VendorSecurityPolicy.ValidateLibrary(missing, PeArchitecture.X64, "PEAK").FailureReason);

        var text = Fixture("text.dll", new byte[100]);
        Assert.Contains("Invalid PE", VendorSecurityPolicy.ValidateLibrary(text, PeArchitecture.X64, "PEAK").FailureReason);

        var x86 = VendorSecurityPolicy.ValidateLibrary(Fixture("x86.dll", PeImage(0x014C)), PeArchitecture.X64, "PEAK");
        Assert.False(x86.IsSuccess);
        // Even when refused, the result reports the architecture it read from the header.
        Assert.Equal(PeArchitecture.X86, x86.Architecture);
        Assert.Contains("architecture mismatch", x86.FailureReason);

        var unsigned = VendorSecurityPolicy.ValidateLibrary(Fixture("x64.dll", PeImage(0x8664)), PeArchitecture.X64, "PEAK");
        Assert.False(unsigned.IsSuccess);
        Assert.Contains("Untrusted native binary", unsigned.FailureReason);
    }
}
