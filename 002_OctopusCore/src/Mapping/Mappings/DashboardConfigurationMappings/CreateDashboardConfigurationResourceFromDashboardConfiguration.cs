/*
 * Maps a dashboard configuration to its API resource, using an injected mapper that turns stored
 * tag ids into canonical tag names. Create copies the included environment, project group, project
 * and tenant id lists as reference collections and takes last-modified details from the entity
 * metadata. It then fills the three tag lists and links to the space's dashboard configuration
 * route.
 */
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;

namespace Octopus.Core.Mapping.Mappings.DashboardConfigurationMappings
{
    public class CreateDashboardConfigurationResourceFromDashboardConfiguration : ICreateDashboardConfigurationResourceFromDashboardConfiguration
    {
        /// <summary>
        /// Resolves tag ids to canonical names for all three tag lists. It is set once in the
        /// constructor and shared by every Create call.
        /// </summary>
        private readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public CreateDashboardConfigurationResourceFromDashboardConfiguration(ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }
        
        /// <summary>
        /// For example, a configuration whose Id and space id value are both Spaces-1 gets a null
        /// resource Id, while any other Id passes through unchanged.
        /// </summary>
        public DashboardConfigurationResource Create(DashboardConfiguration source)
        {
            // This is an undocumented, but used convention - where the id of the configuration is different from the space, it's the
            // configuration id, otherwise it's the space id of the configuration resource
            var resourceId = source.Id == source.SpaceId.Value ? null : source.Id;
            var metadata = source.GetMetadata();
            var resource = new DashboardConfigurationResource
            {
                Id = resourceId,
                IncludedEnvironmentIds = source.IncludedEnvironmentIds.ToReferenceCollection(),
                IncludedProjectGroupIds = source.IncludedProjectGroupIds.ToReferenceCollection(),
                IncludedProjectIds = source.IncludedProjectIds.ToReferenceCollection(),
                IncludedTenantIds = source.IncludedTenantIds.ToReferenceCollection(),
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn,
                ProjectLimit = source.ProjectLimit,
                SpaceId = source.SpaceId
            };

            // Each tag id is looked up one at a time, and ids for which the mapper returns null
            // are dropped, so the resource list can be shorter than the stored one. The project
            // and environment tag lines below follow the same rule.
            resource.IncludedTenantTags.ReplaceAll(source.IncludedTenantTags.Select(t => canonicalTagNameMapper.GetCanonicalTagNameFromTagId(t)).WhereNotNull());
            resource.IncludedProjectTags.ReplaceAll(source.IncludedProjectTags.Select(t => canonicalTagNameMapper.GetCanonicalTagNameFromTagId(t)).WhereNotNull());
            resource.IncludedEnvironmentTags.ReplaceAll(source.IncludedEnvironmentTags.Select(t => canonicalTagNameMapper.GetCanonicalTagNameFromTagId(t)).WhereNotNull());
            // The self link points at the space-level dashboard configuration template rather than
            // at a route keyed by the configuration id.
            resource.Links = LinkCollection.Self(
                Route.Api
                    .ForSpace(source.SpaceId)
                    .DashboardConfigurations
                    .Template);

            return resource;
        }
    }

    public interface ICreateDashboardConfigurationResourceFromDashboardConfiguration
    {
        /// <summary>
        /// Returns a resource built from the given configuration, including its tag names and self
        /// link.
        /// </summary>
        DashboardConfigurationResource Create(DashboardConfiguration source);
    }
}
