/*
 * Drives a trial-enrollment screen through four stages: email registration and code request, code
 * verification, an explicitly confirmed start, and license retrieval. A persisted store lets a
 * later controller resume the same original request instead of submitting a new activation. Every
 * operation runs through Run, which rejects overlapping calls using the busy flag and passes the
 * lifetime token. After each awaited client call, the access context is re-validated through
 * Current, so a sign-out, expiry or changed computer throws into Run. Unexpected states go through
 * Review, which blocks further code sending, verifying and starting but still allows CheckAsync.
 */
using System.ComponentModel;
using System.Net.Mail;
using Cytetec.Licensing;

namespace Cytetec.Monitor.Services;

public sealed class MonitorTrialEnrollmentController : INotifyPropertyChanged, IDisposable
{
	private readonly IMonitorTrialEnrollmentClient client;
	private readonly Func<MonitorTrialEnrollmentAccess?> source;
	private readonly MonitorTrialReferenceStore references;
	private readonly Uri origin;
	private readonly TimeProvider clock;
	private readonly IMonitorTrialEnrollmentTransition? transition;
	/// <summary>
	/// Waits between retrieval attempts; the default uses Task.Delay on the injected clock, so a
	/// substituted TimeProvider governs the wait.
	/// </summary>
	private readonly Func<TimeSpan, CancellationToken, Task> retrievalDelay;
	/// <summary>
	/// Cancelled only by Dispose; its token is the one every Run action receives.
	/// </summary>
	private readonly CancellationTokenSource lifetime = new();
	/// <summary>
	/// Linked token source of the running bounded retrieval; it is set only while RetrieveBounded
	/// runs and cleared in its finally block.
	/// </summary>
	private CancellationTokenSource? retrieval;
	/// <summary>
	/// Context pinned by the first successful Current call; afterwards a different scope, identity,
	/// pairing or computer hash throws CONTEXT_CHANGED.
	/// </summary>
	private MonitorTrialEnrollmentAccess? bound;
	private string? mailbox;
	private string? challenge;
	/// <summary>
	/// Operation key of an enrollment whose opened session has not yet been stored as a paired
	/// original; CheckAsync reopens that same session with it.
	/// </summary>
	private string? sessionRequest;
	private ComputerTrialRequest? original;
	private ConfirmedComputerTrial? expected;
	private bool busy;
	private bool closed;
	private bool verified;
	private bool started;
	private bool blocked;
	private bool completed;
	private string phase = "Ready";
	public event PropertyChangedEventHandler? PropertyChanged;
	public bool CanSendCode => !busy && !closed && !blocked && !verified && challenge is null && !completed;
	public bool CanVerify => !busy && !closed && !blocked && challenge is not null && !verified;
	public bool CanStart => !busy && !closed && !blocked && verified && !started && !completed;
	/// <summary>
	/// Unlike the other gates this ignores blocked, so a request retained after Review can still be
	/// checked.
	/// </summary>
	public bool CanCheck => !busy && !closed && started && (original is not null || sessionRequest is not null) && !completed;
	public bool Busy => busy;
	public bool Completed => completed;
	public string Phase => phase;
	public bool EmailVerified => verified;
	public bool CanCancelAutomaticRetrieval => busy && !closed && retrieval is { IsCancellationRequested: false };
	public string Message { get; private set; } = "Verify your email, then explicitly confirm the start of your 30-day trial.";

	internal MonitorTrialEnrollmentController(Uri origin, IMonitorTrialEnrollmentClient client,
		Func<MonitorTrialEnrollmentAccess?> source, MonitorTrialReferenceStore references,
		TimeProvider clock, IMonitorTrialEnrollmentTransition? transition = null,
		Func<TimeSpan, CancellationToken, Task>? retrievalDelay = null)
	{
		MonitorComputerTrialClient.ValidateOrigin(origin);
		this.origin = origin;
		this.client = client;
		this.source = source;
		this.references = references;
		this.clock = clock;
		this.transition = transition;
		this.retrievalDelay = retrievalDelay ?? ((delay, ct) => Task.Delay(delay, clock, ct));
	}

	/// <summary>
	/// Used when the mailbox is already verified; it pins the context and picks the stage, and any
	/// failure turns into Review.
	/// </summary>
	internal void InitializeVerified()
	{
		if (closed || busy || bound is not null || started) return;
		try
		{
			bound = Current();
			verified = true;
			SelectVerifiedStage();
		}
		catch
		{
			Review();
		}
		Notify();
	}

