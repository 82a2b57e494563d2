/*
 * Carries a trial request with its optional computer hash and credential provider.
 */
using System;
using Cytetec.Licensing;
namespace Cytetec.Monitor.Services;
public sealed record MonitorTrialSession(ComputerTrialRequest Original,
    string? ComputerHash, Func<string?> Credential);
