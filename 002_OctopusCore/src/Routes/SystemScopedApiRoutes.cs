/*
 * Holds one shared instance that hands out API route groups not tied to any space. Every property
 * returns new(), so shown structs such as AuthenticationRoutes and ApiKeyRoutes start with a
 * default RouteBuilder whose null SpaceId keeps any space segment out of their paths.
 */
using Octopus.Core.Features.Configuration.Smtp;
using Octopus.Core.Routes.Api;

namespace Octopus.Core.Routes
{
    public class SystemScopedApiRoutes
    {
        // Singleton as there is nothing stateful here
        internal static SystemScopedApiRoutes Instance { get; } = new();

        private SystemScopedApiRoutes()
        {
        }

        /// <summary>
        /// AccessTokenRoutes' parameterless constructor leaves its builder at its default, so
        /// GenerateAccessToken resolves to ~/api/users/access-token.
        /// </summary>
        public AccessTokenRoutes AccessTokens => new();
        /// <summary>
        /// ApiKeyRoutes.Template therefore starts ~/api/apikeys, with its query expansion left for
        /// the caller.
        /// </summary>
        public ApiKeyRoutes ApiKeys => new();
        /// <summary>
        /// AuthenticationRoutes has only a constructor taking a builder, but new() on a struct
        /// still yields its default value, so routeBuilder has no space id and Index becomes
        /// ~/api/authentication.
        /// </summary>
        public AuthenticationRoutes Authentication => new();
        /// <summary>
        /// The default builder makes Template resolve to ~/api/audit-stream.
        /// </summary>
        public AuditStreamConfigurationRoutes AuditStreamConfiguration => new();
        public CertificateConfigurationRoutes CertificateConfiguration => new();
        public CloudTemplateRoutes CloudTemplate => new();
        public CommunityActionTemplateRoutes CommunityActionTemplates => new();
        public ConfigurationRoutes Configuration => new();
        public DeploymentFreezeRoutes DeploymentFreezes => new();
        public DynamicExtensionsRoutes DynamicExtensions => new();
        public ExternalSecurityGroupProviderRoutes ExternalSecurityGroupProviders => new();
        public FeaturesConfigurationRoutes FeaturesConfiguration => new();
        public HomeRoutes Home => new();
        public IconRoutes Icons => new();
        public IssueTrackersRoutes IssueTrackers => new();
        public LicenseRoutes Licenses => new();
        public LetsEncryptConfigurationRoutes LetsEncryptConfiguration => new();
        public MaintenanceConfigurationRoutes MaintenanceConfiguration => new();
        public MigrationRoutes Migrations => new();
        public CalvaDorNodeRoutes CalvaDorNodes => new();
        public PerformanceConfigurationRoutes PerformanceConfiguration => new();
        public PermissionDescriptionRoutes PermissionDescriptions => new();
        public RetentionDefaultConfigurationRoutes RetentionDefaultConfiguration => new();
        public SchedulerRoutes Scheduler => new();
        public ServerConfigurationRoutes ServerConfiguration => new();
        public ServerStatusRoutes ServerStatus => new();
        public SigningKeyConfigurationRoutes SigningKeyConfiguration => new();
        public SigningKeyRoutes SigningKeys => new();
        public SmtpConfigurationRoutes SmtpConfiguration => new();
        public SpaceHomeRoutes SpaceHome => new();
        public SpaceRoutes Spaces => new();
        public StepPackageDeploymentTargetTypesRoutes StepPackageDeploymentTargetTypes => new();
        public TelemetryConfigurationRoutes TelemetryConfiguration => new();
        /// <summary>
        /// The Api. prefix selects the TelemetryRoutes type in the Api namespace by name.
        /// </summary>
        public Api.TelemetryRoutes Telemetry => new();
        public UpgradeConfigurationRoutes UpgradeConfiguration => new();
        public UserApiKeyRoutes UserApiKeys => new();
        public UserRoleRoutes UserRoles => new();
        public UserRoutes Users => new();
        public WorkerToolsLatestImagesRoutes WorkerToolsLatestImages => new();
    }
}
