/*
 * Maps invitations to storage with their code and space as columns.
 */
using Nevermore.Mapping;

namespace Octopus.Core.Model.Users
{
    public class InvitationMap : DocumentMap<Invitation>
    {
        public InvitationMap()
        {
            Column(m => m.InvitationCode);
            Column(m => m.SpaceId);
        }
    }
}
