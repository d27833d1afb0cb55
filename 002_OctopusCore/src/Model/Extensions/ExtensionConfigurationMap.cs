/*
 * Maps extension configuration documents to the ExtensionConfiguration table, with Name and
 * ExtensionAuthor columns capped at 1000 characters each.
 */
using Nevermore.Mapping;

namespace Octopus.Core.Model.Extensions
{
    [DocumentTypeAuditFilter(Key = "authentication")]
    public class ExtensionConfigurationMap : DocumentMap<ExtensionConfiguration>
    {
        public ExtensionConfigurationMap()
        {
            TableName = "ExtensionConfiguration";
            Column(m => m.Name).WithMaxLength(1000);
            Column(m => m.ExtensionAuthor).WithMaxLength(1000);
        }
    }
}
