/*
 * Pairs a request reference with a session reference in an immutable record compared by value.
 */
namespace Cytetec.Licensing;
public sealed record ComputerTrialRequest(string RequestRef,string SessionRef);
