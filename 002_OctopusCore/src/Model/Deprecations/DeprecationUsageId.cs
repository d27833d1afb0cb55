/*
 * Strongly typed identifier for DeprecationUsage records that passes the given string value to its
 * base type.
 */
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Deprecations
{
    public class DeprecationUsageId : CaseInsensitiveStringTinyType, IIdTinyType
    {
        public DeprecationUsageId(string value) : base(value)
        {
        }
    }
}
