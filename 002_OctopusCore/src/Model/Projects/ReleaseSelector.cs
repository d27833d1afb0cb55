/*
 * Picks the release a project currently has in an environment, optionally narrowed by channel and
 * by tenant, and finds the release each tenant may be promoted to from a source environment. The
 * simple lookups run one query inside a unit of work. For promotion, tenants connected to the
 * source environment take their current successful release there. The other tenants are matched by
 * walking releases in order of their most recent successful deployment to the source environment,
 * asking the lifecycle progression evaluator whether the destination is allowed for each tenant.
 * That walk reads releases on one transaction and runs the per-release queries on a second, and
 * the two tenant maps are then merged.
 */
using System.Data;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Util;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.HostServices.Model.Projects;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Tenants;
using ILifecycleService = Octopus.Core.Model.Lifecycles.ILifecycleService;
using ILog = Serilog.ILogger;

namespace Octopus.Core.Model.Projects
{
    public class ReleaseSelector : IReleaseSelector
    {
        readonly IOctopusRelationalStore store;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly ILifecycleProgressionEvaluator lifecycleProgressionEvaluator;
        readonly IDeploymentSummaryService deploymentSummaryService;
        readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore;
        readonly IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore;
        readonly ILifecycleService lifecycleService;
        readonly ITraceBuffer tracer;

        public ReleaseSelector(IOctopusRelationalStore store,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            ILifecycleProgressionEvaluator lifecycleProgressionEvaluator,
            IDeploymentSummaryService deploymentSummaryService,
            IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore,
            IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore,
            ILifecycleService lifecycleService,
            ITraceBuffer tracer)
        {
            this.store = store;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.lifecycleProgressionEvaluator = lifecycleProgressionEvaluator;
            this.deploymentSummaryService = deploymentSummaryService;
            this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
            this.lifecycleDocumentStore = lifecycleDocumentStore;
            this.lifecycleService = lifecycleService;
            this.tracer = tracer;
        }

        public async Task<Release?> GetCurrentSuccessfulRelease(Project project, StaticDeploymentEnvironment environment, Channel? channel, CancellationToken cancellationToken)
        {
            // Runs inside a unit of work and passes no tenant collection to the query. Only the
            // first row's release is used, and the result is null when no row comes back.
            return await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, Release?>(async (transaction, ct) =>
            {
                var query = ReleaseSelectorQueryGenerator.GetCurrentReleaseQuery(transaction, project, environment, channel, null);
                var result = await query.FirstOrDefaultAsync(ct);
                return result?.Release;
            }, cancellationToken, nameof(GetCurrentSuccessfulRelease));
        }

        public async Task<IReadOnlyDictionary<Tenant, Release?>> GetCurrentSuccessfulRelease(Project project,
            StaticDeploymentEnvironment environment, Channel? channel, IReadOnlyCollection<Tenant> tenants, CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, IReadOnlyDictionary<Tenant, Release?>>(async (transaction, ct) =>
            {
                var query = ReleaseSelectorQueryGenerator.GetCurrentReleaseQuery(transaction, project, environment, channel, tenants);
                var currentReleases = await query.ToListAsync(ct);
                // Every requested tenant gets an entry: the release of the first result row whose
                // TenantId matches, or null when none does. ToDictionary throws if two tenants in
                // the input compare equal.
                return tenants.ToDictionary(t => t, t => currentReleases.FirstOrDefault(r => r.TenantId == t.Id.ToTenantId())?.Release);
            }, cancellationToken, nameof(GetCurrentSuccessfulRelease));
        }

        public async Task<Release?> GetCurrentReleaseEligibleForPromotion(Project project, StaticDeploymentEnvironment sourceEnvironment,
            StaticDeploymentEnvironment destinationEnvironment, Channel? channel, CancellationToken cancellationToken)
        {
            // Without tenants, the current successful release in the source environment is
            // returned as is, and the destination environment is not consulted here.
            return await GetCurrentSuccessfulRelease(project, sourceEnvironment, channel, cancellationToken);
        }