	internal void RefreshVerifiedStage()
	{
		if (closed || busy || !verified || started || completed) return;
		try { SelectVerifiedStage(); }
		catch { Review(); }
		Notify();
	}

	/// <summary>
	/// Forces the review state for a verified, unfinished enrollment; guarded calls return without
	/// notifying.
	/// </summary>
	internal void BlockUnconfirmedRecovery()
	{
		if (closed || busy || !verified || completed) return;
		Review(); Notify();
	}

	private void SelectVerifiedStage()
	{
		var context = Current();
		var read = references.Read(origin, context.ScopeRef);
		var enrollment = references.ReadEnrollment(origin, context.ScopeRef);
		// A stored original and a pending enrollment must name the same RequestRef; for example
		// "a" versus "b" is treated as a conflict and goes to Review.
		if (read.State is TrialReferenceState.Conflict or TrialReferenceState.Blocked
			|| enrollment.State is TrialReferenceState.Conflict or TrialReferenceState.Blocked
			|| (read.Original is { } kept && enrollment.Original is { } pending && kept.RequestRef != pending.RequestRef))
		{
			Review(); return;
		}
		// A stored paired original takes precedence over a pending enrollment, so only reading its
		// result is offered.
		if (read.State == TrialReferenceState.Found)
		{
			original = read.Original;
			started = true;
			phase = "OriginalRequest";
			Message = "Email verified. An original request is retained. Check its original result or find the existing trial; no new activation will be submitted.";
			return;
		}
		if (enrollment.State == TrialReferenceState.Found)
		{
			// A Found state is relied on to carry a non-null Original.
			sessionRequest = enrollment.Original!.RequestRef;
			started = true;
			phase = "OriginalSession";
			Message = "Email verified. An unfinished original request is retained. Check only that request; do not start another trial.";
			return;
		}
		phase = "Verified";
		Message = "Email verified; activation is not confirmed. Explicitly start 30 days only if eligible, or find your existing trial below. The server checks eligibility and keeps any original period.";
	}

	private MonitorTrialEnrollmentAccess Current()
	{
		if (closed || lifetime.IsCancellationRequested) throw new InvalidOperationException("ENROLLMENT_CLOSED");
		var access = source() ?? throw new InvalidOperationException("SIGN_IN_REQUIRED");
		var now = clock.GetUtcNow();
		// Both the clock reading and the expiry must have a zero offset, and an expiry equal to
		// now already counts as expired; the hash must be exactly 64 hex characters in either
		// case.
		if (now.Offset != TimeSpan.Zero || access.ExpiresUtc.Offset != TimeSpan.Zero || access.ExpiresUtc <= now
			|| !ConfirmedComputerTrial.Reference(access.ScopeRef)
			|| !ConfirmedComputerTrial.Reference(access.IdentityRef)
			|| !ConfirmedComputerTrial.Reference(access.PairingRef)
			|| access.ComputerHash is not { Length: 64 } || !access.ComputerHash.All(Uri.IsHexDigit)
			|| access.Credential is null)
		{
			throw new InvalidOperationException("TRUSTED_CONTEXT_REQUIRED");
		}
		// Expiry and credential are not compared, so a refreshed token for the same references
		// passes.
		if (bound is not null && (bound.ScopeRef != access.ScopeRef || bound.IdentityRef != access.IdentityRef
			|| bound.PairingRef != access.PairingRef || bound.ComputerHash != access.ComputerHash))
		{
			throw new InvalidOperationException("CONTEXT_CHANGED");
		}
		return access;
	}

	/// <summary>
	/// Boolean form of Current, handed to the store and to the claim as a continuity callback.
	/// </summary>
	private bool IsCurrent()
	{
		try { return !closed && !lifetime.IsCancellationRequested && Current() is not null; }
		catch { return false; }
	}
	/// <summary>
	/// Current runs before and after reading the token, so the returned token comes from a context
	/// that was valid on both sides.
	/// </summary>
	private string Credential() { var token = Current().Credential()!; Current(); return token; }
	/// <summary>
	/// A null property name tells listeners that every property may have changed; nothing is raised
	/// after Dispose.
	/// </summary>
	private void Notify() { if (!closed) PropertyChanged?.Invoke(this, new(null)); }
	/// <summary>
	/// blocked stays set until ImportOnce succeeds, which is the only place it is cleared.
	/// </summary>
	private void Review() { blocked = true; phase = "ReviewRequired"; Message = "The result is not confirmed. Keep this request and check its original status; do not start another trial."; }

