/*
 * Guards the system features configuration so that only a user who holds AdministerSystem can turn
 * on feeds with local or SMB paths. CanUpdate loads the stored version through the injected
 * UnmodifiedDataProvider. It vetoes only when the flag changes from off to on and the caller lacks
 * that permission.
 */
using Octopus.Core.Model.Features;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class OnlySystemAdministratorsCanEnableConfigureFeedsWithSmbAndLocalPaths : SystemDocumentRestriction<FeaturesConfiguration>
    {
        readonly UnmodifiedDataProvider<FeaturesConfiguration, string> unmodifiedDataProvider;

        public OnlySystemAdministratorsCanEnableConfigureFeedsWithSmbAndLocalPaths(UnmodifiedDataProvider<FeaturesConfiguration, string> unmodifiedDataProvider)
        {
            this.unmodifiedDataProvider = unmodifiedDataProvider;
        }

        public override RestrictionResult CanUpdate(FeaturesConfiguration newConfiguration, Model.Users.ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            var unmodifiedDocument = unmodifiedDataProvider.GetUnmodifiedDataFor(newConfiguration, queryExecutor);

            // Turning the flag off, or leaving it as it was, passes with no permission check. No
            // other field of the configuration is looked at here.
            if (!unmodifiedDocument.IsConfigureFeedsWithLocalOrSmbPathsEnabled && newConfiguration.IsConfigureFeedsWithLocalOrSmbPathsEnabled)
            {
                if (!principal.HasSystemPermission(Permission.AdministerSystem).IsAuthorized)
                    return RestrictionResult.Veto($"Only users with {Permission.AdministerSystem} permissions can enable SMB and Local Paths for Feeds.");
            }

            return RestrictionResult.Allow();
        }
    }
}
