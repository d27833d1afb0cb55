/*
 * Sets restrictions for every ExtensionConfigurationDocument subtype by registering only the rule
 * that limits data changes to system configurators.
 */
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class ExtensionConfigurationDocumentRestrictions<TExtensionConfigurationDocument> : DocumentRestrictions<TExtensionConfigurationDocument> where TExtensionConfigurationDocument : ExtensionConfigurationDocument
    {
        public ExtensionConfigurationDocumentRestrictions()
        {
            Add<OnlySystemConfiguratorsCanModifyDataRestriction<TExtensionConfigurationDocument>>();
        }
    }
}
