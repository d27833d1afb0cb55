/*
 * Maps a stored ProjectGroup into the ProjectGroupResource returned by the API. It copies the
 * group's fields, takes last-modified details from its metadata, and adds links resolved against
 * the routes of the group's space.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Extensions;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Projects;
using Octopus.Core.Routes;
using Octopus.Core.Routes.Api;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProjectGroups.Mapping
{
    public static class ProjectGroupExtensionMethods
    {
        public static ProjectGroupResource ToProjectGroupResource(this ProjectGroup source)
        {
            var metadata = source.GetMetadata();
            var routes = Route.Api.ForSpace(source.SpaceId);
            var resource = new ProjectGroupResource
            {
                Id = source.Id,
                Description = source.Description,
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn,
                Name = !string.IsNullOrEmpty(source.Name) ? source.Name : string.Empty,
                Slug = source.Slug,
                SpaceId = source.SpaceId,
                Links = LinkCollection.Self(UrlTemplate.Resolve(routes.ProjectGroups.Get, new {Id = source.Id}))
                    .Add("Projects", UrlTemplate.Resolve(routes.ProjectGroups.Projects, new {Id = source.Id}))
            };

            return resource;
        }
    }
}
