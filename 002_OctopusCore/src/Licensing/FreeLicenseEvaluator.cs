/*
 * Applies the free-edition rule: more than one active project is non-compliant and the count goes
 * into the message, so 0 or 1 projects pass and 2 fail.
 */
namespace Octopus.Core.Licensing
{
    public class FreeLicenseEvaluator : ILicenseEvaluator
    {
        public ComplianceCheckResult Evaluate(LicenseEvaluationContext context)
        {
            if (context.NumberOfProjets > 1)
            {
                return ComplianceCheckResult.NonCompliant(string.Format("You are using the free version of Octopus Deploy, which only allows 1 active project. You currently have {0} active projects.", context.NumberOfProjets));
            }
            return ComplianceCheckResult.Compliant();
        }
    }
}
