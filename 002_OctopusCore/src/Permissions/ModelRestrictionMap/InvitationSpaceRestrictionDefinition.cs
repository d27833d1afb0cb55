/*
 * Registers the permission rules for invitation documents in the space and system partitions. Both
 * apply the same conventions: anyone may view or create, only system may edit or delete. They then
 * add two custom restrictions: inviters need UserInvite, and the invitation must not escalate
 * access. The space variant also declares invitations as not scoped.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Permissions.ModelRestrictionMap
{
    public class InvitationSpaceRestrictionDefinition : SpaceDocumentRestrictionDefinition<Invitation, InvitationId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<Invitation, InvitationId> restrictionBuilder)
        {
            return restrictionBuilder
                .AddConventionalRestriction(conventions => conventions.ViewIsUnrestricted()
                    .OnlySystemCanEdit().CreateIsUnrestricted().OnlySystemCanDelete(),
                    scoping => scoping.NotScoped())
                .And()
                .AddCustomRestriction<SpaceMustHaveUserInviteToCreateOrView>()
                .And()
                .AddCustomRestriction<SpaceInvitationMustPreventEscalation>();
        }
    }

    public class InvitationSystemRestrictionDefinition : SystemDocumentRestrictionDefinition<Invitation, InvitationId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<Invitation, InvitationId> restrictionBuilder)
        {
            return restrictionBuilder
                .AddConventionalRestriction(conventions => conventions.ViewIsUnrestricted()
                    .OnlySystemCanEdit().CreateIsUnrestricted().OnlySystemCanDelete())
                .And()
                .AddCustomRestriction<SystemMustHaveUserInviteToCreateOrView>()
                .And()
                .AddCustomRestriction<SystemInvitationMustPreventEscalation>();
        }
    }
}
