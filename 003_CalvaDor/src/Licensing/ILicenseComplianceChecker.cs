/*
 * Checks license compliance against stored data within a transaction, and a license's
 * compatibility with an optional candidate release.
 */
using Nevermore;
using Octopus.Core.Model.Installation;

namespace CalvaDor.Licensing
{
    public interface ILicenseComplianceChecker
    {
        ComplianceCheckResult CheckComplianceForCurrentLicense(IRelationalTransaction transaction);
        ComplianceCheckResult CheckCompliance(IRelationalTransaction transaction, License license);
        ComplianceCheckResult CheckCompatibility(License license, OctopusRelease candidate = null);
    }
}
