/*
 * Registers one SystemAdministratorsOnlyRestriction as the whole rule set for
 * ArtifactStorageConfiguration documents, with no scope properties and no scoped permission list.
 */
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class ArtifactStorageConfigurationRestriction : DocumentRestrictions<ArtifactStorageConfiguration>
    {
        public ArtifactStorageConfigurationRestriction()
        {
            Add<SystemAdministratorsOnlyRestriction<ArtifactStorageConfiguration>>();
        }
    }
}
