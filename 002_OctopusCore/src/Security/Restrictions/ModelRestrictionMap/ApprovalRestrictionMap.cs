/*
 * Registers a conventional restriction for the same Approval and ApprovalId pair, but with view,
 * edit and create marked unrestricted and only deletion marked system-only, again without scoping.
 */
using Octopus.Core.Model.Approvals;
using Octopus.Core.Security.Restrictions;
using CalvaDor.MessageContracts.Features.Approvals;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class ApprovalRestrictionMap : SpaceDocumentRestrictionDefinition<Approval, ApprovalId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<Approval, ApprovalId> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(convention => convention.ViewIsUnrestricted().EditIsUnrestricted().CreateIsUnrestricted().OnlySystemCanDelete(), to => to.NotScoped());
        }
    }
}
