/*
 * Export form of a DashboardConfiguration. It holds the owning user and space, optional filters
 * over project groups, projects, environments, releases, tenants and three kinds of tags, and a
 * project limit. The copying constructor builds one from a live configuration, while the
 * parameterless one serves Json.NET when it reads an export back.
 */
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Serialization.ExportModel;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Dashboards
{
    [IsExportModelFor(typeof(DashboardConfiguration))]
    public class DashboardConfigurationExport
    {
        public string Id { get; set; }

        public SpaceId SpaceId { get; set; }
        
        public string UserId { get; set; }
        
        public ReferenceCollection? IncludedProjectGroupIds { get; set; }
        
        public ReferenceCollection<ProjectId>? IncludedProjectIds { get; set; }
        
        public ReferenceCollection<DeploymentEnvironmentId>? IncludedEnvironmentIds { get; set; }
        
        public ReferenceCollection<ReleaseId>? IncludedReleaseIds { get; set; }
        public int? ProjectLimit { get; set; }
        
        public ReferenceCollection<TenantId>? IncludedTenantIds { get; set; }
        
        public ReferenceCollection? IncludedTenantTags { get; set; }
        
        public ReferenceCollection? IncludedProjectTags { get; set; }
        
        public ReferenceCollection? IncludedEnvironmentTags { get; set; }

        /// <summary>
        /// Json.NET uses this constructor when deserialising and then sets each property, so an
        /// imported export carries whatever the JSON held, including nulls.
        /// </summary>
        [JsonConstructor]
        public DashboardConfigurationExport()
        {
        }

        /// <summary>
        /// Each filter is copied into a new collection only when the source has one; a null filter
        /// stays null rather than becoming empty, so an export keeps the difference between an
        /// unset filter and an empty one.
        /// </summary>
        public DashboardConfigurationExport(DashboardConfiguration input)
        {
            Id = input.Id;
            SpaceId = input.SpaceId;
            UserId = input.UserId;
            
            IncludedProjectIds = input.IncludedProjectIds != null 
                ? new ReferenceCollection<ProjectId>(input.IncludedProjectIds) 
                : null;
            
            IncludedEnvironmentIds = input.IncludedEnvironmentIds != null
                ? new ReferenceCollection<DeploymentEnvironmentId>(input.IncludedEnvironmentIds)
                : null;
            
            IncludedTenantIds = input.IncludedTenantIds != null
                ? new ReferenceCollection<TenantId>(input.IncludedTenantIds)
                : null;
            
            // Tag filters and project group ids go into the untyped ReferenceCollection; Select(t
            // => t) passes every value through unchanged.
            IncludedTenantTags = input.IncludedTenantTags != null
                ? new ReferenceCollection(input.IncludedTenantTags.Select(t => t))
                : null;
            
            IncludedProjectTags = input.IncludedProjectTags != null
                ? new ReferenceCollection(input.IncludedProjectTags.Select(t => t))
                : null;
            
            IncludedEnvironmentTags = input.IncludedEnvironmentTags != null
                ? new ReferenceCollection(input.IncludedEnvironmentTags.Select(t => t))
                : null;

            IncludedReleaseIds = input.IncludedReleaseIds != null
                ? new ReferenceCollection<ReleaseId>(input.IncludedReleaseIds)
                : null;
            
            // Copied as-is, null included.
            ProjectLimit = input.ProjectLimit;
            
            IncludedProjectGroupIds = input.IncludedProjectGroupIds != null
                ? new ReferenceCollection(input.IncludedProjectGroupIds.Select(t => t))
                : null;
        }
    }
}
