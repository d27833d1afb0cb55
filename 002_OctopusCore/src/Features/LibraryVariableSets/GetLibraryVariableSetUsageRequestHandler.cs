/*
 * Reports where a library variable set is used. The handler finds the documents that reference the
 * set and splits them into projects that link to it directly and variable-set snapshot usages. It
 * maps the frozen snapshots to releases and runbook snapshots, keeping only those the caller may
 * view. It then loads every project reached by any of these paths and builds one entry per
 * project. The response also carries counts of projects, releases and runbook snapshots that are
 * left out of those entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database.Deletion;
using Octopus.Core.Persistence.Database.Indexes;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.LibraryVariableSets.MessageContracts;
using Octopus.Core.Features.RelatedDocuments;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Database.Indexes.Relationships;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.LibraryVariableSets
{
    public class GetLibraryVariableSetUsageRequestHandler(
        IOctopusQueryExecutor queryExecutor,
        IDocumentUsageFinder usageFinder,
        IRelatedDocumentLoader relatedDocumentLoader,
        IReadOnlyDocumentStore<Project, string> projectsDocumentStore,
        IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore,
        IReadOnlyDocumentStore<Release, ReleaseId> releaseStore,
        IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotStore)
        : IHandleRequest<GetLibraryVariableSetUsageRequest, GetLibraryVariableSetUsageResponse> 
    {
        public async Task<GetLibraryVariableSetUsageResponse> Handle(GetLibraryVariableSetUsageRequest request, CancellationToken cancellationToken)
        {
            var libraryVariableSet = await libraryVariableSetDocumentStore.GetAsync(request.Id.Value, cancellationToken);

            // The lookup goes through the all-permissions executor, so every reference is found;
            // what the caller may see is filtered later in LoadRelated and by the project load.
            var usageReferences = usageFinder.FindReferences<LibraryVariableSet, string>(queryExecutor.AsUserWithAllPermissions(), libraryVariableSet);

            var referencesGroupedByRelationships = usageReferences
                .GroupBy(x => x.Relationship)
                .ToList();

            // With no references at all, the result is an empty list and all three excluded counts
            // are zero.
            if (!referencesGroupedByRelationships.Any())
            {
                return new GetLibraryVariableSetUsageResponse([], 0, 0, 0);
            }

            var variableSetUsages = new List<VariableSetUsage>();
            var projectsUsingLibraryVariableSet = new List<Project>();

            // GroupBy yields one group per relationship key, so each list is assigned at most
            // once; groups for any other relationship are ignored. Cast throws if a group holds a
            // document of another type.
            foreach (var relationshipReference in referencesGroupedByRelationships)
            {
                if (relationshipReference.Key == RelationshipIdentifier.ProjectToLibraryVariableSet.ToString())
                {
                    projectsUsingLibraryVariableSet = relationshipReference.Select(x => x.Document).Cast<Project>().ToList();
                }

                if (relationshipReference.Key == RelationshipIdentifier.LibraryVariableSetToVariableSetSnaphots.ToString())
                {
                    variableSetUsages = relationshipReference.Select(x => x.Document).Cast<VariableSetUsage>().ToList();
                }
            }

            // Find VariableSetUsage documents (children of releases/runbookSnapshots) that represent frozen snapshots
            var variableSetsFromFrozenSnapshots = variableSetUsages
                .Where(x => x.IsFrozen)
                .ToList();

            // The same frozen usages feed both loads; each call returns the total found and the
            // subset the caller can view.
            var (totalReleases, releasesFromVariableSets) = await LoadRelated(releaseStore, variableSetsFromFrozenSnapshots, cancellationToken);
            var (totalRunbookSnapshots, runbookSnapshotsFromVariableSets) = await LoadRelated(runbookSnapshotStore, variableSetsFromFrozenSnapshots, cancellationToken);

            // The HashSet collapses duplicates, so a project that links directly and also owns two
            // matching releases still gets exactly one entry.
            var allRelevantProjectIds = new HashSet<string>();
            allRelevantProjectIds.AddRange(projectsUsingLibraryVariableSet.Select(x => x.Id));
            allRelevantProjectIds.AddRange(releasesFromVariableSets.Select(x => x.ProjectId.Value));
            allRelevantProjectIds.AddRange(runbookSnapshotsFromVariableSets.Select(x => x.ProjectId.Value));

            var allProjects = await projectsDocumentStore.TryGetManyAsync(allRelevantProjectIds, cancellationToken);

            var libraryVariableSetProjectUsageList = new List<LibraryVariableSetProjectUsage>();
            foreach (var project in allProjects)
            {
                // Releases created with this project
                var releases = releasesFromVariableSets
                    .Where(r => r.ProjectId.Value == project.Id)
                    .Select(r => new LibraryVariableSetReleaseUsageEntry(r.Id, r.Version))
                    .ToArray();

                var runbookSnapshots = runbookSnapshotsFromVariableSets
                    .Where(r => r.ProjectId.Value == project.Id)
                    .Select(r => new LibraryVariableSetRunbookSnapshotUsageEntry(r.Id, r.Name))
                    .ToArray();

                // Check if this project is using the library variable set directly
                var isDefaultProject = projectsUsingLibraryVariableSet.Any(p => p.Id == project.Id);

                var entry = new LibraryVariableSetProjectUsage(project.Id.ToProjectId(), project.Slug, project.Name, releases, runbookSnapshots, isDefaultProject);
                libraryVariableSetProjectUsageList.Add(entry);
            }

            // Counts IDs that TryGetManyAsync did not return, e.g. 3 IDs and 2 loaded projects
            // give 1 excluded project.
            var excludedProjects = allRelevantProjectIds.Count() - allProjects.Count;
            // The total includes releases hidden by the access check and releases whose project
            // was not returned. For example, 5 loaded and 3 placed under returned projects give 2
            // excluded.
            var excludedReleases = totalReleases - libraryVariableSetProjectUsageList.SelectMany(x => x.Releases).Count();
            var excludedRunbookSnapshots = totalRunbookSnapshots - libraryVariableSetProjectUsageList.SelectMany(x => x.RunbookSnapshots).Count();

            return new GetLibraryVariableSetUsageResponse(libraryVariableSetProjectUsageList.ToArray(), excludedProjects, excludedReleases, excludedRunbookSnapshots);
        }

        /// <summary>
        /// The total is the count of all loaded documents, and the list keeps only those the access
        /// checker allows, so the difference is what the caller cannot see. An empty input returns
        /// (0, empty) without loading.
        /// </summary>
        async Task<(int TotalCount, List<TModel> VisibleModels)> LoadRelated<TModel, TModelId>(IReadOnlyDocumentStore<TModel, TModelId> store, IReadOnlyList<VariableSetUsage> variableSets, CancellationToken cancellationToken)
            where TModel : class, IId<TModelId>
            where TModelId : class
        {
            if (variableSets.None())
            {
                return (0, new List<TModel>());
            }

            var models = await relatedDocumentLoader.Load<TModel, TModelId, VariableSet, VariableSetIdentifier>(store.AsUserWithAllPermissions(), variableSets.Select(v => v.Id).ToArray(), cancellationToken);

            var accessChecker = queryExecutor.GetAccessChecker<TModel>();
            var visibleModels = models.Where(r => accessChecker.CanView(r).IsAllowed).ToList();

            return (models.Count, visibleModels);
        }
    }
}
