/*
 * Runs a keyword search over one space and returns up to 100 matches. Each of seventeen document
 * kinds, taken in a fixed order, gets its own query: records whose name contains the keyword,
 * limited to the requested space, with permission checks applied to the results. Matches become
 * search results labelled with the kind's display text. Project triggers and runbooks take a
 * second query that looks up their owning projects' names and attaches them as owners. The queries
 * are awaited one after another, their results are concatenated in kind order, and the combined
 * list is cut to the first 100.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Spaces
{
    /// <summary>
    /// Serves search requests through the mediator pipeline. It holds one read-only store per
    /// searchable kind and keeps no state between requests beyond those injected stores.
    /// </summary>
    public class SearchSpaceRequestHandler : IHandleRequest<SearchSpaceRequest, SearchSpaceResponse>
    {
        /// <summary>
        /// Caps both each per-kind query and the final response. For example, 60 certificate
        /// matches and 70 account matches give 130 collected results, and the response keeps all 60
        /// certificates plus the first 40 accounts.
        /// </summary>
        private const int MaxResults = 100;

        /// <summary>
        /// The order here decides which kinds survive the final cut to MaxResults, since earlier
        /// kinds fill the response first. A type added here also needs a matching branch in
        /// GetCollectionResultsForType; otherwise it falls through to an empty result and
        /// contributes nothing.
        /// </summary>
        private static readonly Type[] SupportedSearchTypes = new[]
        {
            typeof(Certificate),
            typeof(SpaceAccount),
            typeof(StaticDeploymentEnvironment),
            typeof(Feed),
            typeof(Lifecycle),
            typeof(DeploymentTarget),
            typeof(Proxy),
            typeof(Worker),
            typeof(MachinePolicy),
            typeof(Project),
            typeof(ProjectGroup),
            typeof(ProjectTrigger),
            typeof(Runbook),
            typeof(Subscription),
            typeof(TagSet),
            typeof(Tenant),
            typeof(WorkerPool)
        };

        /// <summary>
        /// Each store below is read by exactly one branch of GetCollectionResultsForType. The
        /// project store is also used by LoadProjectNames to resolve owners for triggers and
        /// runbooks.
        /// </summary>
        readonly IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore;
        readonly IReadOnlyDocumentStore<Certificate, string> certificateDocumentStore;
        readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
        readonly IReadOnlyDocumentStore<Feed, string> feedDocumentStore;
        readonly IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore;
        readonly IReadOnlyDocumentStore<MachinePolicy, string> machinePolicyDocumentStore;
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore;
        readonly IReadOnlyDocumentStore<ProjectTrigger, string> projectTriggerDocumentStore;
        readonly IReadOnlyDocumentStore<Proxy, string> proxyDocumentStore;
        /// <summary>
        /// Runbooks are keyed by RunbookIdentifier rather than a string, so their ids are converted
        /// with ToLegacyStringId before being placed in a result.
        /// </summary>
        readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
        readonly IReadOnlyDocumentStore<Subscription, string> subscriptionDocumentStore;
        readonly IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore;
        readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
        readonly IReadOnlyDocumentStore<Worker, string> workerDocumentStore;
        readonly IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore;

        /// <summary>
        /// Only assigns the injected stores; no argument is checked for null here, so a missing
        /// store surfaces when its branch first queries it.
        /// </summary>
        public SearchSpaceRequestHandler(
            IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore,
            IReadOnlyDocumentStore<Certificate, string> certificateDocumentStore,
            IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore,
            IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
            IReadOnlyDocumentStore<Feed, string> feedDocumentStore,
            IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore,
            IReadOnlyDocumentStore<MachinePolicy, string> machinePolicyDocumentStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore,
            IReadOnlyDocumentStore<ProjectTrigger, string> projectTriggerDocumentStore,
            IReadOnlyDocumentStore<Proxy, string> proxyDocumentStore,
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
            IReadOnlyDocumentStore<Subscription, string> subscriptionDocumentStore,
            IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore,
            IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
            IReadOnlyDocumentStore<Worker, string> workerDocumentStore,
            IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore)
        {
            this.accountDocumentStore = accountDocumentStore;
            this.certificateDocumentStore = certificateDocumentStore;
            this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.feedDocumentStore = feedDocumentStore;
            this.lifecycleDocumentStore = lifecycleDocumentStore;
            this.machinePolicyDocumentStore = machinePolicyDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
            this.projectGroupDocumentStore = projectGroupDocumentStore;
            this.projectTriggerDocumentStore = projectTriggerDocumentStore;
            this.proxyDocumentStore = proxyDocumentStore;
            this.runbookDocumentStore = runbookDocumentStore;
            this.subscriptionDocumentStore = subscriptionDocumentStore;
            this.tagSetDocumentStore = tagSetDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.workerDocumentStore = workerDocumentStore;
            this.workerPoolDocumentStore = workerPoolDocumentStore;
        }


        /// <summary>
        /// request.Id is the space being searched. Per-kind results are already capped at
        /// MaxResults each, so this second Take bounds the combined list across all kinds.
        /// </summary>
        public async Task<SearchSpaceResponse> Handle(SearchSpaceRequest request, CancellationToken cancellationToken)
        {
            return new SearchSpaceResponse((await LoadResultsFromDatabase(request.Id, request.Keyword, cancellationToken))
                .Take(MaxResults).ToArray());
        }

        /// <summary>
        /// Queries run sequentially, not concurrently. A request issues one query per supported
        /// kind plus one project-name lookup each for triggers and runbooks, nineteen in all.
        /// </summary>
        async Task<IEnumerable<SpaceSearchResult>> LoadResultsFromDatabase(SpaceId spaceId, string keyword, CancellationToken cancellationToken)
        {
            var results = new List<SpaceSearchResult>();

            // AddRange keeps kind order, and within a kind the results stay in the id order set by
            // each query.
            foreach (var type in SupportedSearchTypes)
                results.AddRange(await GetCollectionResultsForType(spaceId, type, keyword, cancellationToken));

            return results;
        }

        /// <summary>
        /// Picks the label shown with each result: a DescriptionAttribute first, then a
        /// DisplayNameAttribute, then the bare type name. Because inherit is false, attributes
        /// declared only on a base class are ignored. A type carrying neither attribute is labelled
        /// with its class name, for example "Tenant".
        /// </summary>
        static string ExtractDescription(MemberInfo t)
        {
            var description = t.GetCustomAttributes(typeof(DescriptionAttribute), false)
                                   .Cast<DescriptionAttribute>()
                                   .SingleOrDefault()
                                   ?.Description
                              ?? t.GetCustomAttributes(typeof(DisplayNameAttribute), false)
                                  .Cast<DisplayNameAttribute>()
                                  .SingleOrDefault()
                                  ?.DisplayName
                              ?? t.Name;
            return description;
        }

        async Task<IEnumerable<SpaceSearchResult>> GetCollectionResultsForType(
            SpaceId spaceId,
            Type aType,
            string keyword,
            CancellationToken cancellationToken)
        {
            // Built once per kind. Both string arguments are the stated reasons passed along with
            // the options. Because checks apply to results only, records the caller may not see
            // are dropped rather than failing the whole search.
            var spaceScopedQueryOptions = QueryOptions
                .ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(spaceId),
                    "Results should be limited to the current space")
                .ApplyChecksToResultsOnly("Ensures results the user doesn't have permissions to see are filtered without throwing");

            // Computed before the query, so the lambdas below capture a plain string instead of
            // calling reflection per row.
            var typeDescription = ExtractDescription(aType);

            // Every simple branch follows the same shape. It matches on Name containing the
            // keyword and orders by Id so that Take selects a stable set. It projects straight to
            // SpaceSearchResult and applies Take before ToListAsync, so at most MaxResults rows
            // are materialised.
            if (aType == typeof(Certificate))
            {
                return await certificateDocumentStore.Query(spaceScopedQueryOptions)
                    .Where(x => x.Name.Contains(keyword))
                    .OrderBy(x => x.Id)
                    .Select(x => new SpaceSearchResult(x.Id, x.Name, typeDescription))
                    .Take(MaxResults)
                    .ToListAsync(cancellationToken);
            }

            if (aType == typeof(SpaceAccount))
            {
                return await accountDocumentStore.Query(spaceScopedQueryOptions)
                    .Where(x => x.Name.Contains(keyword))
                    .OrderBy(x => x.Id)
                    .Select(x => new SpaceSearchResult(x.Id, x.Name, typeDescription))
                    .Take(MaxResults)
                    .ToListAsync(cancellationToken);
            }

            if (aType == typeof(StaticDeploymentEnvironment))
            {
                return await deploymentEnvironmentDocumentStore.Query(spaceScopedQueryOptions)
                    .Where(x => x.Name.Contains(keyword))
                    .OrderBy(x => x.Id)
                    .Select(x => new SpaceSearchResult(x.Id, x.Name, typeDescription))
                    .Take(MaxResults)
                    .ToListAsync(cancellationToken);
            }

            // Beyond the name match, feeds of type OctopusProject and the feed with id
            // "feeds-builtin-releases" are excluded, so those never appear as feed results.
            if (aType == typeof(Feed))
            {
                return await feedDocumentStore.Query(spaceScopedQueryOptions)
                    .Where(x => x.Name.Contains(keyword))
                    .Where(x => x.FeedType != FeedType.OctopusProject)
                    .Where(x => x.Id != "feeds-builtin-releases")
                    .OrderBy(x => x.Id)
                    .Select(x => new SpaceSearchResult(x.Id, x.Name, typeDescription))
                    .Take(MaxResults)
                    .ToListAsync(cancellationToken);
            }

            if (aType == typeof(Lifecycle))
            {
                return await lifecycleDocumentStore.Query(spaceScopedQueryOptions)
                    .Where(x => x.Name.Contains(keyword))
                    .OrderBy(x => x.Id)
                    .Select(x => new SpaceSearchResult(x.Id, x.Name, typeDescription))
                    .Take(MaxResults)
                    .ToListAsync(cancellationToken);
            }

            if (aType == typeof(DeploymentTarget))
            {
                return await deploymentTargetDocumentStore.Query(spaceScopedQueryOptions)
                    .Where(x => x.Name.Contains(keyword))
                    .OrderBy(x => x.Id)
                    .Select(x => new SpaceSearchResult(x.Id, x.Name, typeDescription))
                    .Take(MaxResults)
                    .ToListAsync(cancellationToken);
            }

            if (aType == typeof(Proxy))
            {
                return await proxyDocumentStore.Query(spaceScopedQueryOptions)
                    .Where(x => x.Name.Contains(keyword))
                    .OrderBy(x => x.Id)
                    .Select(x => new SpaceSearchResult(x.Id, x.Name, typeDescription))
                    .Take(MaxResults)
                    .ToListAsync(cancellationToken);
            }

            if (aType == typeof(Worker))
            {
                return await workerDocumentStore.Query(spaceScopedQueryOptions)
                    .Where(x => x.Name.Contains(keyword))
                    .OrderBy(x => x.Id)
                    .Select(x => new SpaceSearchResult(x.Id, x.Name, typeDescription))
                    .Take(MaxResults)
                    .ToListAsync(cancellationToken);
            }

            if (aType == typeof(MachinePolicy))
            {
                return await machinePolicyDocumentStore.Query(spaceScopedQueryOptions)
                    .Where(x => x.Name.Contains(keyword))
                    .OrderBy(x => x.Id)
                    .Select(x => new SpaceSearchResult(x.Id, x.Name, typeDescription))
                    .Take(MaxResults)
                    .ToListAsync(cancellationToken);
            }

            if (aType == typeof(Project))
            {
                return await projectDocumentStore.Query(spaceScopedQueryOptions)
                    .Where(x => x.Name.Contains(keyword))
                    .OrderBy(x => x.Id)
                    .Select(x => new SpaceSearchResult(x.Id, x.Name, typeDescription))
                    .Take(MaxResults)
                    .ToListAsync(cancellationToken);
            }

            if (aType == typeof(ProjectGroup))
            {
                return await projectGroupDocumentStore.Query(spaceScopedQueryOptions)
                    .Where(x => x.Name.Contains(keyword))
                    .OrderBy(x => x.Id)
                    .Select(x => new SpaceSearchResult(x.Id, x.Name, typeDescription))
                    .Take(MaxResults)
                    .ToListAsync(cancellationToken);
            }

            if (aType == typeof(ProjectTrigger))
            {
                // Selects only id, name and owning ProjectId as a tuple, so owner names can be
                // resolved in one batch afterwards rather than one lookup per trigger.
                var projects = await projectTriggerDocumentStore.Query(spaceScopedQueryOptions)
                    .Where(x => x.Name.Contains(keyword))
                    .OrderBy(x => x.Id)
                    .Select(x => new ValueTuple<string, string, ProjectId>(x.Id, x.Name, x.ProjectId))
                    .Take(MaxResults)
                    .ToListAsync(cancellationToken);

                // Distinct means one lookup entry per project even when several triggers share it.
                // For example, 5 triggers spread over 2 projects send 2 ids to LoadProjectNames.
                var projectMap = await LoadProjectNames(projects.Select(x => x.Item3.Value).Distinct().ToArray(), spaceScopedQueryOptions, cancellationToken);

                // Mapping happens in memory after both queries have completed, so the trigger
                // order from the first query is preserved.
                return projects
                    .Select(x =>
                    {
                        var (id, name, ownerProjectId) = x;
                        var result = new SpaceSearchResult(id, name, typeDescription);
                        // A trigger whose project is absent from the map still appears in the
                        // results, just without an owner.
                        AssignProjectOwnerSafely(projectMap, ownerProjectId, result);
                        return result;
                    })
                    .ToList();
            }

            if (aType == typeof(Runbook))
            {
                // Same two-step pattern as project triggers: fetch id, name and project id, then
                // resolve project names in one batch.
                var results = await runbookDocumentStore.Query(spaceScopedQueryOptions)
                    .Where(x => x.Name.Contains(keyword))
                    .OrderBy(x => x.Id)
                    .Select(x => new ValueTuple<RunbookIdentifier, string, ProjectId>(x.Id, x.Name, x.ProjectId))
                    .Take(MaxResults)
                    .ToListAsync(cancellationToken);

                // The project lookup reuses the same space-scoped options, so owner names come
                // only from projects in this space that pass the permission checks.
                var projectMap = await LoadProjectNames(results.Select(x => x.Item3.Value).Distinct().ToArray(), spaceScopedQueryOptions, cancellationToken);

                return results
                    .Select(x =>
                    {
                        var (id, name, ownerProjectId) = x;
                        // The identifier is turned into its string form here because
                        // SpaceSearchResult is built from a string id.
                        var result = new SpaceSearchResult(id.ToLegacyStringId(), name, typeDescription);
                        AssignProjectOwnerSafely(projectMap, ownerProjectId, result);
                        return result;
                    })
                    .ToList();
            }

            if (aType == typeof(Subscription))
            {
                return await subscriptionDocumentStore.Query(spaceScopedQueryOptions)
                    .Where(x => x.Name.Contains(keyword))
                    .OrderBy(x => x.Id)
                    .Select(x => new SpaceSearchResult(x.Id, x.Name, typeDescription))
                    .Take(MaxResults)
                    .ToListAsync(cancellationToken);
            }

            if (aType == typeof(TagSet))
            {
                return await tagSetDocumentStore.Query(spaceScopedQueryOptions)
                    .Where(x => x.Name.Contains(keyword))
                    .OrderBy(x => x.Id)
                    .Select(x => new SpaceSearchResult(x.Id, x.Name, typeDescription))
                    .Take(MaxResults)
                    .ToListAsync(cancellationToken);
            }

            if (aType == typeof(Tenant))
            {
                return await tenantDocumentStore.Query(spaceScopedQueryOptions)
                    .Where(x => x.Name.Contains(keyword))
                    .OrderBy(x => x.Id)
                    .Select(x => new SpaceSearchResult(x.Id, x.Name, typeDescription))
                    .Take(MaxResults)
                    .ToListAsync(cancellationToken);
            }

            if (aType == typeof(WorkerPool))
            {
                return await workerPoolDocumentStore.Query(spaceScopedQueryOptions)
                    .Where(x => x.Name.Contains(keyword))
                    .OrderBy(x => x.Id)
                    .Select(x => new SpaceSearchResult(x.Id, x.Name, typeDescription))
                    .Take(MaxResults)
                    .ToListAsync(cancellationToken);
            }

            // Reached only for a type with no branch above; every entry currently in
            // SupportedSearchTypes has one.
            return Array.Empty<SpaceSearchResult>();
        }

        /// <summary>
        /// Attaches an owner labelled "Project" only when the project id was found in the map. A
        /// project missing from the lookup, for example one filtered out by the result-only
        /// permission checks, leaves the result ownerless instead of throwing a
        /// KeyNotFoundException.
        /// </summary>
        static void AssignProjectOwnerSafely(Dictionary<ProjectId, string> projectMap, ProjectId projectId, SpaceSearchResult result)
        {
            if (projectMap.TryGetValue(projectId, out var ownerName))
            {
                result.AssignOwner(new SpaceSearchResultOwner("Project", ownerName));
            }
        }


        /// <summary>
        /// Returns a map from project id to project name for the given string ids.
        /// Take(projectIds.Length) bounds the query to the number of requested ids. With an empty
        /// array the query still runs and yields an empty dictionary.
        /// </summary>
        async Task<Dictionary<ProjectId, string>> LoadProjectNames(
            string[] projectIds,
            IQueryOptions spaceScopedQueryOptions,
            CancellationToken cancellationToken)
        {
            // Only Id and Name are projected, and the string Id is converted with ToProjectId so
            // the dictionary keys match the ProjectId values carried by triggers and runbooks.
            return (await projectDocumentStore.Query(spaceScopedQueryOptions)
                .Where(x => projectIds.Contains(x.Id))
                .Select(x => new { x.Id, x.Name })
                .Take(projectIds.Length)
                .ToListAsync(cancellationToken))
                .ToDictionary(x => x.Id.ToProjectId(), x => x.Name);
        }
    }
}
