/*
 * Produces a ComplianceCheckResult from a LicenseEvaluationContext for one license.
 */
namespace Octopus.Core.Licensing
{
    public interface ILicenseEvaluator
    {
        ComplianceCheckResult Evaluate(LicenseEvaluationContext context);
    }
}