        public async Task<IReadOnlyDictionary<Tenant, Release?>> GetCurrentReleaseEligibleForPromotion(Project project, StaticDeploymentEnvironment sourceEnvironment,
            StaticDeploymentEnvironment destinationEnvironment, Channel? channel, IReadOnlyCollection<Tenant> tenants, CancellationToken cancellationToken)
        {
            // Splits the tenants by whether they are connected to this project in the source
            // environment. Except also drops repeated entries from the disconnected list.
            var tenantsConnectedToSourceEnvironment = tenants.Where(tenant => tenant.IsConnected(project.Id.ToProjectId(), sourceEnvironment.Id.ToDeploymentEnvironmentId())).ToList();
            var tenantsDisconnectedFromSourceEnvironment = tenants.Except(tenantsConnectedToSourceEnvironment).ToList();

            tracer.Trace("ProjectId={0} ConnectedTenants={1}, DisconnectedTenants={2}",
                project.Id, string.Join(",", tenantsConnectedToSourceEnvironment.Select(t => t.Id)), string.Join(",", tenantsDisconnectedFromSourceEnvironment.Select(t => t.Id)));

            // Connected tenants are answered by the plain current-release lookup, while
            // disconnected ones go through the lifecycle walk instead.
            var releasesForTenantsConnectedToSourceEnvironment = await GetCurrentSuccessfulRelease(project, sourceEnvironment, channel, tenantsConnectedToSourceEnvironment, cancellationToken);
            var releasesForTenantsDisconnectedFromSourceEnvironment = await GetCurrentEligibleReleaseForTenantDisconnectedFromSourceEnvironment(project, sourceEnvironment, destinationEnvironment, tenantsDisconnectedFromSourceEnvironment, channel, cancellationToken);

            tracer.Trace("ProjectId={0} ReleasesForConnected={1} ReleasesForDisconnected={2}", project.Id, FormatReleasesByTenant(releasesForTenantsConnectedToSourceEnvironment), FormatReleasesByTenant(releasesForTenantsDisconnectedFromSourceEnvironment));

            // The two maps come from disjoint tenant lists, so each tenant appears once in the
            // merged result.
            return releasesForTenantsConnectedToSourceEnvironment
                .Concat(releasesForTenantsDisconnectedFromSourceEnvironment)
                .ToDictionary(x => x.Key, x => x.Value);
        }

        async Task<Lifecycle> GetLifecycle(Project project, Channel? channel, CancellationToken cancellationToken)
        {
            // The channel's own lifecycle is used when the channel names one; otherwise the
            // project's lifecycle is loaded from the store.
            return channel is not null && channel.LifecycleId is not null
                ? await lifecycleService.GetLifecycle(channel, cancellationToken)
                : await lifecycleDocumentStore.GetAsync(project.LifecycleId, cancellationToken);
        }

        async Task<IReadOnlyDictionary<Tenant, Release?>> GetCurrentEligibleReleaseForTenantDisconnectedFromSourceEnvironment(Project project, StaticDeploymentEnvironment environmentToSearchForReleases,
            StaticDeploymentEnvironment destinationEnvironment, IReadOnlyCollection<Tenant> tenants, Channel? channel, CancellationToken cancellationToken)
        {
            // The lifecycle is fetched once and reused for every release checked during the walk.
            var lifecycle = await GetLifecycle(project, channel, cancellationToken);

            // The transactions are split as an optimisation step to ensure query plan caches can be used.
            // Postgres will replan following 5 executions of a query in a transaction (https://postgrespro.com/blog/pgsql/5968005)
            // so when we have multiple releases per transaction, another NN plans will take place.
            // Implmentation also assumes repeatable-reads semantics, where the lifeycle progress evaluator can see a consistent
            // state of deployments.
            // It's possible our consumers ByTenantUsageQueryGenerator and ByProjectUsageQueryGenerator could optimise similarly, but they are only called twice.

            using var tx1 = await store.BeginTransactionAsync($"{nameof(ReleaseSelector)}.{nameof(GetCurrentEligibleReleaseForTenantDisconnectedFromSourceEnvironment)}", cancellationToken, IsolationLevel.ReadCommitted);
            // tx1 serves only the streamed release list and tx2 serves every per-release query.
            // Both are disposed when this method returns.
            using var tx2 = await store.BeginTransactionAsync($"{nameof(ReleaseSelector)}.{nameof(GetCurrentEligibleReleaseForTenantDisconnectedFromSourceEnvironment)}.tx2", cancellationToken, IsolationLevel.ReadCommitted);
            
            // Nothing is read yet: the releases are pulled lazily as the loop in the next method
            // enumerates them.
            var releasesInEnv = StreamReleasesInEnvironmentByMostRecentSuccessfulDeployment(project, environmentToSearchForReleases, channel, tx1);
            return await GetCurrentReleasesThatCanBePromotedToEachTenant(releasesInEnv, destinationEnvironment, tenants, lifecycle, tx2, cancellationToken);
        }

