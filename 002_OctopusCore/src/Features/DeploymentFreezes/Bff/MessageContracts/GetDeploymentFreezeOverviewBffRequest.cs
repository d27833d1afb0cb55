/*
 * Holds the filter fields for a deployment freeze overview query in an abstract base class. Both
 * the overview request and the recurring preview request inherit it, and this file adds optional
 * paging to the overview request. Every array filter defaults to empty rather than null, and
 * status filters are plain strings.
 */
using System;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.DeploymentFreezes.Bff.MessageContracts
{
    public abstract class DeploymentFreezeOverviewFilter
    {
        [Optional]
        public string? FilterByName { get; set; }

        [Optional]
        public DeploymentEnvironmentId[] FilterByEnvironments { get; set; } = Array.Empty<DeploymentEnvironmentId>();

        [Optional]
        public ProjectId[] FilterByProjects { get; set; } = Array.Empty<ProjectId>();

        [Optional]
        public TenantId[] FilterByTenants { get; set; } = Array.Empty<TenantId>();

        [Optional]
        public string[] FilterByStatus { get; set; } = Array.Empty<string>();
    }

    [MessageContract]
    [Experimental]
    public class GetDeploymentFreezeOverviewBffRequest : DeploymentFreezeOverviewFilter, IRequest<GetDeploymentFreezeOverviewBffRequest, GetDeploymentFreezeOverviewBffResponse>
    {
        /// <summary>
        /// Both paging values are nullable, so a value the caller leaves unset stays null instead
        /// of becoming zero.
        /// </summary>
        [Optional]
        public int? PageNumber { get; set; }

        [Optional]
        public int? PageSize { get; set; }
    }
}
