/*
 * Drives a purchased-license flow: read the units for the current credential, select one, prepare
 * an activation against a binding from confirmationSource, then activate once with explicit
 * consent and claim a pinned cycle. The busy, closed and submitted flags gate every entry point
 * through the Can* properties. Each await is followed by checks that the credential and binding
 * are unchanged, and results are discarded otherwise. After submission, only CheckOriginalAsync
 * can continue, and it reuses the original preparation and token.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cytetec.Licensing;

namespace Cytetec.Monitor.Services
{
    /// <summary>Product-layer link between a trusted account grant identity and a core ref-based prepared activation.</summary>
    public sealed record MonitorPaidPreparation(MonitorPaidConfirmationBinding Binding, MonitorPaidSigned Signed) { public DateTimeOffset ExpiresUtc => Signed.ExpiresUtc; }
    /// <summary>App-owned exact cycle pin.</summary>
    public sealed record MonitorPaidClaimContext(string ConfirmationRef, string UnitRef, string CycleRef, string LicenseId, string Edition, DateTimeOffset StartsUtc, DateTimeOffset ExpiresUtc);
    /// <summary>Product-layer state machine for reading, preparing and activating a purchased license.</summary>
    public sealed class MonitorPurchasedLicenseController : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Optional; when null, CanActivate stays false, so no activation can start.
        /// </summary>
        readonly Func<MonitorPaidPreparation,CancellationToken,Task<MonitorPaidClaimContext>> claimSource;
        readonly Func<string> credential;
        readonly Func<string,MonitorPaidConfirmationBinding> confirmationSource;
        readonly MonitorComputerTrialClient client;
        readonly CancellationTokenSource lifetime = new();
        /// <summary>
        /// busy is true while any operation is in flight; closed is set only by Dispose.
        /// </summary>
        bool closed, busy;
        /// <summary>
        /// submitted latches on the first activation and is never reset, so Read, Select, Prepare
        /// and Activate stay blocked afterwards. confirmed caches a positive observation so later
        /// checks skip observing again.
        /// </summary>
        bool submitted, confirmed;
        /// <summary>
        /// Credential captured at submission; Current compares the live credential against it.
        /// </summary>
        string submittedToken;
        MonitorPaidPreparation original;
        /// <summary>
        /// First accepted cycle; later checks must return an equal cycle or they are rejected.
        /// </summary>
        MonitorPaidClaimContext pinnedCycle;
        public bool Completed { get; private set; }
        /// <summary>
        /// Also requires the preparation deadline to still lie ahead of client.PaidNow.
        /// </summary>
        public bool CanActivate => !closed && !busy && !submitted && Preparation != null && claimSource != null && Preparation.ExpiresUtc > client.PaidNow;
        public bool CanCheck => !closed && !busy && submitted && !Completed;
        public Task ActivateAsync(bool explicitlyConfirmed) => ContinuePaidAsync(explicitlyConfirmed, false);
        public Task CheckOriginalAsync() => ContinuePaidAsync(false, true);
        async Task ContinuePaidAsync(bool consent, bool history)
        {
            // Parsed as history ? !CanCheck : (!consent || !CanActivate), so the activation path
            // needs consent as well as CanActivate.
            if (history ? !CanCheck : !consent || !CanActivate) return;
            // Only a first activation captures the preparation and token; the check path reuses
            // those captured on submission.
            if (!history) { original = Preparation; submittedToken = credential(); submitted = true; }
            var o = original;
            // Re-evaluated after every await. It fails on close, cancellation, a credential
            // change, or a binding for the unit that no longer equals the original.
            bool Current() => !closed && !lifetime.IsCancellationRequested && credential()==submittedToken && confirmationSource?.Invoke(o.Binding.UnitRef)==o.Binding;
            busy = true; Notify();
            try
            {
                if (!Current()) { Message="Account or computer changed. Keep the original confirmation; no replacement activation was submitted."; return; }
                // The third argument is true only on the activation path, never when checking the
                // original.
                if (!confirmed) confirmed = await client.ObservePaidActivationAsync(submittedToken,o,!history,lifetime.Token);
                if (!Current() || !confirmed) { Message="Activation is unconfirmed. Check only the original request; do not activate again."; return; }
                var cycle = await claimSource(o,lifetime.Token);
                // The cycle must match the original confirmation and unit. Once a cycle is pinned,
                // a different cycle from a later check is refused.
                if (!Current() || cycle==null || cycle.ConfirmationRef!=o.Binding.ConfirmationRef || cycle.UnitRef!=o.Binding.UnitRef ||
                    (pinnedCycle!=null && pinnedCycle!=cycle)) { Message="Original cycle is unconfirmed. Keep the original request for reconciliation."; return; }
                pinnedCycle = cycle;
                // Current is passed as a callback, so the client can re-check the context during
                // the claim.
                var result = await client.ClaimPurchasedAsync(submittedToken,cycle,Current,lifetime.Token);
                // Requires the context to still be current after the claim returns, not only an
                // imported result.
                Completed = Current() && result.Imported;
                Message = Completed ? "Paid license applied. The original license period is unchanged." :
                    "License is not ready or eligibility is unconfirmed. Check the original result; no new activation or signing was requested.";
            }
            catch { if(!closed) Message="Result is unconfirmed. Keep the original confirmation; no automatic retry was made."; }
            finally { busy=false; Notify(); }
        }
        public MonitorPaidPreparation Preparation { get; private set; }
        public bool CanPrepare => CanRead && Selected != null && confirmationSource != null;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Starts empty, so Select rejects every unit until a read succeeds.
        /// </summary>
        public IReadOnlyList<MonitorPurchasedUnit> Units{get;private set;} = Array.Empty<MonitorPurchasedUnit>();
        public MonitorPurchasedUnit Selected{get;private set;}
        public bool CanRead => !closed&&!busy&&!submitted;
        public string Message{get;private set;}="Read purchases using an authorized account. Reading or selecting a license does not start its one-year period.";

        public MonitorPurchasedLicenseController(MonitorComputerTrialClient client,Func<string> credential,Func<string,MonitorPaidConfirmationBinding> confirmationSource=null,Func<MonitorPaidPreparation,CancellationToken,Task<MonitorPaidClaimContext>> claimSource=null)
        {
            this.claimSource=claimSource;
            this.confirmationSource=confirmationSource;
            this.client=client??throw new ArgumentNullException(nameof(client));
            this.credential=credential??throw new ArgumentNullException(nameof(credential));
        }
        public void Select(MonitorPurchasedUnit unit)
        {
            // Selection only stages UI state; it never contacts the server or
            // creates an activation/activation-code request.
            if(closed||busy||submitted)return;
            Preparation=null;
            // Keeps the unit only if it is activatable and contained in the current Units.
            // Otherwise the selection is cleared, for example when the unit comes from an earlier
            // read.
            Selected=unit!=null&&unit.CanActivate&&Units.Contains(unit)?unit:null;
            Notify();
        }
        public async Task ReadAsync()
        {
            if(!CanRead)return;
            // Clears the list, selection and preparation first, so a failed or stale read leaves
            // nothing selectable.
            busy=true;Preparation=null;Units=Array.Empty<MonitorPurchasedUnit>();Selected=null;Notify();
            try
            {
                string token=credential();
                var result=await client.ReadPurchasedUnitsAsync(token,lifetime.Token);
                // After Dispose, returns silently without touching the message.
                if(closed)return;
                // Account context may change while a network result
                // is in flight. Never apply a stale account's purchases.
                if(credential()!=token){Message="Account context changed. Read purchases again using the authorized account.";return;}
                // A null Units means the read failed; the message then shows result.Code rather
                // than an empty-account notice.
                Units=result.Units??Array.Empty<MonitorPurchasedUnit>();
                Message=result.Units==null?$"Purchases unavailable ({result.Code}). No activation was submitted.":
                    Units.Count==0?"No purchased licenses were found for this account.":
                    "Select an available license and review activation. No period has started.";
            }
            catch{if(!closed)Message="Purchases unavailable. No activation was submitted.";}
            finally{busy=false;Notify();}
        }

        public async Task PrepareAsync()
        {
            // No resulting confirmation is exposed except for the selected
            // source license. Account or selection changes discard the result.
            if(!CanPrepare)return;
            // Captured so that a selection change during the await can be detected.
            var selected=Selected;
            busy=true;
            Preparation=null;
            Notify();
            try
            {
                string token=credential();
                // The binding must be for the selected unit; otherwise nothing is sent to the
                // server.
                var binding=confirmationSource.Invoke(selected.UnitRef);
                if(binding==null||binding.UnitRef!=selected.UnitRef)
                {Message="Trusted confirmation is unavailable. No activation was submitted.";return;}
                var prepared=await client.PreparePurchasedActivationAsync(token,binding,lifetime.Token);
                if(closed)return;
                // Re-reads the credential, the selection and the binding, and compares each with
                // the values captured before the await.
                if(credential()!=token||Selected!=selected||confirmationSource.Invoke(selected.UnitRef)!=binding)
                {Message="Purchase or device context changed. Prepare the original confirmation again.";return;}
                // A null prepared result is stored too, which keeps CanActivate false.
                Preparation=prepared;
                Message=prepared==null?"Confirmation unavailable or mismatched. No activation was submitted.":
                    $"License: {binding.UnitRef}. Computer: {binding.DeviceRef}. Confirmation deadline (UTC): {prepared.ExpiresUtc:O}. This is not the license expiry. Explicit confirmation is required; automatic retrieval requires the trusted cycle source.";
            }
            catch{if(!closed)Message="Confirmation unavailable. No activation was submitted.";}
            finally{busy=false;Notify();}
        }
        /// <summary>
        /// A null property name tells listeners that every property may have changed; nothing is
        /// raised after Dispose.
        /// </summary>
        void Notify(){if(!closed)PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(null));}
        public void Dispose()
        {
            // closed is set first so that Notify and catch handlers stay silent. lifetime is
            // cancelled before the client is disposed, so in-flight calls see cancellation.
            if(closed)return;closed=true;Preparation=null;Units=Array.Empty<MonitorPurchasedUnit>();Selected=null;lifetime.Cancel();client.Dispose();lifetime.Dispose();
        }
    }
}
