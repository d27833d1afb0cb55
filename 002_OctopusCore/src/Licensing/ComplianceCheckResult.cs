/*
 * Carries the outcome of a license check, with compliance derived from the message alone;
 * instances come only from the two factory methods because the constructor is private.
 */
namespace Octopus.Core.Licensing
{
    public class ComplianceCheckResult
    {
        private readonly string message;

        private ComplianceCheckResult(string message)
        {
            this.message = message;
        }

        public bool IsCompliant
        {
            // A null, empty or whitespace message counts as compliant, so NonCompliant("  ")
            // reports IsCompliant true.
            get { return string.IsNullOrWhiteSpace(message); }
        }

        public string Message
        {
            get { return message; }
        }

        public static ComplianceCheckResult Compliant()
        {
            return new ComplianceCheckResult(null);
        }

        public static ComplianceCheckResult NonCompliant(string message)
        {
            return new ComplianceCheckResult(message);
        }
    }
}
