using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class ProjectTriggerExecutionRestrictionDefinition : SpaceDocumentRestrictionDefinition<ProjectTriggerExecution, string>
    {
        /// <summary>
        /// Viewing is scoped by the owning project through ProjectId, so TriggerView must cover
        /// that project; every write is reserved for the system.
        /// </summary>
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<ProjectTriggerExecution, string> restrictionBuilder) =>
            restrictionBuilder.AddConventionalRestriction(convention => convention
                    .View(Permission.TriggerView)
                    // Trigger execution is recorded internally by the system, not the user, so users will not make these changes directly
                    .OnlySystemCanEdit()
                    .OnlySystemCanCreate()
                    .OnlySystemCanDelete(),
            scoping => scoping.Project(m => m.ProjectId));
    }
}
