/*
 * Typed identifier for compliance policy versions, built on a prefixed numeric string base with
 * the "CompliancePolicyVersions-" prefix.
 */
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.CompliancePolicies
{
    public class CompliancePolicyVersionId : PrefixedNumericStringTinyType, IIdTinyType
    {
        public CompliancePolicyVersionId(string value) : base(value, "CompliancePolicyVersions-")
        {
        }
    }
}
