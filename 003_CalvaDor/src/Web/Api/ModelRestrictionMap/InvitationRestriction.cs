/*
 * Guards Invitation documents with RunSystem in the second and fourth scoped positions. It also
 * requires UserInvite for viewing and creating, and blocks invitations that would grant teams
 * beyond the inviter's reach.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class InvitationRestriction : DocumentRestrictions<Invitation>
    {
        public InvitationRestriction()
        {
            AddScopedRestriction(
                Permission.None,
                Permission.RunSystem,
                Permission.None,
                Permission.RunSystem
                );
            Add<MustHaveUserInviteToCreateOrView>();
            Add<MustPreventEscalation>();
        }
    }
}
