/*
 * Factories that build route objects scoped to a space, to mixed scope, or to the system. The
 * space and mixed factories wrap a new RouteBuilder around the given space id and hand it to the
 * route class, while the system factories return a shared Instance. SpaceScopedApiRoutes then
 * passes its single builder to a fresh per-area route object on every property read. ForProject
 * picks a Git-aware or bare project route set from the path's runtime type.
 */
using Octopus.Core.Routes.Api;
using CalvaDor.MessageContracts.Features.Spaces;
// ReSharper disable InconsistentNaming
#pragma warning disable CS1591
namespace Octopus.Core.Routes
{
    /// <summary>
    /// Creates the API route roots; only ForMixed allows the space id to be omitted, defaulting it
    /// to null.
    /// </summary>
    public class ApiRoutesFactory
    {
        public SpaceScopedApiRoutes ForSpace(SpaceId spaceId) => new SpaceScopedApiRoutes(new RouteBuilder(spaceId));
        /// <summary>
        /// A null space id is passed straight into RouteBuilder, which decides how routes without a
        /// space are formed.
        /// </summary>
        public MixedScopeApiRoutes ForMixed(SpaceId? spaceId = null) => new MixedScopeApiRoutes(new RouteBuilder(spaceId));
        /// <summary>
        /// Returns SystemScopedApiRoutes.Instance on every call rather than building a new object.
        /// </summary>
        public SystemScopedApiRoutes ForSystem() => SystemScopedApiRoutes.Instance;
    }

    /// <summary>
    /// Web counterpart of ApiRoutesFactory; unlike the API version, ForMixed here requires a space
    /// id.
    /// </summary>
    public class WebRoutesFactory
    {
        public SpaceScopedWebRoutes ForSpace(SpaceId spaceId) => new SpaceScopedWebRoutes(new RouteBuilder(spaceId));
        public MixedScopedWebRoutes ForMixed(SpaceId spaceId) => new MixedScopedWebRoutes(new RouteBuilder(spaceId));
        public SystemScopedWebRoutes ForSystem() => SystemScopedWebRoutes.Instance;
    }

    /// <summary>
    /// API routes within one space; every area property shares the RouteBuilder captured at
    /// construction.
    /// </summary>
    public class SpaceScopedApiRoutes
    {
        /// <summary>
        /// Builder carrying the space id, held for this object's lifetime and handed to each area
        /// route object.
        /// </summary>
        readonly RouteBuilder qbc;

        public SpaceScopedApiRoutes(RouteBuilder routeBuilder) => qbc = routeBuilder;

        /// <summary>
        /// Each property is computed, not cached: every read builds a new route object over the
        /// same builder, so two reads of Projects return different instances.
        /// </summary>
        public ActionTemplateRoutes ActionTemplates => new ActionTemplateRoutes(qbc);
        public AccountRoutes Accounts => new AccountRoutes(qbc);
        public ArtifactRoutes Artifacts => new ArtifactRoutes(qbc);
        public BuildInformationRoutes BuildInformation => new BuildInformationRoutes(qbc);
        public BuiltInFeedRoutes BuiltInFeed => new BuiltInFeedRoutes(qbc);
        public CertificateRoutes Certificates => new CertificateRoutes(qbc);
        public ChannelRoutes Channels => new ChannelRoutes(qbc);
        public DashboardConfigurationRoutes DashboardConfigurations => new DashboardConfigurationRoutes(qbc);
        public DashboardRoutes Dashboards => new DashboardRoutes(qbc);
        public DefectRoutes Defects => new DefectRoutes(qbc);
        public DeploymentProcessRoutes DeploymentProcesses => new DeploymentProcessRoutes(qbc);
        public DeploymentRoutes Deployments => new DeploymentRoutes(qbc);
        public DeploymentTargetTagRoutes DeploymentTargetTags => new DeploymentTargetTagRoutes(qbc);
        public EnvironmentRoutes Environments => new EnvironmentRoutes(qbc);
        public FeedRoutes Feeds => new FeedRoutes(qbc);
        public LibraryVariableSetRoutes LibraryVariableSets => new LibraryVariableSetRoutes(qbc);
        public GitCredentialRoutes GitCredentials => new GitCredentialRoutes(qbc);
        public InsightsReportRoutes InsightsReports => new InsightsReportRoutes(qbc);
        public InterruptionRoutes Interruptions => new InterruptionRoutes(qbc);
        public KubernetesMonitorRoutes KubernetesMonitors => new KubernetesMonitorRoutes(qbc);
        public LifecycleRoutes Lifecycles => new LifecycleRoutes(qbc);
        public MachinePolicyRoutes MachinePolicies => new MachinePolicyRoutes(qbc);
        public MachineRoleRoutes MachineRoles => new MachineRoleRoutes(qbc);
        public MachineRoutes Machines => new MachineRoutes(qbc);
        public ObservabilityRoutes Observability => new ObservabilityRoutes(qbc);
        public PackageRoutes Packages => new PackageRoutes(qbc);
        public ProgressionRoutes Progression => new ProgressionRoutes(qbc);
        public ProjectGroupRoutes ProjectGroups => new ProjectGroupRoutes(qbc);
        public ProjectImportExportRoutes ProjectImportExport => new ProjectImportExportRoutes(qbc);
        public ProjectRoutes Projects => new ProjectRoutes(qbc);
        public ProjectTriggerRoutes ProjectTriggers => new ProjectTriggerRoutes(qbc);
        public ProxyRoutes Proxies => new ProxyRoutes(qbc);
        public ReleaseRoutes Releases => new ReleaseRoutes(qbc);
        public ReportingRoutes Reporting => new ReportingRoutes(qbc);
        public RunbookProcessRoutes RunbookProcesses => new RunbookProcessRoutes(qbc);
        public RunbookRunRoutes RunbookRuns => new RunbookRunRoutes(qbc);
        public RunbookSnapshotRoutes RunbookSnapshots => new RunbookSnapshotRoutes(qbc);
        public RunbookRoutes Runbooks => new RunbookRoutes(qbc);
        public SubscriptionRoutes Subscriptions => new SubscriptionRoutes(qbc);
        public TagSetRoutes TagSets => new TagSetRoutes(qbc);
        public TemplatedProjectsRoutes TemplatedProjects => new TemplatedProjectsRoutes(qbc);
        public TenantRoutes Tenants => new TenantRoutes(qbc);
        public TenantVariableRoutes TenantVariables => new TenantVariableRoutes(qbc);
        public UserOnboardingRoutes UserOnboarding => new UserOnboardingRoutes(qbc);
        public VariableRoutes Variables => new VariableRoutes(qbc);
        public WorkerPoolRoutes WorkerPools => new WorkerPoolRoutes(qbc);
        public WorkerRoutes Workers => new WorkerRoutes(qbc);
        
        /// <summary>
        /// A ProjectPathWithGitRef gets ProjectRoutesForGitProject with the typed path, and any
        /// other path gets ProjectRoutesForBareProject; both are returned as
        /// ProjectRoutesForProject.
        /// </summary>
        public ProjectRoutesForProject ForProject(Model.Projects.ProjectPath projectPath)
        {
            return projectPath is Model.Projects.ProjectPathWithGitRef pp
                ? new ProjectRoutesForGitProject(qbc, pp)
                : new ProjectRoutesForBareProject(qbc, projectPath);
        }
    }
}
