/*
 * Yields the system-level links of the API home document. Most come from the system route set,
 * with one from the mixed set and one from the web routes. The property is a lazy iterator, so the
 * route sets and the container check run again on each enumeration rather than once. It yields
 * sixty-five links, or sixty-four when the Let's Encrypt link is left out because the process runs
 * in a container.
 */
using System.Collections.Generic;
using Octopus.Core.Properties;
using Octopus.Core.Routes;

namespace CalvaDor.Web.Controllers.Home.LinkProviders;

public static class SystemHomeLinksProvider
{
    /// <summary>
    /// Each read returns a new, unstarted sequence, and nothing is cached, so a change in the
    /// container flag between enumerations would change the output.
    /// </summary>
    public static IEnumerable<ResourceLink> SystemLinks
    {
        get
        {
            // Both route sets are built once per enumeration and shared by the yields below.
            var systemRoutes = Route.Api.ForSystem();
            var mixedRoutes = Route.Api.ForMixed();
            yield return new("AccessToken", systemRoutes.AccessTokens.GenerateAccessToken);
            yield return new("AuditStreamConfiguration", Route.Api.ForSystem().AuditStreamConfiguration.Template);
            yield return new("Authentication", systemRoutes.Authentication.Index);
            yield return new("CertificateConfiguration", systemRoutes.CertificateConfiguration.Template);
            yield return new("CloudTemplate", systemRoutes.CloudTemplate.CloudTemplateMetadata);
            yield return new("CommunityActionTemplates", systemRoutes.CommunityActionTemplates.Template);
            yield return new("Configuration", systemRoutes.Configuration.Template);            
            // Keys are client-facing names that often differ from the route member. For example,
            // CurrentUser reads Users.Me and SignIn reads Users.Login, so search by route when
            // tracing a key.
            yield return new("CurrentUser", systemRoutes.Users.Me);
            yield return new("CurrentLicense", systemRoutes.Licenses.Current);
            yield return new("CurrentLicenseStatus", systemRoutes.Licenses.CurrentStatus);
            yield return new("CurrentLicenseUsage", systemRoutes.Licenses.CurrentUsage);
            yield return new("DynamicExtensionsScripts", systemRoutes.DynamicExtensions.Scripts);
            yield return new("DynamicExtensionsFeaturesValues", systemRoutes.DynamicExtensions.FeaturesValues);
            yield return new("DynamicExtensionsFeaturesMetadata", systemRoutes.DynamicExtensions.FeaturesMetadata);
            yield return new("ExternalSecurityGroupProviders", systemRoutes.ExternalSecurityGroupProviders.Index);
            yield return new("FeaturesConfiguration", systemRoutes.FeaturesConfiguration.Template);
            yield return new("ConfiguredFeatureToggles", systemRoutes.Configuration.ConfiguredFeatureToggles);
            yield return new("GitHubConnectivityCheck", systemRoutes.IssueTrackers.GitHubConnectivityCheck);
            
            // The Let's Encrypt link is yielded only outside a container. Inside one, the sequence
            // skips it and continues with LoginInitiated, so that key may be absent from the
            // document.
            if (!ShouldHideLetsEncryptLink())
                yield return new("LetsEncryptConfiguration", systemRoutes.LetsEncryptConfiguration.Template);

            yield return new("LoginInitiated", systemRoutes.Authentication.LoginInitiated);
            yield return new("LogoIcons", systemRoutes.Icons.All);
            yield return new("LogoIconCategories", systemRoutes.Icons.Categories);
            yield return new("MaintenanceConfiguration", systemRoutes.MaintenanceConfiguration.Template);
            yield return new("MigrationsPartialExport", systemRoutes.Migrations.PartialExport);
            yield return new("MigrationsImport", systemRoutes.Migrations.Import);
            yield return new("CalvaDorNodes", systemRoutes.CalvaDorNodes.Template);
            yield return new("CalvaDorClusterSummary", systemRoutes.CalvaDorNodes.Summary);
            yield return new("PerformanceConfiguration", systemRoutes.PerformanceConfiguration.Template);
            yield return new("RetentionDefaultConfiguration", systemRoutes.RetentionDefaultConfiguration.Template);
            yield return new("PermissionDescriptions", systemRoutes.PermissionDescriptions.Template);
            yield return new("Register", systemRoutes.Users.Register);
            yield return new("ServerConfiguration", systemRoutes.ServerConfiguration.Template);
            yield return new("ServerConfigurationSettings", systemRoutes.ServerConfiguration.Settings);
            yield return new("ServerHealthStatus", systemRoutes.ServerStatus.Health);
            yield return new("ServerStatus", systemRoutes.ServerStatus.Index);
            yield return new("SignIn", systemRoutes.Users.Login);
            yield return new("SignOut", systemRoutes.Users.Logout);
            yield return new("Scheduler", systemRoutes.Scheduler.Get);
            yield return new("SmtpConfiguration", systemRoutes.SmtpConfiguration.Template);
            yield return new("SmtpIsConfigured", systemRoutes.SmtpConfiguration.IsConfigured);
            yield return new("Spaces", systemRoutes.Spaces.Template);
            yield return new("Timezones", systemRoutes.ServerStatus.Timezones);
            yield return new("TelemetryDownload", systemRoutes.Telemetry.Download);
            yield return new("TelemetryConfiguration", systemRoutes.TelemetryConfiguration.Template);
            yield return new("TelemetrySend", systemRoutes.Telemetry.Send);
            yield return new("TelemetryLastTask", systemRoutes.Telemetry.LastTask);
            yield return new("UpgradeConfiguration", systemRoutes.UpgradeConfiguration.Template);
            yield return new("UserRoles", systemRoutes.UserRoles.Template);
            yield return new("Users", systemRoutes.Users.Template);
            yield return new("ExternalUserSearch", systemRoutes.Users.ExternalUserSearch);
            yield return new("UserAuthentication", systemRoutes.Users.UserAuthentication);
            yield return new("RevokeUserSessions", systemRoutes.Users.RevokeSessions);
            yield return new("UserIdentityMetadata", systemRoutes.Users.IdentityMetadata);
            yield return new("SpaceHome", systemRoutes.SpaceHome.Get);
            // Web is the only link taken from the web routes rather than the API routes; it points
            // at the dashboards index of the system web route set.
            yield return new("Web", Route.Web.ForSystem().Dashboards.Index);
            yield return new("IssueTrackers", systemRoutes.IssueTrackers.Index);
            yield return new("WorkerToolsLatestImages", systemRoutes.WorkerToolsLatestImages.Index);
            yield return new("VersionControlClearCache", systemRoutes.Configuration.ClearCache);
            yield return new("StepPackageDeploymentTargetTypes", systemRoutes.StepPackageDeploymentTargetTypes.Index);
            // ArchivedEventFiles comes from the mixed route set even though it sits in the system
            // list.
            yield return new("ArchivedEventFiles", mixedRoutes.Events.GetArchivedEventFiles);
            // The signing key links cover listing, rotation and revocation through three separate
            // routes, with their configuration as a fourth.
            yield return new("SigningKeys", systemRoutes.SigningKeys.Index);
            yield return new("SigningKeyRotate", systemRoutes.SigningKeys.Rotate);
            yield return new("SigningKeyRevoke", systemRoutes.SigningKeys.Revoke);
            yield return new("SigningKeyConfiguration", systemRoutes.SigningKeyConfiguration.Template);
            // DeploymentFreezes is the final link, and enumeration ends here whichever branch the
            // Let's Encrypt check took.
            yield return new("DeploymentFreezes", systemRoutes.DeploymentFreezes.Template);
        }
    }

    /// <summary>
    /// Keeps the condition for hiding the Let's Encrypt link in one place. It returns true exactly
    /// when the application reports that it is running in a container.
    /// </summary>
    static bool ShouldHideLetsEncryptLink()
    {
        return OctopusApplication.IsRunningInContainer;
    }
}
