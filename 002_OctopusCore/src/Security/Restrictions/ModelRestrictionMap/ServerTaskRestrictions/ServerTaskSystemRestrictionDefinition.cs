/*
 * System-level ServerTask access needs both the system view-and-edit restriction and the system
 * create restriction to allow an operation, joined with And.
 */
#nullable enable
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ServerTaskRestrictions;

public class ServerTaskSystemRestrictionDefinition : SystemDocumentRestrictionDefinition<ServerTask, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<ServerTask, string> restrictionBuilder) =>
        restrictionBuilder
            .AddCustomRestriction<SystemServerTaskViewAndEditRestriction>()
            .And()
            .AddCustomRestriction<SystemTaskCreateRestriction>();
}
