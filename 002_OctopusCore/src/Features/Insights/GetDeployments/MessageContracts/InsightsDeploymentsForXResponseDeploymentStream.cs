/*
 * Response container for one stream of deployments in an insights query. It holds the project,
 * channel and environment that identify the stream, each as an id and a name, an optional tenant,
 * and the list of deployment entries. All values are fixed by the primary constructor and exposed
 * read-only.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Insights.GetDeployments.MessageContracts;

public class InsightsDeploymentsForXResponseDeploymentStream(
    ProjectId projectId,
    ProjectName projectName,
    ChannelId channelId,
    ChannelName channelName,
    DeploymentEnvironmentId environmentId,
    DeploymentEnvironmentName environmentName,
    TenantId? tenantId,
    TenantName? tenantName,
    IReadOnlyList<InsightsDeploymentsForXResponseDeployment> deployments)
{
    [Required] public ProjectId ProjectId { get; } = projectId;
    [Required] public ProjectName ProjectName { get; } = projectName;
    [Required] public ChannelId ChannelId { get; } = channelId;
    [Required] public ChannelName ChannelName { get; } = channelName;
    [Required] public DeploymentEnvironmentId EnvironmentId { get; } = environmentId;
    [Required] public DeploymentEnvironmentName EnvironmentName { get; } = environmentName;
    /// <summary>
    /// TenantId and TenantName are nullable and marked Optional, so a stream with no tenant may
    /// carry null here.
    /// </summary>
    [Optional] public TenantId? TenantId { get; } = tenantId;
    [Optional] public TenantName? TenantName { get; } = tenantName;
    [Required] public IReadOnlyList<InsightsDeploymentsForXResponseDeployment> Deployments { get; } = deployments;
}
