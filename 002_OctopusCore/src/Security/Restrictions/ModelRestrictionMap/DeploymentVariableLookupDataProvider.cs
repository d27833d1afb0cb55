/*
 * Builds and caches the reference data needed to evaluate restrictions on variables, keyed by the
 * id of the variable's owner. Some of that data is shared by every owner: machines, environments,
 * channels and tenants. The rest is specific to the owner, which is a project, a library variable
 * set, a deployment or a runbook run. UsingDataForVariable resolves an owner id to an applier,
 * creating one on first request, and the applier invokes whichever of four callbacks matches the
 * owner kind. All loading runs through an all-permissions query executor. The shared tables are
 * read once per provider instance and reused by every applier it builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    /// <summary>
    /// Nothing is ever evicted from this instance's caches, so data loaded for an owner is not
    /// refreshed by later calls on the same instance.
    /// </summary>
    public class VariableRestrictionDataProvider
    {
        readonly ILifecycleService lifecycleService;
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
        readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore;
        readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
        readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;

        /// <summary>
        /// Null until the first applier is created, then filled once and shared by every later
        /// applier.
        /// </summary>
        CommonVariableLookupData commonVariableLookupData;

        /// <summary>
        /// Keyed by owner id with the default ordinal string comparer, so ids that differ only in
        /// case get separate entries.
        /// </summary>
        readonly Dictionary<string, LookupDataApplier> lookupDataByVariableOwnerId = new Dictionary<string, LookupDataApplier>();

        public VariableRestrictionDataProvider(ILifecycleService lifecycleService,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
            IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore,
            IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
            IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore)
        {
            this.lifecycleService = lifecycleService;
            this.projectDocumentStore = projectDocumentStore;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
            this.channelDocumentStore = channelDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
        }

        /// <summary>
        /// Exactly one callback runs, chosen by the kind of entity the owner id resolved to, and
        /// its result is returned unchanged; an id matching none of the four kinds ends in
        /// EntityNotFoundException.
        /// </summary>
        public T UsingDataForVariable<T>(string ownerId,
            IOctopusQueryExecutor queryExecutor,
            Func<ProjectVariableLookupData, T> whenProjectVariable,
            Func<LibraryVariableSetLookupData, T> whenLibraryVariableSetVariable,
            Func<DeploymentVariableLookupData, T> whenDeploymentVariable,
            Func<RunbookRunVariableLookupData, T> whenRunbookRunVariable)
        {
            return GetLookupDataApplier(ownerId, queryExecutor)
                .UsingLookupData(
                    whenProjectVariable,
                    whenLibraryVariableSetVariable,
                    whenDeploymentVariable,
                    whenRunbookRunVariable
                );
        }

        /// <summary>
        /// A cache hit returns without using the query executor, so on later calls for the same
        /// owner the executor argument is ignored. A failed creation throws before Add, so nothing
        /// is cached for an unknown id and the next call tries again.
        /// </summary>
        LookupDataApplier GetLookupDataApplier(string ownerId, IOctopusQueryExecutor queryExecutor)
        {
            var lookupData = lookupDataByVariableOwnerId.GetValueOrDefault(ownerId);

            if (lookupData != null)
            {
                return lookupData;
            }

            var newLookupData = CreateLookupDataApplier(ownerId, queryExecutor);
            lookupDataByVariableOwnerId.Add(ownerId, newLookupData);

            return newLookupData;
        }

        LookupDataApplier CreateLookupDataApplier(string ownerId, IOctopusQueryExecutor queryExecutor)
        {
            // AsUserWithAllPermissions widens the executor so the lookup data is not cut down by
            // the calling user's own permissions.
            return CreateLookupDataApplierUsingElevatedQueryExecutor(ownerId, queryExecutor.AsUserWithAllPermissions());
        }

        LookupDataApplier CreateLookupDataApplierUsingElevatedQueryExecutor(string ownerId, IOctopusQueryExecutor elevatedQueryExecutor)
        {
            // The shared tables are loaded at most once per provider; ToArray materialises each
            // query here so the rows are read once rather than on every later use.
            if (commonVariableLookupData == null)
            {
                var allMachines = deploymentTargetDocumentStore.WithQueryContext(elevatedQueryExecutor.QueryContext).WithFullTableCache().Query().ToArray();
                var allEnvironments = deploymentEnvironmentDocumentStore.WithQueryContext(elevatedQueryExecutor.QueryContext).WithFullTableCache().Query().ToArray();
                var allChannels = channelDocumentStore.WithQueryOptions(QueryOptions.AsUserWithAllPermissions()).WithFullTableCache().Query().ToArray();
                var allTenants = tenantDocumentStore.WithQueryContext(elevatedQueryExecutor.QueryContext).WithFullTableCache().Query().ToArray();
                commonVariableLookupData = new CommonVariableLookupData(allMachines, allEnvironments, allChannels, allTenants);
            }

            // Owner kinds are tried in a fixed order: project, library variable set, deployment,
            // runbook run. The first match wins, so an id found as a project is never looked up as
            // anything else.
            var project = projectDocumentStore.WithQueryContext(elevatedQueryExecutor.QueryContext).GetOrNull(ownerId);

            if (project != null)
            {
                return CreateProjectLookupDataApplier(project, commonVariableLookupData);
            }

            var libraryVariableSet = elevatedQueryExecutor.Load<LibraryVariableSet>(ownerId);

            if (libraryVariableSet != null)
            {
                return CreateLibraryVariableSetLookupDataApplier(libraryVariableSet, commonVariableLookupData);
            }

            // Deployments are loaded by a typed id, so the raw owner string is converted first.
            var deployment = elevatedQueryExecutor.Load<Deployment, DeploymentId>(ownerId.ToDeploymentId());

            if (deployment != null)
            {
                return CreateDeploymentLookupDataApplier(elevatedQueryExecutor, deployment, commonVariableLookupData);
            }

            var runbookRun = elevatedQueryExecutor.Load<RunbookRun>(ownerId);

            if (runbookRun != null)
            {
                return CreateRunbookRunLookupDataApplier(runbookRun, commonVariableLookupData);
            }

            // Reached only when none of the four loads found the id; the id is attached to the
            // exception data.
            throw new EntityNotFoundException().WithData("Id", ownerId);
        }

        /// <summary>
        /// The lifecycle comes from the deployment's release and is waited on synchronously through
        /// AsSync with no cancellation.
        /// </summary>
        LookupDataApplier CreateDeploymentLookupDataApplier(IOctopusQueryExecutor queryExecutor, Deployment deployment, CommonVariableLookupData lookupData)
        {
            var release = queryExecutor.LoadRequired<Release, ReleaseId>(deployment.ReleaseId);
            var lifecycle = lifecycleService.GetLifecycleBase(release, CancellationToken.None).AsSync();

            var deploymentLifecycleEnvironments = new ReferenceCollection<DeploymentEnvironmentId>();

            // A standard lifecycle gives the environments GetAllowedEnvironments picks from all
            // known environments, and an ephemeral-environment lifecycle gives only its parent
            // environment. Any other lifecycle kind keeps the empty collection created above.
            if (lifecycle is Lifecycle standardLifecycle)
            {
                deploymentLifecycleEnvironments = new ReferenceCollection<DeploymentEnvironmentId>(standardLifecycle.GetAllowedEnvironments(lookupData.AllEnvironments));
            }
            else if (lifecycle is EphemeralEnvironmentLifecycle ephemeralLifecycle)
            {
                deploymentLifecycleEnvironments = new ReferenceCollection<DeploymentEnvironmentId>(new[] { ephemeralLifecycle.ParentEnvironmentId });
            }

            return LookupDataApplier.ForDeploymentVariables(new DeploymentVariableLookupData(deployment, lookupData, lifecycle, deploymentLifecycleEnvironments));
        }

        /// <summary>
        /// Every known environment id is treated as in scope here, with no lifecycle consulted: for
        /// environments A, B and C the collection holds A, B and C.
        /// </summary>
        static LookupDataApplier CreateRunbookRunLookupDataApplier(RunbookRun runbookRun, CommonVariableLookupData lookupData)
        {
            var runbookLifecycleEnvironments = new ReferenceCollection<DeploymentEnvironmentId>(lookupData.AllEnvironments.Select(e => e.Id).ToReferenceCollection<DeploymentEnvironmentId>());

            return LookupDataApplier.ForRunbookRunVariables(new RunbookRunVariableLookupData(runbookRun, lookupData, runbookLifecycleEnvironments));
        }

        /// <summary>
        /// Needs nothing beyond the library variable set itself and the shared data.
        /// </summary>
        static LookupDataApplier CreateLibraryVariableSetLookupDataApplier(LibraryVariableSet libraryVariableSet, CommonVariableLookupData lookupData)
        {
            return LookupDataApplier.ForLibraryVariableSetVariables(new LibraryVariableSetLookupData(libraryVariableSet, lookupData));
        }

        LookupDataApplier CreateProjectLookupDataApplier(Project project, CommonVariableLookupData lookupData)
        {
            // Every lifecycle the project uses is fetched, synchronously and without cancellation,
            // and the list is kept for the lookup data as well as for the environment set.
            var lifecyclesInUse = lifecycleService.GetAllLifecycleBases(project, CancellationToken.None).AsSync().ToList();
            // Distinct runs per lifecycle inside SelectMany, not across lifecycles. Lifecycles
            // allowing {A, B} and {B} therefore yield A, B, B before the ReferenceCollection is
            // built. Lifecycle kinds other than standard and ephemeral contribute nothing.
            var projectLifecycleEnvironments = new ReferenceCollection<DeploymentEnvironmentId>(lifecyclesInUse.SelectMany(l =>
            {
                if (l is Lifecycle standardLifecycle)
                {
                    return standardLifecycle.GetAllowedEnvironments(lookupData.AllEnvironments).Distinct();
                }

                if (l is EphemeralEnvironmentLifecycle ephemeralLifecycle)
                {
                    return new DeploymentEnvironmentId[] { ephemeralLifecycle.ParentEnvironmentId };
                }

                return Array.Empty<DeploymentEnvironmentId>();
            }));

            return LookupDataApplier.ForProjectVariables(new ProjectVariableLookupData(project, lookupData, lifecyclesInUse, projectLifecycleEnvironments));
        }

        /// <summary>
        /// Acts as a tagged union over the four owner kinds. The constructors are private, so
        /// instances come only from the four factories, and each factory sets exactly one field and
        /// leaves the others null.
        /// </summary>
        class LookupDataApplier
        {
            readonly ProjectVariableLookupData projectVariableLookupData;
            readonly LibraryVariableSetLookupData libraryVariableSetLookupData;
            readonly DeploymentVariableLookupData deploymentVariableLookupData;
            readonly RunbookRunVariableLookupData runbookRunVariableLookupData;

            LookupDataApplier(ProjectVariableLookupData projectVariableLookupData)
            {
                this.projectVariableLookupData = projectVariableLookupData;
            }

            LookupDataApplier(LibraryVariableSetLookupData libraryVariableSetLookupData)
            {
                this.libraryVariableSetLookupData = libraryVariableSetLookupData;
            }

            LookupDataApplier(DeploymentVariableLookupData deploymentVariableLookupData)
            {
                this.deploymentVariableLookupData = deploymentVariableLookupData;
            }

            LookupDataApplier(RunbookRunVariableLookupData runbookRunVariableLookupData)
            {
                this.runbookRunVariableLookupData = runbookRunVariableLookupData;
            }

            public static LookupDataApplier ForProjectVariables(ProjectVariableLookupData lookupData)
            {
                return new LookupDataApplier(lookupData);
            }

            public static LookupDataApplier ForLibraryVariableSetVariables(LibraryVariableSetLookupData lookupData)
            {
                return new LookupDataApplier(lookupData);
            }

            public static LookupDataApplier ForDeploymentVariables(DeploymentVariableLookupData lookupData)
            {
                return new LookupDataApplier(lookupData);
            }

            public static LookupDataApplier ForRunbookRunVariables(RunbookRunVariableLookupData lookupData)
            {
                return new LookupDataApplier(lookupData);
            }

            /// <summary>
            /// Checks the fields in order and calls the callback for the first non-null one. The
            /// runbook-run callback is the fallback, so it runs whenever the other three fields are
            /// null.
            /// </summary>
            public T UsingLookupData<T>(Func<ProjectVariableLookupData, T> whenProjectVariable,
                Func<LibraryVariableSetLookupData, T> whenLibraryVariableSetVariable,
                Func<DeploymentVariableLookupData, T> whenDeploymentVariable,
                Func<RunbookRunVariableLookupData, T> whenRunbookRunVariable)
            {
                if (projectVariableLookupData != null)
                {
                    return whenProjectVariable(projectVariableLookupData);
                }

                if (libraryVariableSetLookupData != null)
                {
                    return whenLibraryVariableSetVariable(libraryVariableSetLookupData);
                }

                if (deploymentVariableLookupData != null)
                {
                    return whenDeploymentVariable(deploymentVariableLookupData);
                }

                return whenRunbookRunVariable(runbookRunVariableLookupData);
            }
        }
    }

    /// <summary>
    /// Holds the tables shared by every owner's lookup data. ToDictionary indexes machines by id
    /// and throws if two machines share an id.
    /// </summary>
    public class CommonVariableLookupData
    {
        readonly IReadOnlyDictionary<string, DeploymentTarget> deploymentTargetsById;
        readonly TenantTagResolver tenantTagResolver;

        public CommonVariableLookupData(IReadOnlyList<DeploymentTarget> allMachines, IReadOnlyList<StaticDeploymentEnvironment> allEnvironments, IReadOnlyList<Channel> allChannels, IReadOnlyList<Tenant> allTenants)
        {
            AllEnvironments = allEnvironments;
            AllChannels = allChannels;
            deploymentTargetsById = allMachines.ToDictionary(m => m.Id, m => m);
            tenantTagResolver = new TenantTagResolver(allTenants);
        }

        public IReadOnlyList<StaticDeploymentEnvironment> AllEnvironments { get; }
        public IReadOnlyList<Channel> AllChannels { get; }

        /// <summary>
        /// Returns null for an id with no loaded machine, including one added after the tables were
        /// read, because they are not reloaded.
        /// </summary>
        public DeploymentTarget GetMachineById(string id)
        {
            return deploymentTargetsById.GetValueOrDefault(id);
        }

        /// <summary>
        /// Delegates to the resolver, which is built from the tenant list read at construction.
        /// </summary>
        public TenantId[] ResolveTenantsForTag(string tenantTagId)
        {
            return tenantTagResolver.Resolve(tenantTagId);
        }
    }

    /// <summary>
    /// Base for the four per-owner lookup types; it only forwards to the shared
    /// CommonVariableLookupData, so every callback sees the same tables whatever the owner kind.
    /// </summary>
    public abstract class VariableLookupData
    {
        readonly CommonVariableLookupData commonVariableLookupData;

        protected VariableLookupData(CommonVariableLookupData commonVariableLookupData)
        {
            this.commonVariableLookupData = commonVariableLookupData;
        }

        public IReadOnlyList<StaticDeploymentEnvironment> AllEnvironments => commonVariableLookupData.AllEnvironments;

        public IReadOnlyList<Channel> AllChannels => commonVariableLookupData.AllChannels;

        public DeploymentTarget GetMachineById(string id)
        {
            return commonVariableLookupData.GetMachineById(id);
        }

        public TenantId[] ResolveTenantsForTag(string tenantTagId)
        {
            return commonVariableLookupData.ResolveTenantsForTag(tenantTagId);
        }
    }

    /// <summary>
    /// Holds the deployment, the lifecycle of its release and the environments that lifecycle
    /// allows, as assembled in CreateDeploymentLookupDataApplier.
    /// </summary>
    public class DeploymentVariableLookupData : VariableLookupData
    {
        public DeploymentVariableLookupData(Deployment deployment, CommonVariableLookupData commonVariableLookupData, LifecycleBase lifecycle, ReferenceCollection<DeploymentEnvironmentId> lifecycleEnvironments) : base(commonVariableLookupData)
        {
            Deployment = deployment;
            Lifecycle = lifecycle;
            LifecycleEnvironments = lifecycleEnvironments;
        }

        public Deployment Deployment { get; }
        public LifecycleBase Lifecycle { get; }
        public ReferenceCollection<DeploymentEnvironmentId> LifecycleEnvironments { get; }
    }

    /// <summary>
    /// Environments here is every known environment, not a set derived from a lifecycle.
    /// </summary>
    public class RunbookRunVariableLookupData : VariableLookupData
    {
        public RunbookRunVariableLookupData(RunbookRun runbookRun, CommonVariableLookupData commonVariableLookupData, ReferenceCollection<DeploymentEnvironmentId> environments) : base(commonVariableLookupData)
        {
            RunbookRun = runbookRun;
            Environments = environments;
        }

        public RunbookRun RunbookRun { get; }
        public ReferenceCollection<DeploymentEnvironmentId> Environments { get; }
    }

    public class LibraryVariableSetLookupData : VariableLookupData
    {
        public LibraryVariableSetLookupData(LibraryVariableSet libraryVariableSet, CommonVariableLookupData commonVariableLookupData) : base(commonVariableLookupData)
        {
            LibraryVariableSet = libraryVariableSet;
        }

        public LibraryVariableSet LibraryVariableSet { get; }
    }

    /// <summary>
    /// Lifecycles lists every lifecycle the project uses, and LifecycleEnvironments is built from
    /// their combined allowed environments.
    /// </summary>
    public class ProjectVariableLookupData : VariableLookupData
    {
        public ProjectVariableLookupData(Project project, CommonVariableLookupData commonVariableLookupData, IReadOnlyList<LifecycleBase> lifecycles, ReferenceCollection<DeploymentEnvironmentId> lifecycleEnvironments) : base(commonVariableLookupData)
        {
            Project = project;
            Lifecycles = lifecycles;
            LifecycleEnvironments = lifecycleEnvironments;
        }

        public Project Project { get; }
        public IReadOnlyList<LifecycleBase> Lifecycles { get; }
        public ReferenceCollection<DeploymentEnvironmentId> LifecycleEnvironments { get; }
    }
}
