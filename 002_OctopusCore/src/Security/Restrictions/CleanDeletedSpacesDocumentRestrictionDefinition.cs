/*
 * Limits access to DeletedSpacesCleanupSaga documents, keyed by long, to system administrators
 * through the builder's SystemAdministratorsOnly configuration.
 */
using Octopus.Core.Model.Spaces;

namespace Octopus.Core.Security.Restrictions
{
    public class CleanDeletedSpacesDocumentRestrictionDefinition : SystemDocumentRestrictionDefinition<DeletedSpacesCleanupSaga, long>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<DeletedSpacesCleanupSaga, long> builder)
        {
            return builder.SystemAdministratorsOnly();
        }
    }
}
