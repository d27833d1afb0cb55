/*
 * Builds runbook run requests for a runbook. There is one request per environment, or one per
 * environment and tenant pair when tenant IDs or tenant tag names are given. CreateRunsFor first
 * expands the tenant selection, then calls CreateRunbookRunResource once for each combination, one
 * after another. Each call works out guided failure, the snapshot, the prompted variable values
 * and the included and excluded machines, and throws RunbookRunCreationFailedException as soon as
 * any of them fails. The static helpers find a snapshot by id or by name, and work out guided
 * failure from the environment or from a Git runbook's own default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Variables;
using Octopus.Core.Model.Channels;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.DebugMode;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Variables;
using DeploymentEnvironmentBase = Octopus.Core.Model.Environments.DeploymentEnvironmentBase;

namespace Octopus.Core.Features.Runbooks
{
    public class RunbookRunResourceFactory : IRunbookRunResourceFactory
    {
        readonly IMachineLocator machineLocator;
        readonly IVariableService variableService;
        readonly TagTesterFactory tagTesterFactory;
        /// <summary>
        /// Used for the tenant queries in CreateRunsFor and passed on to the static helpers and the
        /// machine locator.
        /// </summary>
        readonly IOctopusQueryExecutor queryExecutor;
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;
        /// <summary>
        /// Loads the full snapshot document, using the id that ResolveSnapshotByNameOrId returns.
        /// </summary>
        readonly IDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore;

        public RunbookRunResourceFactory(
            IMachineLocator machineLocator,
            IVariableService variableService,
            TagTesterFactory tagTesterFactory,
            IOctopusQueryExecutor queryExecutor,
            ICanonicalTagNameMapper canonicalTagNameMapper,
            IDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore)
        {
            this.machineLocator = machineLocator;
            this.variableService = variableService;
            this.tagTesterFactory = tagTesterFactory;
            this.queryExecutor = queryExecutor;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
            this.runbookSnapshotDocumentStore = runbookSnapshotDocumentStore;
        }

        /// <summary>
        /// Runs are built in order, environment first and then tenant, and each one is awaited
        /// before the next begins. If any run fails, the exception ends the loop and the runs built
        /// so far are not returned. Example: 2 environments, tenant IDs [A, B] and a tag that
        /// matches [B, C] give the list [B, C, A, B]. Distinct reduces it to three tenants, so six
        /// resources come back.
        /// </summary>
        public async Task<IEnumerable<CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns.RunbookRunResource>> CreateRunsFor(
            RunbookIdentifier runbookId,
            CalvaDor.MessageContracts.Features.DeploymentEnvironments.DeploymentEnvironmentId[] environmentIds,
            CalvaDor.MessageContracts.Features.Tenants.TenantId[] tenantIds,
            string[] tenantTagNames,
            string[] specificMachineIds,
            string[] excludeMachineIds,
            IReadOnlyDictionary<string, string> forms,
            CalvaDor.MessageContracts.ReferenceCollection skipActions,
            DateTimeOffset? queueTime,
            DateTimeOffset? queueTimeExpiry,
            bool forcePackageDownload,
            bool? useGuidedFailure,
            DebugMode? debugMode,
            CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.PriorityMode? priorityMode,
            bool failTargetDiscovery,
            string runbookSnapshotNameOrId,
            Runbook runbook,
            CalvaDor.MessageContracts.Features.Itsm.ChangeRequestSettings[] changeRequestSettings,
            CancellationToken cancellationToken)
        {
            // An empty environment array is rejected before any query runs. Without at least one
            // environment, the loop below would quietly return nothing.
            if (environmentIds.None())
                throw new RunbookRunCreationFailedException("An EnvironmentId must be supplied.", true);

            // An explicit snapshot name or id takes precedence over the runbook's published
            // snapshot. The chosen value is then resolved again for every run.
            var snapshotNameOrId = runbookSnapshotNameOrId ?? runbook.PublishedRunbookSnapshotId;

            // The tenant filter is on if either array has entries. Both arrays are read with
            // Any(), so neither may be null.
            var useTenantFilter = tenantIds.Any() || tenantTagNames.Any();

            var runbookRuns = new List<CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns.RunbookRunResource>();
            var deployTenants = new List<CalvaDor.MessageContracts.Features.Tenants.TenantId>();

            if (useTenantFilter)
            {
                // Add the tenants from tenant tags
                if (tenantTagNames.Any())
                {
                    // Tenants whose tags match the given tag names are added first, and disabled
                    // tenants are left out.
                    deployTenants.AddRange(queryExecutor
                        .Query<Core.Model.Tenants.Tenant>()
                        .FilterTenantsByTags(canonicalTagNameMapper, tenantTagNames)
                        .Where(t => !t.IsDisabled)
                        .Select(x => x.Id.ToTenantId()));
                }

                if (tenantIds.Any())
                {
                    // The "*" entry means every enabled tenant with a project-environment link to
                    // this runbook's project. When "*" is present, any other IDs in the array are
                    // not added.
                    if (tenantIds.Contains("*".ToTenantId()))
                    {
                        deployTenants.AddRange(queryExecutor
                            .Query<Core.Model.Tenants.Tenant>()
                            .Where(row => row.ProjectEnvironments.Any(pe => pe.ProjectId == runbook.ProjectId))
                            .Where(t => !t.IsDisabled)
                            .Select(row => row.Id.ToTenantId()));
                    }
                    else
                    {
                        // Explicit IDs are added as given. Unlike the two queries above, they are
                        // not checked here for being disabled or linked to the project.
                        deployTenants.AddRange(tenantIds);
                    }
                }
            }

            foreach (var environmentId in environmentIds)
            {
                // If the filter is on but no tenants were found, for example because the tags
                // match only disabled tenants, this environment gets no run. The method can then
                // return an empty list without raising an error.
                if (useTenantFilter)
                {
                    // Distinct keeps a tenant that was found both by tag and by ID from being run
                    // twice for the same environment.
                    foreach (var tenantId in deployTenants.Distinct())
                    {
                        var deploy = await CreateRunbookRunResource(
                                runbook.SpaceId,
                                runbook.ProjectId,
                                environmentId,
                                runbookId,
                                forcePackageDownload,
                                debugMode,
                                priorityMode,
                                snapshotNameOrId,
                                specificMachineIds,
                                excludeMachineIds,
                                forms,
                                skipActions,
                                useGuidedFailure,
                                failTargetDiscovery,
                                queueTime,
                                queueTimeExpiry,
                                changeRequestSettings,
                                tenantId,
                                cancellationToken)
                            .ConfigureAwait(false);

                        runbookRuns.Add(deploy);
                    }
                }
                else
                {
                    // With no tenant filter, a single untenanted run is made for each environment,
                    // and its tenant id is null.
                    var deploy = await CreateRunbookRunResource(
                            runbook.SpaceId,
                            runbook.ProjectId,
                            environmentId,
                            runbookId,
                            forcePackageDownload,
                            debugMode,
                            priorityMode,
                            snapshotNameOrId,
                            specificMachineIds,
                            excludeMachineIds,
                            forms,
                            skipActions,
                            useGuidedFailure,
                            failTargetDiscovery,
                            queueTime,
                            queueTimeExpiry,
                            changeRequestSettings,
                            null,
                            cancellationToken)
                        .ConfigureAwait(false);

                    runbookRuns.Add(deploy);
                }
            }

            return runbookRuns;
        }

        /// <summary>
        /// The steps run in a fixed order: guided failure, snapshot id, snapshot document, prompted
        /// variables, specific machines, then excluded machines. Each failure throws
        /// RunbookRunCreationFailedException, so a resource is returned only when every lookup
        /// succeeded. The snapshot is resolved again on every call, including each tenant in the
        /// same environment.
        /// </summary>
        internal async Task<CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns.RunbookRunResource> CreateRunbookRunResource(
            CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId,
            CalvaDor.MessageContracts.Features.Projects.ProjectId projectId,
            CalvaDor.MessageContracts.Features.DeploymentEnvironments.DeploymentEnvironmentId environmentId,
            RunbookIdentifier runbookId,
            bool forcePackageDownload,
            DebugMode? debugMode,
            CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.PriorityMode? priorityMode,
            string snapshotNameOrId,
            string[] specificMachineIds,
            string[] excludeMachineIds,
            IReadOnlyDictionary<string, string> forms,
            CalvaDor.MessageContracts.ReferenceCollection skipActions,
            bool? useGuidedFailure,
            bool failTargetDiscovery,
            DateTimeOffset? queueTime,
            DateTimeOffset? queueTimeExpiry,
            CalvaDor.MessageContracts.Features.Itsm.ChangeRequestSettings[] changeRequestSettings,
            CalvaDor.MessageContracts.Features.Tenants.TenantId? tenantId,
            CancellationToken cancellationToken)
        {
            // If no value is provided for UseGuidedFailure, we use the environment default.
            var resolvedGuidedFailure = useGuidedFailure ?? await ResolveGuidedFailure(environmentId, queryExecutor, cancellationToken);

            // The name or id is turned into a snapshot id first, because the document store is
            // keyed by id and the resource records that id.
            var snapshotId = await ResolveSnapshotByNameOrId(snapshotNameOrId, projectId, queryExecutor, cancellationToken).ConfigureAwait(false);
            var snapshot = await runbookSnapshotDocumentStore.GetAsync(snapshotId, cancellationToken).ConfigureAwait(false);
            // Prompted variables are resolved against this environment and runbook. The resulting
            // dictionary becomes the resource's FormValues.
            var resolvedSnapshotVariablesResult = await TryResolvePromptedVariablesByNameOrId(
                    snapshot,
                    environmentId,
                    runbookId,
                    forms,
                    cancellationToken)
                .ConfigureAwait(false);

            if (!resolvedSnapshotVariablesResult.Succeeded)
                throw new RunbookRunCreationFailedException(resolvedSnapshotVariablesResult.Message, true);

            // Machine names or ids are resolved into the Machines list that the resource stores. A
            // name that cannot be resolved stops the run instead of being dropped.
            var specificMachines = machineLocator.ResolveMachinesByNamesOrIds(specificMachineIds, queryExecutor);
            if (!specificMachines.Succeeded)
            {
                throw new RunbookRunCreationFailedException(specificMachines.Message, true);
            }

            var excludedMachines = machineLocator.ResolveMachinesByNamesOrIds(excludeMachineIds, queryExecutor);
            if (!excludedMachines.Succeeded)
            {
                throw new RunbookRunCreationFailedException(excludedMachines.Message, true);
            }

            // DebugMode and Priority are passed on by their enum names, wrapped in message value
            // types, and stay null when not given. TenantId is null for untenanted runs.
            return new CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns.RunbookRunResource
            {
                EnvironmentId = environmentId,
                RunbookId = runbookId.ToLegacyStringId(),
                ProjectId = projectId,
                RunbookSnapshotId = snapshotId,
                ForcePackageDownload = forcePackageDownload,
                UseGuidedFailure = resolvedGuidedFailure,
                DebugMode = debugMode == null ? null : new CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DebugModeValue.DebugModeValue(debugMode.Value.ToString()),
                Priority = priorityMode.HasValue ? new CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.PriorityModeValue(priorityMode.Value.ToString()) : null,
                FailTargetDiscovery = failTargetDiscovery,
                SpecificMachineIds = specificMachines.Machines,
                ExcludedMachineIds = excludedMachines.Machines,
                SkipActions = skipActions,
                QueueTime = queueTime,
                QueueTimeExpiry = queueTimeExpiry,
                TenantId = tenantId,
                FormValues = resolvedSnapshotVariablesResult.VariableDict,
                SpaceId = spaceId,
                ChangeRequestSettings = changeRequestSettings
            };
        }

        /// <summary>
        /// The collection receives the default prompted values first and then the snapshot's
        /// variables. The parser then reads the user's values against a scope made only of the
        /// runbook and the environment. The scope has no tenant, so the same forms give the same
        /// result for every tenant in an environment.
        /// </summary>
        internal async Task<VariableResult> TryResolvePromptedVariablesByNameOrId(RunbookSnapshot snapshot,
            CalvaDor.MessageContracts.Features.DeploymentEnvironments.DeploymentEnvironmentId environmentId,
            RunbookIdentifier runbookId,
            IReadOnlyDictionary<string, string> userProvidedVariables,
            CancellationToken cancellationToken)
        {
            var variablesCollection = new VariableCollection();
            var (lhsVariables, lhsDefaultPromptedVariableValues) = await this.variableService
                .AsUserWithAllPermissions()
                .GetVariables(snapshot, cancellationToken);

            variablesCollection.AddRange(lhsDefaultPromptedVariableValues);

            variablesCollection.AddRange(lhsVariables);

            // The runbook is scoped by its legacy string id and the environment by its raw value,
            // so that they match how the variables are scoped.
            var lhsScope = new ScopeSpecificationBuilder(ScopeField.Runbook, (ScopeValue)runbookId.ToLegacyStringId())
                .Set(ScopeField.Environment, environmentId.Value)
                .Build();

            var variableParser = new VariableParser(variablesCollection, lhsScope, tagTesterFactory);
            var variableResult = variableParser.ParseVariables(userProvidedVariables);
            return variableResult;
        }

        /// <summary>
        /// Tries the value as a document id first. If nothing loads, it looks for a snapshot in the
        /// given project whose Name equals the value and takes the first match. Example: "Snapshot
        /// 3" does not load as an id, so it is looked up by name within the project.
        /// </summary>
        internal static async Task<string> ResolveSnapshotByNameOrId(string snapshotNameOrId, CalvaDor.MessageContracts.Features.Projects.ProjectId projectId, IOctopusQueryExecutor queryExecutor, CancellationToken cancellationToken)
        {
            var resolvedSnapshotId = (await queryExecutor.LoadAsync<RunbookSnapshot>(snapshotNameOrId, cancellationToken)) ??
                                     queryExecutor.Query<RunbookSnapshot>().Where(s => s.ProjectId == projectId)
                                         .Where(s => s.Name == snapshotNameOrId).FirstOrDefault();
            // Neither an id match nor a name match was found. The message repeats the value that
            // was asked for.
            if (resolvedSnapshotId == null)
                throw new RunbookRunCreationFailedException($"Could not locate snapshot with a name or id of {snapshotNameOrId}", true);

            return resolvedSnapshotId.Id;
        }

        /// <summary>
        /// Loads the environment and returns its UseGuidedFailure setting. It is used when the
        /// caller gave no explicit value.
        /// </summary>
        public static async Task<bool> ResolveGuidedFailure(CalvaDor.MessageContracts.Features.DeploymentEnvironments.DeploymentEnvironmentId environmentId, IOctopusQueryExecutor queryExecutor, CancellationToken cancellationToken)
        {
            var environment = await queryExecutor.LoadAsync<DeploymentEnvironmentBase>(environmentId.Value, cancellationToken);
            return environment.UseGuidedFailure;
        }

        /// <summary>
        /// Resolves guided failure for a Git runbook run in this order: the run's own flag, then
        /// the runbook's DefaultGuidedFailureMode, then the environment.
        /// </summary>
        public static async Task<bool> ResolveGitRunbookGuidedFailure(
            Runbook runbook,
            CalvaDor.MessageContracts.Features.Projects.Runbooks.RunGitRunbookRun run,
            IOctopusQueryExecutor queryExecutor,
            CancellationToken cancellationToken)
        {
            // Only true overrides the defaults. A false flag falls through, so the runbook or the
            // environment can still turn guided failure on.
            if (run.UseGuidedFailure) return true;

            switch (runbook.DefaultGuidedFailureMode)
            {
                case GuidedFailureMode.Off:
                    return false;
                case GuidedFailureMode.On:
                    return true;
                // Any mode other than Off or On falls back to the run's environment setting
                // through ResolveGuidedFailure.
                default:
                    return await RunbookRunResourceFactory.ResolveGuidedFailure(run.EnvironmentId, queryExecutor, cancellationToken);
            }
        }
    }
}