	/// <summary>
	/// Overlapping calls are dropped, not queued; any exception, including cancellation, becomes
	/// Review unless the controller is closed.
	/// </summary>
	private async Task Run(Func<CancellationToken, Task> action)
	{
		if (busy || closed) return;
		busy = true; Notify();
		try
		{
			await action(lifetime.Token);
			if (!IsCurrent()) throw new InvalidOperationException("CONTEXT_CHANGED");
		}
		catch
		{
			if (!closed) Review();
		}
		finally
		{
			busy = false; Notify();
		}
	}

	/// <summary>
	/// Each call yields a fresh key: "monitor-" followed by 32 hex digits.
	/// </summary>
	private static string Operation() => "monitor-" + Guid.NewGuid().ToString("N");

	public Task SendCodeAsync(string? email)
	{
		if (!CanSendCode) return Task.CompletedTask;
		// The parsed address must equal the trimmed input exactly, so display-name forms are
		// rejected; input longer than 254 characters is also refused.
		if (!MailAddress.TryCreate(email?.Trim(), out var address) || address.Address != email?.Trim() || email.Length > 254)
		{
			Message = "Enter a valid email address."; Notify(); return Task.CompletedTask;
		}
		return Run(async ct =>
		{
			if (transition is IMonitorTrialPendingClientBinding binding && !binding.BindPendingClient(client))
			{
				Review(); return;
			}
			// Pins the context before the first server call.
			bound = Current();
			mailbox = address.Address;
			var registered = await client.RegisterEmailAsync(Credential(), Operation(), mailbox, ct);
			Current();
			if (registered.State != "Confirmed") { Review(); return; }
			var request = await client.RequestCodeAsync(Credential(), Operation(), ct);
			Current();
			if (request.State != "Confirmed" || !ConfirmedComputerTrial.Reference(request.Reference)) { Review(); return; }
			challenge = request.Reference;
			phase = "CodeRequested";
			Message = "Verification requested. Delivery may still be processing. Enter the six-digit code from your email. The trial has not started.";
		});
	}

	public Task VerifyAsync(string? code)
	{
		if (!CanVerify) return Task.CompletedTask;
		if (code is null || code.Length != 6 || !code.All(char.IsAsciiDigit))
		{
			Message = "Enter the six-digit verification code."; Notify(); return Task.CompletedTask;
		}
		return Run(async ct =>
		{
			// The same operation key is reused for the session exchange that follows.
			var operation = Operation();
			// Captured before verification so the exchanged session can be compared against the
			// context that requested it.
			var before = Current();
			var result = await client.VerifyEmailAsync(Credential(), operation, challenge!, code, ct);
			Current();
			// A rejected code leaves the challenge set and the controller unblocked, so
			// VerifyAsync can be retried.
			if (result.State == "Rejected") { Message = "The code was not accepted. Check the code and try again."; return; }
			if (result.State != "Confirmed" || result.Code != "MAILBOX_VERIFIED") { Review(); return; }
			if (transition is not null)
			{
				phase = "EmailVerifiedPendingExchange";
				Message = "Email verified. Establishing the restricted trial session. The trial has not started.";
				// Notified mid-operation because busy stays true until the exchange finishes.
				Notify();
				if (!references.ScopeCanTransition(origin, before.ScopeRef))
				{
					Review(); return;
				}
				var session = await transition.ExchangeVerifiedAsync(client, before,
					operation, challenge!, ct);
				// The new session is accepted only for the same computer, with the same pairing or
				// one redeemed from the old pairing, and only if the source now returns an equal
				// session.
				if (closed || ct.IsCancellationRequested || session is null
					|| session.ComputerHash != before.ComputerHash
					|| (session.PairingRef != before.PairingRef
						&& session.RedeemedFromPairingRef != before.PairingRef)
					|| source() != session)
				{
					Review(); return;
				}
				// Rebinding makes later Current calls compare against the exchanged session's
				// references.
				bound = session;
				Current();
			}
			verified = true;
			SelectVerifiedStage();
		});
	}

