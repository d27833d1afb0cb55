/*
 * Defines restrictions for health-check server tasks twice: once as a space document and once as a
 * system document. Each definition chains two custom restrictions, one for view and edit and one
 * for create. It uses the space or system variant of each restriction to match its base class.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Permission = Octopus.Core.Resources.Permission;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ServerTaskRestrictions
{
    public class HealthCheckServerTaskSpaceRestrictionDefinition
        : SpaceDocumentRestrictionDefinition<Model.ServerTasks.HealthChecks.HealthCheckServerTask, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<Model.ServerTasks.HealthChecks.HealthCheckServerTask, string> restrictionBuilder)
        {
            // And() joins the view-and-edit restriction and the create restriction into one
            // configuration.
            return restrictionBuilder
                .AddCustomRestriction<SpaceServerTaskViewAndEditRestriction<Model.ServerTasks.HealthChecks.HealthCheckServerTask>>().And()
                .AddCustomRestriction<SpaceTaskCreateRestriction<Model.ServerTasks.HealthChecks.HealthCheckServerTask>>();
        }
    }

    public class HealthCheckServerTaskSystemRestrictionDefinition
        : SystemDocumentRestrictionDefinition<Model.ServerTasks.HealthChecks.HealthCheckServerTask, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<Model.ServerTasks.HealthChecks.HealthCheckServerTask, string> restrictionBuilder)
        {
            // The system-level counterpart, using the system variants of the same two
            // restrictions.
            return restrictionBuilder
                .AddCustomRestriction<SystemServerTaskViewAndEditRestriction<Model.ServerTasks.HealthChecks.HealthCheckServerTask>>().And()
                .AddCustomRestriction<SystemTaskCreateRestriction<Model.ServerTasks.HealthChecks.HealthCheckServerTask>>();
        }
    }
}
