/*
 * Provides one generic restriction definition that any extension configuration document type can
 * reuse. The type argument must derive from ExtensionConfigurationDocument and expose a string Id.
 * Each such type gets ThrowingSystemDocumentRestriction, closed over that same type, as its only
 * rule.
 */
using Octopus.Core.Security.Restrictions.ModelRestrictionMap;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class ExtensionConfigurationSpaceDocumentRestrictionDefinition<TExtensionConfigurationDocument> : SystemDocumentRestrictionDefinition<TExtensionConfigurationDocument, string>
        where TExtensionConfigurationDocument : ExtensionConfigurationDocument, IId<string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<TExtensionConfigurationDocument, string> restrictionBuilder)
        {
            return restrictionBuilder.AddCustomRestriction<ThrowingSystemDocumentRestriction<TExtensionConfigurationDocument>>();
        }
    }
}
