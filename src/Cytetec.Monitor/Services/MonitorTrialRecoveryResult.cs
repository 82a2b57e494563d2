/*
 * Trial recovery outcome: code, retained flag, optional request, period and context check.
 */
using Cytetec.Licensing;
namespace Cytetec.Monitor.Services;
public sealed record MonitorTrialRecoveryResult(string Code, bool Retained,
    ComputerTrialRequest? Original = null, ConfirmedComputerTrial? Expectation = null)
{ internal Func<bool>? CurrentContext { get; init; } }
