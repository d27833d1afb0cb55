/*
 * An execution telemetry event that carries its space, project, runbook, deployment, run,
 * environment and server task, together with a timestamp. Contribute turns the event into snapshot
 * telemetry instances.
 */
using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.SnapshotTelemetry.ExecutionsV2;

public interface IProcessExecutionTelemetryEvent
{
    SpaceId SpaceId { get; }
    ProjectId ProjectId { get; }
    RunbookId RunbookId { get; }
    DeploymentId DeploymentId { get; }
    RunbookRunId RunbookRunId { get; }
    DeploymentEnvironmentId EnvironmentId { get; }
    string ServerTaskName { get; }
    ServerTaskId ServerTaskId { get; }
    DateTimeOffset TimestampEpoch { get; }

    /// <summary>
    /// Returns a list, so one event can produce several instances or none.
    /// </summary>
    List<SnapshotTelemetryInstance> Contribute();
}
