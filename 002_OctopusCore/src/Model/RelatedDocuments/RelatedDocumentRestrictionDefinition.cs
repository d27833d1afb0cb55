/*
 * Restricts related-document links so that only the system runner can access them, through
 * SystemRunnerOnly.
 */
using Octopus.Core.Security.Restrictions;

namespace Octopus.Core.Model.RelatedDocuments
{
    public class RelatedDocumentRestrictionDefinition : SystemDocumentRestrictionDefinition<RelatedDocument, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<RelatedDocument, string> restrictionBuilder)
        {
            return restrictionBuilder.SystemRunnerOnly();
        }
    }
}