	public Task StartAsync(bool explicitlyConfirmed)
	{
		if (!CanStart) return Task.CompletedTask;
		if (!explicitlyConfirmed) { Message = "Confirm that you want the 30-day period to start now."; Notify(); return Task.CompletedTask; }
		return Run(async ct =>
		{
			// Set before any await, so a failure leaves CanStart false and no second start can be
			// submitted.
			started = true; phase = "Starting";
			var context = Current();
			var read = references.Read(origin, context.ScopeRef);
			var resumed = read.State == TrialReferenceState.Found;
			ComputerTrialObservation observed;
			if (read.State is TrialReferenceState.Conflict or TrialReferenceState.Blocked) { Review(); return; }
			if (resumed)
			{
				original = read.Original;
			}
			else
			{
				// An Outcome other than "New" marks a resumed enrollment: the session is reopened
				// as a retry and the result is only read, never confirmed again.
				var enrollment = references.BeginEnrollment(origin, context.ScopeRef, IsCurrent);
				if (enrollment.Operation is null) { Review(); return; }
				sessionRequest = enrollment.Operation;
				var opened = await client.OpenComputerSessionAsync(Credential(),
					enrollment.Operation, context.PairingRef,
					enrollment.Outcome != "New", ct);
				Current();
				if (opened.State != "Confirmed" || !ConfirmedComputerTrial.Reference(opened.Reference))
				{
					Review(); return;
				}
				// Saved before confirmation, so a restarted controller finds this request through
				// SelectVerifiedStage.
				original = new(enrollment.Operation, opened.Reference!);
				if (references.SavePairedOriginal(origin, context.ScopeRef, original, IsCurrent).State
					is TrialReferenceState.Conflict or TrialReferenceState.Blocked)
				{
					Review(); return;
				}
				resumed = enrollment.Outcome != "New";
			}
			observed = resumed
			? await client.ReadOriginalAsync(Credential(), original, ct)
			: await client.ConfirmInMonitorAsync(Credential(), original, true, ct);
			Current();
			if (observed.State != ComputerTrialClientState.Confirmed || observed.Expectation is null)
			{
				Review(); return;
			}
			expected = observed.Expectation;
			await RetrieveBounded(ct);
		});
	}

	/// <summary>
	/// Rejects a missing or expired expectation and one whose device hash differs from the current
	/// computer. The claim receives a predicate that combines token cancellation with the supplied
	/// continuity check, which defaults to IsCurrent.
	/// </summary>
	private async Task<ComputerTrialImportResult> ImportOnce(CancellationToken ct, Func<bool>? current = null)
	{
		if (expected is null || expected.DeviceFingerprintHash != Current().ComputerHash
			|| expected.ExpiresUtc <= clock.GetUtcNow())
		{
			Review(); return new("TRIAL_CONTEXT_CHANGED", false);
		}
		var imported = await WaitResult(client.ClaimForEnrollmentAsync(Credential(),
			expected, () => !ct.IsCancellationRequested && (current ?? IsCurrent)(), ct), ct);
		ct.ThrowIfCancellationRequested();
		Current();
		if (imported.Imported)
		{
			completed = true; blocked = false; phase = "Completed";
			Message = $"Trial license applied. Expires (UTC): {expected.ExpiresUtc:O}.";
		}
		else
		{
			phase = "Processing";
			Message = "Activation is recorded, but license delivery is not confirmed yet. Check the same request; no new activation will be submitted.";
		}
		return imported;
	}

	/// <summary>
	/// The source may already be disposed by RetrieveBounded's using scope, so
	/// ObjectDisposedException is ignored.
	/// </summary>
	public void CancelAutomaticRetrieval()
	{
		try { retrieval?.Cancel(); }
		catch (ObjectDisposedException) { }
		Notify();
	}

