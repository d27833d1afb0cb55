/*
 * Wraps a document store so that reading a deployment or runbook process also fills in its process
 * template version snapshots. All other document types, queries and writes pass straight to the
 * wrapped store. Each Get-style read loads from the inner store, then switches on the document's
 * runtime type. For a process, it walks every template usage, resolves each one against the
 * template share store and the template version store, and replaces the snapshot list with the
 * versions found. Sync and async reads follow the same path through parallel helpers, and the
 * With* and AsReadOnly methods rebuild the decorator around the inner store's derived store so
 * hydration carries over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;
using Serilog;

namespace Octopus.Core.Persistence
{
    /// <summary>
    /// Generic over any document type, but only documents whose runtime type is DeploymentProcess
    /// or RunbookProcess are changed, so wrapping any other store just adds a type check per read.
    /// </summary>
    public class ProcessTemplateVersionHydratorDecorator<TDocument, TKey> : IDocumentStore<TDocument, TKey>
        where TDocument : class, IId<TKey>
    {
        /// <summary>
        /// The wrapped store does all loading, querying and writing; this class only post-processes
        /// the documents it returns.
        /// </summary>
        readonly IDocumentStore<TDocument, TKey> inner;
        /// <summary>
        /// Source of template versions, queried by template slug and ordered by published date to
        /// pick the newest match.
        /// </summary>
        readonly IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionsDocumentStore;
        /// <summary>
        /// Source of share records that decide whether a template may be used from a given space; a
        /// usage whose template is not shared gets no snapshot.
        /// </summary>
        readonly IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore;
        readonly ILogger logger;

        public ProcessTemplateVersionHydratorDecorator(
            IDocumentStore<TDocument, TKey> inner,
            IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionsDocumentStore,
            IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore,
            ILogger logger)
        {
            this.inner = inner;
            this.processTemplateVersionsDocumentStore = processTemplateVersionsDocumentStore;
            this.processTemplateShareDocumentStore = processTemplateShareDocumentStore;
            this.logger = logger;
        }

        /// <summary>
        /// Dispatches on runtime type; a null document (from GetOrNullAsync) or any other type
        /// matches no case and is returned unchanged.
        /// </summary>
        async Task RehydratePropertiesAsync(TDocument document, CancellationToken cancellationToken)
        {
            switch (document)
            {
                case DeploymentProcess deploymentProcess:
                    await RehydrateDeploymentProcessAsync(deploymentProcess, cancellationToken);
                    break;
                case RunbookProcess runbookProcess:
                    await RehydrateRunbookProcessAsync(runbookProcess, cancellationToken);
                    break;
            }
        }

        /// <summary>
        /// Builds the snapshot list in usage order, skipping usages that resolve to null (not
        /// shared, or no matching version), so the list can be shorter than ProcessTemplateUsages.
        /// With three usages where the second has no match, the result holds two versions.
        /// </summary>
        async Task RehydrateDeploymentProcessAsync(DeploymentProcess process, CancellationToken cancellationToken)
        {
            var usedTemplateVersions = new List<ProcessTemplateVersion>();

            foreach (var templateUsage in process.ProcessTemplateUsages)
            {
                var matchingTemplateVersion = await GetLatestMatchingTemplateVersionForUsageAsync(templateUsage, process.SpaceId, cancellationToken);

                if (matchingTemplateVersion != null)
                {
                    usedTemplateVersions.Add(matchingTemplateVersion);
                }
            }

            // Replaces any existing snapshots rather than merging, so a process with no usages
            // ends up with an empty list.
            process.ProcessTemplateVersionSnapshots = usedTemplateVersions;
        }

        /// <summary>
        /// Same steps as the deployment variant, applied to runbook processes.
        /// </summary>
        async Task RehydrateRunbookProcessAsync(RunbookProcess process, CancellationToken cancellationToken)
        {
            var usedTemplateVersions = new List<ProcessTemplateVersion>();

            foreach (var templateUsage in process.ProcessTemplateUsages)
            {
                var matchingTemplateVersion = await GetLatestMatchingTemplateVersionForUsageAsync(templateUsage, process.SpaceId, cancellationToken);

                if (matchingTemplateVersion != null)
                {
                    usedTemplateVersions.Add(matchingTemplateVersion);
                }
            }

            process.ProcessTemplateVersionSnapshots = usedTemplateVersions;
        }

        /// <summary>
        /// Synchronous counterpart of RehydratePropertiesAsync, used by Get, GetOrNull and
        /// TryGetMany; null and other document types fall through untouched.
        /// </summary>
        void RehydrateProperties(TDocument document)
        {
            switch (document)
            {
                case DeploymentProcess deploymentProcess:
                    RehydrateDeploymentProcess(deploymentProcess);
                    break;
                case RunbookProcess runbookProcess:
                    RehydrateRunbookProcess(runbookProcess);
                    break;
            }
        }

        /// <summary>
        /// Blocking version of RehydrateDeploymentProcessAsync; keep the two in step when changing
        /// the snapshot rules.
        /// </summary>
        void RehydrateDeploymentProcess(DeploymentProcess process)
        {
            var usedTemplateVersions = new List<ProcessTemplateVersion>();

            foreach (var templateUsage in process.ProcessTemplateUsages)
            {
                var matchingTemplateVersion = GetLatestMatchingTemplateVersionForUsage(templateUsage, process.SpaceId);

                if (matchingTemplateVersion != null)
                {
                    usedTemplateVersions.Add(matchingTemplateVersion);
                }
            }

            process.ProcessTemplateVersionSnapshots = usedTemplateVersions;
        }

        /// <summary>
        /// Blocking version of RehydrateRunbookProcessAsync, with the same skip-on-null and
        /// replace-the-list behaviour.
        /// </summary>
        void RehydrateRunbookProcess(RunbookProcess process)
        {
            var usedTemplateVersions = new List<ProcessTemplateVersion>();

            foreach (var templateUsage in process.ProcessTemplateUsages)
            {
                var matchingTemplateVersion = GetLatestMatchingTemplateVersionForUsage(templateUsage, process.SpaceId);

                if (matchingTemplateVersion != null)
                {
                    usedTemplateVersions.Add(matchingTemplateVersion);
                }
            }

            process.ProcessTemplateVersionSnapshots = usedTemplateVersions;
        }

        /// <summary>
        /// Resolves one usage to a single version in two steps. It first confirms the template is
        /// shared to the process's space, then picks the most recently published version that fits
        /// the usage's upgrade constraint. It returns null, after logging, when either step fails.
        /// </summary>
        async Task<ProcessTemplateVersion?> GetLatestMatchingTemplateVersionForUsageAsync(
            ProcessTemplateUsage templateUsage, SpaceId spaceId, CancellationToken cancellationToken)
        {
            // Only the first share record with the usage's slug is fetched, under the
            // all-permissions user context named by the explanation string.
            var processTemplateShare = await processTemplateShareDocumentStore
                .AsUserWithAllPermissions("Process template consumers don't require PlatformHubView")
                .Query()
                .FirstOrDefaultAsync(s => s.ProcessTemplateSlug == templateUsage.ProcessTemplateSlug,
                    cancellationToken);

            // An absent share is treated the same as one not shared to this space: a warning is
            // logged and the usage contributes no snapshot.
            if (processTemplateShare == null || !processTemplateShare.IsSharedToSpace(spaceId))
            {
                logger.Warning("Process template {ProcessTemplateSlug} is not shared with space {SpaceId}.", templateUsage.ProcessTemplateSlug, spaceId);
                return null;
            }

            // PreRelease upgrade strategy means that there is only one query (which we filter to the versions that aren't ready to use just in case)
            // Other upgrade strategies will be parsed to extract the version mask which will be queried for a fuzzy match

            var versions = processTemplateVersionsDocumentStore
                .AsUserWithAllPermissions("Process template consumers don't require PlatformHubView")
                .Query()
                .OrderByDescending(v => v.PublishedDate)
                .Where(v => v.ProcessTemplate.Slug == templateUsage.ProcessTemplateSlug);

            // The version query is ordered newest published first, so FirstOrDefault on either
            // branch yields the latest published version that passes the filter.
            ProcessTemplateVersion? version;
            // A PreRelease constraint takes the newest pre-release version; every other constraint
            // excludes pre-releases and matches by string prefix.
            if (templateUsage.UpgradeConstraint == UpgradeConstraint.PreRelease)
            {
                version = await versions.Where(v => v.IsPreRelease).FirstOrDefaultAsync(cancellationToken);
            }
            else
            {
                // The constraint is turned into a prefix string for StartsWith. A prefix such as
                // "1.2." matches "1.2.0" and "1.2.9" but not "1.3.0", and the newest published of
                // the matches wins.
                var queryableVersionMask = templateUsage.UpgradeConstraint.TransformForQuery();
                version = await versions.Where(v => !v.IsPreRelease && v.Version.StartsWith(queryableVersionMask))
                    .FirstOrDefaultAsync(cancellationToken);
            }

            // When no version matches, an error is logged with the slug, the constraint's version
            // mask and the usage name, and null is returned so the caller drops this usage.
            if (version == null)
            {
                logger.Error("Could not find process template {ProcessTemplateSlug} with version matching {VersionMask} for usage {TemplateUsageName}.",
                    templateUsage.ProcessTemplateSlug, templateUsage.UpgradeConstraint.VersionMask, templateUsage.Name);
            }

            return version;
        }

        /// <summary>
        /// Blocking counterpart of GetLatestMatchingTemplateVersionForUsageAsync, with the same
        /// share check, ordering and filters.
        /// </summary>
        ProcessTemplateVersion? GetLatestMatchingTemplateVersionForUsage(ProcessTemplateUsage templateUsage, SpaceId spaceId)
        {
            var processTemplateShare = processTemplateShareDocumentStore
                .AsUserWithAllPermissions("Process template consumers don't require PlatformHubView")
                .Query()
                .FirstOrDefault(s => s.ProcessTemplateSlug == templateUsage.ProcessTemplateSlug);

            if (processTemplateShare == null || !processTemplateShare.IsSharedToSpace(spaceId))
            {
                logger.Warning("Process template {ProcessTemplateSlug} is not shared with space {SpaceId}.", templateUsage.ProcessTemplateSlug, spaceId);
                return null;
            }

            // PreRelease upgrade strategy means that there is only one query (which we filter to the versions that aren't ready to use just in case)
            // Other upgrade strategies will be parsed to extract the version mask which will be queried for a fuzzy match

            var versions = processTemplateVersionsDocumentStore
                .AsUserWithAllPermissions("Process template consumers don't require PlatformHubView")
                .Query()
                .OrderByDescending(v => v.PublishedDate)
                .Where(v => v.ProcessTemplate.Slug == templateUsage.ProcessTemplateSlug);

            ProcessTemplateVersion? version;
            // Same branch as the async variant: the newest pre-release for PreRelease, otherwise
            // the newest non-pre-release whose version starts with the transformed mask.
            if (templateUsage.UpgradeConstraint.Equals(UpgradeConstraint.PreRelease))
            {
                version = versions.Where(v => v.IsPreRelease).FirstOrDefault();
            }
            else
            {
                var queryableVersionMask = templateUsage.UpgradeConstraint.TransformForQuery();
                version = versions.Where(v => !v.IsPreRelease && v.Version.StartsWith(queryableVersionMask))
                    .FirstOrDefault();
            }

            if (version == null)
            {
                logger.Error("Could not find process template {ProcessTemplateSlug} with version matching {VersionMask} for usage {TemplateUsageName}.",
                    templateUsage.ProcessTemplateSlug, templateUsage.UpgradeConstraint.VersionMask, templateUsage.Name);
            }

            return version;
        }

        /// <summary>
        /// Loads through the inner store, then hydrates in place before returning the same
        /// instance.
        /// </summary>
        public TDocument Get(TKey id)
        {
            var document = inner.Get(id);
            RehydrateProperties(document);
            return document;
        }

        /// <summary>
        /// A null result from the inner store passes through the type switch untouched and is
        /// returned as null.
        /// </summary>
        public TDocument? GetOrNull(TKey id)
        {
            var document = inner.GetOrNull(id);
            RehydrateProperties(document);
            return document;
        }

        /// <summary>
        /// Each returned document is hydrated in turn, and each process issues its own share and
        /// version queries per usage.
        /// </summary>
        public IReadOnlyList<TDocument> TryGetMany(IReadOnlyCollection<TKey> ids)
        {
            var documents = inner.TryGetMany(ids);
            foreach (var document in documents)
            {
                RehydrateProperties(document);
            }

            return documents;
        }

        /// <summary>
        /// Async read path; hydration awaits the template queries with the same cancellation token
        /// as the load.
        /// </summary>
        public async Task<TDocument> GetAsync(TKey id, CancellationToken cancellationToken)
        {
            var document = await inner.GetAsync(id, cancellationToken);
            await RehydratePropertiesAsync(document, cancellationToken);
            return document;
        }

        public async Task<TDocument?> GetOrNullAsync(TKey id, CancellationToken cancellationToken)
        {
            var document = await inner.GetOrNullAsync(id, cancellationToken);
            await RehydratePropertiesAsync(document, cancellationToken);
            return document;
        }

        public async Task<IReadOnlyList<TDocument>> TryGetManyAsync(IReadOnlyCollection<TKey> ids,
            CancellationToken cancellationToken)
        {
            // Documents are hydrated one at a time, so the queries for one process finish before
            // the next process begins.
            var documents = await inner.TryGetManyAsync(ids, cancellationToken);
            foreach (var document in documents)
            {
                await RehydratePropertiesAsync(document, cancellationToken);
            }

            return documents;
        }

        /// <summary>
        /// Query results come straight from the inner store and are not hydrated; their snapshots
        /// hold whatever the stored documents carry.
        /// </summary>
        public IQueryable<TDocument> Query() => inner.Query();

        /// <summary>
        /// Each derived store is wrapped in a fresh decorator sharing the same template stores and
        /// logger, so reads through it still get snapshots.
        /// </summary>
        public IDocumentStore<TDocument, TKey> WithFullTableCache(
            string? explanation = null,
            Func<TDocument, bool>? predicate = null) => new ProcessTemplateVersionHydratorDecorator<TDocument, TKey>(
            inner.WithFullTableCache(explanation, predicate),
            processTemplateVersionsDocumentStore,
            processTemplateShareDocumentStore,
            logger);

        public IDocumentStore<TDocument, TKey> AsReadOnly() =>
            new ProcessTemplateVersionHydratorDecorator<TDocument, TKey>(inner.AsReadOnly(),
                processTemplateVersionsDocumentStore,
                processTemplateShareDocumentStore,
                logger);

        public IDocumentStore<TDocument, TKey> WithQueryContext(
            IOctopusQueryContext queryContext,
            string? explanation = null) => new ProcessTemplateVersionHydratorDecorator<TDocument, TKey>(
            inner.WithQueryContext(queryContext, explanation),
            processTemplateVersionsDocumentStore,
            processTemplateShareDocumentStore,
            logger);

        public IDocumentStore<TDocument, TKey> WithoutScoping(string? explanation = null) =>
            new ProcessTemplateVersionHydratorDecorator<TDocument, TKey>(inner.WithoutScoping(explanation),
                processTemplateVersionsDocumentStore,
                processTemplateShareDocumentStore,
                logger);

        public IDocumentStore<TDocument, TKey> WithoutAuditing(string? explanation = null) =>
            new ProcessTemplateVersionHydratorDecorator<TDocument, TKey>(
                inner.WithoutAuditing(explanation),
                processTemplateVersionsDocumentStore,
                processTemplateShareDocumentStore,
                logger);

        /// <summary>
        /// Context access, writes and id allocation pass through unchanged; Add and Update hand the
        /// document to the inner store exactly as given.
        /// </summary>
        public IOctopusQueryContext GetQueryContext() => inner.GetQueryContext();
        public async Task Add(TDocument document, CancellationToken cancellationToken) =>
            await inner.Add(document, cancellationToken);
        public async Task Update(TDocument document, CancellationToken cancellationToken) =>
            await inner.Update(document, cancellationToken);
        public async Task Remove(TDocument document, CancellationToken cancellationToken, bool enforceVetoRules = true) =>
            await inner.Remove(document, cancellationToken, enforceVetoRules);

        public async ValueTask<TKey> AllocateId(CancellationToken cancellationToken) =>
            await inner.AllocateId(cancellationToken);
        public IOctopusQueryExecutor GetQueryExecutor()
        {
            return inner.GetQueryExecutor();
        }

        public async Task<IOctopusQueryExecutor> GetQueryExecutorAsync(CancellationToken cancellationToken)
        {
            return await inner.GetQueryExecutorAsync(cancellationToken);
        }
    }
}
