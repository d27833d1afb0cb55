/*
 * Finds every step action that uses a given action template, across deployment and runbook
 * processes, whether a project keeps them in the database or in Git. Handle loads the template and
 * all projects. It then gathers four kinds of process: live (unfrozen) deployment processes, live
 * runbook processes, the frozen deployment processes behind each Git project's newest release per
 * branch, and the frozen runbook processes behind its newest runbook snapshot per branch.
 * AddReleaseInfo tags each process with a branch and a release. The steps, actions and properties
 * are then scanned for the template id, with the request's filters applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database.Functions.Relational;
using Octopus.Core.Persistence.Database.Functions.Relational.Queryable;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.ActionTemplates
{
    using Octopus.Core.Extensions;

    public class GetActionTemplateUsagesRequestHandler :
        IHandleRequest<GetActionTemplateUsagesRequest, GetActionTemplateUsagesResponse>
    {
        private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        private readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore;
        private readonly IReadOnlyDocumentStore<ActionTemplate, string> actionTemplateDocumentStore;
        private readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore;
        private readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore;
        private readonly IReadOnlyDocumentStore<RunbookRun, string> runbookRunStore;
        private readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseStore;
        private readonly IAllSpacePartitions allSpacePartitions;
        private readonly IOctopusQueryExecutor octopusQueryExecutor;

        public GetActionTemplateUsagesRequestHandler(
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore,
            IReadOnlyDocumentStore<ActionTemplate, string> actionTemplateDocumentStore,
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore,
            IAllSpacePartitions allSpacePartitions,
            IOctopusQueryExecutor octopusQueryExecutor,
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore,
            IReadOnlyDocumentStore<RunbookRun, string> runbookRunStore,
            IReadOnlyDocumentStore<Release, ReleaseId> releaseStore)
        {
            this.projectDocumentStore = projectDocumentStore;
            this.deploymentProcessStore = deploymentProcessStore;
            this.actionTemplateDocumentStore = actionTemplateDocumentStore;
            this.runbookStore = runbookStore;
            this.allSpacePartitions = allSpacePartitions;
            this.octopusQueryExecutor = octopusQueryExecutor;
            this.runbookProcessStore = runbookProcessStore;
            this.runbookRunStore = runbookRunStore;
            this.releaseStore = releaseStore;
        }

        public async Task<GetActionTemplateUsagesResponse> Handle(GetActionTemplateUsagesRequest request, CancellationToken cancellationToken)
        {
            // A missing template raises a plain Exception rather than producing an empty response.
            var template = await actionTemplateDocumentStore.GetOrNullAsync(request.Id, cancellationToken);

            if (template == null)
            {
                throw new Exception($"Action template {request.Id} not found");
            }

            // Projects are keyed by the string form of their id so that a process's project id
            // value can be looked up directly in the query below; ToDictionary throws if two
            // projects share an id.
            var projects = (await projectDocumentStore.ApplyChecksToResultsOnly().Query()
                    .ToListAsync(cancellationToken))
                .ToDictionary(p => p.Id.ToString());

            // Only unfrozen deployment processes are taken here; frozen ones enter solely through
            // the release snapshots loaded further down.
            var deploymentProcesses = await deploymentProcessStore.ApplyChecksToResultsOnly().Query()
                .Where(p => !p.IsFrozen)
                .ToListAsync(cancellationToken);

            var versionControlledProjectIds = projects.Values
                .Where(p => p.PersistenceSettings.Type == PersistenceSettingsType.VersionControlled)
                .Select(p => p.Id.ToProjectId()).ToList();

            // Runbooks can be in Git independently of the deployment process, so this list is
            // built from its own check rather than reusing the list above.
            var versionControlledRunbooksProjectIds = projects.Values
                .Where(p => p.PersistenceSettings.HasRunbooksInGit())
                .Select(p => p.Id.ToProjectId()).ToList();

            var versionControlledReleases = await GetRecentVersionControlledReleases(request, versionControlledProjectIds, cancellationToken);

            // This is the set of frozen deployment process ids referenced by the newest Git
            // releases; the query below loads exactly those processes.
            var snapshotIds = versionControlledReleases.Select(r => r.ProjectDeploymentProcessSnapshotId);

            var versionControlledDeploymentProcesses = await deploymentProcessStore.ApplyChecksToResultsOnly().Query()
                .Where(p => snapshotIds.Contains(p.Id))
                .ToListAsync(cancellationToken);

            var runbookProcesses = await runbookProcessStore.ApplyChecksToResultsOnly().Query()
                .Where(r => !r.IsFrozen)
                .ToListAsync(cancellationToken);

            var (versionControlledRunbookSnapshots, versionControlledRunbookProcesses, runbookNames) =
                await GetGitRunbooks(request, cancellationToken, versionControlledRunbooksProjectIds);

            // Runbook records are fetched only for unfrozen runbook processes. A Git runbook
            // process may have no entry here, which is why GetRunbookName has fallbacks.
            var runbooks = await runbookStore.GetManyAsync(runbookProcesses.Select(x => new RunbookDatabaseId(x.RunbookId)).ToArray(), cancellationToken);

            var runbooksDictionary = runbooks.ToDictionary(r => r.Id);

            // Legacy string ids of frozen Git runbook processes; the ProcessId mapping below
            // checks membership to report the runbook id instead of the frozen process id.
            var versionControlledFrozenRunbookIds = versionControlledRunbookProcesses
                .Select(x => x.Id.ToLegacyStringId())
                .ToHashSet();

            // Runs one query per space concurrently and keys the results by space id for the Space
            // field of each usage; SingleAsync throws if a space id has no matching row.
            var spacesDictionary = (await Task.WhenAll(allSpacePartitions.AllSpaces().Select(spaceId => octopusQueryExecutor.Query<Space>()
                .Where(new { space_id = spaceId }, @"SELECT * FROM ""Spaces"" WHERE ""SpaceId"" = :space_id",
                    mapper: s => s).ApplyChecks().SingleAsync(cancellationToken)))).ToDictionary(_ => _.Id, _ => _);

            // Merges the four process sources into one IProcess sequence, with Union dropping
            // items the default comparer treats as equal. Each item becomes a tuple of process,
            // branch and release.
            var processes = deploymentProcesses
                .Union<IProcess>(versionControlledDeploymentProcesses)
                .Union(runbookProcesses)
                .Union(versionControlledRunbookProcesses)
                .Select(process => AddReleaseInfo(process, versionControlledReleases, versionControlledRunbookSnapshots));

            // The query is lazy and only runs when ToList is called below. Processes whose project
            // is not in the dictionary are skipped. With WithUpdates set, only actions whose
            // stored version string differs from the template's current version are kept: for
            // template version 5, an action holding "3" is kept and one holding "5" is dropped.
            var usages =
                from processInfo in processes
                where projects.ContainsKey(processInfo.Item1.GetProjectId().Value)
                let project = projects[processInfo.Item1.GetProjectId().Value]
                let processType = processInfo.Item1.Match(x => ProcessType.Deployment, x => ProcessType.Runbook)
                from step in processInfo.Item1.Steps
                from action in step.Actions
                from property in action.Properties
                where property.Key == SpecialVariables.Action.Template.Id && property.Value.Value != null && property.Value.Value == template.Id
                      && (!request.WithUpdates || action.Properties[SpecialVariables.Action.Template.Version].Value != template.Version.ToString())
                      && (request.Process == null || request.Process == processType)
                      && (string.IsNullOrWhiteSpace(request.Project) || project.Id == request.Project)
                select new ActionTemplateUsage
                {
                    // For a frozen Git runbook process, ProcessId is the runbook id rather than
                    // the frozen process id. Branch and Release come from the tuple built by
                    // AddReleaseInfo.
                    ActionTemplateId = property.Value.Value,
                    RunbookName = processInfo.Item1.Match(_ => null, x => GetRunbookName(x, runbooksDictionary, versionControlledRunbookSnapshots, runbookNames)),
                    ProcessId = processInfo.Item1.Match(x => x.Id.ToLegacyStringId(), x => versionControlledFrozenRunbookIds.TryGetValue(x.Id.ToLegacyStringId(), out _) ? x.RunbookId : x.Id.ToLegacyStringId()),
                    RunbookId = processInfo.Item1.Match(_ => null, x => x.RunbookId),
                    DeploymentProcessId = processInfo.Item1.Match(x => x.Id.ToLegacyStringId(), _ => null),
                    ProcessType = processType,
                    Version = action.Properties[SpecialVariables.Action.Template.Version].Value,
                    ActionId = action.Id,
                    ActionName = action.Name,
                    StepId = step.Id,
                    StepName = step.Name,
                    ProjectId = project.Id,
                    ProjectName = project.Name,
                    ProjectSlug = project.Slug,
                    Branch = processInfo.Item2,
                    Release = processInfo.Item3,
                    Space = spacesDictionary[project.SpaceId.Value],
                };

            // ToList forces the usage query to run here, once, before the response is built.
            var ret = new GetActionTemplateUsagesResponse(usages
                .Select(d => d.ToActionTemplateUsageResource())
                .ToList());

            return ret;
        }

        /// <summary>
        /// Returns the newest runbook snapshot per branch for each Git-runbook project, the frozen
        /// runbook processes those snapshots point at, and runbook names taken from runs of those
        /// snapshots.
        /// </summary>
        private async Task<(IReadOnlyList<RunbookSnapshot> versionControlledRunbookSnapshots, IReadOnlyList<RunbookProcess> versionControlledRunbookProcesses, IReadOnlyDictionary<string, string> runbookNames)> GetGitRunbooks(GetActionTemplateUsagesRequest request, CancellationToken cancellationToken, List<ProjectId> versionControlledRunbooksProjectIds)
        {
            var versionControlledRunbookSnapshots =
                await GetRecentVersionControlledSnapshots(request, versionControlledRunbooksProjectIds, cancellationToken);
            var versionControlledRunbookProcesses = await runbookProcessStore.ApplyChecksToResultsOnly().Query().Where(r => r.IsFrozen && versionControlledRunbookSnapshots.Select(s => s.FrozenRunbookProcessId).Contains(r.Id)).ToListAsync(cancellationToken);
            var runbookNames = await GetRunbookNameFromAssociatedRunbookRuns(versionControlledRunbookSnapshots, cancellationToken);
            return (versionControlledRunbookSnapshots, versionControlledRunbookProcesses, runbookNames);
        }

        /// <summary>
        /// Resolves a display name in three steps: the live runbook's name, then the name recorded
        /// on a run of the snapshot that froze this process, then the raw runbook id as a last
        /// resort.
        /// </summary>
        private string GetRunbookName(RunbookProcess runbookProcess, IReadOnlyDictionary<RunbookIdentifier, Runbook> runbooks, IReadOnlyList<RunbookSnapshot> snapshots, IReadOnlyDictionary<string, string> runbookRunNames)
        {
            if (runbooks.TryGetValue(new RunbookDatabaseId(runbookProcess.RunbookId), out var runbook))
            {
                return runbook.Name;
            }

            var snapshot = snapshots.FirstOrDefault(x => x.FrozenRunbookProcessId == runbookProcess.Id);
            if (snapshot != null && runbookRunNames.TryGetValue(snapshot.Id, out var runbookName))
            {
                return runbookName;
            }

            return runbookProcess.RunbookId;
        }

        /// <summary>
        /// Numbers releases within each GitRef and ProjectId partition, newest Assembled first, so
        /// row 1 is the latest release per branch per project. Example: main has releases assembled
        /// at t1 &lt; t2 and dev has one at t3; the t2 main release and the dev release survive.
        /// </summary>
        private async Task<IReadOnlyList<Release>> GetRecentVersionControlledReleases(GetActionTemplateUsagesRequest request, List<ProjectId> versionControlledProjectIds, CancellationToken cancellationToken)
        {
            // When a project is requested, the candidate ids shrink to that project alone, or to
            // none if it is not a Git project.
            versionControlledProjectIds = string.IsNullOrWhiteSpace(request.Project)
                ? versionControlledProjectIds
                : versionControlledProjectIds.Where(id => id == request.Project.ToProjectId()).ToList();

            var windowedReleases = releaseStore.ApplyChecksToResultsOnly().Query()
                 .Select(x => new
                 {
                     x.Id,
                     x.ProjectId,
                     x.Assembled,
                     x.GitRef,
                     BranchRowNumber = EF.Functions.RowNumber(
                           x.GitRef,
                           x.ProjectId,
                           EF.Functions.OrderByDescending(x.Assembled))
                 })
                 .Where(x => versionControlledProjectIds.Contains(x.ProjectId))
                 .AsSubQuery();

            // The branch filter wraps the subquery, so row numbers are still computed over every
            // ref first. It is a substring match: "main" matches any GitRef that contains "main"
            // anywhere.
            if (!string.IsNullOrEmpty(request.Branch))
            {
                windowedReleases = windowedReleases
                    .Where(x => EF.Functions.Like(x.GitRef, $"%{request.Branch}%"));
            }

            // Joins back to full release rows by id, keeping only the top-ranked row per partition
            // and dropping releases with no GitRef.
            var releases = releaseStore.ApplyChecksToResultsOnly().Query()
                                .Join(windowedReleases
                                        .Where(x => x.BranchRowNumber == 1)
                                        .Where(x => x.GitRef != null),
                                    r => r.Id,
                                    sub => sub.Id,
                                    (r, id) => r)
                                .ToListAsync(cancellationToken);

            return await releases;
        }

        /// <summary>
        /// Maps each snapshot id to the runbook name of one of its runs; DistinctBy keeps the first
        /// run per snapshot in query order. Snapshots with no runs get no entry.
        /// </summary>
        private async Task<Dictionary<string, string>> GetRunbookNameFromAssociatedRunbookRuns(IReadOnlyList<RunbookSnapshot> snapshots, CancellationToken cancellationToken)
        {
            var snapshotIds = snapshots.Select(x => x.Id).ToList();
            var runbookRuns = await runbookRunStore.ApplyChecksToResultsOnly().Query().Where(x => snapshotIds.Contains(x.RunbookSnapshotId)).ToListAsync(cancellationToken);

            return runbookRuns.DistinctBy(x => x.RunbookSnapshotId).ToDictionary(x => x.RunbookSnapshotId, x => x.RunbookName);
        }

        /// <summary>
        /// Uses the same per-branch windowing as the releases query, but partitions on the
        /// snapshot's GitReference.GitRef. Unlike that query, it applies no branch filter and does
        /// not drop rows with a null ref.
        /// </summary>
        private async Task<IReadOnlyList<RunbookSnapshot>> GetRecentVersionControlledSnapshots(GetActionTemplateUsagesRequest request, IReadOnlyList<ProjectId> versionControlledProjectIds, CancellationToken cancellationToken)
        {
            versionControlledProjectIds = string.IsNullOrWhiteSpace(request.Project)
                ? versionControlledProjectIds
                : versionControlledProjectIds.Where(id => id == request.Project.ToProjectId()).ToList();

            var windowedSnapshots = octopusQueryExecutor.Query<RunbookSnapshot>()
                 .Select(x => new
                 {
                     x.Id,
                     x.ProjectId,
                     x.Assembled,
                     BranchRowNumber = EF.Functions.RowNumber(
                           x.GitReference.GitRef,
                           x.ProjectId,
                           EF.Functions.OrderByDescending(x.Assembled))
                 })
                 .Where(x => versionControlledProjectIds.Contains(x.ProjectId))
                 .AsSubQuery();

            return await octopusQueryExecutor.Query<RunbookSnapshot>()
                .Join(windowedSnapshots
                        .Where(x => x.BranchRowNumber == 1),
                    s => s.Id,
                    sub => sub.Id,
                    (s, sub) => s)
                .ToListAsync(cancellationToken);
        }

        /// <summary>
        /// Pairs a process with the branch and release it belongs to; any IProcess other than the
        /// two process types makes the switch throw.
        /// </summary>
        private (IProcess, string? branch, string? release) AddReleaseInfo(IProcess process, IReadOnlyList<Release> recentReleases, IReadOnlyList<RunbookSnapshot> recentSnapshots)
        {
            var processId = process switch
            {
                DeploymentProcess p => p.Id.ToLegacyStringId(),
                RunbookProcess p => p.Id.ToLegacyStringId(),
                _ => throw new ArgumentOutOfRangeException(nameof(process), process, "Unsupported IProcess of type " + process.GetType().Name)
            };

            // Runbook processes always report the release as the literal "na". Their branch comes
            // from the snapshot that froze them, so an unfrozen runbook process, which no snapshot
            // references, gets a null branch.
            if (process is RunbookProcess runbookProcess)
            {
                var snapshot = recentSnapshots.FirstOrDefault(x => x.FrozenRunbookProcessId == runbookProcess.Id);

                return (process, snapshot?.GitReference?.GitRef, "na");
            }

            // A deployment process takes the first recent release whose snapshot id matches it and
            // that has a Git ref. Unfrozen deployment processes match no release, so both branch
            // and release come back null.
            var release = recentReleases.FirstOrDefault(r => r.ProjectDeploymentProcessSnapshotId.ToLegacyStringId() == processId && !string.IsNullOrWhiteSpace(r.VersionControlReference?.GitRef));

            return (process, release?.VersionControlReference?.GitRef, release?.Version);
        }
    }
}
