/*
 * Maps a space model to the SpaceResource returned by the API. Scalar fields are copied, the icon
 * is rebuilt only when the space has one, the manager lists are materialised, and a set of links
 * is resolved from route templates using the space id.
 */
using System.Collections.Generic;
using Octopus.Core.Model;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Icons;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Spaces.Mapping
{
    public static class SpaceMappingExtensionMethods
    {
        /// <summary>
        /// The collection spreads enumerate the two manager sequences once, here. A deferred query
        /// passed in therefore runs during mapping, and later changes to its source do not reach
        /// the resource.
        /// </summary>
        public static SpaceResource ToSpaceResource(this Space space, IEnumerable<UserId> spaceManagersTeamMembers, IEnumerable<string> spaceManagersTeams)
        {
            // System-scoped API routes supply every link except Web, which comes from the system
            // web routes.
            var systemApi = Route.Api.ForSystem();

            // Besides the spaceId that every link template receives, the Logo link also carries a
            // cacheKey that CacheBuster makes from the space.
            var spaceResource = new SpaceResource
            {
                Id = space.Id,
                Name = space.Name,
                Slug = space.Slug,
                Description = space.Description,
                IsDefault = space.IsDefault,
                IsPrivate = space.IsPrivate,
                LastModifiedOn = space.LastModified,
                TaskQueueStopped = space.TaskQueueStopped,
                Icon = space.Icon == null
                    ? null
                    : new IconResource(space.Icon.Id, space.Icon.Color),
                SpaceManagersTeamMembers = [.. spaceManagersTeamMembers],
                SpaceManagersTeams = [.. spaceManagersTeams],
                Links = LinkCollection.Self(UrlTemplate.Resolve(systemApi.Spaces.Get, new {spaceId = space.Id}))
                    .Add("SpaceHome", UrlTemplate.Resolve(systemApi.SpaceHome.Get, new {spaceId = space.Id}))
                    .Add("Web", UrlTemplate.Resolve(Route.Web.ForSystem().Spaces.Show, new {spaceId = space.Id}))
                    .Add("Logo", UrlTemplate.Resolve(systemApi.Spaces.Logo, new {spaceId = space.Id, cacheKey = CacheBuster.MakeKey(space)}))
                    .Add("Search", UrlTemplate.Resolve(systemApi.Spaces.Search, new {spaceId = space.Id}))
            };

            return spaceResource;
        }
    }
}
