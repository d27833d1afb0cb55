/*
 * Holds the pass or fail outcome of license validation with a reason. Valid is one shared instance
 * whose Reason is null, so read Reason only when IsValid is false.
 */
namespace Octopus.Core.Features.Licensing
{
    public class LicenseValidationResult
    {
        public LicenseValidationResult(bool isValid, string reason)
        {
            IsValid = isValid;
            Reason = reason;
        }

        public bool IsValid { get; }
        public string Reason { get; }

        public static LicenseValidationResult Invalid(string reason)
        {
            return new(false, reason);
        }

        public static readonly LicenseValidationResult Valid = new(true, null!);
    }
}
