/*
 * Maps a ScopedUserRole model to the ScopedUserRoleResource returned by the API, copying its ids,
 * its last-modified metadata, a self link and the ids from its four scope lists.
 */
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ScopedUserRoles.Mapping
{
    public static class ScopedUserRoleExtensionMethods
    {
        public static ScopedUserRoleResource ToScopedUserRoleResource(this ScopedUserRole source)
        {
            // LastModifiedBy and LastModifiedOn come from the model's metadata, which is read once
            // here rather than taken from model properties.
            var metadata = source.GetMetadata();

            // The self link is resolved from the ScopedUserRoles Get route template, filling in
            // the role's own id.
            var resource = new ScopedUserRoleResource
            {
                Id = source.Id,
                SpaceId = source.SpaceId,
                TeamId = source.TeamId,
                UserRoleId = source.UserRoleId,
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn,
                Links = LinkCollection.Self((Href)UrlTemplate.Resolve(Route.Api.ForMixed(null).ScopedUserRoles.Get, new { id = source.Id }, false))
            };

            // Each resource scope collection is filled via ReplaceAll with only the id of each
            // scope entry; an empty scope on the model yields no ids.
            resource.EnvironmentIds.ReplaceAll(source.DeploymentEnvironmentsInScope
                .Select(environment => environment.DeploymentEnvironmentId));
            resource.ProjectGroupIds.ReplaceAll(source.ProjectGroupsInScope
                .Select(projectGroup => projectGroup.ProjectGroupId));
            resource.ProjectIds.ReplaceAll(source.ProjectsInScope
                .Select(project => project.ProjectId));
            resource.TenantIds.ReplaceAll(source.TenantsInScope
                .Select(tenant => tenant.TenantId));

            return resource;
        }
    }
}
