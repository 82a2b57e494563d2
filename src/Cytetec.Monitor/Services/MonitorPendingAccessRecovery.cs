/*
 * Immutable records describe purchased units, a result code with optional units, a verified trial
 * context with its expiry, and a pairing context whose credential can be set only by an
 * initializer.
 */
using Cytetec.Licensing;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Cytetec.Monitor.Services;
/// <summary>
/// CanActivate holds only for the exact, case-sensitive state AwaitingActivation.
/// </summary>
public sealed record MonitorPurchasedUnit(string UnitRef, string State)
{ public bool CanActivate => State == "AwaitingActivation"; public string Display => UnitRef + " · " + State; }
public sealed record MonitorPurchasedUnitsResult(string Code, IReadOnlyList<MonitorPurchasedUnit>? Units = null);
public sealed record MonitorTrialVerifiedContext(MonitorTrialPersistentContext Context, DateTimeOffset ExpiresUtc);
internal sealed record MonitorTrialPairingContext(Uri Origin, string PairingRef, string ComputerHash, DateTimeOffset CreatedUtc, DateTimeOffset ExpiresUtc)
{ internal string? Credential { get; init; } }
