namespace Cytetec.Can;

/// <summary>Availability state of a CAN adapter vendor API.</summary>
public enum VendorApiState
{
    /// <summary>
    /// Only Ready means the vendor API can be used; every other state describes a reason it cannot.
    /// </summary>
    Ready,
    Unauthorized,
    Missing,
    Unknown,
    NotDetected,
    WrongArchitecture,
    LoadFailed,
    CheckFailed
}

/// <summary>Provides vendor-specific API installation and setup detection.</summary>
public interface IVendorSetupProvider
{
    VendorApiSetup CheckApiSetup();
}
