/*
 * Rebuilds an exception from text that was captured before. StackTrace returns the supplied trace
 * instead of one from a throw, and ToString falls back to the base text only when the captured
 * string is null.
 */
using System;
using Octopus.Common.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.Executions;

/// <summary>
/// The inner exception must be of this same type, so a whole chain can be rebuilt from captured
/// data.
/// </summary>
public class KnownExecutionException(string message, string stackTrace, string originalExceptionToString, KnownExecutionException? innerException, KnownExecutionErrorType knownExecutionErrorType)
    : Exception(message, innerException)
{
    public override string StackTrace { get; } = stackTrace;

    public KnownExecutionErrorType KnownExecutionErrorType { get; private set; } = knownExecutionErrorType;

    public override string ToString() => originalExceptionToString ?? base.ToString();
}
