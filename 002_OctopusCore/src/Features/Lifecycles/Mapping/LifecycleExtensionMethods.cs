/*
 * Maps a stored lifecycle to its API resource. It copies identity, name, description, slug and
 * space, and takes the last-modified fields from the entity's metadata. It also converts both
 * retention policies, builds the resource links and maps every phase.
 */
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Routes;
using Octopus.Core.Routes.Api;
using Octopus.Core.Util;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Lifecycles.Mapping
{
    static class LifecycleExtensionMethods
    {
        public static LifecycleResource ToLifecycleResource(this Lifecycle source)
        {
            var metadata = source.GetMetadata();
            // Routes are taken for the lifecycle's own space, so every link points under that
            // space.
            LifecycleRoutes lifecycleRoutes = Route.Api.ForSpace(source.SpaceId).Lifecycles;

            // Links hold Self plus Preview and Projects, with each template filled with the
            // lifecycle id. The link names come from nameof on the route properties, so renaming
            // those properties changes the link keys.
            var resource = new LifecycleResource
            {
                Id = source.Id,
                Description = source.Description,
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn,
                Name = source.Name,
                ReleaseRetentionPolicy = source.ReleaseRetentionPolicy.ToRetentionPeriodResource(),
                Slug = source.Slug,
                SpaceId = source.SpaceId,
                TentacleRetentionPolicy = source.TentacleRetentionPolicy.ToRetentionPeriodResource(),
                Links = LinkCollection
                    .Self(UrlTemplate.Resolve(lifecycleRoutes.Template, new { id = source.Id }))
                    .Add(nameof(lifecycleRoutes.Preview), UrlTemplate.Resolve(lifecycleRoutes.Preview, new { id = source.Id }))
                    .Add(nameof(lifecycleRoutes.Projects), UrlTemplate.Resolve(lifecycleRoutes.Projects, new { id = source.Id }))
            };
            
            // Each phase is mapped with its ToPhaseResource extension, in source order, and the
            // results replace whatever the new resource's Phases already held.
            resource.Phases.ReplaceAll(source.Phases.Select(p => p.ToPhaseResource()));
            
            return resource;
        }
    }
}
