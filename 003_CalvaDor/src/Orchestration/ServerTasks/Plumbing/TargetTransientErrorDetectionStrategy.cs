/*
 * Decides whether an execution error counts as transient by mapping it to a known error type and
 * matching that against four types.
 */
using System;
using Octopus.Common.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model;

namespace CalvaDor.Orchestration.ServerTasks.Plumbing
{
    public static class TargetTransientErrorDetectionStrategy
    {
        public static bool IsTransient(Exception ex)
        {
            // The exception overload depends on KnownExecutionError.Create to pick the error type.
            var knownError = KnownExecutionError.Create(ex);
            return IsTransient(knownError);
        }

        public static bool IsTransient(KnownExecutionError ex)
        {
            var exceptionError = ex.ErrorType == KnownExecutionErrorType.GeneralExceptionError;
            var timeout = ex.ErrorType == KnownExecutionErrorType.TimeoutExceededError;
            var disconnected = ex.ErrorType == KnownExecutionErrorType.ClientDisconnectedError;
            var runningTooLong = ex.ErrorType == KnownExecutionErrorType.TargetRunningTooLongError;

            // Any error type outside these four yields false.
            return exceptionError || timeout || disconnected || runningTooLong;
        }
    }
}
