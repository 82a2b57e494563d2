namespace Cytetec.Licensing;
/// <summary>
/// Grace sits between Valid and Expired as its own state.
/// </summary>
public enum LicenseStatus { Missing, Trial, Valid, Grace, Expired, Invalid }