        /// <summary>
        /// Walks releases from the most recently deployed one backwards and gives each tenant the
        /// first release whose lifecycle progress allows the destination environment for that
        /// tenant. For example, with tenants A and B and releases R3, R2 and R1: if R3 allows the
        /// destination only for A and R2 allows it for B, the result is A to R3 and B to R2, and R1
        /// is never read. Tenants that no release allows map to null.
        /// </summary>
        async Task<IReadOnlyDictionary<Tenant, Release?>> GetCurrentReleasesThatCanBePromotedToEachTenant(IEnumerable<Release> releases, StaticDeploymentEnvironment destinationEnvironment,
            IReadOnlyCollection<Tenant> tenants, Lifecycle lifecycle, IOctopusQueryExecutor queryExecutor, CancellationToken cancellationToken)
        {
            var tenantAndCurrentRelease = new Dictionary<Tenant, Release?>();

            // All environments are loaded once, through the full table cache, and passed to every
            // evaluation in the loop.
            var allEnvironments = await deploymentEnvironmentDocumentStore.WithQueryContext(queryExecutor.QueryContext).WithFullTableCache().Query().ToListAsync(cancellationToken);
            // Tracks the tenants that still have no release, so the walk can stop as soon as this
            // list is empty.
            var tenantsLeftToProcess = new List<Tenant>(tenants);
            foreach (var release in releases)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Deployment summaries for this release are read on the query executor passed in,
                // which is the second transaction when called from above.
                var deployments = await deploymentSummaryService.GetDeploymentSummaries(queryExecutor, release, cancellationToken);
                tracer.Trace("GetCurrentReleasesThatCanBePromotedToEachTenant deployments:\n    {0}", string.Join("\n    ", deployments.UnrestrictedSummaries.Select(ds => $"(EnvironmentId={ds.EnvironmentId} DeploymentId={ds.DeploymentId} ReleaseId={ds.ReleaseId} TenantId={ds.TenantId})")));
                // Progress is evaluated for the full tenant list each time, including tenants
                // already matched, whose results are then skipped below.
                var lifecycleProgress = lifecycleProgressionEvaluator.Evaluate(release.HasUnresolvedDefect(), deployments, allEnvironments, lifecycle, tenants, release.ProjectId);
                tracer.Trace("GetCurrentReleasesThatCanBePromotedToEachTenant lifecycleProgress: AllowedTenantEnvironments={{{0}}} AllowedEnvironments=[{1}]",
                    string.Join(",", lifecycleProgress.AllowedTenantEnvironments.Select(kv => $"{kv.Key}=>[{string.Join(",", kv.Value.Select(i => i.ToString()))}]")),
                    string.Join(",", lifecycleProgress.AllowedEnvironments.Select(i => i.ToString()))
                    );
                // Tenants that already have a release keep the one stored earlier, which is the
                // most recent release that qualifies.
                foreach (var tenant in tenants)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (tenantAndCurrentRelease.ContainsKey(tenant))
                    {
                        continue;
                    }

                    var allowedEnvironments = lifecycleProgress.AllowedTenantEnvironments[tenant.Id.ToTenantId()];
                    // Only the destination environment matters here; other environments the tenant
                    // may progress to are ignored.
                    if (allowedEnvironments.Contains(destinationEnvironment.Id.ToDeploymentEnvironmentId()))
                    {
                        tracer.Trace("Environment {0} is allowed for release {1} for tenant {2}", destinationEnvironment.Id, release.Id, tenant.Id);
                        // Storing the release here makes every later, older release skip this
                        // tenant.
                        tenantAndCurrentRelease[tenant] = release;
                        // Removing a tenant that was already removed does nothing.
                        tenantsLeftToProcess.Remove(tenant);
                    }
                    else
                    {
                        tracer.Trace("Environment {0} is NOT allowed for release {1} for tenant {2}", destinationEnvironment.Id, release.Id, tenant.Id);
                    }
                }

                // Breaking here stops enumerating the release stream, so older releases are never
                // fetched once every tenant has a match.
                if (tenantsLeftToProcess.None())
                {
                    break;
                }
            }

            // Covers tenants that no release allowed, including every tenant when the release
            // stream was empty.
            foreach (var tenantLeftToProcess in tenantsLeftToProcess)
            {
                tenantAndCurrentRelease[tenantLeftToProcess] = null;
            }

            return tenantAndCurrentRelease;
        }

        IEnumerable<Release> StreamReleasesInEnvironmentByMostRecentSuccessfulDeployment(Project project, StaticDeploymentEnvironment environment, Channel? channel, IOctopusQueryExecutor transaction)
        {
            // AsEnumerable keeps the query deferred, so it runs against the given transaction only
            // when first enumerated.
            return ReleaseSelectorQueryGenerator.GetReleasesToEnvironmentByMostRecentSuccessfulDeploymentQuery(transaction, project, environment, channel).AsEnumerable();
        }

        /// <summary>
        /// Renders the map as text such as {t1=&gt;r5, t2=&gt;null} for trace output. An empty map
        /// gives {}.
        /// </summary>
        internal static string FormatReleasesByTenant(IReadOnlyDictionary<Tenant, Release?> d)
        {
            var response = new StringBuilder("{");
            foreach (var (tenant, release) in d)
            {
                // The buffer starts with the single opening brace, so a length above 1 means an
                // entry was already written and a separator is needed.
                if (response.Length > 1)
                    response.Append(", ");

                response.AppendFormat("{0}=>{1}", tenant.Id, release?.Id.ToString() ?? "null");
            }

            response.Append("}");
            return response.ToString();
        }
    }
}
