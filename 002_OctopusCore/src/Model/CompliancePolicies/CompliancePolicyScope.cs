/*
 * Holds a policy's scope as Rego source text. The parameterless constructor sets it to an empty
 * string.
 */
namespace Octopus.Core.Model.CompliancePolicies
{
    public class CompliancePolicyScope
    {
        public CompliancePolicyScope(string rego)
        {
            Rego = rego;
        }

        public string Rego { get; private set; }

        public CompliancePolicyScope() : this("")
        {
        }
    }
}
