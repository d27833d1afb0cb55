/*
 * Groups ten read-only document stores into one immutable positional record, so a consumer can
 * take every store it needs for reading deployments, runbook runs, their processes, projects,
 * lifecycles, releases, runbook snapshots, variable sets and server tasks as a single value.
 */
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;

/// <summary>
/// Each parameter becomes an init-only property, and record equality compares these stores member
/// by member. Five stores are keyed by a typed identifier and five by a plain string.
/// </summary>
public record ArgoCDActionInvokedAnalyticsEventDataSource(
    IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> DeploymentProcessStore,
    IReadOnlyDocumentStore<Deployment, DeploymentId> DeploymentStore,
    IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> RunbookProcessStore,
    IReadOnlyDocumentStore<RunbookRun, string> RunbookStore,
    IReadOnlyDocumentStore<Project, string> ProjectStore,
    IReadOnlyDocumentStore<Lifecycle, string> LifecycleStore,
    IReadOnlyDocumentStore<Release, ReleaseId> ReleaseStore,
    IReadOnlyDocumentStore<RunbookSnapshot, string> RunbookSnapshotStore,
    IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> VariableSetStore,
    IReadOnlyDocumentStore<ServerTask, string> ServerTaskStore);
