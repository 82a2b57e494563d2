/*
 * Drives retrieval of a trial license for one fixed request through an enrollment client, exposing
 * Message, CanRefresh and CanRetrieve for data binding. Refresh reads the request's confirmation
 * state. Retrieval claims the confirmed period only while it is currently valid. The three
 * operations share a busy flag, the expected period and an idle completion source: each runs only
 * when idle and, in finally, clears busy, completes idle and raises PropertyChanged. Dispose marks
 * the controller closed, cancels the shared token and disposes the client.
 */
using System.ComponentModel;
using Cytetec.Licensing;
namespace Cytetec.Monitor.Services;
public sealed class ComputerTrialController : INotifyPropertyChanged, IDisposable, IAsyncDisposable
{
    private readonly IComputerTrialEnrollmentClient client;
    private readonly ComputerTrialRequest original;
    private readonly Func<string?> credential;
    private readonly CancellationTokenSource lifetime=new();
    /// <summary>
    /// expected holds the confirmed period between a refresh and a retrieve, and closed stays set
    /// once Dispose runs.
    /// </summary>
    private bool busy, closed; private ConfirmedComputerTrial? expected;
    /// <summary>
    /// Replaced when each operation starts and completed in its finally, so DisposeAsync waits for
    /// the latest one.
    /// </summary>
    private TaskCompletionSource? idle;
    public event PropertyChangedEventHandler? PropertyChanged;
    public string Message { get; private set; } =
        "Verify your email and confirm the trial on the linked website, then refresh this original request.";
    public bool CanRefresh => !busy && !closed;
    /// <summary>
    /// Compares against the current UTC time, so it can turn false while idle without any change
    /// notification.
    /// </summary>
    public bool CanRetrieve => !busy && !closed && expected is not null &&
        expected.StartsUtc <= DateTimeOffset.UtcNow && expected.ExpiresUtc > DateTimeOffset.UtcNow;
    public ComputerTrialController(IComputerTrialEnrollmentClient client, ComputerTrialRequest original,
        Func<string?> credential)
    {
        // Both references must pass the check before any client call is made.
        if (!ConfirmedComputerTrial.Reference(original.RequestRef) || !ConfirmedComputerTrial.Reference(original.SessionRef))
            throw new ArgumentException("ORIGINAL_TRIAL_REFERENCE_REQUIRED");
        this.client=client ?? throw new ArgumentNullException(nameof(client)); this.original=original;
        this.credential=credential ?? throw new ArgumentNullException(nameof(credential));
    }
    public async Task RefreshAndRetrieveAsync()
    {
        // Checks and sets busy before the first await, so a second call on the same thread returns
        // early.
        if (!CanRefresh) return; busy = true; idle = new(TaskCreationOptions.RunContinuationsAsynchronously); expected = null; Notify();
        try {
            var token = credential();
            // Current reads the credential again. A missing credential, a changed one, or a closed
            // controller returns without changing Message.
            if (string.IsNullOrWhiteSpace(token) || !Current(token)) return;
            var observed = await client.ReadOriginalAsync(token, original, lifetime.Token);
            // After the await, disposal, cancellation or a credential change drops the result
            // silently.
            if (!Current(token)) return; if (observed.State is not ComputerTrialClientState.Confirmed || observed.Expectation is null)
            { Message="Original website confirmation is not confirmed. Check this same request again; no activation or replacement was submitted."; return; }
            // A period not yet started or already expired is not claimed.
            expected=observed.Expectation; if (expected.StartsUtc>DateTimeOffset.UtcNow || expected.ExpiresUtc<=DateTimeOffset.UtcNow)
            { expected=null; Message="The original trial period is not currently valid. It will not be restarted."; return; }
            // That client type gets a callback that rechecks Current during the claim; any other
            // client gets a plain claim.
            var imported=client is MonitorComputerTrialClient monitorClient ? await monitorClient.ClaimUnderContextAsync(token, expected, () => Current(token), lifetime.Token) :
            await client.ClaimAsync(token, expected, lifetime.Token);
            if (!Current(token)) return; expected=null; Message=imported.Imported?"Original website trial license retrieved and applied. Its original 30-day period is unchanged.":"License is not ready or retrieval was refused. Check the same original request again; existing license unchanged.";
        }
        catch { expected=null; if (!closed) Message="Trial service unavailable. Check the original request again; existing license unchanged."; }
        finally { expected=null; busy=false; idle?.TrySetResult(); Notify(); }
    }
    public async Task RefreshAsync()
    {
        if (!CanRefresh) return; busy = true; idle = new(TaskCreationOptions.RunContinuationsAsynchronously); expected=null; Notify();
        // Unlike the combined method, this passes the credential without checking it and keeps a
        // confirmed period even if not yet valid, leaving CanRetrieve to gate retrieval.
        try { var observed = await client.ReadOriginalAsync(credential(), original, lifetime.Token); if (closed) return;
            expected = observed.State == ComputerTrialClientState.Confirmed ? observed.Expectation : null;
            Message = expected is null ? "Original trial result is not confirmed. Refresh queries the same request; no replacement is created." :
                $"Original trial UTC: {expected.StartsUtc:O} to {expected.ExpiresUtc:O}. Retrieval checks current eligibility; importing later does not restart the period.";
        }
        catch { if (!closed) Message = "Trial service unavailable. Existing license unchanged."; }
        finally { busy = false; idle?.TrySetResult(); Notify(); }
    }
    public async Task RetrieveAsync()
    {
        if (!CanRetrieve) return; busy = true; idle = new(TaskCreationOptions.RunContinuationsAsynchronously); Notify();
        // A refused claim clears expected so a new refresh is needed, while a successful one keeps
        // it.
        try { var result = await client.ClaimAsync(credential(), expected!, lifetime.Token); if (!result.Imported) expected=null;
            if (!closed) Message = result.Imported ? "Original trial license retrieved and applied." : "License retrieval was not confirmed. Refresh the original result; existing license unchanged.";
        }
        catch { expected = null; if (!closed) Message = "License retrieval failed. Existing license unchanged."; }
        finally { busy = false; idle?.TrySetResult(); Notify(); }
    }
    private bool Current(string token)=>!closed&&!lifetime.IsCancellationRequested&&credential()==token;
    /// <summary>
    /// A null property name tells bindings that every property may have changed.
    /// </summary>
    private void Notify() { if (!closed) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null)); }
    public async ValueTask DisposeAsync()
    {
        // Waits for the last started operation, which ends after cancellation from Dispose.
        Dispose();if(idle is not null) await idle.Task;
    }
    public void Dispose()
    {
        // Repeated calls return at once.
        if (closed) return; closed=true; expected = null;
        // Exceptions from cancellation callbacks are swallowed so the client is still disposed.
        try { lifetime.Cancel(); }
        catch (AggregateException) { }
        finally { client.Dispose(); }
    }
}
