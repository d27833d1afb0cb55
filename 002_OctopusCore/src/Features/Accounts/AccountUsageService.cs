/*
 * Builds an AccountUsageResource that lists everywhere an account is referenced: variable sets,
 * deployment and runbook processes, deployment targets and tenant variables, plus the releases and
 * runbook snapshots that captured them. BuildAccountUsageResource first fetches the raw references
 * grouped by relationship. It then widens them with further queries into releases, snapshots and
 * library variable sets, collecting project, runbook, target and tenant ids along the way. Those
 * parents are loaded in bulk into dictionaries keyed by id and handed, with the shared resource,
 * to the Determine methods, each of which appends one section. DetermineProjectVariableUsage must
 * run before the snapshot variable methods, because they reuse any project entry it has already
 * created.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Accounts.MessageContracts;
using Octopus.Core.Features.DeploymentTargets.View;
using Octopus.Core.Features.Releases;
using Octopus.Core.Features.RelatedDocuments;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Database.Deletion;
using Octopus.Core.Persistence.Database.Indexes;
using Octopus.Core.Persistence.Database.Indexes.Relationships;
using Octopus.Core.RelationalStorage;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Variables.Special;
using Serilog;

namespace Octopus.Core.Features.Accounts
{
    /// <summary>
    /// Holds only injected collaborators and keeps no per-call state, so one instance can serve
    /// repeated calls; every call builds a fresh resource.
    /// </summary>
    public class AccountUsageService
    {
        /// <summary>
        /// Protected and not readonly, unlike the other dependencies, so a derived type can read or
        /// reassign it after construction.
        /// </summary>
        protected IDocumentUsageFinder UsageFinder;
        private readonly IOctopusQueryExecutor queryExecutor;
        private readonly IRelatedDocumentLoader relatedDocumentLoader;
        /// <summary>
        /// Used only through relatedDocumentLoader, to fetch the releases tied to frozen library
        /// variable set snapshots.
        /// </summary>
        private readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseStore;

        public AccountUsageService(IDocumentUsageFinder usageFinder,
            IOctopusQueryExecutor queryExecutor,
            IRelatedDocumentLoader relatedDocumentLoader,
            IReadOnlyDocumentStore<Release, ReleaseId> releaseStore)
        {
            UsageFinder = usageFinder;
            this.queryExecutor = queryExecutor;
            this.relatedDocumentLoader = relatedDocumentLoader;
            this.releaseStore = releaseStore;
        }

        /// <summary>
        /// Returns an empty resource when the account has no references. Otherwise every section is
        /// filled only with documents whose parent project, runbook, target or tenant could be
        /// loaded; entries whose parent is missing are silently dropped.
        /// </summary>
        public async Task<AccountUsageResource> BuildAccountUsageResource(Account account, CancellationToken cancellationToken)
        {
            var accountUsage = new AccountUsageResource();
            // Every query in this method goes through this derived executor, except the
            // runbook-run query further down, which derives its own executor in the same way.
            var nonAssertingQueryExecutor = queryExecutor.ApplyChecksToResultsOnly();

            // Each reference carries a relationship name and the referencing document; grouping by
            // name lets each kind of document be cast to its concrete type below.
            var groupedByRelationship = UsageFinder.FindReferences<Account, string>(nonAssertingQueryExecutor, account).GroupBy(x => x.Relationship).ToList();

            // Exiting early skips every later query, so an unused account costs only the reference
            // lookup.
            if (groupedByRelationship.IsNullOrEmpty())
            {
                return accountUsage;
            }

            // The "any" lists hold directly referenced documents, or ids gathered for bulk
            // loading; the "scoped" collections hold documents reached through further queries.
            // They all start empty, so later Any checks and loops still behave when a relationship
            // is absent.
            var anyProjectIds = new List<ProjectId>();
            var anyRunbookIds = new List<string>();
            var anyDeploymentProcess = new List<DeploymentProcess>();
            var anyRunbookProcess = new List<RunbookProcess>();
            var anyTargets = new List<DeploymentTargetUsage>();
            var anyVariableSets = new List<VariableSetUsage>();
            var anyDeploymentProcessesNotSnapshotted = new List<DeploymentProcess>();
            var anyVariableSetsFromProjects = new List<VariableSetUsage>();
            var anyTenantVariables = new List<TenantVariable>();
            var anyProjectTenantIds = new List<TenantId>();
            var anyCommonTenantIds = new List<TenantId>();
            var anyProjectTenantVariables = new List<TenantVariable>();
            var anyCommonTenantVariables = new List<TenantVariable>();
            var scopedReleasesFromDeploymentProcesses = new List<Release>();
            var scopedReleasesFromVariableSets = new List<Release>();
            var scopedLibraryVariableSets = new List<LibraryVariableSetUsage>();
            var scopedVariableSetAppliedToLibrarySet = new List<VariableSetUsage>();
            var scopedDeploymentProcessesNotSnapshotted = new Dictionary<DeploymentProcessIdentifier, DeploymentProcess>();
            var scopedReleasesFromDeploymentManifests = new List<Release>();
            var scopedRunbookSnapshotFromProcesses = new List<RunbookSnapshot>();
            var scopedRunbookProcessesNotSnapshotted = new List<RunbookProcess>();
            var scopedRunbookSnapshotsFromVariableSets = new List<RunbookSnapshot>();
            var scopedRunbookSnapshotsFromRuns = new List<RunbookSnapshot>();
            var scopedReleasesFromVariableSetSnapshots = new List<Release>();

            // Each relationship key is compared with an enum name, and keys that match none are
            // ignored. GroupBy yields one group per key, so each list is assigned at most once.
            foreach (var grouping in groupedByRelationship)
            {
                if (grouping.Key == RelationshipIdentifier.VariableSetToAccount.ToString())
                {
                    // Cast throws InvalidCastException if a document in the group is not of the
                    // expected type.
                    anyVariableSets = grouping.Select(x => x.Document).Cast<VariableSetUsage>().ToList();
                }

                if (grouping.Key == RelationshipIdentifier.DeploymentProcessToAccount.ToString())
                {
                    anyDeploymentProcess = grouping.Select(x => x.Document).Cast<DeploymentProcess>().ToList();
                }

                if (grouping.Key == RelationshipIdentifier.DeploymentTargetToAccount.ToString())
                {
                    anyTargets = grouping.Select(x => x.Document).Cast<DeploymentTargetUsage>().ToList();
                }

                if (grouping.Key == RelationshipIdentifier.RunbookProcessToAccount.ToString())
                {
                    anyRunbookProcess = grouping.Select(x => x.Document).Cast<RunbookProcess>().ToList();
                }

                if (grouping.Key == RelationshipIdentifier.TenantVariableToAccount.ToString())
                {
                    anyTenantVariables = grouping.Select(x => x.Document).Cast<TenantVariable>().ToList();
                }
            }

            if (anyDeploymentProcess.Any())
            {
                // Project ids can repeat across processes and sources; they are deduplicated only
                // when projects are loaded in bulk.
                anyProjectIds.AddRange(anyDeploymentProcess.Select(x => x.ProjectId));

                var deploymentProcessIds = anyDeploymentProcess.Select(dp => dp.Id);

                // Finds the releases whose deployment process snapshot id is one of the referenced
                // processes, which means those releases froze a process that uses the account.
                scopedReleasesFromDeploymentProcesses = nonAssertingQueryExecutor.Query<Release>()
                    .Where(r => deploymentProcessIds.Contains(r.ProjectDeploymentProcessSnapshotId)).ToList();

                // Processes with IsFrozen false are reported as current project usage. Frozen ones
                // surface only through the releases found above.
                anyDeploymentProcessesNotSnapshotted = anyDeploymentProcess.Where(x => !x.IsFrozen).ToList();

                // Reloading by id and keying by id lets DetermineDeploymentProcessUsage report
                // only the live processes that still load.
                scopedDeploymentProcessesNotSnapshotted = nonAssertingQueryExecutor.LoadMany<DeploymentProcess, DeploymentProcessIdentifier>(anyDeploymentProcessesNotSnapshotted.Select(dp => dp.Id)).ToDictionary(d => d.Id);
            }

            if (anyRunbookProcess.Any())
            {
                // Runbook ids are collected here as plain strings and are wrapped into
                // RunbookDatabaseId only when runbooks are loaded.
                anyProjectIds.AddRange(anyRunbookProcess.Select(x => x.ProjectId));
                anyRunbookIds.AddRange(anyRunbookProcess.Select(x => x.RunbookId));

                var runbookProcessIds = anyRunbookProcess.Select(dp => dp.Id);

                // Finds the runbook snapshots that froze one of the referenced runbook processes,
                // in the same way as releases for deployment processes.
                scopedRunbookSnapshotFromProcesses = nonAssertingQueryExecutor.Query<RunbookSnapshot>()
                    .Where(s => runbookProcessIds.Contains(s.FrozenRunbookProcessId)).ToList();

                var anyRunbookProcessesNotSnapshotted = anyRunbookProcess.Where(x => !x.IsFrozen).ToList();

                // Only non-frozen runbook processes are reloaded; DetermineRunbookUsage reports
                // these as live runbook usage.
                scopedRunbookProcessesNotSnapshotted = nonAssertingQueryExecutor.LoadMany<RunbookProcess, RunbookProcessIdentifier>(anyRunbookProcessesNotSnapshotted.Select(x => x.Id));
            }

            if (anyVariableSets.Any())
            {
                // Variable sets owned by a Deployment or a RunbookRun, or frozen with no owner,
                // count as snapshot copies. For example, a frozen set with OwnerType None lands
                // here, while an unfrozen one with OwnerType None goes to the next list.
                var anyVariableSetsAttachedToDeployments = anyVariableSets.Where(x => x.OwnerType == VariableSetOwnerType.Deployment || x.OwnerType == VariableSetOwnerType.RunbookRun || x.OwnerType == VariableSetOwnerType.None && x.IsFrozen).ToList();

                // Unfrozen, ownerless sets are treated as live project variable sets; their
                // OwnerId is converted to a project id further down.
                anyVariableSetsFromProjects = anyVariableSets.Where(x => x.OwnerType == VariableSetOwnerType.None && !x.IsFrozen).ToList();

                // Ids are converted to legacy string form so they compare with the release's
                // string-typed variable set snapshot id.
                var snapshotRelatedVariableSetIds = anyVariableSetsAttachedToDeployments.Select(vs => vs.Id.ToLegacyStringId());

                scopedReleasesFromVariableSets = nonAssertingQueryExecutor.Query<Release>().Where(r => snapshotRelatedVariableSetIds.Contains(r.ProjectVariableSetSnapshotId)).ToList();

                // The same snapshot-related ids are matched against the frozen project variable
                // set id of runbook snapshots.
                var runbookSnapshotIds = anyVariableSetsAttachedToDeployments.Select(x => x.Id.ToLegacyStringId());

                scopedRunbookSnapshotsFromVariableSets = nonAssertingQueryExecutor.Query<RunbookSnapshot>().Where(s => runbookSnapshotIds.Contains(s.FrozenProjectVariableSetId)).ToList();

                // Only live library variable sets are taken here, and their OwnerId values are
                // used as library variable set ids in the query below.
                var anyVariableSetsThatAreLibrarySet = anyVariableSets.Where(x => x.OwnerType == VariableSetOwnerType.LibraryVariableSet && !x.IsFrozen).Select(x => x.OwnerId).ToArray();

                // The projection keeps the id, name and variable set id.
                // DetermineLibraryVariableSetUsage later matches entries by that variable set id,
                // and the list also gates the release lookup below.
                scopedLibraryVariableSets = nonAssertingQueryExecutor.Query<LibraryVariableSet>().Where(x => anyVariableSetsThatAreLibrarySet.Contains(x.Id))
                    .Select(x => new LibraryVariableSetUsage(x.Id, x.Name, x.VariableSetId))
                    .ToList();

                // The helper looks only at Deployment-owned sets and follows them through their
                // deployments to the releases.
                scopedReleasesFromDeploymentManifests = LoadScopedReleasesFromDeploymentManifestsFromVariableSets(nonAssertingQueryExecutor, anyVariableSets);

                // The helper looks only at RunbookRun-owned sets and follows them through their
                // runs to the snapshots.
                scopedRunbookSnapshotsFromRuns = LoadScopedSnapshotsFromRunVariableSets(nonAssertingQueryExecutor, anyVariableSets);

                // Frozen library-owned sets are copies of library variable sets. ToArray fixes the
                // filter once, and the following Select stays deferred.
                var lvsSnapshotIds = anyVariableSets.Where(x => x.OwnerType == VariableSetOwnerType.LibraryVariableSet && x.IsFrozen)
                    .ToArray()
                    .Select(x => x.Id);

                // Reloads those frozen sets as full VariableSet documents and keeps only the
                // fields needed to look up related releases.
                scopedVariableSetAppliedToLibrarySet = nonAssertingQueryExecutor.Query<VariableSet>()
                    .Where(v => lvsSnapshotIds.Contains(v.Id))
                    .Select(v => new VariableSetUsage
                        (v.Id, v.OwnerId, v.IsFrozen, v.OwnerType))
                    .ToList();

                // When no live library variable sets were found, an empty list is added and
                // nothing is loaded. Otherwise relatedDocumentLoader loads the releases linked to
                // the frozen sets' ids through releaseStore; this is the only awaited lookup
                // inside this branch.
                scopedReleasesFromVariableSetSnapshots.AddRange(Octopus.CoreUtilities.Extensions.EnumerableExtensions.None(scopedLibraryVariableSets)
                    ? new List<Release>()
                    : await relatedDocumentLoader.Load<Release, ReleaseId, VariableSet, VariableSetIdentifier>(releaseStore, scopedVariableSetAppliedToLibrarySet.Select(v => v.Id).ToList(), cancellationToken));

                // Project and runbook ids from every release and snapshot path are collected, so
                // that each owning project and runbook can be fetched in one bulk load below.
                anyProjectIds.AddRange(anyVariableSetsFromProjects.Select(x => x.OwnerId.ToProjectId()));

                anyProjectIds.AddRange(scopedReleasesFromVariableSets.Select(x => x.ProjectId));

                anyProjectIds.AddRange(scopedRunbookSnapshotsFromVariableSets.Select(x => x.ProjectId));
                anyRunbookIds.AddRange(scopedRunbookSnapshotsFromVariableSets.Select(x => x.RunbookId));
                anyProjectIds.AddRange(scopedRunbookSnapshotsFromRuns.Select(x => x.ProjectId));
                anyRunbookIds.AddRange(scopedRunbookSnapshotsFromRuns.Select(x => x.RunbookId));
                anyProjectIds.AddRange(scopedReleasesFromDeploymentManifests.Select(x => x.ProjectId));
                anyProjectIds.AddRange(scopedReleasesFromVariableSetSnapshots.Select(x => x.ProjectId));
            }

            // Tenant variables are split by owner type into project-owned and library-owned;
            // variables with any other owner type fall into neither list.
            if (anyTenantVariables.Any())
            {
                anyProjectTenantVariables = anyTenantVariables.Where(x => x.OwnerType == TenantVariableSetOwnerType.Project).ToList();

                anyProjectTenantIds.AddRange(anyProjectTenantVariables.Select(x => x.TenantId));

                anyCommonTenantVariables = anyTenantVariables.Where(x => x.OwnerType == TenantVariableSetOwnerType.LibraryVariableSet).ToList();

                anyCommonTenantIds.AddRange(anyCommonTenantVariables.Select(x => x.TenantId));
            }

            // Ids that fail to load are simply absent from these dictionaries, and every Determine
            // method that indexes them checks ContainsKey or filters first, so a missing parent
            // drops the entry rather than throwing.
            var scopedProjects = nonAssertingQueryExecutor.LoadMany<Project, string>(anyProjectIds.Distinct().Select(p => p.Value)).ToDictionary(p => p.Id.ToProjectId());

            // Ids are wrapped in RunbookDatabaseId and upcast to RunbookIdentifier before
            // Distinct, so the dictionary key type matches the lookups made later with new
            // RunbookDatabaseId values.
            var scopedRunbooks = nonAssertingQueryExecutor.LoadMany<Runbook, RunbookIdentifier>(anyRunbookIds.Select(r => (RunbookIdentifier)new RunbookDatabaseId(r)).Distinct()).ToDictionary(r => r.Id);

            // Target ids are not deduplicated before loading.
            var scopedTargets = nonAssertingQueryExecutor.LoadMany<DeploymentTarget, string>(anyTargets.Select(dt => dt.Id)).ToDictionary(dt => dt.Id);

            // Project-owned and library-owned tenant variables get separate tenant dictionaries,
            // so each section only reports the tenants it referenced.
            var scopedProjectTenants = nonAssertingQueryExecutor.LoadMany<Tenant, string>(anyProjectTenantIds.Distinct().Select(t => t.Value)).ToDictionary(t => t.Id.ToTenantId());

            var scopedCommonTenants = nonAssertingQueryExecutor.LoadMany<Tenant, string>(anyCommonTenantIds.Distinct().Select(t => t.Value)).ToDictionary(t => t.Id.ToTenantId());

            DetermineProjectVariableUsage(anyVariableSetsFromProjects, scopedProjects, accountUsage);

            DetermineDeploymentProcessUsage(anyDeploymentProcessesNotSnapshotted, scopedProjects, scopedDeploymentProcessesNotSnapshotted, accountUsage);

            DetermineRunbookUsage(scopedRunbookProcessesNotSnapshotted, scopedProjects, scopedRunbooks, accountUsage);

            // Only snapshots reached through variable sets or runs are looked up for run names.
            // The resulting map keeps the name from the first run per snapshot and serves as a
            // fallback runbook name when the runbook itself did not load.
            var snapShotIds =
                    scopedRunbookSnapshotsFromVariableSets.Concat(scopedRunbookSnapshotsFromRuns)
                    .Select(x => x.Id)
                    .ToList();

            //ToListAsync instead of ToList to avoid deadlock issue
            var runbookRuns = (await queryExecutor.ApplyChecksToResultsOnly().Query<RunbookRun, string>().Where(x => snapShotIds.Contains(x.RunbookSnapshotId))
                .ToListAsync(cancellationToken))
                .DistinctBy(x => x.RunbookSnapshotId)
                .ToDictionary(
                    x => x.RunbookSnapshotId,
                    x => x.RunbookName);

            // The first three snapshot lists are concatenated inside the method, so they are
            // treated as one pool. The run-name map and the runbook process list feed the naming
            // and the Git-stored process step lookup.
            DetermineRunbookSnapshotUsage(scopedRunbookSnapshotFromProcesses, scopedRunbookSnapshotsFromVariableSets, scopedRunbookSnapshotsFromRuns, anyRunbookProcess, runbookRuns, scopedProjects, scopedRunbooks, accountUsage);

            // Adds snapshot entries to the project variable set entries created above; for a
            // project not already listed, a new entry is created with
            // IsCurrentlyBeingUsedInProject false.
            DetermineRunbookSnapshotVariableUsage(scopedRunbookSnapshotsFromVariableSets, scopedProjects, accountUsage);

            // Releases reached through variable set snapshots are excluded here and reported under
            // project variable usage instead.
            DetermineReleaseUsage(scopedReleasesFromDeploymentProcesses, scopedReleasesFromDeploymentManifests, scopedReleasesFromVariableSets, scopedProjects, accountUsage);

            DetermineReleasesVariableUsage(scopedReleasesFromVariableSets, scopedProjects, accountUsage);

            // The second call records the releases reached through library variable set snapshots
            // under their owning projects' variable set entries.
            DetermineReleasesVariableUsage(scopedReleasesFromVariableSetSnapshots, scopedProjects, accountUsage);

            DetermineTargetUsage(anyTargets, scopedTargets, accountUsage);

            // All variable sets are passed in, but only those whose id matches a loaded library
            // variable set produce an entry, and at most one entry per library set.
            DetermineLibraryVariableSetUsage(anyVariableSets, scopedLibraryVariableSets, accountUsage);

            DetermineProjectTenantVariableSetUsage(anyProjectTenantVariables, scopedProjectTenants, accountUsage);

            DetermineCommonTenantVariableSetUsage(anyCommonTenantVariables, scopedCommonTenants, scopedLibraryVariableSets, accountUsage);

            return accountUsage;
        }

        /// <summary>
        /// Pools snapshots from all sources and produces one RunbookSnapshotUsage per runbook,
        /// taking the project and name from that runbook's most recently assembled snapshot.
        /// </summary>
        private void DetermineRunbookSnapshotUsage(
            List<RunbookSnapshot> scopedRunbookSnapshotsFromVariableSets,
            List<RunbookSnapshot> scopedRunbookSnapshotsFromRuns,
            List<RunbookSnapshot> scopedReleasesFromVariableSets,
            List<RunbookProcess> anyRunbookProcess,
            Dictionary<string, string> anyRunbookRunNames,
            Dictionary<ProjectId, Project> scopedProjects,
            Dictionary<RunbookIdentifier, Runbook> scopedRunbooks,
            AccountUsageResource accountUsage)
        {
            // A snapshot can arrive through more than one path, so the pool is deduplicated by id
            // after dropping snapshots whose project did not load.
            var groups = scopedRunbookSnapshotsFromVariableSets
                .Concat(scopedRunbookSnapshotsFromRuns)
                .Concat(scopedReleasesFromVariableSets)
                .Where(x => scopedProjects.ContainsKey(x.ProjectId))
                .DistinctBy(x => x.Id)
                .GroupBy(x => x.RunbookId);

            foreach (var grouping in groups)
            {
                // MaxBy picks the snapshot with the latest Assembled value, despite the variable
                // name. GroupBy never yields an empty group, so the null check does not skip a
                // real group.
                var firstSnapshot = grouping.MaxBy(x => x.Assembled);
                if (firstSnapshot != null)
                {
                    // Indexing cannot miss here because the pool was filtered to loaded projects
                    // before grouping.
                    var project = scopedProjects[firstSnapshot.ProjectId];
                    anyRunbookRunNames.TryGetValue(firstSnapshot.Id, out var runbookRunName);
                    scopedRunbooks.TryGetValue(new RunbookDatabaseId(grouping.Key), out var runbook);
                    // Falls back from the loaded runbook's name, to a run's recorded name, to the
                    // raw runbook id. For example, a runbook that did not load and has no run for
                    // the latest snapshot is shown by its id.
                    var runbookName = runbook?.Name ?? runbookRunName ?? grouping.Key;
                    var runbookSnapshotUsage = new RunbookSnapshotUsage
                        {
                            RunbookId = grouping.Key,
                            RunbookName = runbookName,
                            ProjectId = firstSnapshot.ProjectId,
                            ProjectName = scopedProjects[firstSnapshot.ProjectId].Name,
                            Snapshots = grouping
                                .Select(x => new RunbookSnapshotUsageEntry
                                {
                                    SnapshotId = x.Id,
                                    SnapshotName = x.Name
                                })
                                .ToList()
                        };

                    accountUsage.RunbookSnapshots.Add(runbookSnapshotUsage);

                    // For projects that keep runbooks in Git, step usage is also reported from the
                    // process frozen by the latest snapshot, but only when that process was itself
                    // one of the referenced runbook processes.
                    if (project.PersistenceSettings.HasRunbooksInGit())
                    {
                        var releaseRunbookProcess = 
                            anyRunbookProcess.FirstOrDefault(x => x.Id == firstSnapshot.FrozenRunbookProcessId);

                        if (releaseRunbookProcess != null)
                        {
                            AddRunbookProcessStepUsage(accountUsage, runbookName, releaseRunbookProcess, project);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Yields lazily one entry per action, not per step, whose Properties contain the
        /// account-id special variable key. A step with two such actions yields two entries; the
        /// presence of the key decides, not its value.
        /// </summary>
        private static IEnumerable<StepUsageEntry> GetStepUsage(IProcess process)
        {
            foreach (var step in process.Steps)
            {
                foreach (var action in step.Actions)
                {
                    if (action.Properties.ContainsKey(SpecialVariables.Action.Azure.AccountId))
                    {
                        yield return new StepUsageEntry
                        {
                            StepId = action.Id,
                            StepName = action.Name
                        };
                    }
                }
            }
        }
        /// <summary>
        /// Despite the parameter name, this receives the live runbook processes; a process is
        /// reported only when both its project and its runbook loaded.
        /// </summary>
        private void DetermineRunbookUsage(IList<RunbookProcess> scopedDeploymentProcessesNotSnapshotted, Dictionary<ProjectId, Project> scopedProjects, Dictionary<RunbookIdentifier, Runbook> runbooks, AccountUsageResource accountUsage)
        {
            foreach (var runbookProcess in scopedDeploymentProcessesNotSnapshotted)
            {
                if (scopedProjects.ContainsKey(runbookProcess.ProjectId) &&
                    runbooks.ContainsKey(new RunbookDatabaseId(runbookProcess.RunbookId)))
                {
                    var project = scopedProjects[runbookProcess.ProjectId];
                    var runbook = runbooks[new RunbookDatabaseId(runbookProcess.RunbookId)];
                    AddRunbookProcessStepUsage(accountUsage, runbook.Name, runbookProcess, project);
                }
            }
        }

        /// <summary>
        /// The process id is stored in legacy string form, and GetStepUsage is materialized into an
        /// array, so the entry holds no deferred query.
        /// </summary>
        private static void AddRunbookProcessStepUsage(AccountUsageResource accountUsage, string runbookName, RunbookProcess runbookProcess, Project project)
        {
            var runbookUsage = new RunbookStepUsage
            {
                ProcessId = runbookProcess.Id.ToLegacyStringId(),
                ProjectId = project.Id,
                ProjectName = project.Name,
                ProjectSlug = project.Slug,
                RunbookId = runbookProcess.RunbookId,
                RunbookName = runbookName,
                Steps = GetStepUsage(runbookProcess).ToArray()
            };

            accountUsage.RunbookProcesses.Add(runbookUsage);
        }

        /// <summary>
        /// Records each release as a ReleaseUsageEntry under its project's variable set usage.
        /// </summary>
        private static void DetermineReleasesVariableUsage(List<Release> scopedReleasesFromVariableSets, IReadOnlyDictionary<ProjectId, Project> scopedProjects, AccountUsageResource accountUsage)
        {
            DetermineProjectSnapshotVariableUsage<Release, ReleaseId>(scopedReleasesFromVariableSets, scopedProjects, (usage, release) =>
            {
                usage.Releases.Add(new ReleaseUsageEntry
                {
                    ReleaseId = release.Id,
                    ReleaseVersion = release.Version
                });
            }, accountUsage);
        }

        /// <summary>
        /// Records each runbook snapshot as a RunbookSnapshotUsageEntry under its project's
        /// variable set usage.
        /// </summary>
        private static void DetermineRunbookSnapshotVariableUsage(List<RunbookSnapshot> scopedRunbookSnapshotsFromVariableSets, IReadOnlyDictionary<ProjectId, Project> scopedProjects, AccountUsageResource accountUsage)
        {
            DetermineProjectSnapshotVariableUsage<RunbookSnapshot, string>(scopedRunbookSnapshotsFromVariableSets, scopedProjects, (variableSetUsage, snapshot) =>
            {
                variableSetUsage.RunbookSnapshots.Add(new RunbookSnapshotUsageEntry
                {
                    SnapshotId = snapshot.Id,
                    SnapshotName = snapshot.Name,
                });
            }, accountUsage);
        }

        /// <summary>
        /// Deduplicates documents by id within this one list, groups them by project, and hands
        /// each one to update together with that project's ProjectVariableSetUsage. The constraint
        /// supplies Id through IId&lt;TKey&gt; and ProjectId through ISnapshot.
        /// </summary>
        private static void DetermineProjectSnapshotVariableUsage<TDocument, TKey>(List<TDocument> scopedFromVariableSets, IReadOnlyDictionary<ProjectId, Project> scopedProjects, Action<ProjectVariableSetUsage, TDocument> update, AccountUsageResource accountUsage)
            where TDocument : IId<TKey>, ISnapshot
        {
            foreach (var group in scopedFromVariableSets
                .Where(x => scopedProjects.ContainsKey(x.ProjectId))
                .DistinctBy(x => ((IId<TKey>)x).Id)
                .GroupBy(x => x.ProjectId))
            {
                // An existing entry, such as one created by DetermineProjectVariableUsage with
                // IsCurrentlyBeingUsedInProject true, is reused, so a project appears only once.
                // Otherwise a new entry is created and marked as not currently in use.
                var usage = accountUsage.ProjectVariableSets.FirstOrDefault(x => x.ProjectId == group.Key);
                if (usage == null)
                {
                    var project = scopedProjects[group.Key];
                    usage = new ProjectVariableSetUsage
                        {ProjectId = project.Id.ToProjectId(), ProjectName = project.Name, ProjectSlug = project.Slug, IsCurrentlyBeingUsedInProject = false};
                    accountUsage.ProjectVariableSets.Add(usage);
                }

                foreach (var release in group)
                {
                    update.Invoke(usage, release);
                }
            }
        }

        /// <summary>
        /// Merges releases from processes, manifests and variable sets, deduplicates them by id,
        /// and adds one ReleaseUsage per project. For example, a release found both through its
        /// process and through a manifest is listed once.
        /// </summary>
        private static void DetermineReleaseUsage(IEnumerable<Release> scopedReleasesFromDeploymentProcesses, List<Release> scopedReleasesFromDeploymentManifests, List<Release> scopedReleasesFromVariableSets, IReadOnlyDictionary<ProjectId, Project> scopedProjects, AccountUsageResource accountUsage)
        {
            foreach (var grouping in scopedReleasesFromDeploymentProcesses
                .Concat(scopedReleasesFromDeploymentManifests)
                .Concat(scopedReleasesFromVariableSets)
                .Where(x => scopedProjects.ContainsKey(x.ProjectId))
                .DistinctBy(x => x.Id)
                .GroupBy(x => x.ProjectId))
            {
                accountUsage.Releases.Add(new ReleaseUsage
                {
                    ProjectId = scopedProjects[grouping.Key].Id,
                    ProjectName = scopedProjects[grouping.Key].Name,
                    Releases = grouping.Select(release => new ReleaseUsageEntry
                    {
                        ReleaseId = release.Id,
                        ReleaseVersion = release.Version
                    }).ToList()
                });
            }
        }

        /// <summary>
        /// A live process is reported only when its project loaded and it was found again by the
        /// reload; its steps are filtered by GetStepUsage.
        /// </summary>
        private static void DetermineDeploymentProcessUsage(IEnumerable<DeploymentProcess> anyDeploymentProcessesNotSnapshotted, IReadOnlyDictionary<ProjectId, Project> scopedProjects, IReadOnlyDictionary<DeploymentProcessIdentifier, DeploymentProcess> scopedDeploymentProcessesNotSnapshotted, AccountUsageResource accountUsage)
        {
            foreach (var deploymentProcess in anyDeploymentProcessesNotSnapshotted)
            {
                if (scopedProjects.ContainsKey(deploymentProcess.ProjectId) && scopedDeploymentProcessesNotSnapshotted.ContainsKey(deploymentProcess.Id))
                {
                    var project = scopedProjects[deploymentProcess.ProjectId];

                    var deploymentProcessUsage = new StepUsage
                    {
                        ProjectId = project.Id,
                        ProjectName = project.Name,
                        ProjectSlug = project.Slug,
                        Steps = GetStepUsage(deploymentProcess).ToArray()
                    };

                    accountUsage.DeploymentProcesses.Add(deploymentProcessUsage);
                }
            }
        }

        /// <summary>
        /// Matches each variable set to a loaded library set by legacy string id; the Any check
        /// keeps a library set from being listed twice when several variable sets map to it.
        /// </summary>
        private static void DetermineLibraryVariableSetUsage(IEnumerable<VariableSetUsage> anyVariableSets, List<LibraryVariableSetUsage> scopedLibraryVariableSets, AccountUsageResource accountUsage)
        {
            foreach (var variableSet in anyVariableSets)
            {
                var libraryVariableSet = scopedLibraryVariableSets.FirstOrDefault(x => x.VariableSetId == variableSet.Id.ToLegacyStringId());

                if (libraryVariableSet != null && !accountUsage.LibraryVariableSets.Any(x => x.LibraryVariableSetId == libraryVariableSet.Id.Value))
                {
                    accountUsage.LibraryVariableSets.Add(new LibraryVariableSetUsageEntry
                    {
                        LibraryVariableSetId = libraryVariableSet.Id.Value,
                        LibraryVariableSetName = libraryVariableSet.Name
                    });
                }
            }
        }

        /// <summary>
        /// Scans all loaded projects for the one whose owned variable set id equals this set's id.
        /// When nothing matches, FirstOrDefault returns a default pair whose Value is null, and the
        /// set is skipped. An existing entry for the project suppresses a duplicate.
        /// </summary>
        private static void DetermineProjectVariableUsage(IEnumerable<VariableSetUsage> anyVariableSetsFromProjects, IReadOnlyDictionary<ProjectId, Project> scopedProjects, AccountUsageResource accountUsage)
        {
            foreach (var variableSet in anyVariableSetsFromProjects)
            {
                if (scopedProjects.ContainsKey(variableSet.OwnerId.ToProjectId()))
                {
                    var project = scopedProjects.FirstOrDefault(x => VariableSet.GetIdStringForOwner<Project, string>(x.Value) == variableSet.Id.ToLegacyStringId());

                    if (project.Value != null && accountUsage.ProjectVariableSets.FirstOrDefault(x => x.ProjectId == project.Value.Id.ToProjectId()) is null)
                    {
                        accountUsage.ProjectVariableSets.Add(new ProjectVariableSetUsage
                        {
                            ProjectId = project.Value.Id.ToProjectId(),
                            ProjectName = project.Value.Name,
                            ProjectSlug = project.Value.Slug,
                            IsCurrentlyBeingUsedInProject = true
                        });
                    }
                }
            }
        }

        /// <summary>
        /// The name comes from the reference record, not from the loaded target; the loaded target
        /// only confirms that it still exists.
        /// </summary>
        private static void DetermineTargetUsage(IEnumerable<DeploymentTargetUsage> anyTargets, IReadOnlyDictionary<string, DeploymentTarget> scopedTargets, AccountUsageResource accountUsage)
        {
            foreach (var target in anyTargets)
            {
                if (scopedTargets.ContainsKey(target.Id))
                {
                    // The deployment target ID is the linking ID.
                    accountUsage.Targets.Add(new TargetUsageEntry
                    {
                        TargetName = target.Name,
                        TargetId = target.Id
                    });
                }
            }
        }

        /// <summary>
        /// Groups project-owned tenant variables by tenant and then by owning project. For example,
        /// tenant T with v1 and v2 owned by P1 and v3 owned by P2 gives one entry listing P1 with
        /// [v1, v2] and P2 with [v3].
        /// </summary>
        private static void DetermineProjectTenantVariableSetUsage(List<TenantVariable> scopedProjectTenantVariables, Dictionary<TenantId, Tenant> scopedProjectTenants, AccountUsageResource accountUsage)
        {
            foreach (var tenantGroup in scopedProjectTenantVariables
                .Where(x => scopedProjectTenants.ContainsKey(x.TenantId))
                .DistinctBy(x => x.Id)
                .GroupBy(x => x.TenantId))
            {
                ICollection<ProjectTenantVariableEntry> projects = new List<ProjectTenantVariableEntry>();

                foreach (var projectIdGroup in tenantGroup.GroupBy(x => x.OwnerId))
                {
                    projects.Add(new ProjectTenantVariableEntry
                    {
                        ProjectId = projectIdGroup.Key.ToProjectId(),
                        TenantVariableIds = projectIdGroup.Select(x => x.Id).ToList()
                    });
                }

                var tenantVariable = new ProjectTenantVariableUsage
                {
                    TenantId = tenantGroup.Key,
                    Projects = projects
                };
                accountUsage.ProjectTenantVariables.Add(tenantVariable);
            }
        }

        /// <summary>
        /// Produces one entry per loaded tenant, pairing each tenant variable id with its owning
        /// library variable set id.
        /// </summary>
        private static void DetermineCommonTenantVariableSetUsage(List<TenantVariable> anyCommonTenantVariables, 
            Dictionary<TenantId, Tenant> scopedCommonTenants, List<LibraryVariableSetUsage> scopedLibraryVariableSets, AccountUsageResource accountUsage)
        {
            foreach (var tenantGroup in anyCommonTenantVariables
                .Where(x => scopedCommonTenants.ContainsKey(x.TenantId))
                .DistinctBy(x => x.Id)
                .GroupBy(x => x.TenantId))
            {
                var commonTenantVarableUsage = new CommonTenantVariableUsage
                {
                    TenantId = tenantGroup.Key,
                    LibraryVariableSets = tenantGroup.Select(x => new CommonTenantVariableUsageEntry
                        {
                            LibraryVariableSetId = x.OwnerId.ToLibraryVariableSetId(),
                            TenantVariableId = x.Id
                        })
                        .ToList()
                };
                accountUsage.CommonTenantVariables.Add(commonTenantVarableUsage);
            }
        }

        /// <summary>
        /// Returns an empty list without querying when there are no variable sets. If none is
        /// Deployment-owned, the bulk loads still run with empty id arrays. Release ids are not
        /// deduplicated before loading.
        /// </summary>
        private List<Release> LoadScopedReleasesFromDeploymentManifestsFromVariableSets(IOctopusQueryExecutor queryExecutor, List<VariableSetUsage> variableSets)
        {
            if (!variableSets.Any()) return new List<Release>();

            // Idea here is go from VariableSetUsage -> Deployment -> Release
            var deploymentIds = variableSets
                .Where(x => x.OwnerType == VariableSetOwnerType.Deployment)
                .Select(x => x.OwnerId.ToDeploymentId()).ToArray();

            var deployments = queryExecutor.LoadMany<Deployment, DeploymentId>(deploymentIds);

            var releaseIds = deployments.Select(x => x.ReleaseId).ToArray();

            var scopedReleasesFromDeploymentManifests =
                queryExecutor.LoadMany<Release, ReleaseId>(releaseIds);

            return scopedReleasesFromDeploymentManifests;
        }

        /// <summary>
        /// The OwnerId values of RunbookRun-owned sets are loaded as RunbookRun documents, and each
        /// run's RunbookSnapshotId then selects the snapshots to load.
        /// </summary>
        private List<RunbookSnapshot> LoadScopedSnapshotsFromRunVariableSets(IOctopusQueryExecutor queryExecutor, List<VariableSetUsage> variableSets)
        {
            if (!variableSets.Any()) return new List<RunbookSnapshot>();

            // Idea here is go from VariableSetUsage -> RunbookRun -> Snapshot
            var runbookRunSnapshotIds = variableSets
                .Where(x => x.OwnerType == VariableSetOwnerType.RunbookRun)
                .Select(x => x.OwnerId).ToArray();

            var runbookRuns = queryExecutor.LoadMany<RunbookRun, string>(runbookRunSnapshotIds);

            var snapshotIds = runbookRuns.Select(x => x.RunbookSnapshotId).ToArray();

            var scopedSnapshots =
                queryExecutor.LoadMany<RunbookSnapshot, string>(snapshotIds);

            return scopedSnapshots;
        }
    }
}
