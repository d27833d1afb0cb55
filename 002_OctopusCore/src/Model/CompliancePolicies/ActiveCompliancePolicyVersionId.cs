/*
 * A typed id for active-version records, built from either a string or a number, with
 * "ActiveCompliancePolicyVersions-" as the prefix.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Model.CompliancePolicies;

public class ActiveCompliancePolicyVersionId : PrefixedNumericStringTinyType
{
    private const string Prefix = "ActiveCompliancePolicyVersions-";

    public ActiveCompliancePolicyVersionId(string value) : base(value, Prefix)
    {
    }

    public ActiveCompliancePolicyVersionId(long value) : base(value, Prefix)
    {
    }

    /// <summary>
    /// Passes -1 as the fallback value when reading the numeric part of the id.
    /// </summary>
    public long NumericValue => GetNumericValueOrInvalid(defaultValue: -1);
}
