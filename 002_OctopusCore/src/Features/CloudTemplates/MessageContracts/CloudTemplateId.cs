/*
 * Defines a case-insensitive string id for cloud templates and a helper that turns a string into
 * that id. Blank input produces no id.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.CloudTemplates.MessageContracts
{
    public class CloudTemplateId : CaseInsensitiveStringTinyType, IIdTinyType
    {
        public CloudTemplateId(string value) : base(value)
        {
        }
    }

    public static class CloudTemplateIdExtensionMethods
    {
        [return: NotNullIfNotNull("value")]
        public static CloudTemplateId? ToCloudTemplateId(this string? value)
        {
            // Null, empty or whitespace-only input returns null, so "  " never becomes an id.
            // Other strings are wrapped exactly as given, without trimming.
            return string.IsNullOrWhiteSpace(value) ? null : new CloudTemplateId(value);
        }
    }
}
