/*
 * Wraps an Insights deployment with its release version and settable metric fields that
 * calculators fill in after construction. The constructor copies every base field from the given
 * deployment.
 */
using NodaTime;
using Octopus.Core.Model.Insights;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Versioning.Octopus;

namespace Octopus.Core.Features.Insights.Data;

public class InsightsDeploymentWithMetrics : InsightsDeployment
{
    public InsightsDeploymentWithMetrics(InsightsDeployment deployment, InsightsRelease? release)
        : base(deployment.Id, deployment.SpaceId, deployment.ProjectId, deployment.ChannelId, deployment.TenantId, deployment.EnvironmentId, deployment.ReleaseId, deployment.TaskState, deployment.QueueTime, deployment.StartTime, deployment.CompletedTime, deployment.HadGuidedFailure)
    {
        // A null release leaves ReleaseVersion null; the ! only suppresses the nullable warning.
        ReleaseVersion = release?.ParsedVersion!;
    }

    public OctopusVersion ReleaseVersion { get; }
    /// <summary>
    /// LeadTimeCalculator sets this for successful deployments to completion time minus the chosen
    /// release's assembled time. It stays null when no release is chosen.
    /// </summary>
    public Duration? LeadTime { get; set; }
    public OctopusVersion? LeadTimeCalculatedFromVersion { get; set; }
    public Duration? TimeSincePreviouslySuccessfulDeployment { get; set; }
    public Duration? TimeToRecovery { get; set; }
    public int? DeploymentsUntilRecovery { get; set; }
    public DeploymentId? PreviousSuccessfulDeploymentId { get; set; }
    public DeploymentId? RecoveredFromFailedDeploymentId { get; set; }
    public OctopusVersion? RecoveredFromFailedReleaseVersion { get; set; }
}
