/*
 * Turns a team into the TeamResource returned by the API. The source is either a Team whose member
 * user ids the caller supplies, or a TeamReadModel that carries its own members. Both overloads
 * fill the same fields in the same way, so a change to one mapping usually needs the same change
 * in the other to keep responses consistent.
 */
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Mapping.Mappings.TeamMappings
{
    public static class TeamExtensionMethods
    {
        /// <summary>
        /// This overload does not read members from the team: whatever memberUserIds collection is
        /// passed becomes MemberUserIds as given.
        /// </summary>
        public static TeamResource ToTeamResource(this Team source, ReferenceCollection<UserId> memberUserIds)
        {
            var metadata = source.GetMetadata();
            // The team routes are fetched once and used for both links below, each filled with the
            // team id.
            var teamRoutes = Route.Api.ForMixed().Teams;

            return new TeamResource
            {
                SpaceId = source.SpaceId,
                Id = source.Id,
                Name = !string.IsNullOrEmpty(source.Name) ? source.Name : string.Empty,
                Description = !string.IsNullOrEmpty(source.Description) ? source.Description : string.Empty,
                CanBeDeleted = source.CanBeDeleted,
                CanBeRenamed = source.CanBeRenamed,
                CanChangeMembers = source.CanChangeMembers,
                CanChangeRoles = source.CanChangeRoles,
                ExternalSecurityGroups = new NamedReferenceItemCollection(source.TeamExternalSecurityGroups.Select(g => new NamedReferenceItem(g.GroupId, g.DisplayName, g.DisplayIdAndName))),
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn,
                MemberUserIds = memberUserIds,
                Slug = source.Slug,
                Links = LinkCollection.Self(UrlTemplate.Resolve(teamRoutes.Get, new { id = source.Id }))
                    .Add("ScopedUserRoles", UrlTemplate.ResolvePartial(teamRoutes.GetScopedUserRoles, new { id = source.Id }))
            };
        }

        public static TeamResource ToTeamResource(this TeamReadModel source)
        {
            var metadata = source.GetMetadata();
            var teamRoutes = Route.Api.ForMixed().Teams;

            return new TeamResource
            {
                SpaceId = source.SpaceId,
                Id = source.Id,
                Name = !string.IsNullOrEmpty(source.Name) ? source.Name : string.Empty,
                Description = !string.IsNullOrEmpty(source.Description) ? source.Description : string.Empty,
                CanBeDeleted = source.CanBeDeleted,
                CanBeRenamed = source.CanBeRenamed,
                CanChangeMembers = source.CanChangeMembers,
                CanChangeRoles = source.CanChangeRoles,
                ExternalSecurityGroups = new NamedReferenceItemCollection(source.TeamExternalSecurityGroups.Select(g => new NamedReferenceItem(g.GroupId, g.DisplayName, g.DisplayIdAndName))),
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn,
                MemberUserIds = source.TeamMembers.Select(tm => tm.UserId).ToReferenceCollection(),
                Slug = source.Slug,
                Links = LinkCollection.Self(UrlTemplate.Resolve(teamRoutes.Get, new { id = source.Id }))
                    .Add("ScopedUserRoles", UrlTemplate.ResolvePartial(teamRoutes.GetScopedUserRoles, new { id = source.Id }))
            };
        }
    }
}
