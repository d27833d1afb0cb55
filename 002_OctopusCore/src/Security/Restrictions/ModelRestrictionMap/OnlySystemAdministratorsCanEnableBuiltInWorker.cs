/*
 * Vetoes an update to FeaturesConfiguration that switches the Built-in Worker on when the caller
 * lacks the AdministerSystem system permission. It fetches the stored document through
 * UnmodifiedDataProvider and compares it with the incoming one, so only a false-to-true change is
 * checked.
 */
using Octopus.Core.Model.Features;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class OnlySystemAdministratorsCanEnableBuiltInWorker : SystemDocumentRestriction<FeaturesConfiguration>
    {
        readonly UnmodifiedDataProvider<FeaturesConfiguration, string> unmodifiedDataProvider;

        public OnlySystemAdministratorsCanEnableBuiltInWorker(UnmodifiedDataProvider<FeaturesConfiguration, string> unmodifiedDataProvider)
        {
            this.unmodifiedDataProvider = unmodifiedDataProvider;
        }

        public override RestrictionResult CanUpdate(FeaturesConfiguration newConfiguration, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            var oldConfiguration = unmodifiedDataProvider.GetUnmodifiedDataFor(newConfiguration, queryExecutor);

            // All three conditions must hold to veto. For example, a stored false and a new true
            // without AdministerSystem is vetoed, while a stored true and a new true passes for
            // anyone, as does switching it off.
            if (!oldConfiguration.IsBuiltInWorkerEnabled &&
                newConfiguration.IsBuiltInWorkerEnabled &&
                !principal.HasSystemPermission(Permission.AdministerSystem).IsAuthorized)
            {
                return RestrictionResult.Veto(
                    $"Only users with {Permission.AdministerSystem} permissions can enable the Built-in Worker.");
            }

            return RestrictionResult.Allow();
        }
    }
}
