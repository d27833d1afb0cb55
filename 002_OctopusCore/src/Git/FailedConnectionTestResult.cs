/*
 * A failed connection test outcome that carries the reason text given by whoever created it.
 */
namespace Octopus.Core.Git
{
    public class FailedConnectionTestResult : ConnectionTestResult
    {
        public FailedConnectionTestResult(string failureReason)
        {
            FailureReason = failureReason;
        }

        public string FailureReason { get; }
    }
}
