/*
 * Interprets an integer exit code: zero is success, -43 is cancellation, -44 is a timeout, and any
 * other value is failure.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace CalvaDor.ExecutionsV2.Model
{
    public static class ExitCodeExtensionMethods
    {
        public static bool WasCancelled(this int exitCode) => exitCode == -43;

        public static bool TimedOut(this int exitCode) => exitCode == -44;

        public static bool WasUnsuccessful(this int exitCode) => exitCode != 0;

        public static bool WasSuccessful(this int exitCode) => exitCode == 0;

        /// <summary>
        /// Checks run in order: 0 gives Successful, -43 gives Canceled, -44 gives TimedOut, and
        /// anything else, such as 1, gives Failed.
        /// </summary>
        public static ExecutionOutcome CalculateExecutionOutcome(this int exitCode) =>
            exitCode.WasSuccessful()
                ? ExecutionOutcome.Successful
                : exitCode.WasCancelled()
                    ? ExecutionOutcome.Canceled
                    : exitCode.TimedOut()
                        ? ExecutionOutcome.TimedOut
                        : ExecutionOutcome.Failed;
    }
}
