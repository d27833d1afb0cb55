/*
 * Immutable outcome of a licence check, created only through the static factories so the flag
 * combinations stay fixed: compliant with or without a message, compliant but near a limit, or
 * non-compliant. IsNearLimit is only ever true together with IsCompliant.
 */
namespace CalvaDor.Licensing
{
    public class ComplianceCheckResult
    {
        private ComplianceCheckResult(bool compliant, string message, bool nearLimit)
        {
            IsCompliant = compliant;
            Message = message;
            IsNearLimit = nearLimit;
        }

        public bool IsCompliant { get; }
        public bool IsNearLimit { get; }
        public string Message { get; }

        public static ComplianceCheckResult Compliant()
        {
            return new ComplianceCheckResult(true, null, false);
        }

        public static ComplianceCheckResult Compliant(string message)
        {
            return new ComplianceCheckResult(true, message, false);
        }

        public static ComplianceCheckResult CompliantButNearLimit(string message)
        {
            return new ComplianceCheckResult(true, message, true);
        }

        public static ComplianceCheckResult NonCompliant(string message)
        {
            return new ComplianceCheckResult(false, message, false);
        }

        public override string ToString()
        {
            // ToString reports only the compliance state, so a near-limit or informational message
            // on a compliant result is dropped.
            if (!IsCompliant)
                return "Non-Compliant: " + Message;

            return "Compliant";
        }
    }
}
