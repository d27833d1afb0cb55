/*
 * Registers a conventional restriction for ApprovalPolicy space documents that marks view, edit,
 * create and delete all unrestricted, with no scoping, so no permission is named for any of the
 * four actions.
 */
using Octopus.Core.Model.ApprovalPolicy;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class ApprovalPolicyRestrictionDefinition : SpaceDocumentRestrictionDefinition<ApprovalPolicy, ApprovalPolicyId>
    {
        protected override IConfigurationComplete ConfigureRestriction(
            ISpaceRestrictionBuilder<ApprovalPolicy, ApprovalPolicyId> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(convention => convention.ViewIsUnrestricted().EditIsUnrestricted().CreateIsUnrestricted().DeleteIsUnrestricted(), to => to.NotScoped());
        }
    }
}
