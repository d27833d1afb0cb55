/*
 * Immutable record that summarises one ephemeral environment of a project, bundling its identity
 * and status with details of related deployment and runbook run tasks.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using System;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts
{
    /// <summary>
    /// Provisioning and deprovisioning failures use the same failure-detail type and are told apart
    /// only by their parameter position.
    /// </summary>
    public record ProjectEphemeralEnvironment(
        DeploymentEnvironmentId Id,
        string Status,
        string Name,
        DateTimeOffset LastActivity,
        DeploymentTaskDetails DeploymentTaskDetails,
        RunbookRunTaskDetails RunbookRunTaskDetails,
        RunbookRunCreationFailureDetail ProvisioningFailureDetails,
        RunbookRunCreationFailureDetail DeprovisioningFailureDetails,
        IReadOnlyList<ProjectDetails> ProjectDetails
    );
}
