/*
 * Runs one trial-recovery lookup at a time through the injected delegate and turns its outcome
 * into a Result plus a user-facing Message. FindAsync sets busy, awaits the delegate with the
 * lifetime token, then rechecks closed and the result's context callback before choosing a
 * message. Its finally clears busy, completes idle and raises PropertyChanged. Dispose sets
 * closed, cancels the token and drops Result, which turns later lookups into no-ops and silences
 * notifications; DisposeAsync also waits on idle so that an in-flight lookup has finished before
 * disposal completes.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Cytetec.Licensing;

namespace Cytetec.Monitor.Services;

/// <summary>Sequences one non-retrying recovery attempt and retains only that context's unconfirmed result.</summary>
public sealed class ComputerTrialRecoveryController : INotifyPropertyChanged, IDisposable, IAsyncDisposable
{
	/// <summary>
	/// Receives the controller's lifetime token, so Dispose cancels any lookup still running.
	/// </summary>
	private Func<CancellationToken, Task<MonitorTrialRecoveryResult>> _find;
	private readonly CancellationTokenSource lifetime = new();
	/// <summary>
	/// Recreated for each lookup and completed in FindAsync's finally; it stays null until the
	/// first lookup, and DisposeAsync awaits it.
	/// </summary>
	private TaskCompletionSource idle;
	private bool busy;
	private bool closed;

	public ComputerTrialRecoveryController(
		Func<CancellationToken, Task<MonitorTrialRecoveryResult>> find)
	{
		_find = find;
		Message = "Recover an existing trial using your signed-in identity and paired computer. This does not start a new 30-day period.";
	}

	public event PropertyChangedEventHandler PropertyChanged;
	public bool CanFind => !closed && !busy;
	public MonitorTrialRecoveryResult Result { get; private set; }
	public string Message { get; private set; }

	/// <summary>Performs exactly one service lookup; failure or dismissal leaves references and license unchanged.</summary>
	public async Task FindAsync()
	{
		if (!CanFind) return;
		busy = true;
		Result = null;
		// RunContinuationsAsynchronously keeps a DisposeAsync waiter from resuming inline inside
		// TrySetResult in the finally block.
		idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		Message = "Checking the original trial. No new trial is being created.";
		Notify();
		try
		{
			// ConfigureAwait(true) resumes on the captured context, so Result, Message and
			// PropertyChanged are updated there.
			var result = await _find(lifetime.Token).ConfigureAwait(true);
			// Same-window Demo/Entitled/Trial swap discards this context; reject a stale completion
			if (closed) return;
			// Context changed/disposed after capture: never retain a token-shaped stale result
			if (result.CurrentContext?.Invoke() == false)
				result = new MonitorTrialRecoveryResult(
					"TRIAL_RECOVERY_CONTEXT_CHANGED", false, null, null);
			Result = result;
			// A trial counts as expired when ExpiresUtc is at or before the current UTC time.
			if (result.Retained && result.Expectation is { } expectation)
				Message = $"Original trial UTC: {expectation.StartsUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)} to {expectation.ExpiresUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}. " +
					(expectation.ExpiresUtc <= DateTimeOffset.UtcNow
						   ? "This trial has expired; recovery does not extend it."
						   : "References retained. Refresh the original result before explicitly retrieving the license.");
			else Message = result.Code switch
			{
				"TRIAL_RECOVERY_CONTEXT_REQUIRED" => "Sign in and provide a fresh paired-computer context before finding the original trial.",
				"TRIAL_RECOVERY_CONTEXT_CHANGED" => "Your signed-in identity or paired computer changed. Repeat the original-trial lookup; no new trial was started.",
				"TRIAL_REFERENCE_REVIEW_REQUIRED" or "TRIAL_REFERENCE_CONFLICT_OR_UNCONFIRMED" or "TRIAL_RECOVERY_PERIOD_CONFLICT" =>
					"Original references or dates conflict or require review. They have not been replaced; no new trial was started.",
				_ => "The original result could not be confirmed. Repeat the lookup; existing references and license are unchanged and no new trial was started.",
			};
		}
		catch
		{
			// Never surface raw exception detail
			if (!closed)
				Message = "Recovery is unavailable. Existing references and license are unchanged.";
		}
		finally
		{
			busy = false;
			idle?.TrySetResult();
			Notify();
		}
	}


	private void Notify()
	{
		// A null property name tells listeners that every property may have changed.
		if (!closed) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
	}

	public void Dispose()
	{
		if (closed) return;
		closed = true;
		// Cancel can throw AggregateException when registered callbacks throw; it is swallowed so
		// that Result is still cleared.
		try { lifetime.Cancel(); }
		catch (AggregateException) { }
		Result = null;
	}

	public async ValueTask DisposeAsync()
	{
		Dispose();
		// Returns immediately when no lookup ran or the last one already finished.
		if (idle is not null) await idle.Task;
	}
}
