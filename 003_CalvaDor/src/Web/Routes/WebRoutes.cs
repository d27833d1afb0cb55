/*
 * Bundles the app-link route groups into one injectable object, each property returning the
 * instance Autofac passed in. The space-scoped groups shown hold their partition lazily, so
 * resolving WebRoutes needs no space until a link is read.
 */
using CalvaDor.Web.Routes.Web;

namespace CalvaDor.Web.Routes
{
    public class WebRoutes
    {
        /// <summary>
        /// RoutesModule registers DashboardRoutes by name; SpaceRoutes and the SpaceScopedRoutes
        /// subclasses come from the base-type scans.
        /// </summary>
        public WebRoutes(TaskRoutes taskRoutes, ProjectRoutes projectRoutes, DeploymentRoutes deploymentRoutes, ReleaseRoutes releaseRoutes, DashboardRoutes dashboardRoutes, UserRoutes userRoutes, TenantRoutes tenantRoutes, SpaceRoutes spaceRoutes)
        {
            Tasks = taskRoutes;
            Projects = projectRoutes;
            Deployments = deploymentRoutes;
            Releases = releaseRoutes;
            Dashboards = dashboardRoutes;
            Users = userRoutes;
            Tenants = tenantRoutes;
            Spaces = spaceRoutes;
        }

        public TaskRoutes Tasks { get; }

        public ProjectRoutes Projects { get; }

        public DeploymentRoutes Deployments { get; }

        public ReleaseRoutes Releases { get; }

        public DashboardRoutes Dashboards { get; }

        public UserRoutes Users { get; }

        public TenantRoutes Tenants { get; }

        public SpaceRoutes Spaces { get; }
    }
}
