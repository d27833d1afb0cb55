/*
 * Vetoes creation of maintenance-mode-subject requests while the server is in maintenance mode,
 * unless the principal holds AdministerSystem. The tracker is checked on each call, so the result
 * follows the current mode. Only CanCreate is overridden here.
 */
using Octopus.Core.Features.Maintenance;
using Octopus.Core.Model.Maintenance;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class OnlyAdministratorsCanMakeChangesInMaintenanceMode : SystemDocumentRestriction<RequestSubjectToMaintenanceMode>
    {
        readonly IMaintenanceModeTracker maintenanceModeTracker;

        public OnlyAdministratorsCanMakeChangesInMaintenanceMode(IMaintenanceModeTracker maintenanceModeTracker)
        {
            this.maintenanceModeTracker = maintenanceModeTracker;
        }

        /// <summary>
        /// Outside maintenance mode, requests are allowed without looking at the principal. Inside
        /// it, the administer-system check decides.
        /// </summary>
        public override RestrictionResult CanCreate(RequestSubjectToMaintenanceMode model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            if (IsNotInMaintenanceMode())
            {
                return RestrictionResult.Allow();
            }

            // Any principal without AdministerSystem gets a veto whose message is the text shown
            // to the user.
            if (!principal.HasSystemPermission(Permission.AdministerSystem).IsAuthorized)
            {
                return RestrictionResult.Veto(
                    "Sorry, but your changes could not be persisted because this server is currently undergoing maintenance. Please wait, or contact your Octopus administrator.");
            }

            return RestrictionResult.Allow();
        }

        bool IsNotInMaintenanceMode()
        {
            return !maintenanceModeTracker.IsInMaintenanceMode();
        }
    }
}
