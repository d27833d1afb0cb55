/*
 * Builds ServerTask instances for many kinds of background and user-started work, from space
 * deletion and retention to deployments, runbook runs, imports, exports and ArgoCD health checks.
 * Every method returns a ValueTask and takes a cancellation token last. Space-scoped tasks take a
 * SpaceId, while others, such as orphaned-task cleanup, telemetry and external security group
 * sync, take no space at all.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Runbooks;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Model.LetsEncrypt;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.SupportRequests;

namespace Octopus.Core.Orchestration.ServerTasks;

public interface IServerTaskFactory
{
    ValueTask<ServerTask> CreateDeleteSpaceTask(CancellationToken cancellationToken);
    /// <summary>
    /// Returns a single task for the whole set of machines passed in.
    /// </summary>
    ValueTask<ServerTask> AutomaticallyUpgradeTentacles(SpaceId spaceId, IEnumerable<Machine> machines, CancellationToken cancellationToken);
    ValueTask<ServerTask> ApplyRetentionPolicies(SpaceId spaceId, CancellationToken cancellationToken);
    ValueTask<ServerTask> ApplyAutomaticDeprovisioningRules(SpaceId spaceId, CancellationToken cancellationToken);
    ValueTask<ServerTask> CleanOrphanedTasks(CancellationToken cancellationToken);
    ValueTask<ServerTask> RenewLetsEncryptCertificate(LetsEncryptConfiguration configuration, CancellationToken cancellationToken);
    /// <summary>
    /// The processing date here is a DateTime, while ProcessSubscriptions takes a DateTimeOffset.
    /// </summary>
    ValueTask<ServerTask> ProcessRecurringScheduledDeployments(SpaceId spaceId, DateTime processingDate, CancellationToken cancellationToken);
    ValueTask<ServerTask> SynchronizeCommunityStepTemplates(CancellationToken cancellationToken);
    ValueTask<ServerTask> CheckSystemIntegrity(CancellationToken cancellationToken);
    ValueTask<ServerTask> ProcessSubscriptions(SpaceId spaceId, DateTimeOffset processingDate, long upToEventAutoId, CancellationToken cancellationToken);
    /// <summary>
    /// queueTime is nullable, so the caller may leave the queue time unset.
    /// </summary>
    ValueTask<ServerTask> SynchronizeBuiltInPackageRepository(SpaceId spaceId, DateTimeOffset? queueTime, CancellationToken cancellationToken);
    ValueTask<ServerTask> SynchronizeExternalSecurityGroups(CancellationToken cancellationToken);
    ValueTask<ServerTask> MigrationImport(MigrationImportProperties properties, CancellationToken cancellationToken);
    ValueTask<ServerTask> MigrationPartialExport(MigrationPartialExportProperties properties, CancellationToken cancellationToken);
    /// <summary>
    /// Both export and import take the password as a SensitiveString rather than as a plain string.
    /// </summary>
    ValueTask<ServerTask> ExportProjects(SpaceId spaceId, Project[] projects, SensitiveString password, CancellationToken cancellationToken);
    ValueTask<ServerTask> ImportProjects(SpaceId spaceId, ProjectImportSource importSource, SensitiveString password, CancellationToken cancellationToken);
    ValueTask<ServerTask> ProcessExternalFeedTriggers(CancellationToken cancellationToken);
    ValueTask<ServerTask> ProcessGitTriggers(CancellationToken cancellationToken);

    ValueTask<ServerTask> MigrateGitRunbooks(SpaceId spaceId, ProjectId projectId, RunbookMigration[] runbookMigrations, CancellationToken cancellationToken);
    /// <summary>
    /// Here queueTimeExpiry is a TimeSpan, while IDeploymentFactory takes a nullable DateTimeOffset
    /// expiry. tenant and batchId are nullable, so a deployment can be queued without either.
    /// </summary>
    ValueTask<ServerTask> Deploy(Deployment deployment,
                                 Project project,
                                 Release release,
                                 DeploymentEnvironmentBase environment,
                                 Tenant? tenant,
                                 DateTimeOffset queueTime,
                                 TimeSpan queueTimeExpiry,
                                 ServerTaskWeight weight,
                                 ServerTaskId parentServerTaskId,
                                 ExternalServerTaskId externalId,
                                 string? batchId,
                                 CancellationToken cancellationToken);

    /// <summary>
    /// A sample project deployment needs only the deployment, project, release and environment: no
    /// tenant, queue timing, weight or parent task.
    /// </summary>
    ValueTask<ServerTask> SampleProjectDeployment(Deployment deployment,
                                                  Project project,
                                                  Release release,
                                                  DeploymentEnvironmentBase environment,
                                                  CancellationToken cancellationToken);

    /// <summary>
    /// Mirrors Deploy but takes the runbook, its run and snapshot instead of a release, and has no
    /// external id or batch id.
    /// </summary>
    ValueTask<ServerTask> RunbookRun(Runbook runbook,
                                     RunbookRun runbookRun,
                                     Project project,
                                     RunbookSnapshot runbookSnapshot,
                                     DeploymentEnvironmentBase environment,
                                     Tenant? tenant,
                                     DateTimeOffset queueTime,
                                     TimeSpan queueTimeExpiry,
                                     ServerTaskWeight weight,
                                     ServerTaskId parentServerTaskId,
                                     CancellationToken cancellationToken);

    ValueTask<ServerTask> SendTelemetry(CancellationToken cancellationToken);
    ValueTask<ServerTask> AcquireStepPackagesTask(CancellationToken cancellationToken);
    ValueTask<ServerTask> SendSupportRequest(SupportRequestId supportRequestId, CancellationToken cancellationToken);
    ValueTask<ServerTask> CheckAllArgoCDGatewaysHealth(SpaceId spaceId, CancellationToken cancellationToken);
    /// <summary>
    /// Checks one ArgoCDGateway given directly, while CheckAllArgoCDGatewaysHealth works from a
    /// SpaceId.
    /// </summary>
    ValueTask<ServerTask> CheckSingleArgoCDGatewaysHealth(ArgoCDGateway argoCDGateway, bool isInitialCheck, CancellationToken cancellationToken);
    /// <summary>
    /// Takes a collection of interruption ids, so one task covers several pending interruptions in
    /// a space.
    /// </summary>
    ValueTask<ServerTask> CheckPendingPullRequestCompletionInterruptions(SpaceId spaceId, IEnumerable<InterruptionId> interruptionsIds, CancellationToken cancellationToken);
}
