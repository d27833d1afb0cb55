/*
 * Limits system-level database maintenance documents, keyed by DatabaseMaintenanceId, to system
 * administrators, with no per-document scope or per-operation permission configured.
 */
namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    using Octopus.Core.Features.MaintenanceOperations.MessageContracts;
    using Octopus.Core.Model.MaintenanceOperations;

    public class DatabaseMaintenanceRestrictionDefinition : SystemDocumentRestrictionDefinition<DatabaseMaintenance, DatabaseMaintenanceId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<DatabaseMaintenance, DatabaseMaintenanceId> restrictionBuilder)
        {
            return restrictionBuilder.SystemAdministratorsOnly();
        }
    }
}
