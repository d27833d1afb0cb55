/*
 * Sets the access rules for InterruptionPullRequest documents in a space. Reading requires
 * InterruptionView. Edit, create and delete are handed to the OnlySystemCan conventions, so no
 * user permission is named for those actions. The checks run without project, environment or
 * tenant scoping.
 */
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class InterruptionPullRequestRestrictionDefinition : SpaceDocumentRestrictionDefinition<InterruptionPullRequest, InterruptionPullRequestId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<InterruptionPullRequest, InterruptionPullRequestId> restrictionBuilder)
        {
            return restrictionBuilder
                   .AddConventionalRestriction(conventions => conventions.View(Permission.InterruptionView)
                                                                              .OnlySystemCanEdit()
                                                                              .OnlySystemCanCreate()
                                                                              .OnlySystemCanDelete(),
                                               scoping => scoping.NotScoped());
        }
    }
}
