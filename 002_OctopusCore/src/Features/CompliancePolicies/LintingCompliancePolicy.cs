/*
 * Holds a policy's slug, scope and conditions as read-only strings, all set once through the
 * constructor.
 */
namespace Octopus.Core.Features.CompliancePolicies
{
    public class LintingCompliancePolicy
    {
        public string Slug { get; }

        public string Scope { get; }

        public string Conditions { get; }

        public LintingCompliancePolicy(string slug, string scope, string conditions)
        {
            Slug = slug;
            Scope = scope;
            Conditions = conditions;
        }
    }
}
