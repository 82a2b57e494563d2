/*
 * Holds one trial context that is bound to the computer identity digest and the pairing reference
 * captured at construction. The context moves from a pending enrollment, either attached directly
 * or prepared through a client, to a verified context adopted by TryAccept or
 * ExchangeVerifiedAsync. It is exposed as enrollment access, as a verified context and as paid
 * access. All mutable state is guarded by the gate lock, and Live rechecks the bindings on each
 * read. Dispose clears the state and cancels work still in flight.
 */
using System.Net.Http;
using System.Security;
using System.Text.Json;
using System.Threading.Channels;
using Cytetec.Licensing;

namespace Cytetec.Monitor.Services;

public sealed class MonitorUnifiedTrialSource : IMonitorTrialTrustedContextSource, IMonitorTrialEnrollmentSource, IMonitorPendingAccessRecoverySource, IMonitorRecoveredTrialHandoff, IMonitorTrialEnrollmentTransition, IMonitorTrialPendingClientBinding, IMonitorTrialContextChanges, IMonitorTrialPreparationSource, IMonitorPaidSource, IDisposable
{ private readonly object gate = new(); private readonly Func<TrialDeviceIdentityV2> computer; private readonly Func<string> pairing; private readonly TimeProvider clock; private readonly MonitorTrialReferenceStore references; private readonly CancellationTokenSource lifetime = new(); private readonly string hash; private readonly string pair; private readonly DateTimeOffset created;
  /// <summary>
  /// The invalid flag is never cleared once set. The exchanging and preparing flags block
  /// overlapping async operations. pinnedOriginal is captured when a context is adopted.
  /// </summary>
  private MonitorTrialBSessionSource? pending; private MonitorTrialEnrollmentAccess? pendingView; private bool ownsPending, closed, invalid, exchanging, preparing, preparationAttempted; private MonitorTrialEnrollmentAccess? verified; private string? credential, account, session; private ComputerTrialRequest? pinnedOriginal;
  public string SourceRef { get; }
  public Uri ServiceOrigin { get; }
  public event EventHandler? VerifiedContextChanged;
  internal Func<MonitorTrialBExchange, CancellationToken, Task<MonitorTrialPairingOffer>>? ReadPairingCode { get; init; }
  internal bool UseServicePairingCode { get; init; }
  public string PairingRef => pair;
  public bool Available { get { lock (gate) return Live(); } }
  /// <summary>
  /// The identity digest and pairing reference are read once here, and later reads must keep
  /// matching them. The creation time must carry a zero (UTC) offset.
  /// </summary>
  public MonitorUnifiedTrialSource(string sourceRef,Uri origin,Func<TrialDeviceIdentityV2> computer,Func<string> pairing,TimeProvider clock,MonitorTrialReferenceStore references)
  { MonitorComputerTrialClient.ValidateOrigin(origin); ArgumentNullException.ThrowIfNull(computer); ArgumentNullException.ThrowIfNull(pairing); ArgumentNullException.ThrowIfNull(clock); ArgumentNullException.ThrowIfNull(references);
   var d=computer(); var p=pairing(); created=clock.GetUtcNow();
   if(!ConfirmedComputerTrial.Reference(sourceRef)||d is null||!ConfirmedComputerTrial.Reference(p)||created.Offset!=TimeSpan.Zero) throw new ArgumentException("UNIFIED_TRIAL_SOURCE_REQUIRED");
   SourceRef=sourceRef;ServiceOrigin=origin;this.computer=computer;this.pairing=pairing;this.clock=clock;this.references=references;hash=d.BindingDigest;pair=p; }
  /// <summary>
  /// Any failed check marks the source invalid for good, as does any exception from the clock or
  /// the delegates. For example, a clock reading earlier than the creation time disables the
  /// source.
  /// </summary>
  private bool Live()
  { if(closed||invalid) return false; try { var now=clock.GetUtcNow(); if(now.Offset!=TimeSpan.Zero||now<created||computer()?.BindingDigest!=hash||pairing()!=pair||(verified is { } v&&now>=v.ExpiresUtc)){ invalid=true; return false;} return true; } catch { invalid=true; return false; } }
  /// <summary>
  /// With redeemed set, the access may carry a new pairing reference as long as
  /// RedeemedFromPairingRef equals the original one.
  /// </summary>
  private bool Shape(MonitorTrialEnrollmentAccess a,bool redeemed=false)=>a.ComputerHash==hash&&(a.PairingRef==pair||(redeemed&&a.RedeemedFromPairingRef==pair&&ConfirmedComputerTrial.Reference(a.PairingRef)))&&ConfirmedComputerTrial.Reference(a.ScopeRef)&&ConfirmedComputerTrial.Reference(a.IdentityRef)&&a.ExpiresUtc.Offset==TimeSpan.Zero&&a.ExpiresUtc>clock.GetUtcNow();
  /// <summary>
  /// Before adoption, a Missing or Found reference is acceptable. Once a verified context has
  /// pinned an original, the store must still report Found with that same original, otherwise the
  /// source is invalidated.
  /// </summary>
  private bool ReferencesReadable(string scope)
  { var r=references.Read(ServiceOrigin,scope); if(verified is not null && pinnedOriginal is not null && (r.State!=TrialReferenceState.Found||r.Original!=pinnedOriginal)) { invalid=true; return false; } return r.State is TrialReferenceState.Missing or TrialReferenceState.Found; }
  public bool AttachPending(MonitorTrialBSessionSource source,bool takeOwnership)
  { ArgumentNullException.ThrowIfNull(source);
    // Only one pending source can be attached, and only before verification and outside
    // preparation or exchange. It must share this source's reference, origin and clock.
    lock(gate){ if(!Live()||preparing||pending is not null||verified is not null||exchanging||source.SourceRef!=SourceRef||source.ServiceOrigin!=ServiceOrigin||!source.UsesClock(clock)) return false;
     var current=source.ReadCurrent();if(current is null||!Shape(current))return false;pending=source;ownsPending=takeOwnership;
     // The wrapped credential rechecks on each call that the source is still live, still attached
     // and reporting the same current access, and throws otherwise.
     pendingView=current with{Credential=()=>{lock(gate)return!Live()||!ReferenceEquals(pending,source)||source.ReadCurrent()!=current?throw new InvalidOperationException("UNIFIED_PENDING_CONTEXT_UNAVAILABLE"):current.Credential();}}; return true; } }
  /// <summary>
  /// Reports state as a status string. Preparation is attempted at most once per instance, and a
  /// retained bootstrap original prevents starting it.
  /// </summary>
  public async Task<string> PreparePendingAsync(MonitorComputerTrialClient client,CancellationToken ct)
  { lock(gate){ if(!Live()||ct.IsCancellationRequested||!client.MatchesTrialSource(ServiceOrigin,hash))return "TRIAL_SOURCE_UNAVAILABLE";if(verified is not null)return "VERIFIED_READY";if(pending is not null)return pending.ReadCurrent()is null?"ORIGINAL_REQUEST_RETAINED":"PENDING_READY";if(preparing||preparationAttempted)return"TRIAL_PREPARATION_UNKNOWN";if(references.ReadBootstrapOriginal(ServiceOrigin,hash).State!=TrialReferenceState.Missing)return"ORIGINAL_REQUEST_RETAINED";preparing=preparationAttempted=true;}
    // The linked token also trips when Dispose cancels the lifetime source.
    MonitorTrialBSessionSource?candidate=null;using var linked=CancellationTokenSource.CreateLinkedTokenSource(ct,lifetime.Token);
    // The digest delegate returns null once the source is no longer live. On a successful attach,
    // candidate is set to null so the finally block does not dispose the now-owned source.
    try{candidate=await client.CreatePendingSourceAsync(SourceRef,pair,()=>{lock(gate)return Live()&&!linked.IsCancellationRequested?hash:null;},references,clock,linked.Token);if(candidate!=null&&(ReadPairingCode!=null||UseServicePairingCode)){candidate.ReadPairingCode=ReadPairingCode;candidate.PairingComputer=computer;}lock(gate){preparing=false;if(candidate!=null&&Live()&&!linked.IsCancellationRequested&&AttachPending(candidate,true)){candidate=null;return"PENDING_READY";}}return"TRIAL_PREPARATION_UNKNOWN";}
    catch{return"TRIAL_PREPARATION_UNKNOWN";}finally{candidate?.Dispose();lock(gate)preparing=false;}
  }
  public bool BindPendingClient(IMonitorTrialEnrollmentClient client) { lock(gate)return Live()&&pending?.BindPendingClient(client)==true; }
  /// <summary>
  /// A verified context takes precedence. The pending view is returned only while the pending
  /// source's current access still passes Shape.
  /// </summary>
  private MonitorTrialEnrollmentAccess? Access() { if(!Live())return null; if(verified is not null)return verified; var live=pending?.ReadCurrent();return live is null||!Shape(live)?null:pendingView; }
  MonitorTrialEnrollmentAccess? IMonitorTrialEnrollmentSource.ReadCurrent() { lock(gate)return Access(); }
  public MonitorTrialVerifiedContext? ReadCurrent()
  { lock(gate){ if(!Live()||verified is not {} v||!ReferencesReadable(v.ScopeRef))return null;
     return new(new(v.ScopeRef,hash,v.Credential,null){IdentityRef=v.IdentityRef,RecoveryPairingRef=v.PairingRef},v.ExpiresUtc); } }
  /// <summary>
  /// Raw credential must be exactly 64 characters of 0-9 or uppercase A-F. A lowercase hex string
  /// is rejected.
  /// </summary>
  private bool Adopt(MonitorTrialEnrollmentAccess access,string raw,string? owner,string? bSession,bool redeemed=false)
  { // Callers must hold gate.
    if(!Live()||!Shape(access,redeemed)||!ReferencesReadable(access.ScopeRef)||raw.Length!=64||!raw.All(c=>c is >= '0' and <= '9' or >= 'A' and <= 'F')) return false;
    // Re-adopting identical values returns true without raising the event, while any differing
    // value returns false.
    if(verified is {} current) return current.ScopeRef==access.ScopeRef&&current.IdentityRef==access.IdentityRef&&current.PairingRef==access.PairingRef&&current.ExpiresUtc==access.ExpiresUtc&&credential==raw&&account==owner&&session==bSession;
    credential=raw;account=owner;session=bSession;
    pinnedOriginal = references.Read(ServiceOrigin, access.ScopeRef).Original;
    // The credential closure rechecks liveness and the pinned references on each call, so a stale
    // verified context throws instead of returning the credential.
    verified=access with{Credential=()=>{lock(gate)return!Live()||verified is null||!ReferencesReadable(verified.ScopeRef)?throw new InvalidOperationException("UNIFIED_TRIAL_CONTEXT_UNAVAILABLE"):credential;}};
    VerifiedContextChanged?.Invoke(this,EventArgs.Empty);return true;
  }
  public bool TryAccept(MonitorTrialBExchange original,MonitorTrialEnrollmentAccess access)
  { if(original is null||access is null)return false;
    // Outside pending or pairing-code flows, this is refused unless a context has already been
    // verified, in which case only an identical adoption succeeds.
    lock(gate){ if(!Live()||preparing||exchanging||((pending!=null||ReadPairingCode!=null)&&verified==null))return false;
     var binding=original.Binding;var now=clock.GetUtcNow();
     // The credential window must be exactly 60 minutes. For example, a binding created at 10:00
     // must expire at 11:00, and the access must expire no later than 11:00.
     if(binding.ComputerHash!=hash||binding.ScopeRef!=access.ScopeRef||binding.SubjectRef!=access.IdentityRef||!ConfirmedComputerTrial.Reference(binding.AccountRef)||!ConfirmedComputerTrial.Reference(binding.ContactRef)||!ConfirmedComputerTrial.Reference(binding.SessionRef)||binding.RecoveryEpoch<=0||binding.CreatedUtc.Offset!=TimeSpan.Zero||binding.CredentialExpiresUtc.Offset!=TimeSpan.Zero||binding.CreatedUtc>now||binding.CredentialExpiresUtc!=binding.CreatedUtc.AddMinutes(60)||access.ExpiresUtc>binding.CredentialExpiresUtc) return false;
     // A throwing credential delegate counts as rejection.
     try{if(access.Credential()!=original.Credential||!Live())return false;}catch{return false;}
     return Adopt(access,original.Credential,binding.AccountRef,binding.SessionRef); } }
  public async Task<MonitorTrialEnrollmentAccess?> ExchangeVerifiedAsync(IMonitorTrialEnrollmentClient client,MonitorTrialEnrollmentAccess original,string verificationOperation,string challenge,CancellationToken ct)
  { MonitorTrialBSessionSource? owner;MonitorTrialEnrollmentAccess? live;
    // Record equality with the pending view ties the call to the access this source issued. The
    // lock is released before the await, and the exchanging flag blocks a second exchange
    // meanwhile.
    lock(gate){ if(!(Live()&&!exchanging&&verified is null&&pending is not null&&pendingView==original))return null;live=pending.ReadCurrent()is{}l? l:null;if(live is null)return null;owner=pending;exchanging=true;}
    try{ var exchanged=await owner.ExchangeVerifiedAsync(client,live,verificationOperation,challenge,ct);
      // When a pairing code is in use, the exchanged access is allowed to carry a redeemed pairing
      // reference.
      lock(gate){ if(ct.IsCancellationRequested||!Live()||exchanged is null)return null; var raw=exchanged.Credential(); return Adopt(exchanged,raw,null,null,ReadPairingCode!=null||UseServicePairingCode)?verified:null; } }
    catch{return null;}finally{lock(gate)exchanging=false;}
  }
  public MonitorTrialLaunchResult Resolve(ReadOnlySpan<byte> configuration)
  { var sources=new MonitorTrialLaunchSources(this,computer){Enrollment=this,PendingRecovery=this,Paid=this}; return MonitorTrialApplicationBootstrap.Resolve(configuration,sources,references,clock); }
  /// <summary>
  /// The verified sign-in is the paid account: it may read, activate and claim only while the
  /// service reports the trial authorized.
  /// </summary>
  MonitorPaidAccess? IMonitorPaidSource.ReadCurrent()
  { lock(gate){ if(!Live()||verified is not {} v||credential is null)return null; var authorized=v.Lifecycle==TrialLifecycleState.Authorized;
     // A context adopted by exchange has no account or session, so the scope reference stands in
     // for both. Read, activate and claim all follow the Authorized lifecycle.
     return new(account??v.ScopeRef,v.IdentityRef,session??v.ScopeRef,v.PairingRef,hash,credential,v.ExpiresUtc,1,authorized,authorized,authorized); } }
  public MonitorPaidConfirmationBinding? ReadConfirmation(MonitorPaidAccess access,string unitRef)=>MonitorComputerTrialClient.ReadConfirmation(ServiceOrigin,hash,access.Bearer,unitRef);
  public async Task<MonitorPaidOriginalCycle?> ReadOriginalCycleAsync(MonitorPaidAccess access,MonitorPaidPreparation preparation,CancellationToken ct)
  { using var licenses=new MonitorLicenseService(); using var client=MonitorComputerTrialClient.ForTrialSource(ServiceOrigin,licenses,hash,clock);
    return await client.ReadOriginalCycleAsync(access.Bearer,preparation,ct) is {} cycle?new(access,cycle):null; }
  /// <summary>
  /// Dispose is idempotent. State is cleared under the lock, cancellation and disposal run outside
  /// it, and the pending source is disposed only if it was taken with ownership.
  /// </summary>
  public void Dispose(){ MonitorTrialBSessionSource? ownedPending;lock(gate)if(closed)return;else{closed=true;credential=null;verified=null;pendingView=null;ownedPending=ownsPending?pending:null;pending=null;}try{lifetime.Cancel();}catch(AggregateException){}ownedPending?.Dispose(); }
}
