/*
 * Supplies license evaluation contexts for compliance, or for compatibility with an optional
 * candidate release.
 */
using Octopus.Core.Model.Installation;

namespace CalvaDor.Licensing
{
    public interface ILicenseEvaluationContextProvider
    {
        LicenseEvaluationContext ForCompliance();
        LicenseEvaluationContext ForCompatibility(OctopusRelease candidate = null);
    }
}
