/*
 * Builds a report of where a space account is referenced. It asks the usage finder for the
 * documents that reference the account, keeps those under the "Project" relationship, and narrows
 * them to projects flagged IsSpaceManagerScoped. BuildAccountUsageResource loads the related
 * projects, processes, variable sets, releases, runbook snapshots, targets and tenants. It then
 * hands these to a chain of Determine methods, each of which appends one kind of entry to a shared
 * AccountUsageResource. The order of those calls matters, because the project variable step
 * creates entries that the snapshot variable steps later reuse. Step usage is found by scanning
 * process actions for the Azure account id property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Accounts.MessageContracts;
using Octopus.Core.Features.DeploymentTargets.View;
using Octopus.Core.Features.RelatedDocuments;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Database.Indexes;
using Octopus.Core.Persistence.Database.Indexes.Relationships;
using Octopus.Core.RelationalStorage;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.Accounts
{
    /// <summary>
    /// Holds only injected services, so each BuildAccountUsageResource call starts from a new
    /// AccountUsageResource and shares no data with other calls.
    /// </summary>
    public class SpaceAccountUsageService
    {
        private readonly IOctopusQueryExecutor queryExecutor;
        private readonly IRelatedDocumentLoader relatedDocumentLoader;
        private readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseStore;
        /// <summary>
        /// Protected and not readonly, unlike the other dependencies, so a derived class can read
        /// or reassign it.
        /// </summary>
        protected IDocumentUsageFinder UsageFinder;

        public SpaceAccountUsageService(
            IDocumentUsageFinder usageFinder,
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
        /// Works in three stages. It collects and loads candidate documents from the usages,
        /// narrows them to scoped projects, and then fills the resource through the Determine
        /// methods in a fixed order.
        /// </summary>
        public async Task<AccountUsageResource> BuildAccountUsageResource(SpaceAccount spaceAccount, CancellationToken cancellationToken)
        {
            // Every later query filters these usages on the "Project" relationship and then picks
            // documents by runtime type. One result list serves projects, processes, variable
            // sets, runs, targets and tenant variables.
            var usages = UsageFinder.FindReferences<SpaceAccount, string>(queryExecutor, spaceAccount);

            // Project usage documents are reloaded by id so the full Project documents are
            // available, including IsSpaceManagerScoped and IncludedLibraryVariableSetIds.
            var associatedProjects = queryExecutor.LoadMany<Project>(usages.Where(u => u.Relationship == "Project")
                .Select(u => u.Document)
                .OfType<Project>()
                .Select(p => p.Id).ToArray());

            // Defines the scope for the rest of the method. Only projects flagged
            // IsSpaceManagerScoped are kept, keyed by ProjectId, and most later steps filter on
            // membership in this dictionary. ToDictionary throws if two loaded projects map to the
            // same ProjectId.
            var scopedProjects = associatedProjects.Where(p => p.IsSpaceManagerScoped).ToDictionary(p => p.Id.ToProjectId(), p => p);

            var associatedDeploymentProcesses = queryExecutor.LoadMany<DeploymentProcess, DeploymentProcessIdentifier>(
                usages.Where(u => u.Relationship == "Project")
                    .Select(u => u.Document)
                    .OfType<DeploymentProcess>()
                    .Select(dp => dp.Id).ToArray());

            // Keeps one deployment process per scoped project: processes are grouped by ProjectId
            // and the first in each group wins. For example, two processes for project P yield
            // only the first one's id, and processes of unscoped projects are dropped.
            var deploymentProcessIds = associatedDeploymentProcesses
                .Where(dp => scopedProjects.ContainsKey(dp.ProjectId))
                .GroupBy(dp => dp.ProjectId)
                .Select(g => g.First().Id)
                .ToArray();

            // These reloaded processes form the set that DetermineDeploymentProcessUsage checks
            // membership against. Their ReleaseId values also feed the release lookup below.
            var scopedDeploymentProcesses = queryExecutor.LoadMany<DeploymentProcess, DeploymentProcessIdentifier>(deploymentProcessIds);

            var associatedRunbookProcesses = queryExecutor.LoadMany<RunbookProcess, RunbookProcessIdentifier>(
                usages.Where(u => u.Relationship == "Project")
                    .Select(u => u.Document)
                    .OfType<RunbookProcess>()
                    .Select(dp => dp.Id).ToArray());

            // Same reduction for runbook processes, but one per RunbookId rather than one per
            // project. A scoped project with three runbooks can therefore keep three processes.
            var runbookProcessIds = associatedRunbookProcesses
                .Where(dp => scopedProjects.ContainsKey(dp.ProjectId))
                .GroupBy(dp => dp.RunbookId)
                .Select(g => g.First().Id)
                .ToArray();

            var scopedRunbookProcesses = queryExecutor.LoadMany<RunbookProcess, RunbookProcessIdentifier>(runbookProcessIds);

            // Collects variable sets owned by a deployment or a runbook run, plus frozen sets with
            // no owner. These are the routes to releases and snapshots that reference the account
            // through variables.
            var anyVariableSets = usages.Where(u => u.Relationship == "Project").Select(u => u.Document)
                .OfType<VariableSetUsage>()
                .Where(x => x.OwnerType == VariableSetOwnerType.Deployment || x.OwnerType == VariableSetOwnerType.RunbookRun || (x.OwnerType == VariableSetOwnerType.None && x.IsFrozen))
                .ToList();
            var scopedVariableSets = anyVariableSets.Where(vs => vs.OwnerType == VariableSetOwnerType.None && !vs.IsFrozen).Select(vs => vs.Id.ToLegacyStringId()).ToList();

            // Resolves deployment-owned sets to their releases by way of the deployments. The
            // result is not scoped here; the Determine methods filter it by project later.
            var scopedReleasesFromVariableSets = LoadScopedReleasesFromDeploymentManifestsFromVariableSets(queryExecutor, anyVariableSets);

            // Resolves runbook-run-owned sets to snapshots by way of the runs. This result is also
            // unscoped at this point.
            var scopedRunbookSnapshotsFromVariableSets = LoadScopedSnapshotsFromRunVariableSets(queryExecutor, anyVariableSets);

            // Each scoped deployment process names a release. Releases the store returns as null
            // are dropped, so later steps never dereference them.
            var scopedReleasesFromDeploymentProcesses = scopedDeploymentProcesses.Select(x => releaseStore.Get(x.ReleaseId))
                .Where(r => r != null)
                .ToList();

            // Only releases whose project configuration is stored in Git are passed on again as
            // variable usage further down.
            var scopedReleasesFromDeploymentManifests = scopedReleasesFromDeploymentProcesses.Where(x => x.PersistenceSettings.HasProjectConfigurationInGit()).ToList();

            // Unfrozen variable sets owned directly by a project. These drive the entries marked
            // as currently used in a project.
            var anyVariableSetsFromProjects = usages.Where(u => u.Relationship == "Project").Select(u => u.Document)
                .OfType<VariableSetUsage>()
                .Where(x => x.OwnerType == VariableSetOwnerType.Project && !x.IsFrozen)
                .ToList();
            // Keeps only unfrozen project variable sets whose owning project is in scope.
            var scopedVariableSetsFromProject = anyVariableSetsFromProjects.Where(vs => scopedProjects.ContainsKey(vs.OwnerId.ToProjectId())).Select(vs => vs.Id)
                .ToList();

            // Unfrozen sets owned by a library variable set, before the scope filter that follows.
            var anyLibraryVariableSets = usages.Where(u => u.Relationship == "Project").Select(u => u.Document)
                .OfType<LibraryVariableSetUsage>()
                .Where(x => x.OwnerType == VariableSetOwnerType.LibraryVariableSet && !x.IsFrozen)
                .ToList();
            // A library variable set counts only if a scoped project includes it.
            var scopedLibraryVariableSets = anyLibraryVariableSets.Where(x => scopedProjects.Values.Any(p => p.IncludedLibraryVariableSetIds.Contains(x.Id.Value))).ToList();

            // Owner ids of the frozen sets among anyVariableSets. A runbook process whose
            // FrozenRunbookProcessId equals one of these points at a snapshot to load.
            var frozenVariableSets = anyVariableSets.Where(x => x.IsFrozen).Select(x => x.OwnerId).ToList();

            // Takes the snapshot id of each scoped runbook process whose FrozenRunbookProcessId
            // appears in that list. List.Contains makes this a linear scan for each process.
            var snapShotIds = scopedRunbookProcesses.Where(u => frozenVariableSets.Contains(u.FrozenRunbookProcessId)).Select(x => x.RunbookSnapshotId).ToList();

            // Frozen runbook processes referenced directly by the usages are loaded in full. Their
            // snapshot ids are added to the list, and DetermineRunbookSnapshotUsage later searches
            // this same list for the process behind each snapshot group.
            var anyRunbookProcess = queryExecutor.LoadMany<RunbookProcess, RunbookProcessIdentifier>(usages.Where(u => u.Relationship == "Project").Select(u => u.Document)
                .OfType<RunbookProcess>().Where(x => x.IsFrozen)
                .Select(d => d.Id)
                .ToArray()).ToList();

            snapShotIds.AddRange(anyRunbookProcess.Select(x => x.RunbookSnapshotId));

            // Distinct avoids loading a snapshot twice when both routes above reach it.
            var anyRunbookSnapshots = queryExecutor.LoadMany<RunbookSnapshot, string>(snapShotIds.Distinct().ToArray());

            // Maps snapshot id to the runbook name recorded on the run. Runs that share a snapshot
            // id are grouped, and the first run's name is used.
            var anyRunbookRunNames = usages.Where(u => u.Relationship == "Project")
                .Select(u => u.Document)
                .OfType<RunbookRun>()
                .GroupBy(r => r.RunbookSnapshotId)
                .ToDictionary(g => g.Key, g => g.First().RunbookName);

            // Restricts the loaded snapshots to scoped projects; only the runbooks of these
            // snapshots are loaded next.
            var scopedScopedRunbookSnapshots = anyRunbookSnapshots
                .Where(x => scopedProjects.ContainsKey(x.ProjectId))
                .ToList();

            // Each runbook id is wrapped in RunbookDatabaseId and typed as RunbookIdentifier to
            // match the LoadMany key type and the dictionary value type used for the lookups
            // later.
            var scopedRunbookIdentifiers =
                scopedScopedRunbookSnapshots
                    .Select(x => (RunbookIdentifier)new RunbookDatabaseId(x.RunbookId))
                    .Distinct()
                    .ToArray();

            // Runbooks that fail to load are absent from this dictionary, so later code falls back
            // to another name or skips the process.
            var scopedRunbooks = queryExecutor.LoadMany<Runbook, RunbookIdentifier>(scopedRunbookIdentifiers).ToDictionary(r => r.Id, r => r);

            // A deferred query with no ToList, so it is enumerated on the next line and again
            // inside DetermineTargetUsage.
            var anyTargets = usages.Where(u => u.Relationship == "Project")
                .Select(u => u.Document)
                .OfType<DeploymentTargetUsage>();

            var scopedTargetIds = anyTargets.Select(dt => dt.Id).ToArray();
            // Every referenced target is loaded, with no project scoping. The dictionary lets
            // DetermineTargetUsage drop usages whose target did not load.
            var scopedTargets = queryExecutor.LoadMany<DeploymentTarget, string>(scopedTargetIds).ToDictionary(dt => dt.Id, dt => dt);

            // Tenant variables owned by a library variable set. Their distinct tenant ids are
            // loaded, so only tenants that load are reported.
            var anyCommonTenantVariables = usages.Where(u => u.Relationship == "Project").Select(u => u.Document)
                .OfType<TenantVariable>()
                .Where(x => x.OwnerType == TenantVariableSetOwnerType.LibraryVariableSet).ToList();
            var commonTenantIds = anyCommonTenantVariables.Select(ctv => ctv.TenantId).Distinct().ToArray();
            var scopedCommonTenants = queryExecutor.LoadMany<Tenant>(commonTenantIds.Select(t => t.Value)).ToDictionary(p => p.Id.ToTenantId(), p => p);

            // Same pattern for tenant variables owned by a project.
            var anyProjectTenantVariables = usages.Where(u => u.Relationship == "Project")
                .Select(u => u.Document)
                .OfType<TenantVariable>()
                .Where(x => x.OwnerType == TenantVariableSetOwnerType.Project).ToList();
            var projectTenantIds = anyProjectTenantVariables.Select(ctv => ctv.TenantId)
                    .Distinct().ToArray();
            var scopedProjectTenants = queryExecutor.LoadMany<Tenant>(projectTenantIds.Select(t => t.Value)).ToDictionary(p => p.Id.ToTenantId(), p => p);

            var accountUsage = new AccountUsageResource();
            // Created before any Determine call, because DetermineProjectVariableUsage and
            // DetermineProjectSnapshotVariableUsage both search and add to this list.
            accountUsage.ProjectVariableSets = new List<ProjectVariableSetUsage>();

            DetermineLibraryVariableSetUsage(usages.Where(u => u.Relationship == "Project").Select(u => u.Document).OfType<VariableSetUsage>(), scopedLibraryVariableSets, accountUsage);

            // Must run before the snapshot variable calls below. It creates entries with
            // IsCurrentlyBeingUsedInProject set to true, and those calls reuse an existing entry,
            // creating entries set to false only for projects not yet listed. Reversing the order
            // would mark live projects as not currently used.
            DetermineProjectVariableUsage(anyVariableSetsFromProjects, scopedProjects, accountUsage);

            // By position, the method's second and third parameters receive all loaded snapshots
            // and the scope-filtered snapshots. The method filters and deduplicates the combined
            // list itself, so overlap between the lists adds nothing.
            DetermineRunbookSnapshotUsage(scopedRunbookSnapshotsFromVariableSets, anyRunbookSnapshots, scopedScopedRunbookSnapshots, anyRunbookProcess, anyRunbookRunNames, scopedProjects, scopedRunbooks, accountUsage);

            DetermineReleaseUsage(scopedReleasesFromDeploymentProcesses, scopedReleasesFromDeploymentManifests, scopedReleasesFromVariableSets, scopedProjects, accountUsage);

            // Called once per release source. Each call appends releases to the project entries it
            // finds or creates.
            DetermineReleasesVariableUsage(scopedReleasesFromVariableSets.ToList(), scopedProjects, accountUsage);

            DetermineReleasesVariableUsage(scopedReleasesFromDeploymentManifests, scopedProjects, accountUsage);

            DetermineRunbookSnapshotVariableUsage(scopedRunbookSnapshotsFromVariableSets.ToList(), scopedProjects, accountUsage);

            // Passes all loaded snapshots; the helper drops those outside scoped projects.
            DetermineRunbookSnapshotVariableUsage(anyRunbookSnapshots, scopedProjects, accountUsage);

            // Reports step usage for the one runbook process kept per runbook, provided that
            // runbook loaded.
            DetermineRunbookUsage(scopedRunbookProcesses, scopedProjects, scopedRunbooks, accountUsage);

            // Walks every associated process but reports only those in the reloaded set, which
            // holds at most one process per scoped project.
            DetermineDeploymentProcessUsage(associatedDeploymentProcesses, scopedProjects, scopedDeploymentProcesses.ToDictionary(dp => dp.Id), accountUsage);

            DetermineTargetUsage(anyTargets, scopedTargets, accountUsage);

            DetermineCommonTenantVariableSetUsage(anyCommonTenantVariables, scopedCommonTenants, scopedLibraryVariableSets, accountUsage);

            DetermineProjectTenantVariableSetUsage(anyProjectTenantVariables, scopedProjectTenants, accountUsage);

            return accountUsage;
        }

        /// <summary>
        /// Merges the three snapshot lists, keeps scoped projects, removes repeats by snapshot id
        /// and groups by RunbookId. Each group yields one RunbookSnapshotUsage listing all its
        /// snapshots. For projects that keep runbooks in Git, the frozen process of one chosen
        /// snapshot is also scanned for steps.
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
            var scopedRunbookSnapshots = scopedRunbookSnapshotsFromVariableSets
                .Concat(scopedRunbookSnapshotsFromRuns)
                .Concat(scopedReleasesFromVariableSets)
                .Where(x => scopedProjects.ContainsKey(x.ProjectId))
                .DistinctBy(x => x.Id);

            var scopedSnapshotsGrouped = scopedRunbookSnapshots
                .GroupBy(x => x.RunbookId);

            foreach (var group in scopedSnapshotsGrouped)
            {
                // Picks the snapshot with the greatest Assembled value, which supplies the
                // project, the run name lookup and the frozen process to inspect. For example, of
                // snapshots assembled first and second, the second is chosen.
                var firstSnapshot = group.MaxBy(x => x.Assembled);

                if (firstSnapshot == null)
                {
                    continue;
                }

                // This lookup cannot miss, because the Where above kept only snapshots whose
                // ProjectId is a key.
                var scopedProject = scopedProjects[firstSnapshot.ProjectId];

                // TryGetValue leaves runbookRunName null when no run recorded the chosen
                // snapshot's id.
                anyRunbookRunNames.TryGetValue(firstSnapshot.Id, out var runbookRunName);

                scopedRunbooks.TryGetValue(new RunbookDatabaseId(group.Key), out var runbook);

                // The name falls back from the loaded runbook, to the name on a run of the chosen
                // snapshot, to the raw runbook id. For example, a runbook that did not load and
                // has no matching run shows its id.
                var runbookName = runbook?.Name ?? runbookRunName ?? group.Key;

                var sb = new RunbookSnapshotUsage()
                {
                    RunbookId = group.Key,
                    RunbookName = runbookName,
                    ProjectId = firstSnapshot.ProjectId,
                    ProjectName = scopedProjects[firstSnapshot.ProjectId].Name,
                    Snapshots = group.Select(x => new RunbookSnapshotUsageEntry()
                    {
                        SnapshotId = x.Id,
                        SnapshotName = x.Name
                    }).ToList()
                };

                accountUsage.RunbookSnapshots.Add(sb);
                // Step usage from a snapshot's frozen process is added only when the project keeps
                // runbooks in Git.
                if (scopedProject.PersistenceSettings.HasRunbooksInGit())
                {
                    // Searches only the frozen runbook processes loaded from the usages. If the
                    // chosen snapshot's process is not among them, no step entry is added.
                    var runbookProcess = anyRunbookProcess.FirstOrDefault(x => x.Id == firstSnapshot.FrozenRunbookProcessId);
                    if (runbookProcess != null)
                    {
                        AddRunbookProcessStepUsage(accountUsage, runbookName, runbookProcess, scopedProject);
                    }
                }
            }
        }

        /// <summary>
        /// Lazily yields one entry for each action, across all steps, whose properties contain the
        /// Azure account id key; having the key is the whole test. Callers materialize the result
        /// with ToArray.
        /// </summary>
        private static IEnumerable<StepUsageEntry> GetStepUsage(IProcess process)
        {
            foreach (var step in process.Steps)
            {
                foreach (var action in step.Actions)
                {
                    if (action.Properties.ContainsKey(SpecialVariables.Action.Azure.AccountId))
                    {
                        yield return new StepUsageEntry { StepId = action.Id, StepName = action.Name };
                    }
                }
            }
        }

        /// <summary>
        /// Adds step usage for each runbook process whose project is scoped and whose runbook
        /// loaded. The loaded runbook supplies the name.
        /// </summary>
        private void DetermineRunbookUsage(
            IList<RunbookProcess> scopedDeploymentProcessesNotSnapshotted,
            Dictionary<ProjectId, Project> scopedProjects,
            Dictionary<RunbookIdentifier, Runbook> runbooks,
            AccountUsageResource accountUsage)
        {
            foreach (var dp in scopedDeploymentProcessesNotSnapshotted)
            {
                if (scopedProjects.ContainsKey(dp.ProjectId) && runbooks.ContainsKey(new RunbookDatabaseId(dp.RunbookId)))
                {
                    var scopedProject = scopedProjects[dp.ProjectId];
                    var runbook = runbooks[new RunbookDatabaseId(dp.RunbookId)];
                    AddRunbookProcessStepUsage(accountUsage, runbook.Name, dp, scopedProject);
                }
            }
        }

        /// <summary>
        /// Builds one RunbookStepUsage from the process and project and appends it. The process id
        /// is stored in its legacy string form, and Steps may be empty when no action holds the
        /// account property.
        /// </summary>
        private static void AddRunbookProcessStepUsage(AccountUsageResource accountUsage,
            string runbookName,
            RunbookProcess runbookProcess,
            Project project)
        {
            var sb = new RunbookStepUsage()
            {
                ProcessId = runbookProcess.Id.ToLegacyStringId(),
                ProjectId = project.Id,
                ProjectName = project.Name,
                ProjectSlug = project.Slug,
                RunbookId = runbookProcess.RunbookId,
                RunbookName = runbookName,
                Steps = GetStepUsage(runbookProcess).ToArray()
            };

            accountUsage.RunbookProcesses.Add(sb);
        }

        /// <summary>
        /// Adapts the generic helper to releases: each release becomes a ReleaseUsageEntry on its
        /// project's variable set entry.
        /// </summary>
        private static void DetermineReleasesVariableUsage(
            List<Release> scopedReleasesFromVariableSets,
            IReadOnlyDictionary<ProjectId, Project> scopedProjects,
            AccountUsageResource accountUsage)
        {
            DetermineProjectSnapshotVariableUsage<Release, ReleaseId>(scopedReleasesFromVariableSets, scopedProjects, (usage, release) =>
            {
                usage.Releases.Add(new ReleaseUsageEntry { ReleaseId = release.Id, ReleaseVersion = release.Version });
            }, accountUsage);
        }

        /// <summary>
        /// Adapts the generic helper to runbook snapshots, adding each as a
        /// RunbookSnapshotUsageEntry.
        /// </summary>
        private static void DetermineRunbookSnapshotVariableUsage(
            List<RunbookSnapshot> scopedRunbookSnapshotsFromVariableSets,
            IReadOnlyDictionary<ProjectId, Project> scopedProjects,
            AccountUsageResource accountUsage)
        {
            DetermineProjectSnapshotVariableUsage<RunbookSnapshot, string>(scopedRunbookSnapshotsFromVariableSets, scopedProjects, (variableSetUsage, snapshot) =>
            {
                variableSetUsage.RunbookSnapshots.Add(new RunbookSnapshotUsageEntry { SnapshotId = snapshot.Id, SnapshotName = snapshot.Name });
            }, accountUsage);
        }

        /// <summary>
        /// Groups snapshot-like documents by scoped project and appends each one to that project's
        /// ProjectVariableSetUsage through update. An existing entry is reused, so a project
        /// already marked as currently used keeps that flag; otherwise a new entry is added with
        /// the flag false.
        /// </summary>
        private static void DetermineProjectSnapshotVariableUsage<TDocument, TKey>(
            List<TDocument> scopedFromVariableSets,
            IReadOnlyDictionary<ProjectId, Project> scopedProjects, Action<ProjectVariableSetUsage, TDocument> update,
            AccountUsageResource accountUsage) where TDocument : IId<TKey>, ISnapshot
        {
            var scopedByProject =
                scopedFromVariableSets
                    .Where(x => scopedProjects.ContainsKey(x.ProjectId))
                    .DistinctBy(x => ((ISnapshot)x).Id)
                    .GroupBy(x => x.ProjectId);

            foreach (var group in scopedByProject)
            {
                // Linear search of the shared list, so entries created by earlier calls or by
                // DetermineProjectVariableUsage are found here.
                var scopedUsage = accountUsage.ProjectVariableSets.FirstOrDefault(x => x.ProjectId == group.Key);

                if (scopedUsage == null)
                {
                    var scopedProject = scopedProjects[group.Key];

                    scopedUsage = new ProjectVariableSetUsage
                    {
                        ProjectId = scopedProject.Id.ToProjectId(),
                        ProjectName = scopedProject.Name,
                        ProjectSlug = scopedProject.Slug,
                        IsCurrentlyBeingUsedInProject = false
                    };

                    accountUsage.ProjectVariableSets.Add(scopedUsage);
                }

                foreach (var snapshot in group)
                {
                    update(scopedUsage, snapshot);
                }
            }
        }

        /// <summary>
        /// Merges the three release lists, keeps scoped projects, removes repeats by release id and
        /// emits one ReleaseUsage per project. For example, a release reached both through a
        /// deployment process and through a deployment variable set is listed once.
        /// </summary>
        private static void DetermineReleaseUsage(
            IEnumerable<Release> scopedReleasesFromDeploymentProcesses,
            List<Release> scopedReleasesFromDeploymentManifests,
            List<Release> scopedReleasesFromVariableSets,
            IReadOnlyDictionary<ProjectId, Project> scopedProjects,
            AccountUsageResource accountUsage)
        {
            var scopedReleasesGrouped = scopedReleasesFromDeploymentProcesses
                .Concat(scopedReleasesFromDeploymentManifests)
                .Concat(scopedReleasesFromVariableSets)
                .Where(x => scopedProjects.ContainsKey(x.ProjectId))
                .DistinctBy(x => x.Id)
                .GroupBy(x => x.ProjectId);

            foreach (var group in scopedReleasesGrouped)
            {
                var sb = new ReleaseUsage
                {
                    ProjectId = scopedProjects[group.Key].Id,
                    ProjectName = scopedProjects[group.Key].Name,
                    Releases = group.Select(release => new ReleaseUsageEntry
                            {ReleaseId = release.Id, ReleaseVersion = release.Version})
                        .ToList()
                };

                accountUsage.Releases.Add(sb);
            }
        }

        /// <summary>
        /// Reports one StepUsage for each process that belongs to a scoped project and is among the
        /// reloaded processes. The entry is added even when no action holds the account property
        /// and Steps is empty.
        /// </summary>
        private static void DetermineDeploymentProcessUsage(
            IEnumerable<DeploymentProcess> anyDeploymentProcessesNotSnapshotted,
            IReadOnlyDictionary<ProjectId,Project> scopedProjects,
            IReadOnlyDictionary<DeploymentProcessIdentifier, DeploymentProcess> scopedDeploymentProcessesNotSnapshotted,
            AccountUsageResource accountUsage)
        {
            foreach (var dp in anyDeploymentProcessesNotSnapshotted)
            {
                if (scopedProjects.ContainsKey(dp.ProjectId) && scopedDeploymentProcessesNotSnapshotted.ContainsKey(dp.Id))
                {
                    var scopedProject = scopedProjects[dp.ProjectId];
                    var sb = new StepUsage
                    {
                        ProjectId = scopedProject.Id,
                        ProjectName = scopedProject.Name,
                        ProjectSlug = scopedProject.Slug,
                        Steps = GetStepUsage(dp).ToArray()
                    };

                    accountUsage.DeploymentProcesses.Add(sb);
                }
            }
        }

        /// <summary>
        /// Goes through every variable set in the usages, the library sets' own among them, and
        /// records each matching scoped library variable set once. A library set matched by
        /// several variable sets is added only the first time.
        /// </summary>
        private static void DetermineLibraryVariableSetUsage(IEnumerable<VariableSetUsage> anyVariableSets, List<LibraryVariableSetUsage> scopedLibraryVariableSets, AccountUsageResource accountUsage)
        {
            foreach (var variableSet in anyVariableSets)
            {
                // Matches the library set's VariableSetId against the variable set's legacy string
                // id.
                var libraryVariableSet = scopedLibraryVariableSets.FirstOrDefault(x => x.VariableSetId == variableSet.Id.ToLegacyStringId());

                if (libraryVariableSet != null)
                {
                    if (!accountUsage.LibraryVariableSets.Any(x => x.LibraryVariableSetId == libraryVariableSet.Id.Value))
                        accountUsage.LibraryVariableSets.Add(new LibraryVariableSetUsageEntry { LibraryVariableSetId = libraryVariableSet.Id.Value, LibraryVariableSetName = libraryVariableSet.Name });
                }
            }
        }

        /// <summary>
        /// Handles each unfrozen project-owned set whose owner is scoped. It finds the scoped
        /// project whose computed variable set id equals this set's id and adds one entry per
        /// project, marked as currently used.
        /// </summary>
        private static void DetermineProjectVariableUsage(
            IEnumerable<VariableSetUsage> anyVariableSetsFromProjects,
            IReadOnlyDictionary<ProjectId, Project> scopedProjects,
            AccountUsageResource accountUsage)
        {
            foreach (var variableSet in anyVariableSetsFromProjects)
            {
                if (scopedProjects.ContainsKey(variableSet.OwnerId.ToProjectId()))
                {
                    // FirstOrDefault over a dictionary returns a default KeyValuePair when nothing
                    // matches, and that pair's Value is null; the check below relies on this.
                    var project = scopedProjects.FirstOrDefault(x => VariableSet.GetIdStringForOwner<Project, string>(x.Value) == variableSet.Id.ToLegacyStringId());

                    if (project.Value != null)
                    {
                        // Skips projects already listed, so several matching sets still yield one
                        // entry.
                        if (accountUsage.ProjectVariableSets.FirstOrDefault(x => x.ProjectId == project.Value.Id.ToProjectId()) == null)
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
        }

        /// <summary>
        /// Adds a target entry only when the referenced target loaded. The name and id come from
        /// the usage document.
        /// </summary>
        private static void DetermineTargetUsage(
            IEnumerable<DeploymentTargetUsage> anyTargets,
            IReadOnlyDictionary<string, DeploymentTarget> scopedTargets,
            AccountUsageResource accountUsage)
        {
            foreach (var deploymentTarget in anyTargets)
            {
                if (scopedTargets.ContainsKey(deploymentTarget.Id))
                {
                    accountUsage.Targets.Add(new TargetUsageEntry { TargetName = deploymentTarget.Name, TargetId = deploymentTarget.Id });
                }
            }
        }

        /// <summary>
        /// Groups project-owned tenant variables by tenant, then by owning project. For example,
        /// tenant T with v1 and v2 for P1 and v3 for P2 yields one usage for T with entries
        /// P1:[v1,v2] and P2:[v3]. Variables of tenants that did not load are dropped, and a
        /// repeated variable id counts once.
        /// </summary>
        private static void DetermineProjectTenantVariableSetUsage(
            List<TenantVariable> scopedProjectTenantVariables,
            Dictionary<TenantId, Tenant> scopedProjectTenants,
            AccountUsageResource accountUsage)
        {
            var scopedByTenant = scopedProjectTenantVariables
                .Where(x => scopedProjectTenants.ContainsKey(x.TenantId))
                .DistinctBy(x => x.Id)
                .GroupBy(x => x.TenantId);

            foreach (var group in scopedByTenant)
            {
                ICollection<ProjectTenantVariableEntry> entries = new List<ProjectTenantVariableEntry>();

                foreach (var g in group.GroupBy(x => x.OwnerId))
                {
                    entries.Add(new ProjectTenantVariableEntry()
                    {
                        ProjectId = g.Key.ToProjectId(),
                        TenantVariableIds = g.Select(v => v.Id).ToList()
                    });
                }

                var usage = new ProjectTenantVariableUsage
                {
                    TenantId = group.Key,
                    Projects = entries
                };

                accountUsage.ProjectTenantVariables.Add(usage);
            }
        }

        /// <summary>
        /// Builds one CommonTenantVariableUsage per loaded tenant. Each distinct tenant variable
        /// becomes an entry that pairs its owning library variable set with the variable id.
        /// </summary>
        private static void DetermineCommonTenantVariableSetUsage(
            List<TenantVariable> anyCommonTenantVariables,
            Dictionary<TenantId, Tenant> scopedCommonTenants,
            List<LibraryVariableSetUsage> scopedLibraryVariableSets,
            AccountUsageResource accountUsage)
        {
            var scopedByTenant = anyCommonTenantVariables
                .Where(x => scopedCommonTenants.ContainsKey(x.TenantId))
                .DistinctBy(x => x.Id)
                .GroupBy(x => x.TenantId);

            foreach (var group in scopedByTenant)
            {
                var usage = new CommonTenantVariableUsage
                {
                    TenantId = group.Key,
                    LibraryVariableSets = group.Select(x => new CommonTenantVariableUsageEntry()
                        {
                            LibraryVariableSetId = x.OwnerId.ToLibraryVariableSetId(),
                            TenantVariableId = x.Id
                        })
                        .ToList()
                };

                accountUsage.CommonTenantVariables.Add(usage);
            }
        }

        /// <summary>
        /// Returns an empty list without querying when there are no sets. Otherwise
        /// deployment-owned sets give deployment ids, the deployments give release ids, and those
        /// releases are loaded. Frozen sets with no owner are ignored here.
        /// </summary>
        private List<Release> LoadScopedReleasesFromDeploymentManifestsFromVariableSets(
            IOctopusQueryExecutor queryExecutor,
            List<VariableSetUsage> variableSets)
        {
            if (!variableSets.Any())
                return new List<Release>();

            var deploymentIds = variableSets
                .Where(x => x.OwnerType == VariableSetOwnerType.Deployment)
                .Select(x => x.OwnerId.ToDeploymentId())
                .ToArray();
            var releaseIds = queryExecutor.LoadMany<Deployment, DeploymentId>(deploymentIds)
                .Select(x => x.ReleaseId)
                .ToArray();
            return queryExecutor.LoadMany<Release, ReleaseId>(releaseIds);
        }

        /// <summary>
        /// Same chain for runbook runs: run-owned sets give run ids, the runs give snapshot ids,
        /// and those snapshots are loaded. Scope is applied later by the methods that receive the
        /// result.
        /// </summary>
        private List<RunbookSnapshot> LoadScopedSnapshotsFromRunVariableSets(
            IOctopusQueryExecutor queryExecutor,
            List<VariableSetUsage> variableSets)
        {
            if (!variableSets.Any())
                return new List<RunbookSnapshot>();

            var runbookRunIds = variableSets
                .Where(x => x.OwnerType == VariableSetOwnerType.RunbookRun)
                .Select(x => x.OwnerId)
                .ToArray();
            var snapshotIds = queryExecutor.LoadMany<RunbookRun, string>(runbookRunIds)
                .Select(x => x.RunbookSnapshotId)
                .ToArray();
            return queryExecutor.LoadMany<RunbookSnapshot, string>(snapshotIds);
        }
    }
}
