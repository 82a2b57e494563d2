/*
 * Declares the client contracts for computer-trial enrollment. One disposable interface confirms,
 * reads and claims a trial with a bearer token and the original request. The other finds and
 * rereads an original by pairing reference. Results come back as observations or an import result.
 */
using System.Buffers;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Cytetec.Licensing;

public enum ComputerTrialClientState { Confirmed, Unknown, Invalid, Forbidden, Conflict, ReconciliationRequired }

public interface IComputerTrialEnrollmentClient : IDisposable
{
    Task<ComputerTrialObservation> ConfirmAsync(string bearer,ComputerTrialRequest original,bool explicitlyConfirmed,CancellationToken ct=default);
    Task<ComputerTrialObservation> ReadOriginalAsync(string bearer,ComputerTrialRequest original,CancellationToken ct=default);
    Task<ComputerTrialImportResult> ClaimAsync(string bearer,ConfirmedComputerTrial expected,CancellationToken ct=default);
}
public interface IComputerTrialRecoveryClient
{
    Task<ComputerTrialRecoveryObservation> FindOriginalAsync(string bearer,string pairingRef,CancellationToken ct=default);
    /// <summary>
    /// Takes the pinned confirmed trial along with the original request, so the reread can be
    /// checked against what was already confirmed.
    /// </summary>
    Task<ComputerTrialObservation> ReadRecoveredOriginalAsync(string bearer,string pairingRef,ComputerTrialRequest original,ConfirmedComputerTrial pinned,CancellationToken ct=default);
}
