/*
 * Collects the API route groups into one object that Autofac builds by constructor injection, so a
 * caller takes a single dependency and reaches a group through a property such as Projects or
 * Tasks. RoutesModule registers this class per lifetime scope, and Autofac resolves its
 * constructor arguments from the scope that creates it. For groups that are also registered per
 * lifetime scope, the instances held here are the same ones any other consumer in that scope
 * receives. The class adds no logic: each property returns the object given to the constructor,
 * and nothing here builds a URL itself.
 */
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Routes
{
    public class ApiRoutes
    {
        /// <summary>
        /// Autofac picks these arguments by parameter type, not by position or name, and resolving
        /// ApiRoutes fails with a dependency resolution exception if any one of the types has no
        /// registration. RoutesModule covers the Api types that derive from SystemRoutes,
        /// SpaceScopedRoutes or MixedScopeRoutes, and it names HomeRoutes and BuiltInFeedRoutes
        /// directly. Adding a group therefore takes a parameter, an assignment below, a property,
        /// and a registration that reaches the new type.
        /// </summary>
        public ApiRoutes(HomeRoutes homeRoutes, AccountRoutes accountRoutes, ActionTemplateRoutes actionTemplateRoutes, ArtifactRoutes artifactRoutes, AuthenticationRoutes authenticationRoutes, ConfigurationRoutes configurationRoutes, SmtpConfigurationRoutes smtpConfigurationRoutes, EnvironmentRoutes environmentRoutes, MachineRoutes machineRoutes, MachineRoleRoutes machineRoleRoutes, MaintenanceConfigurationRoutes maintenanceConfigurationRoutes, FeaturesConfigurationRoutes featuresConfigurationRoutes, ServerConfigurationRoutes serverConfigurationRoutes, ScopedUserRoleRoutes scopedUserRoles, TeamRoutes teamRoutes, ProxyRoutes proxyRoutes, PerformanceConfigurationRoutes performanceConfigurationRoutes, PermissionDescriptionRoutes permissionDescriptionRoutes, ExternalSecurityGroupProviderRoutes externalSecurityGroupProviderRoutes, UserRoleRoutes userRoleRoutes, ReleaseRoutes releaseRoutes, DeploymentRoutes deploymentRoutes, DefectRoutes defectRoutes, LifecycleRoutes lifecycleRoutes, MachinePolicyRoutes machinePolicyRoutes, SubscriptionRoutes subscriptionRoutes, ProjectGroupRoutes projectGroupRoutes, ProjectRoutes projectRoutes, ProjectTriggerRoutes projectTriggerRoutes, ScheduledProjectTriggerRoutes scheduledProjectTriggerRoutes, TaskRoutes taskRoutes, MigrationRoutes migrationRoutes, SchedulerRoutes schedulerRoutes, EventRoutes eventRoutes, FeedRoutes feedRoutes, InterruptionRoutes interruptionRoutes, VariableRoutes variableRoutes, ProgressionRoutes progressionRoutes, DeploymentProcessRoutes deploymentProcessRoutes, DashboardRoutes dashboardRoutes, DashboardConfigurationRoutes dashboardConfigurationRoutes, LicenseRoutes licenseRoutes, UserRoutes userRoutes, ApiKeyRoutes apiKeyRoutes, ReportingRoutes reportingRoutes, LibraryVariableSetRoutes libraryVariableSetRoutes, ServerStatusRoutes serverStatusRoutes, BuiltInFeedRoutes builtInFeedRoutes, CertificateRoutes certificateRoutes, CertificateConfigurationRoutes certificateConfigurationRoutes, PackageRoutes packageRoutes, CalvaDorNodeRoutes calvaDorNodeRoutes, ChannelRoutes channelRoutes, TenantRoutes tenantRoutes, TenantVariableRoutes tenantVariableRoutes, TagSetRoutes tagSetRoutes, CommunityActionTemplateRoutes communityActionTemplateRoutes, UpgradeConfigurationRoutes upgradeConfigurationRoutes, UserOnboardingRoutes userOnboardingRoutes, LetsEncryptConfigurationRoutes letsEncryptConfigurationRoutes, CloudTemplateRoutes cloudTemplateRoutes, WorkerPoolRoutes workerPoolsRoutes, WorkerRoutes workerRoutes, SpaceRoutes spaceRoutes, SpaceHomeRoutes spaceHomeRoutes, UserPermissionRoutes userPermissionRoutes, InvitationRoutes invitations)
        {
            // The assignments store the injected references as they are, with no null check, so
            // each property holds exactly what the container supplied.
            Home = homeRoutes;
            Accounts = accountRoutes;
            ActionTemplates = actionTemplateRoutes;
            Artifacts = artifactRoutes;
            Authentication = authenticationRoutes;
            Configuration = configurationRoutes;
            SmtpConfiguration = smtpConfigurationRoutes;
            Environments = environmentRoutes;
            Machines = machineRoutes;
            MachineRoles = machineRoleRoutes;
            MaintenanceConfiguration = maintenanceConfigurationRoutes;
            FeaturesConfiguration = featuresConfigurationRoutes;
            ServerConfiguration = serverConfigurationRoutes;
            // The parameter name breaks the Routes-suffix pattern used elsewhere, which has no
            // effect on resolution, since only its type ScopedUserRoleRoutes is matched.
            ScopedUserRoles = scopedUserRoles;
            Teams = teamRoutes;
            Proxies = proxyRoutes;
            PerformanceConfiguration = performanceConfigurationRoutes;
            PermissionDescriptions = permissionDescriptionRoutes;
            ExternalSecurityGroupProviders = externalSecurityGroupProviderRoutes;
            UserRoles = userRoleRoutes;
            Releases = releaseRoutes;
            Deployments = deploymentRoutes;
            Defect = defectRoutes;
            Lifecycles = lifecycleRoutes;
            MachinePolicies = machinePolicyRoutes;
            Subscriptions = subscriptionRoutes;
            ProjectGroups = projectGroupRoutes;
            Projects = projectRoutes;
            ProjectTriggers = projectTriggerRoutes;
            ScheduledProjectTriggers = scheduledProjectTriggerRoutes;
            Tasks = taskRoutes;
            Migrations = migrationRoutes;
            Scheduler = schedulerRoutes;
            Events = eventRoutes;
            Feeds = feedRoutes;
            Interruptions = interruptionRoutes;
            Variables = variableRoutes;
            Progression = progressionRoutes;
            DeploymentProcesses = deploymentProcessRoutes;
            Dashboards = dashboardRoutes;
            DashboardConfigurations = dashboardConfigurationRoutes;
            Licenses = licenseRoutes;
            Users = userRoutes;
            ApiKeys = apiKeyRoutes;
            Reporting = reportingRoutes;
            LibraryVariableSets = libraryVariableSetRoutes;
            ServerStatus = serverStatusRoutes;
            BuiltInFeed = builtInFeedRoutes;
            Certificates = certificateRoutes;
            CertificateConfiguration = certificateConfigurationRoutes;
            Packages = packageRoutes;
            CalvaDorNodes = calvaDorNodeRoutes;
            Channels = channelRoutes;
            Tenants = tenantRoutes;
            TenantVariables = tenantVariableRoutes;
            TagSets = tagSetRoutes;
            CommunityActionTemplates = communityActionTemplateRoutes;
            UpgradeConfiguration = upgradeConfigurationRoutes;
            UserOnboarding = userOnboardingRoutes;
            LetsEncryptConfiguration = letsEncryptConfigurationRoutes;
            CloudTemplate = cloudTemplateRoutes;
            WorkerPools = workerPoolsRoutes;
            Workers = workerRoutes;
            Spaces = spaceRoutes;
            SpaceHome = spaceHomeRoutes;
            UserPermissions = userPermissionRoutes;
            // Invitations is assigned last, matching the last parameter; the order has no effect,
            // since no assignment reads another property.
            Invitations = invitations;
        }

        /// <summary>
        /// RoutesModule registers HomeRoutes by name rather than only through the base-type scans,
        /// so this property resolves whether or not HomeRoutes derives from one of the scanned base
        /// classes.
        /// </summary>
        public HomeRoutes Home { get; }

        /// <summary>
        /// Like most properties here, this is a get-only auto-property that can be set only in the
        /// constructor, so the group it returns cannot change for the life of this ApiRoutes;
        /// UserPermissions is the one exception.
        /// </summary>
        public AccountRoutes Accounts { get; }

        public ActionTemplateRoutes ActionTemplates { get; }

        public ArtifactRoutes Artifacts { get; }

        public AuthenticationRoutes Authentication { get; }

        public ConfigurationRoutes Configuration { get; }

        public SmtpConfigurationRoutes SmtpConfiguration { get; }

        public EnvironmentRoutes Environments { get; }

        public MachineRoutes Machines { get; }

        public MachineRoleRoutes MachineRoles { get; }

        public MaintenanceConfigurationRoutes MaintenanceConfiguration { get; }

        public FeaturesConfigurationRoutes FeaturesConfiguration { get; }

        public ServerConfigurationRoutes ServerConfiguration { get; }

        public ScopedUserRoleRoutes ScopedUserRoles { get; }

        public TeamRoutes Teams { get; }

        public ProxyRoutes Proxies { get; }

        public PerformanceConfigurationRoutes PerformanceConfiguration { get; }

        public PermissionDescriptionRoutes PermissionDescriptions { get; }

        public ExternalSecurityGroupProviderRoutes ExternalSecurityGroupProviders { get; }

        public UserRoleRoutes UserRoles { get; }

        /// <summary>
        /// Web also has DeploymentRoutes, ReleaseRoutes, ProjectRoutes and more, which build
        /// space-scoped links under ~/app#. WebRoutes imports that namespace instead, so a
        /// same-named property there may hold a different type from the one here.
        /// </summary>
        public ReleaseRoutes Releases { get; }

        public DeploymentRoutes Deployments { get; }

        public DefectRoutes Defect { get; }

        public LifecycleRoutes Lifecycles { get; }

        public MachinePolicyRoutes MachinePolicies { get; }

        public SubscriptionRoutes Subscriptions { get; }

        public ProjectGroupRoutes ProjectGroups { get; }

        public ProjectRoutes Projects { get; }

        public ProjectTriggerRoutes ProjectTriggers { get; }

        public ScheduledProjectTriggerRoutes ScheduledProjectTriggers { get; }

        public TaskRoutes Tasks { get; }

        public MigrationRoutes Migrations { get; }

        public SchedulerRoutes Scheduler { get; }

        public EventRoutes Events { get; }

        public FeedRoutes Feeds { get; }

        public InterruptionRoutes Interruptions { get; }

        public VariableRoutes Variables { get; }

        public ProgressionRoutes Progression { get; }

        public DeploymentProcessRoutes DeploymentProcesses { get; }

        public DashboardRoutes Dashboards { get; }

        public DashboardConfigurationRoutes DashboardConfigurations { get; }

        public LicenseRoutes Licenses { get; }

        /// <summary>
        /// ExternalRoutes and WebRoutes also expose Users, each under its own namespace import, so
        /// code moving between the three aggregates should not assume they share one UserRoutes
        /// type.
        /// </summary>
        public UserRoutes Users { get; }

        public ApiKeyRoutes ApiKeys { get; }

        public ReportingRoutes Reporting { get; }

        public LibraryVariableSetRoutes LibraryVariableSets { get; }

        public ServerStatusRoutes ServerStatus { get; }

        /// <summary>
        /// BuiltInFeedRoutes is the other group that RoutesModule registers explicitly, alongside
        /// HomeRoutes, rather than relying only on the base-type scans.
        /// </summary>
        public BuiltInFeedRoutes BuiltInFeed { get; }

        public CertificateRoutes Certificates { get; }

        public CertificateConfigurationRoutes CertificateConfiguration { get; }

        public PackageRoutes Packages { get; }

        public CalvaDorNodeRoutes CalvaDorNodes { get; }

        public ChannelRoutes Channels { get; }

        public TenantRoutes Tenants { get; }

        public TenantVariableRoutes TenantVariables { get; }

        public TagSetRoutes TagSets { get; }

        public CommunityActionTemplateRoutes CommunityActionTemplates { get; }

        public UpgradeConfigurationRoutes UpgradeConfiguration { get; }

        public UserOnboardingRoutes UserOnboarding { get; }

        public LetsEncryptConfigurationRoutes LetsEncryptConfiguration { get; }

        public CloudTemplateRoutes CloudTemplate { get; }

        public WorkerPoolRoutes WorkerPools { get; }

        public WorkerRoutes Workers { get; }

        public SpaceRoutes Spaces { get; }

        public SpaceHomeRoutes SpaceHome { get; }

        /// <summary>
        /// Unlike every other property here, this one has a public setter, so code holding this
        /// ApiRoutes can replace the group after construction. The replacement is seen only through
        /// this object, and so by every holder of the same per-scope ApiRoutes. Resolving
        /// UserPermissionRoutes directly from the container still returns the registered instance.
        /// </summary>
        public UserPermissionRoutes UserPermissions { get; set; }

        public InvitationRoutes Invitations { get; }
    }
}
