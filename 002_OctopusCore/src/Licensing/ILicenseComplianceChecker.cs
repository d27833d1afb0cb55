/*
 * Declares one parameterless call that returns a ComplianceCheckResult for license compliance.
 */
namespace Octopus.Core.Licensing
{
    public interface ILicenseComplianceChecker
    {
        ComplianceCheckResult CheckCompliance();
    }
}
