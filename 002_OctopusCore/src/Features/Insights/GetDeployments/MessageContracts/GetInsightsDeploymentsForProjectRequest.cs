/*
 * Message contracts for asking for the Insights deployments of a single project, narrowed to one
 * channel and one environment. The request is space-scoped. The response carries the project's
 * name and its deployment streams, and keeps a protected parameterless constructor for serializers
 * alongside the public one the handler calls.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Insights.MetricsSeries.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Insights.GetDeployments.MessageContracts
{
    [MessageContract]
    public class GetInsightsDeploymentsForProjectRequest : IRequest<GetInsightsDeploymentsForProjectRequest, GetInsightsDeploymentsForProjectResponse>, ISpaceScoped
    {
        [Required]
        public SpaceId SpaceId { get; set; }
        [Required]
        public ProjectId ProjectId { get; set; }
        [Required]
        public ChannelId ChannelId { get; set; }
        [Required]
        public DeploymentEnvironmentId EnvironmentId { get; set; }
        /// <summary>
        /// Passed unchanged, together with TenantId, to the hydrator's LoadForProject, which
        /// decides how the two combine.
        /// </summary>
        [Optional]
        public InsightsTenantFilter TenantFilter { get; set; }
        [Optional]
        public TenantId? TenantId { get; set; }
    }

    [MessageContract]
    public class GetInsightsDeploymentsForProjectResponse
    {
        protected GetInsightsDeploymentsForProjectResponse()
        {
            // For serialization
        }

        /// <summary>
        /// Called by the project handler with the loaded project's name and the mapped streams.
        /// </summary>
        public GetInsightsDeploymentsForProjectResponse(string projectName, IReadOnlyList<InsightsDeploymentsForXResponseDeploymentStream> streams)
        {
            ProjectName = projectName;
            Streams = streams;
        }

        /// <summary>
        /// Initialised with null! so the non-nullable property compiles before the constructor or a
        /// serializer sets it.
        /// </summary>
        [Required]
        public string ProjectName { get; set; } = null!;

        [Required]
        public IReadOnlyList<InsightsDeploymentsForXResponseDeploymentStream> Streams { get; set; } = null!;
    }
}
