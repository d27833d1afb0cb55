/*
 * Places no access restriction on server task approval records in a space: view, edit, create and
 * delete are all unrestricted, and the records are not scoped.
 */
using Octopus.Core.Persistence;
using Octopus.Core.Model;
using Octopus.Core.Model.Users;
using CalvaDor.MessageContracts.Features.Approvals;
using Octopus.Core.Model.ServerTaskApproval;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class ServerTaskApprovalRestrictionDefinition : SpaceDocumentRestrictionDefinition<ServerTaskApproval, ServerTaskApprovalId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<ServerTaskApproval, ServerTaskApprovalId> restrictionBuilder)
        {
            // With every operation unrestricted and no scope, this definition's result does not
            // depend on the principal's permissions or on where the approval sits.
            return restrictionBuilder.AddConventionalRestriction(convention =>
                        convention.ViewIsUnrestricted()
                                  .EditIsUnrestricted()
                                  .CreateIsUnrestricted()
                                  .DeleteIsUnrestricted(),
                    to =>
                        to.NotScoped()
            );
        }
    }
}
