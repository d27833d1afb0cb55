/*
 * Sets the access rules for InterruptionArgoCDApplicationSync documents in a space. Reading needs
 * InterruptionView. Edit, create and delete go through the OnlySystemCan conventions, so no user
 * permission is named for them. No project, environment or tenant scoping is applied.
 */
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class InterruptionArgoCDApplicationSyncRestrictionDefinition : SpaceDocumentRestrictionDefinition<InterruptionArgoCDApplicationSync, InterruptionArgoCDApplicationSyncId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<InterruptionArgoCDApplicationSync, InterruptionArgoCDApplicationSyncId> restrictionBuilder)
        {
            // Uses the same rule set as the pull request interruption definition; only the model
            // and id types differ.
            return restrictionBuilder
                .AddConventionalRestriction(conventions => conventions.View(Permission.InterruptionView)
                                                                      .OnlySystemCanEdit()
                                                                      .OnlySystemCanCreate()
                                                                      .OnlySystemCanDelete(),
                                            scoping => scoping.NotScoped());
        }
    }
}
