namespace Cytetec.Can.VendorSecurity;

/// <summary>Machine architecture read from a PE file header.</summary>
public enum PeArchitecture
{
    /// <summary>
    /// Also returned for PE machine types other than i386 and AMD64; as an expected value it turns
    /// the architecture check off.
    /// </summary>
    Unknown,
    X86,
    X64
}
