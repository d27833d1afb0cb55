/*
 * A record that groups deployments sharing one project, channel, environment and optional tenant,
 * together with that group's lowest release not yet deployed.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Insights;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Insights.Data;

public record InsightsDeploymentStream(
    ProjectId ProjectId,
    ChannelId ChannelId,
    DeploymentEnvironmentId EnvironmentId,
    TenantId? TenantId,
    IReadOnlyList<InsightsDeploymentWithMetrics> Deployments,
    InsightsRelease? LowestUndeployedRelease);
