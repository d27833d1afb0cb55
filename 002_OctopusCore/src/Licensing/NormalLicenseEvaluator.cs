/*
 * Enforces a fixed cap on active projects; the selector uses it for signed licenses that have no
 * ValidTo element.
 */
namespace Octopus.Core.Licensing
{
    public class NormalLicenseEvaluator : ILicenseEvaluator
    {
        readonly int maxProjects;

        public NormalLicenseEvaluator(int maxProjects)
        {
            this.maxProjects = maxProjects;
        }

        public int MaxProjects
        {
            get { return maxProjects; }
        }

        public ComplianceCheckResult Evaluate(LicenseEvaluationContext context)
        {
            // The check is strictly greater-than, so a cap of 5 allows 5 projects and rejects 6;
            // the int.MaxValue cap used for unlimited licenses can never be exceeded.
            if (context.NumberOfProjets > maxProjects)
            {
                return ComplianceCheckResult.NonCompliant(string.Format("Your license entitles you to only {0} active projects, while you currently have {1}.", maxProjects, context.NumberOfProjets));
            }
            return ComplianceCheckResult.Compliant();
        }
    }
}
