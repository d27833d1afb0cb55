/*
 * Lists the system-wide links of the API home document as key and route pairs. They come almost
 * entirely from ApiRoutes, with one web dashboard route at the end. The property is a lazy
 * iterator, so each enumeration rebuilds every link, in the order yielded, from the two route
 * objects given to the constructor.
 */
using System;
using System.Collections.Generic;
using CalvaDor.Web.Routes;
using CalvaDor.Web.Routes.Web;

namespace CalvaDor.Web.Api.Actions
{
    public class SystemHomeLinksProvider
    {
        /// <summary>
        /// Supplies every link except the final Web link.
        /// </summary>
        readonly ApiRoutes apiRoutes;
        /// <summary>
        /// Used only for the Web link.
        /// </summary>
        readonly DashboardRoutes dashboardRoutes;

        public SystemHomeLinksProvider(ApiRoutes apiRoutes, DashboardRoutes dashboardRoutes)
        {
            this.apiRoutes = apiRoutes;
            this.dashboardRoutes = dashboardRoutes;
        }

        /// <summary>
        /// Yields 38 links in a fixed order; nothing is computed until a caller enumerates it.
        /// </summary>
        public IEnumerable<ResourceLink> SystemLinks
        {
            get
            {
                // Authentication contributes two keys: the index here and LoginInitiated further
                // down.
                yield return new ResourceLink("Authentication", apiRoutes.Authentication.Index);
                yield return new ResourceLink("CertificateConfiguration", apiRoutes.CertificateConfiguration.Template);
                yield return new ResourceLink("CloudTemplate", apiRoutes.CloudTemplate.CloudTemplateMetadata);
                yield return new ResourceLink("CommunityActionTemplates", apiRoutes.CommunityActionTemplates.Template);
                yield return new ResourceLink("Configuration", apiRoutes.Configuration.Template);
                // Several user links use keys that differ from the route names: Users.Me is
                // CurrentUser, Login is SignIn and Logout is SignOut.
                yield return new ResourceLink("CurrentUser", apiRoutes.Users.Me);
                // Two license links: the current license and its status.
                yield return new ResourceLink("CurrentLicense", apiRoutes.Licenses.Current);
                yield return new ResourceLink("CurrentLicenseStatus", apiRoutes.Licenses.CurrentStatus);
                yield return new ResourceLink("ExtensionStats", apiRoutes.ServerStatus.ExtensionStats);
                yield return new ResourceLink("ExternalSecurityGroupProviders", apiRoutes.ExternalSecurityGroupProviders.Index);
                yield return new ResourceLink("FeaturesConfiguration", apiRoutes.FeaturesConfiguration.Template);
                yield return new ResourceLink("LetsEncryptConfiguration", apiRoutes.LetsEncryptConfiguration.Template);
                yield return new ResourceLink("LoginInitiated", apiRoutes.Authentication.LoginInitiated);
                yield return new ResourceLink("MaintenanceConfiguration", apiRoutes.MaintenanceConfiguration.Template);
                // Migrations exposes separate partial export and import routes.
                yield return new ResourceLink("MigrationsPartialExport", apiRoutes.Migrations.PartialExport);
                yield return new ResourceLink("MigrationsImport", apiRoutes.Migrations.Import);
                // Both node links come from the CalvaDorNodes group: the template and a cluster
                // summary.
                yield return new ResourceLink("CalvaDorNodes", apiRoutes.CalvaDorNodes.Template);
                yield return new ResourceLink("CalvaDorClusterSummary", apiRoutes.CalvaDorNodes.Summary);
                yield return new ResourceLink("PerformanceConfiguration", apiRoutes.PerformanceConfiguration.Template);
                yield return new ResourceLink("PermissionDescriptions", apiRoutes.PermissionDescriptions.Template);
                yield return new ResourceLink("Register", apiRoutes.Users.Register);
                yield return new ResourceLink("ServerConfiguration", apiRoutes.ServerConfiguration.Template);
                // ServerConfiguration exposes both its template and a settings route.
                yield return new ResourceLink("ServerConfigurationSettings", apiRoutes.ServerConfiguration.Settings);
                yield return new ResourceLink("ServerStatus", apiRoutes.ServerStatus.Index);
                yield return new ResourceLink("SignIn", apiRoutes.Users.Login);
                yield return new ResourceLink("SignOut", apiRoutes.Users.Logout);
                yield return new ResourceLink("Scheduler", apiRoutes.Scheduler.Get);
                yield return new ResourceLink("SmtpConfiguration", apiRoutes.SmtpConfiguration.Template);
                yield return new ResourceLink("Spaces", apiRoutes.Spaces.Template);
                // Timezones comes from the ServerStatus group, which also supplies ServerStatus
                // and ExtensionStats.
                yield return new ResourceLink("Timezones", apiRoutes.ServerStatus.Timezones);
                yield return new ResourceLink("UpgradeConfiguration", apiRoutes.UpgradeConfiguration.Template);
                yield return new ResourceLink("UserRoles", apiRoutes.UserRoles.Template);
                yield return new ResourceLink("Users", apiRoutes.Users.Template);
                yield return new ResourceLink("ExternalUserSearch", apiRoutes.Users.ExternalUserSearch);
                yield return new ResourceLink("UserAuthentication", apiRoutes.Users.UserAuthentication);
                yield return new ResourceLink("UserIdentityMetadata", apiRoutes.Users.IdentityMetadata);
                // SpaceHome uses the Get route of the SpaceHome group rather than a Template
                // property.
                yield return new ResourceLink("SpaceHome", apiRoutes.SpaceHome.Get);
                // Web is the only link built from DashboardRoutes, a type from the Routes.Web
                // namespace.
                yield return new ResourceLink("Web", dashboardRoutes.Index);
            }
        }
    }
}
