/*
 * Space-level access to ServerTask is the conjunction of three parts: the no-space restriction, a
 * view/edit part and a create part. In each of the last two parts, either the ordinary task
 * restriction or its bulk-deployment counterpart may allow the operation.
 */
#nullable enable
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ServerTaskRestrictions;

public class ServerTaskSpaceRestrictionDefinition : SpaceDocumentRestrictionDefinition<ServerTask, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<ServerTask, string> restrictionBuilder) =>
        restrictionBuilder
            .AddCustomRestriction<NoSpaceRestrictions<ServerTask>>()
            .And(builder =>
                    builder
                        .AddCustomRestriction<SpaceServerTaskViewAndEditRestriction>()
                        .Or()
                        .AddCustomRestriction<SpaceBulkDeploymentServerTaskViewAndEditRestriction>()
            )
            .And(builder =>
                    builder
                        .AddCustomRestriction<SpaceTaskCreateRestriction>()
                        .Or()
                        .AddCustomRestriction<SpaceBulkDeploymentServerTaskCreateRestriction>()
            );
}
