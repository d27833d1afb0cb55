/*
 * Builds `ServerTask` records for background work: space cleanup, Tentacle upgrades, retention,
 * triggers, migrations, project export and import, deployments, runbook runs and gateway health
 * checks. Each public method first gets a fresh id from `AllocateServerTaskId`, then calls a
 * `ServerTask` constructor with a space (or null for server-wide work), a task name, a description
 * and a queue time, usually taken from the clock. Where work needs input, `WithArguments` stores
 * an argument object using the serializer built once in the constructor. `Apply` and
 * `WithScopeProperties` then add a concurrency tag and scope. The clock, serializer and allocator
 * are the only shared state, and the constructor alone assigns them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Runbooks;
using Octopus.Core.Features.ServerTasks.TaskArguments;
using Octopus.Core.Model;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Model.LetsEncrypt;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.ServerTasks.ArgoCDGatewayHealthCheck;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security;
using Octopus.Core.Security.MasterKey;
using Octopus.Core.Serialization;
using Octopus.Core.Util;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.SupportRequests;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Migrations;
using CalvaDor.Orchestration.ServerTasks.PendingPullRequestCompletionInterruptions;
using CalvaDor.Orchestration.ServerTasks.ProcessRecurringScheduledDeployments;
using CalvaDor.Orchestration.ServerTasks.ProcessSubscriptions;
using CalvaDor.Orchestration.ServerTasks.SendSupportRequest;
using CalvaDor.Orchestration.ServerTasks.Upgrade;
using Octopus.Time;
using RunbookSnapshot = Octopus.Core.Model.Projects.RunbookSnapshot;

namespace CalvaDor.Orchestration.ServerTasks
{
    /// <summary>
    /// Every factory method reads the three fields below and writes none of them, so a single
    /// instance can serve any number of calls after construction.
    /// </summary>
    public class ServerTaskFactory : IServerTaskFactory
    {
        /// <summary>
        /// Supplies the queue time for most tasks. `Deploy` and `RunbookRun` take their queue time
        /// from the caller instead. `SynchronizeBuiltInPackageRepository` uses the clock only when
        /// the caller passes none.
        /// </summary>
        readonly IClock clock;
        /// <summary>
        /// Used by every `WithArguments` call to turn a task's argument object into the form the
        /// task stores. It is built once so all tasks share the same settings.
        /// </summary>
        readonly JsonSerializer serializer;
        /// <summary>
        /// Source of the id that each new task gets through `AllocateServerTaskId`.
        /// </summary>
        readonly IIdAllocator idAllocator;
        /// <summary>
        /// The master key encryption is not kept in a field. It is handed to the initializer
        /// together with the serializer settings, and this class never uses it again.
        /// </summary>
        public ServerTaskFactory(IMasterKeyEncryption masterKeyEncryption, IRelationalStorageSerializerSettingsInitializer serializerInitializer, IClock clock, IIdAllocator idAllocator)
        {
            this.clock = clock;
            this.idAllocator = idAllocator;
            // The private-member contract resolver is set before the initializer runs, so the
            // initializer receives settings that already include it and can build on them.
            var serializerSettings = new JsonSerializerSettings
            {
                ContractResolver = new PrivateMemberContractResolver()
            };
            // `Initialize` must run before `JsonSerializer.Create`, because `Create` reads the
            // settings at that moment. Swapping the two lines would produce a serializer without
            // whatever the initializer configured.
            serializerInitializer.Initialize(serializerSettings, masterKeyEncryption);
            serializer = JsonSerializer.Create(serializerSettings);
        }

        /// <summary>
        /// Server-wide task (null space). The concurrency tag equals the task name, so every
        /// delete-spaces task carries the same tag.
        /// </summary>
        public async ValueTask<ServerTask> CreateDeleteSpaceTask(CancellationToken cancellationToken)
        {
            var taskId = await AllocateServerTaskId(cancellationToken);

            return new ServerTask(
                    null,
                    taskId,
                    ServerTaskNames.DeleteSpaces,
                    "Clean up deleted spaces",
                    clock.GetUtcTime(), TaskWeights.Normal)
            {
                ConcurrencyTag = ServerTaskNames.DeleteSpaces,
            };
        }

        /// <summary>
        /// Space-scoped upgrade of the given machines. The machine ids are read once into the
        /// arguments; an empty sequence yields a task with an empty id list. No concurrency tag is
        /// set.
        /// </summary>
        public async ValueTask<ServerTask> AutomaticallyUpgradeTentacles(SpaceId spaceId, IEnumerable<Machine> machines, CancellationToken cancellationToken)
        {
            // The space check runs before an id is allocated, so a null space throws without using
            // up an id. The other space-scoped methods follow the same order.
            AssertSpaceIdIsNotNull(nameof(spaceId), spaceId);

            var arguments = new UpgradeTaskArguments();

            // `machines` is enumerated here and nowhere else, so a lazy sequence is evaluated just
            // once.
            arguments.MachineIds.AddRange(machines.Select(m => m.Id));

            return new ServerTask(
                    spaceId,
                    await AllocateServerTaskId(cancellationToken),
                    ServerTaskNames.Upgrade,
                    "Automatically Upgrade Tentacles",
                    clock.GetUtcTime(), TaskWeights.Normal)
                .WithArguments(arguments, serializer);
        }

        /// <summary>
        /// The tag is the task name alone, with no space id in it. Retention tasks for different
        /// spaces therefore share one tag, unlike export and import, which prefix the space id.
        /// </summary>
        public async ValueTask<Core.Model.ServerTasks.ServerTask> ApplyRetentionPolicies(SpaceId spaceId, CancellationToken cancellationToken)
        {
            AssertSpaceIdIsNotNull(nameof(spaceId), spaceId);

            return new ServerTask(
                    spaceId,
                    await AllocateServerTaskId(cancellationToken),
                    ServerTaskNames.Retention,
                    "Apply retention policies",
                    clock.GetUtcTime(), TaskWeights.Normal)
            {
                ConcurrencyTag = ServerTaskNames.Retention
            };
        }

        /// <summary>
        /// Same pattern as retention: space-scoped, no arguments, and a tag equal to the name,
        /// shared across spaces.
        /// </summary>
        public async ValueTask<Core.Model.ServerTasks.ServerTask> ApplyAutomaticDeprovisioningRules(SpaceId spaceId, CancellationToken cancellationToken)
        {
            AssertSpaceIdIsNotNull(nameof(spaceId), spaceId);

            return new ServerTask(
                    spaceId,
                    await AllocateServerTaskId(cancellationToken),
                    ServerTaskNames.AutomaticDeprovisioningRules,
                    "Apply automatic deprovisioning rules",
                    clock.GetUtcTime(), TaskWeights.Normal)
            {
                ConcurrencyTag = ServerTaskNames.AutomaticDeprovisioningRules
            };
        }

        /// <summary>
        /// Server-wide task with no arguments and no concurrency tag.
        /// </summary>
        public async ValueTask<Core.Model.ServerTasks.ServerTask> CleanOrphanedTasks(CancellationToken cancellationToken)
        {
            return new ServerTask(
                    null,
                    await AllocateServerTaskId(cancellationToken),
                    ServerTaskNames.FailOrphanedTasks,
                    "Clean orphaned tasks",
                    clock.GetUtcTime(), TaskWeights.Normal);
        }

        /// <summary>
        /// The arguments are derived from the whole configuration through
        /// `FromLetsEncryptConfiguration`. The task is server-wide, so no space check applies.
        /// </summary>
        public async ValueTask<Core.Model.ServerTasks.ServerTask> RenewLetsEncryptCertificate(LetsEncryptConfiguration configuration, CancellationToken cancellationToken)
        {
            var taskArguments = ConfigureLetsEncryptTaskArguments.FromLetsEncryptConfiguration(configuration);
            return new ServerTask(
                    null,
                    await AllocateServerTaskId(cancellationToken),
                    ServerTaskNames.ConfigureLetsEncrypt,
                    "Renew Let's Encrypt SSL Certificate",
                    clock.GetUtcTime(), TaskWeights.Normal)
                .WithArguments(taskArguments, serializer);
        }

        /// <summary>
        /// `processingDate` travels in the arguments and is separate from the queue time, which is
        /// always "now" from the clock. The tag is set after the arguments are attached, and it is
        /// shared by every space.
        /// </summary>
        public async ValueTask<ServerTask> ProcessRecurringScheduledDeployments(SpaceId spaceId, DateTime processingDate, CancellationToken cancellationToken)
        {
            AssertSpaceIdIsNotNull(nameof(spaceId), spaceId);

            return new ServerTask(
                    spaceId,
                    await AllocateServerTaskId(cancellationToken),
                    ServerTaskNames.RecurringScheduledDeployments,
                    "Process recurring scheduled triggers",
                    clock.GetUtcTime(), TaskWeights.Normal)
                .WithArguments(new ProcessRecurringScheduledDeploymentsTaskArguments
                {
                    ProcessingDate = processingDate,
                },
                    serializer)
                .Apply(_ => _.ConcurrencyTag = ServerTaskNames.RecurringScheduledDeployments);
        }

        /// <summary>
        /// The same string literal serves as both the task name and the concurrency tag. Renaming
        /// one without the other would separate tasks that currently share a tag.
        /// </summary>
        public async ValueTask<Core.Model.ServerTasks.ServerTask> SynchronizeCommunityStepTemplates(CancellationToken cancellationToken)
        {
            return new ServerTask(
                    null,
                    await AllocateServerTaskId(cancellationToken),
                    "SyncCommunityActionTemplates",
                    "Synchronize Community Step Templates",
                    clock.GetUtcTime(), TaskWeights.Normal)
            {
                ConcurrencyTag = "SyncCommunityActionTemplates",
            };
        }

        /// <summary>
        /// Server-wide integrity check with no arguments and no concurrency tag.
        /// </summary>
        public async ValueTask<Core.Model.ServerTasks.ServerTask> CheckSystemIntegrity(CancellationToken cancellationToken)
        {
            return new ServerTask(
                    null,
                    await AllocateServerTaskId(cancellationToken),
                    ServerTaskNames.SystemIntegrityCheck,
                    "Check System Integrity",
                    clock.GetUtcTime(), TaskWeights.Normal);
        }

        /// <summary>
        /// The processing date and `upToEventAutoId` go into the arguments, so the processing bound
        /// is fixed when the task is created. The tag is the task name and is shared across spaces.
        /// </summary>
        public async ValueTask<ServerTask> ProcessSubscriptions(SpaceId spaceId, DateTimeOffset processingDate, long upToEventAutoId, CancellationToken cancellationToken)
        {
            AssertSpaceIdIsNotNull(nameof(spaceId), spaceId);

            return new ServerTask(
                    spaceId,
                    await AllocateServerTaskId(cancellationToken),
                    ServerTaskNames.Subscription,
                    "Process subscriptions",
                    clock.GetUtcTime(), TaskWeights.Normal)
                .WithArguments(new ProcessSubscriptionsTaskArguments
                {
                    ProcessingDate = processingDate,
                    UpToEventAutoId = upToEventAutoId,
                },
                    serializer)
                .Apply(_ => _.ConcurrencyTag = ServerTaskNames.Subscription);
        }

        /// <summary>
        /// A non-null `queueTime` is used exactly as given. Null means "now" from the clock. No
        /// arguments and no tag are set.
        /// </summary>
        public async ValueTask<Core.Model.ServerTasks.ServerTask> SynchronizeBuiltInPackageRepository(SpaceId spaceId, DateTimeOffset? queueTime, CancellationToken cancellationToken)
        {
            AssertSpaceIdIsNotNull(nameof(spaceId), spaceId);

            return new ServerTask(
                spaceId,
                await AllocateServerTaskId(cancellationToken),
                ServerTaskNames.SynchronizeBuiltInPackageRepositoryIndex,
                "Re-index built-in package repository",
                queueTime ?? clock.GetUtcTime(), TaskWeights.Normal);
        }

        /// <summary>
        /// Server-wide task whose name is a string literal rather than a `ServerTaskNames` member.
        /// It has no arguments and no tag.
        /// </summary>
        public async ValueTask<Core.Model.ServerTasks.ServerTask> SynchronizeExternalSecurityGroups(CancellationToken cancellationToken)
        {
            return new ServerTask(
                    null,
                    await AllocateServerTaskId(cancellationToken),
                    "SynchronizeExternalSecurityGroupsForUsers",
                    "Synchronize external security groups",
                    clock.GetUtcTime(), TaskWeights.Normal);
        }

        /// <summary>
        /// The description joins package id and version with a dot. For example, id `MyPackage`
        /// with version `1.0.0` gives "Migration (space-import) for package: MyPackage.1.0.0". All
        /// properties go into the arguments, and the tag is the task name.
        /// </summary>
        public async ValueTask<Core.Model.ServerTasks.ServerTask> MigrationImport(MigrationImportProperties properties, CancellationToken cancellationToken)
        {
            return new ServerTask(
                    null,
                    await AllocateServerTaskId(cancellationToken),
                    ServerTaskNames.MigrationImport,
                    $"Migration (space-import) for package: {properties.PackageId}.{properties.PackageVersion}",
                    clock.GetUtcTime(), TaskWeights.Normal)
                .WithArguments(new MigrationImportTaskArguments() { MigrationImportProperties = properties }, serializer)
                .Apply(_ => _.ConcurrencyTag = ServerTaskNames.MigrationImport);
        }

        /// <summary>
        /// Project names are joined with ", ". Two projects `A` and `B` give "…for projects: A, B";
        /// an empty list leaves the text ending in ": ". The tag is the task name, shared
        /// server-wide.
        /// </summary>
        public async ValueTask<Core.Model.ServerTasks.ServerTask> MigrationPartialExport(MigrationPartialExportProperties properties, CancellationToken cancellationToken)
        {
            return new ServerTask(
                    null,
                    await AllocateServerTaskId(cancellationToken),
                    ServerTaskNames.MigrationPartialExport,
                    $"Migration (space-partial-export) for projects: {string.Join(", ", properties.Projects)}",
                    clock.GetUtcTime(), TaskWeights.Normal)
                .WithArguments(new MigrationPartialExportTaskArguments() { MigrationPartialExportProperties = properties }, serializer)
                .Apply(_ => _.ConcurrencyTag = ServerTaskNames.MigrationPartialExport);
        }

        /// <summary>
        /// The pluralised description works like this: one project named `Web` gives "Export
        /// project Web"; `Web` and `Api` give "Export projects Web, Api"; zero projects give
        /// "Export projects ". This method does not call `AssertSpaceIdIsNotNull`.
        /// </summary>
        public async ValueTask<Core.Model.ServerTasks.ServerTask> ExportProjects(SpaceId spaceId, Project[] projects, SensitiveString password, CancellationToken cancellationToken)
        {
            var taskDescription = $"Export project{(projects.Length == 1 ? "" : "s")} {string.Join(", ", projects.Select(p => p.Name))}";

            // The password is placed in the arguments and serialized with the shared serializer.
            // Prefixing the space id to the tag, as in `{spaceId}-{ExportProjects name}`, keeps
            // exports in different spaces on separate tags.
            return new ServerTask(
                    spaceId,
                    await AllocateServerTaskId(cancellationToken),
                    ServerTaskNames.ExportProjects,
                    taskDescription,
                    clock.GetUtcTime(), TaskWeights.Normal)
                .WithArguments(new ProjectExportTaskArguments { ProjectIds = projects.Select(x => x.Id.ToProjectId()).ToArray(), Password = password }, serializer)
                .Apply(_ => _.ConcurrencyTag = $"{spaceId}-{ServerTaskNames.ExportProjects}");
        }

        /// <summary>
        /// The builder holds only fixed text, so the description is always "Project import"
        /// whatever the source. The space id appears both in the arguments and as the tag prefix.
        /// </summary>
        public async ValueTask<Core.Model.ServerTasks.ServerTask> ImportProjects(SpaceId spaceId, ProjectImportSource importSource, SensitiveString password, CancellationToken cancellationToken)
        {
            var description = new System.Text.StringBuilder("Project import");

            return new ServerTask(
                    spaceId,
                    await AllocateServerTaskId(cancellationToken),
                    ServerTaskNames.ImportProjects,
                    description.ToString(),
                    clock.GetUtcTime(), TaskWeights.Normal)
                .WithArguments(new ImportTaskArguments
                {
                    SpaceId = spaceId,
                    ImportSource = importSource,
                    Password = password
                },
                    serializer)
                .Apply(_ => _.ConcurrencyTag = $"{spaceId}-{ServerTaskNames.ImportProjects}");
        }

        /// <summary>
        /// Wraps `CreateServerTaskWithName` with the deploy task name. The tenant is passed twice:
        /// as the object, which feeds the concurrency tag, and as a converted id, which feeds the
        /// scope. With no tenant, both are null.
        /// </summary>
        public async ValueTask<Core.Model.ServerTasks.ServerTask> Deploy(Core.Model.Projects.Deployment deployment,
                                                                                Project project,
                                                                                Core.Model.Projects.Release release,
                                                                                DeploymentEnvironmentBase environment,
                                                                                Tenant? tenant,
                                                                                DateTimeOffset queueTime,
                                                                                TimeSpan queueTimeExpiry,
                                                                                ServerTaskWeight weight,
                                                                                ServerTaskId? parentServerTaskId,
                                                                                ExternalServerTaskId? externalId,
                                                                                string batchId,
                                                                                CancellationToken cancellationToken)
        {
            // The description text comes from `Deployment.GetTaskDescription`. This method only
            // forwards it.
            var taskDescription = Core.Model.Projects.Deployment.GetTaskDescription(project, release, environment, tenant);

            return await CreateServerTaskWithName(deployment, project, environment, tenant, queueTime, queueTimeExpiry, taskDescription, tenant?.Id.ToTenantId(), ServerTaskNames.Deploy, weight, parentServerTaskId, externalId, batchId, cancellationToken);
        }

        /// <summary>
        /// Uses the caller's queue time, weight, parent, external id and batch id instead of the
        /// clock. The tag is `tenant/project/environment`. For example, with no tenant, project
        /// `Projects-1` and environment `Environments-2`, the tag is `/Projects-1/Environments-2`;
        /// the empty tenant segment keeps the leading slash. Scope covers project, environment and
        /// tenant.
        /// </summary>
        async ValueTask<Core.Model.ServerTasks.ServerTask> CreateServerTaskWithName(Core.Model.Projects.Deployment deployment, Project project, DeploymentEnvironmentBase environment, Tenant? tenant, DateTimeOffset queueTime, TimeSpan queueTimeExpiry, string description, TenantId? tenantId, string name, ServerTaskWeight weight, ServerTaskId? parentServerTaskId, ExternalServerTaskId? externalId, string batchId,
            CancellationToken cancellationToken)
        {
            return new ServerTask(deployment.SpaceId,
                    await AllocateServerTaskId(cancellationToken),
                    name,
                    description,
                    queueTime,
                    weight,
                    parentServerTaskId,
                    externalId,
                    batchId)
                {
                    QueueTimeExpiry = queueTimeExpiry,
                }.WithArguments(new DeploymentTaskArguments(deployment.Id), serializer)
                .Apply(_ => _.ConcurrencyTag = $"{tenant?.Id ?? string.Empty}/{project.Id}/{environment.Id}")
                .WithScopeProperties(project.Id.ToProjectId(), environment.Id.ToDeploymentEnvironmentId(), tenantId);
        }

        /// <summary>
        /// Creates the task through `CreateHistorical` in state `Success`, so the record is
        /// complete from the start. Its tag has no tenant segment: `Projects-1/Environments-2`
        /// rather than the `/Projects-1/Environments-2` a tenantless `Deploy` produces. Scope
        /// covers project and environment only.
        /// </summary>
        public async ValueTask<Core.Model.ServerTasks.ServerTask> SampleProjectDeployment(Core.Model.Projects.Deployment deployment, Project project, Core.Model.Projects.Release release, DeploymentEnvironmentBase environment, CancellationToken cancellationToken)
        {
            var queueTime = clock.GetUtcTime();
            var taskDescription = $"Sample Deploy {project.Name} release {release.Version} to {environment.Name}";

            return Core.Model.ServerTasks.ServerTask.CreateHistorical(ServerTaskState.Success, project.SpaceId, await AllocateServerTaskId(cancellationToken), ServerTaskNames.Deploy, taskDescription, queueTime, false)
                .WithArguments(new DeploymentTaskArguments(deployment.Id), serializer)
                .Apply(_ => _.ConcurrencyTag = $"{project.Id}/{environment.Id}")
                .WithScopeProperties(project.Id.ToProjectId(), environment.Id.ToDeploymentEnvironmentId());
        }

        /// <summary>
        /// The space comes from `runbookRun`, not from the project. The computed text below is
        /// passed as the description. Queue time, expiry, weight and parent come from the caller.
        /// No external id or batch id is set.
        /// </summary>
        public async ValueTask<Core.Model.ServerTasks.ServerTask> RunbookRun(Runbook runbook,
                                                                                    RunbookRun runbookRun,
                                                                                    Project project,
                                                                                    RunbookSnapshot? runbookSnapshot,
                                                                                    DeploymentEnvironmentBase environment,
                                                                                    Tenant? tenant,
                                                                                    DateTimeOffset queueTime,
                                                                                    TimeSpan queueTimeExpiry,
                                                                                    ServerTaskWeight weight,
                                                                                    ServerTaskId? parentServerTaskId,
                                                                                    CancellationToken cancellationToken)
        {
            var tenantId = tenant?.Id.ToTenantId();
            // This is computed before the id is allocated, so an unsupported runbook identifier
            // throws without using up an id.
            var concurrencyRunbookId = ConcurrencyRunbookId(runbook.Id);
            // With runbook `Backup`, environment `Prod` and tenant `Tenant A`, the text is "Run
            // Backup on Prod for Tenant A". With no tenant it is "Run Backup on Prod".
            var taskName = $"Run {runbook.Name} on {environment.Name}{(tenant == null ? "" : $" for {tenant.Name}")}";

            // The tag is `tenant/project/runbook/environment`, so runs of different runbooks in
            // the same project and environment get separate tags. Scope also carries the runbook's
            // legacy string id.
            return new ServerTask(runbookRun.SpaceId,
                    await AllocateServerTaskId(cancellationToken),
                    ServerTaskNames.RunbookRun,
                    taskName,
                    queueTime,
                    weight,
                    parentServerTaskId)
                {
                    QueueTimeExpiry = queueTimeExpiry
                }.WithArguments(new RunbookRunTaskArguments(runbookRun.Id), serializer)
                .Apply(_ => _.ConcurrencyTag = $"{tenant?.Id ?? string.Empty}/{project.Id}/{concurrencyRunbookId}/{environment.Id}")
                .WithScopeProperties(project.Id.ToProjectId(), environment.Id.ToDeploymentEnvironmentId(), tenantId, runbook.Id.ToLegacyStringId());
        }

        /// <summary>
        /// A database runbook id is used exactly as stored. A Git runbook's slug is hashed, and the
        /// first 20 bytes (160 bits) are Base32-encoded into 32 characters. This gives a
        /// fixed-length token whatever the slug length, and the same slug always gives the same
        /// token. Any other identifier type throws `ArgumentOutOfRangeException`.
        /// </summary>
        string ConcurrencyRunbookId(RunbookIdentifier id)
        {
            return id switch
            {
                RunbookDatabaseId databaseId => databaseId.Value,
                RunbookGitId gitRunbookId => Base32.Encode(gitRunbookId.Slug.ToSha256().Take(20).ToArray()),
                _ => throw new ArgumentOutOfRangeException("Cannot generate a concurrency Runbook Id for the given Runbook Identifier")
            };
        }

        /// <summary>
        /// The tag is this exact literal text. Every external-feed trigger task shares it, and
        /// anything that matches on the tag must use the same text.
        /// </summary>
        public async ValueTask<Core.Model.ServerTasks.ServerTask> ProcessExternalFeedTriggers(CancellationToken cancellationToken)
        {
            return new ServerTask(
                    null,
                    await AllocateServerTaskId(cancellationToken),
                    ServerTaskNames.ProcessExternalFeedTriggers,
                    "Process external feed triggers",
                    clock.GetUtcTime(), TaskWeights.Normal)
            {
                ConcurrencyTag = "BuiltInTasks.ProcessExternalFeedTriggers.Name",
            };
        }

        /// <summary>
        /// Same pattern as external-feed triggers: server-wide, no arguments, and a fixed literal
        /// tag shared by all Git trigger tasks.
        /// </summary>
        public async ValueTask<Core.Model.ServerTasks.ServerTask> ProcessGitTriggers(CancellationToken cancellationToken)
        {
            return new ServerTask(
                    null,
                    await AllocateServerTaskId(cancellationToken),
                    ServerTaskNames.ProcessGitTriggers,
                    "Process Git Triggers",
                    clock.GetUtcTime(), TaskWeights.Normal)
            {
                ConcurrencyTag = "BuiltInTasks.ProcessGitTriggers.Name",
            };
        }

        /// <summary>
        /// Space and project are stored in both the task and the arguments, alongside the migration
        /// list. The literal tag holds no space or project id, so migrations for all projects share
        /// one tag.
        /// </summary>
        public async ValueTask<Core.Model.ServerTasks.ServerTask> MigrateGitRunbooks(SpaceId spaceId,
                                                                                            ProjectId projectId,
                                                                                            RunbookMigration[] runbookMigrations,
                                                                                            CancellationToken cancellationToken)
        {
            return new ServerTask(
                    spaceId,
                    await AllocateServerTaskId(cancellationToken),
                    ServerTaskNames.MigrateGitRunbooks,
                    "Migrate Git Runbook History",
                    clock.GetUtcTime(), TaskWeights.Normal)
                .WithArguments(new MigrateGitRunbooksTaskArguments(spaceId, projectId, runbookMigrations), serializer)
                .Apply(_ => _.ConcurrencyTag = "BuiltInTasks.MigrateGitRunbooks.Name");
        }

        /// <summary>
        /// Server-wide task with no arguments and no concurrency tag.
        /// </summary>
        public async ValueTask<Core.Model.ServerTasks.ServerTask> SendTelemetry(CancellationToken cancellationToken)
        {
            return new ServerTask(
                    null,
                    await AllocateServerTaskId(cancellationToken),
                    ServerTaskNames.SendTelemetry,
                    "Send Telemetry",
                    clock.GetUtcTime(), TaskWeights.Normal);
        }

        /// <summary>
        /// Server-wide task with no arguments and no concurrency tag.
        /// </summary>
        public async ValueTask<Core.Model.ServerTasks.ServerTask> AcquireStepPackagesTask(CancellationToken cancellationToken)
        {
            return new ServerTask(
                    null,
                    await AllocateServerTaskId(cancellationToken),
                    ServerTaskNames.AcquireStepPackages,
                    "Acquire Step Packages",
                    clock.GetUtcTime(), TaskWeights.Normal);
        }

        /// <summary>
        /// Only the support request id goes into the arguments; the task itself is server-wide and
        /// untagged.
        /// </summary>
        public async ValueTask<Core.Model.ServerTasks.ServerTask> SendSupportRequest(SupportRequestId supportRequestId, CancellationToken cancellationToken)
        {
            return new ServerTask(
                    null,
                    await AllocateServerTaskId(cancellationToken),
                    ServerTaskNames.SendSupportRequest,
                    "Send Support Request",
                    clock.GetUtcTime(), TaskWeights.Normal)
                .WithArguments(new SendSupportRequestTaskArguments(supportRequestId), serializer);
        }

        /// <summary>
        /// Shares its task name with `CheckSingleArgoCDGatewaysHealth`. Only the arguments
        /// (`ForAll` here versus `ForSingleGateway` there) tell the two kinds apart. No space check
        /// and no tag are applied.
        /// </summary>
        public async ValueTask<ServerTask> CheckAllArgoCDGatewaysHealth(SpaceId spaceId, CancellationToken cancellationToken)
        {
            return new ServerTask(
                    spaceId,
                    await AllocateServerTaskId(cancellationToken),
                    "ArgoCDGatewayHealthCheck",
                    "Check health for all Argo CD Gateways",
                    clock.GetUtcTime(), TaskWeights.Normal)
                .WithArguments(ArgoCDGatewayHealthCheckTaskArguments.ForAll(), serializer);
        }

        /// <summary>
        /// The space comes from the gateway itself. `isInitialCheck` changes only the description
        /// ("Initial Health check for X" versus "Check health for X"); the arguments are the same
        /// either way.
        /// </summary>
        public async ValueTask<ServerTask> CheckSingleArgoCDGatewaysHealth(ArgoCDGateway argoCDGateway, bool isInitialCheck, CancellationToken cancellationToken)
        {
            return new ServerTask(
                    argoCDGateway.SpaceId,
                    await AllocateServerTaskId(cancellationToken),
                    "ArgoCDGatewayHealthCheck",
                    isInitialCheck ? $"Initial Health check for {argoCDGateway.Name}" : $"Check health for {argoCDGateway.Name}",
                    clock.GetUtcTime(), TaskWeights.Normal)
                .WithArguments(ArgoCDGatewayHealthCheckTaskArguments.ForSingleGateway(argoCDGateway), serializer);
        }

        /// <summary>
        /// Interruption ids are unwrapped to their raw values and copied to an array, so the
        /// sequence is enumerated once. An empty sequence yields an empty array. No tag is set.
        /// </summary>
        public async ValueTask<ServerTask> CheckPendingPullRequestCompletionInterruptions(SpaceId spaceId, IEnumerable<InterruptionId> interruptionsIds, CancellationToken cancellationToken)
        {
            return new ServerTask(
                    spaceId,
                    await AllocateServerTaskId(cancellationToken),
                    "CheckPendingPullRequestCompletionInterruptions",
                    "Check pull requests linked to pending interruptions",
                    clock.GetUtcTime(), TaskWeights.Normal)
                .WithArguments(
                    new CheckPendingPullRequestCompletionInterruptionsTaskArguments(interruptionsIds.Select(i => i.Value).ToArray()),
                    serializer);
        }

        /// <summary>
        /// Accepts a nullable `SpaceId` so callers can pass anything, and throws
        /// `ArgumentOutOfRangeException` (not `ArgumentNullException`) with the parameter name each
        /// caller supplies through `nameof`.
        /// </summary>
        static void AssertSpaceIdIsNotNull(string paramName, SpaceId? spaceId)
        {
            if (spaceId is null)
                throw new ArgumentOutOfRangeException(paramName, @"spaceId cannot be null");
        }

        /// <summary>
        /// Each call asks the allocator for a new id keyed to `ServerTask` with a string id type,
        /// then converts it with `ToServerTaskId`. Cancellation is passed through, so a cancelled
        /// allocation aborts task creation before any `ServerTask` is built.
        /// </summary>
        async ValueTask<ServerTaskId> AllocateServerTaskId(CancellationToken cancellationToken)
        {
            return (await idAllocator.AllocateIdAsync<ServerTask, string>(cancellationToken)).ToServerTaskId();
        }
    }
}
