namespace Cytetec.Monitor.Services;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Outcome of locating or saving a trial reference.
/// </summary>
public enum TrialReferenceState { Missing, Found, Saved, Conflict, Blocked }

public interface IVendorSetupService
{
    /// <summary>
    /// Runs vendor setup checks with the given adapter factory; the token can cancel them.
    /// </summary>
    Task<VendorSetupSnapshot> CheckAsync(Cytetec.Can.ICanAdapterFactory factory, CancellationToken cancellationToken);
}
