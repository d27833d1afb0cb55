/*
 * Holds a policy's conditions as Rego source text. The parameterless constructor sets it to an
 * empty string, not null.
 */
namespace Octopus.Core.Model.CompliancePolicies
{
    public class CompliancePolicyConditions
    {
        public CompliancePolicyConditions(string rego)
        {
            Rego = rego;
        }

        public string Rego { get; private set; }

        public CompliancePolicyConditions() : this("")
        {
        }
    }
}
