/*
 * Guards BlobDocument system documents with only the custom ThrowingSystemDocumentRestriction for
 * that type.
 */
using Octopus.Core.Infrastructure.BlobStorage;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class BlobDocumentRestrictionDefinition : SystemDocumentRestrictionDefinition<BlobDocument, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<BlobDocument, string> restrictionBuilder)
        {
            return restrictionBuilder.AddCustomRestriction<ThrowingSystemDocumentRestriction<BlobDocument>>();
        }
    }
}
