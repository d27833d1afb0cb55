/*
 * Wraps community action template id strings in a typed value with the "CommunityActionTemplates-"
 * prefix, with a string conversion that passes null through.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Projects
{
    public class CommunityActionTemplateId : PrefixedNumericStringTinyType, IIdTinyType
    {
        internal CommunityActionTemplateId(string value)
            : base(value, "CommunityActionTemplates-")
        {
        }
    }

    public static class CommunityActionTemplateIdExtensionMethods
    {
        /// <summary>
        /// Tells nullable analysis the result is non-null whenever the input is non-null, matching
        /// the null check below.
        /// </summary>
        [return: NotNullIfNotNull("value")]
        public static CommunityActionTemplateId? ToCommunityActionTemplateId(this string value)
        {
            return value is null ? null : new CommunityActionTemplateId(value);
        }
    }
}
