namespace Cytetec.Licensing;
/// <summary>
/// Grace sits between Valid and Expired as its own state; NotYetValid is never active.
/// </summary>
public enum LicenseStatus { Missing, Trial, Valid, Grace, Expired, Invalid, NotYetValid }
