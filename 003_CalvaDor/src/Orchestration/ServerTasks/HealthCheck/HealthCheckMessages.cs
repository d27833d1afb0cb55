/*
 * Fixed user-facing texts for health check tasks. The {0} and {1} placeholders are
 * composite-format slots that callers fill in. n0 formats a number with group separators and no
 * decimals, so 1234 shows as 1,234 in an English culture.
 */
namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public static class HealthCheckMessages
    {
        public static string AffectedMachineCountMessage => "Performing health check on {0:n0} {0:p:machine}.";

        public static string NoMachinesMessage => "There are no active deployment targets to check";

        public static string ProgressMessage => "{0:n0} of {1:n0} health checks complete";

        public static string FatalSummaryMessage => "One or more machines were not available. Please see the output Log for details.";

        public static string ExceptionMessage => "The health check failed. One or more machines were not available.";

        public static string TimeoutExceptionMessage => "Unable to check the machine's health.  The health status for this machine will not be updated.";
    }
}