	private async Task RetrieveBounded(CancellationToken parent)
	{
		// One immediate read plus at most two one-second waits, under 20 seconds
		// total. The original request and the exact pinned reference never change.
		var request = original!;
		var pinned = expected!;
		var context = Current();
		var bearer = Credential();
		var began = clock.GetUtcNow();
		// The deadline runs on the injected clock, and it cancels the linked token together with
		// the parent token.
		using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20), clock);
		using var cancel = CancellationTokenSource.CreateLinkedTokenSource(parent, deadline.Token);
		// Also fails if the clock moved backwards, if the pinned request or expectation was
		// replaced, or if the stored original no longer equals the request.
		bool Continuity()
		{
			try
			{
				var live = Current();
				return !cancel.IsCancellationRequested
					&& clock.GetUtcNow() >= began && clock.GetUtcNow() - began < TimeSpan.FromSeconds(20)
					&& this.original == request && expected == pinned
					&& live.ScopeRef == context.ScopeRef && live.IdentityRef == context.IdentityRef
					&& live.PairingRef == context.PairingRef && live.ComputerHash == context.ComputerHash
					&& live.ExpiresUtc == context.ExpiresUtc && live.Credential() == bearer
					&& references.Read(this.origin, live.ScopeRef) is { State: TrialReferenceState.Found, Original: { } persisted }
					&& persisted == request;
			}
			catch { return false; }
		}
		// Publishing the source enables CancelAutomaticRetrieval.
		retrieval = cancel;
		phase = "RetrievingLicense"; Message = "Activation confirmed. Retrieving the original license without starting or extending a trial."; Notify();
		try
		{
			// Attempt 0 imports immediately. Attempts 1 and 2 first wait one second and re-read
			// the original, which must yield the pinned expectation. After three
			// TRIAL_CLAIM_UNCONFIRMED results the loop ends in ImportOnce's Processing state.
			for (var attempt = 0; attempt < 3; attempt++)
			{
				cancel.Token.ThrowIfCancellationRequested();
				if (!Continuity()) { Review(); return; }
				if (attempt > 0)
				{
				// Shows the attempt count from one, so attempt 1 displays "2/3".
				phase = "WaitingForLicense"; Message = $"Waiting for the original license ({attempt + 1}/3). No activation or signing request is being repeated."; Notify();
					await WaitResult(retrievalDelay(TimeSpan.FromSeconds(1), cancel.Token), cancel.Token);
					if (!Continuity()) { Review(); return; }
					var observed = await WaitResult(client.ReadOriginalAsync(Credential(), request,
						cancel.Token), cancel.Token);
					if (!Continuity() || observed.State != ComputerTrialClientState.Confirmed
						|| observed.Expectation != pinned)
					{
						Review(); return;
					}
				}
				if (!Continuity()) { Review(); return; }
				var result = await ImportOnce(cancel.Token, Continuity);
				if (!Continuity()) { if (!closed) Review(); return; }
				// Any other code stops retrying; only an unconfirmed claim is attempted again.
				if (result.Imported || result.Code != "TRIAL_CLAIM_UNCONFIRMED") return;
			}
		}
		catch (OperationCanceledException)
		{
			// Cancellation by the user, the deadline or Dispose ends in Processing rather than
			// Review, so the request can still be checked manually.
			if (!closed) { phase = "Processing"; Message = "Automatic retrieval stopped or reached its time limit. Check the same original request manually; its period has not changed."; }
		}
		finally
		{
			retrieval = null;
			Notify();
		}
	}

	/// <summary>
	/// Stops waiting on cancellation while the work keeps running; Observe awaits it and discards
	/// its exception so the fault is observed.
	/// </summary>
	private static async Task<T> WaitResult<T>(Task<T> work, CancellationToken ct)
	{
		try { return await work.WaitAsync(ct); }
		catch (OperationCanceledException) { _ = Observe(work); throw; }
	}

	private static async Task WaitResult(Task work, CancellationToken ct)
	{
		try { await work.WaitAsync(ct); }
		catch (OperationCanceledException) { _ = Observe(work); throw; }
	}

	private static async Task Observe(Task work)
	{
		try { await work; }
		catch (Exception) { }
	}

	/// <summary>
	/// A request without a paired original is first reopened as a retry and saved. The read
	/// expectation must match any pinned one, and a single import is attempted without the retry
	/// loop.
	/// </summary>
	public Task CheckAsync()
	{
		if (!CanCheck) return Task.CompletedTask;
		return Run(async ct =>
		{
			if (original is null)
			{
				var session = Current();
				var opened = await client.OpenComputerSessionAsync(Credential(),
					sessionRequest!, session.PairingRef, true, ct);
				Current();
				if (opened.State != "Confirmed" || !ConfirmedComputerTrial.Reference(opened.Reference))
				{
					Review(); return;
				}
				original = new(sessionRequest!, opened.Reference!);
				if (references.SavePairedOriginal(origin, session.ScopeRef,
					original, IsCurrent).State is TrialReferenceState.Conflict
					or TrialReferenceState.Blocked)
				{
					Review(); return;
				}
			}
			var observed = await client.ReadOriginalAsync(Credential(), original, ct);
			Current();
			if (observed.State != ComputerTrialClientState.Confirmed || observed.Expectation is null
				|| (expected is not null && expected != observed.Expectation))
			{
				Review(); return;
			}
			expected = observed.Expectation;
			await ImportOnce(ct);
		});
	}

	public void Dispose()
	{
		if (closed) return;
		// Set before cancelling, so continuations that resume afterwards skip Review and
		// notifications.
		closed = true;
		try { lifetime.Cancel(); }
		catch (AggregateException) { }
		client.Dispose();
	}
}
