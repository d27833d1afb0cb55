/*
 * Maps a user invitation to its API resource. The teams it adds are flattened into a reference
 * collection of team id values, and the resource gets a self link plus a Register link to the web
 * registration page keyed by the invitation code.
 */
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;

namespace Octopus.Core.Mapping.Mappings.InvitationMappings
{
    public static class InvitationExtensionMethods
    {
        /// <summary>
        /// Expires is copied as it is; nothing here filters out or flags expired invitations. The
        /// invitation code appears both as a field and inside the Register URL.
        /// </summary>
        public static InvitationResource ToInvitationResource(this Invitation source)
        {
            var metadata = source.GetMetadata();
            return new InvitationResource
            {
                Id = source.Id,
                AddToTeamIds = source.AddToTeams.Select(t=>t.TeamId.Value).ToReferenceCollection(),
                Expires = source.Expires,
                InvitationCode = source.InvitationCode,
                SpaceId = source.SpaceId,
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn =  metadata.LastModifiedOn,
                Links = LinkCollection.Self(UrlTemplate.Resolve(Route.Api.ForSystem().Users.GetInvitation, new { id = source.Id }))
                    .Add("Register", UrlTemplate.Resolve(Route.Web.ForSystem().Users.Register, new { invitationCode = source.InvitationCode }))
            };
        }
    }
}
