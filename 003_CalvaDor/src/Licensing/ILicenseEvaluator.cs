/*
 * Turns a license evaluation context into a compliance check result.
 */
namespace CalvaDor.Licensing
{
    public interface ILicenseEvaluator
    {
        ComplianceCheckResult Evaluate(LicenseEvaluationContext context);
    }
}
