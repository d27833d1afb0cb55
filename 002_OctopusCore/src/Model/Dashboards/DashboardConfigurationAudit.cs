/*
 * Takes a read-only snapshot of a dashboard configuration for audit records, copying its ids,
 * limit and every filter collection into sets exposed through get-only properties.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Serialization.AuditModel;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Dashboards
{
    public class DashboardConfigurationAudit
    {
        public string Id { get; }
        public SpaceId SpaceId { get; }
        public string UserId { get; }

        /// <summary>
        /// Each set uses the default equality of its element type, so string tags and group ids
        /// match case-sensitively.
        /// </summary>
        public HashSet<string>  IncludedProjectGroupIds { get; }
        public HashSet<ProjectId> IncludedProjectIds { get; }
        public HashSet<DeploymentEnvironmentId> IncludedEnvironmentIds { get; }
        public HashSet<ReleaseId> IncludedReleaseIds { get; }
        public int? ProjectLimit { get; }
        public HashSet<TenantId> IncludedTenantIds { get; }
        public HashSet<string> IncludedTenantTags { get; }
        public HashSet<string> IncludedProjectTags { get; }
        public HashSet<string> IncludedEnvironmentTags { get; }

        /// <summary>
        /// Each collection is copied into a new HashSet, so later edits to the entity leave the
        /// audit record unchanged. A null collection stays null, and repeated entries collapse:
        /// tags a, a and b become the set a, b. Release ids, project group ids and the limit are
        /// read through the entity's forwarding properties, so they come from its Json column.
        /// </summary>
        public DashboardConfigurationAudit(Model.Dashboards.DashboardConfiguration input)
        {
            Id = input.Id;
            SpaceId = input.SpaceId;
            UserId = input.UserId;
            IncludedProjectIds = input.IncludedProjectIds is null ? null : new HashSet<ProjectId>(input.IncludedProjectIds);
            IncludedEnvironmentIds = input.IncludedEnvironmentIds is null ? null : new HashSet<DeploymentEnvironmentId>(input.IncludedEnvironmentIds);
            IncludedTenantIds = input.IncludedTenantIds is null ? null : new HashSet<TenantId>(input.IncludedTenantIds);
            IncludedTenantTags = input.IncludedTenantTags is null ? null : new HashSet<string>(input.IncludedTenantTags.Select(item => item));
            IncludedProjectTags = input.IncludedProjectTags is null ? null : new HashSet<string>(input.IncludedProjectTags.Select(item => item));
            IncludedEnvironmentTags = input.IncludedEnvironmentTags is null ? null : new HashSet<string>(input.IncludedEnvironmentTags.Select(item => item));
            IncludedReleaseIds = input.IncludedReleaseIds is null ? null : new HashSet<ReleaseId>(input.IncludedReleaseIds);
            ProjectLimit = input.ProjectLimit;
            IncludedProjectGroupIds = input.IncludedProjectGroupIds is null ? null : new HashSet<string>(input.IncludedProjectGroupIds.Select(item => item));
        }
    }
}
