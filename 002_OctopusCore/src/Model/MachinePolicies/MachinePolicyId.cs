/*
 * A typed id whose values carry the "MachinePolicies-" prefix, plus a string extension that turns
 * null or whitespace into null and anything else into such an id.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.MachinePolicies
{
    public class MachinePolicyId : PrefixedNumericStringTinyType
    {
        public MachinePolicyId(string value) : base(value, "MachinePolicies-")
        {
        }
    }

    public static class MachinePolicyIdIdExtensionMethods
    {
        [return: NotNullIfNotNull(nameof(value))]
        public static MachinePolicyId? ToMachinePolicyId(this string? value) => !string.IsNullOrWhiteSpace(value) ? new MachinePolicyId(value) : null;
    }
}
