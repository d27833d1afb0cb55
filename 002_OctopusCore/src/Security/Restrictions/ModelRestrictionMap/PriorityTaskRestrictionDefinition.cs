/*
 * Requires TaskPrioritize for every action on a priority task within a space. The permission is
 * checked against the task's environment, project and tenant, so a grant limited to some of them
 * covers only tasks that match.
 */
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class PriorityTaskRestrictionDefinition : SpaceDocumentRestrictionDefinition<PriorityTaskModel, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<PriorityTaskModel, string> restrictionBuilder)
    {
        return restrictionBuilder
            .AddConventionalRestriction(
                conventions => conventions.View(Permission.TaskPrioritize).Edit(Permission.TaskPrioritize).Create(Permission.TaskPrioritize).Delete(Permission.TaskPrioritize),
                scoping => scoping.Environment(m => m.EnvironmentId).Project(m => m.ProjectId).Tenant(m => m.TenantId));
    }
}
