/*
 * Registers the route groups, and the aggregates that bundle them, with Autofac, each as its own
 * concrete type and with one instance per lifetime scope. Load runs when the module is added to a
 * container builder, and registration order does not affect how constructor dependencies are
 * resolved.
 */
using System.Reflection;
using Autofac;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;
using CalvaDor.Web.Routes.External;
using CalvaDor.Web.Routes.Web;

namespace CalvaDor.Web.Routes
{
    public class RoutesModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<RouteProvider>().AsSelf().InstancePerLifetimeScope();

            // Scanning the assembly of each base type registers the concrete classes in it that
            // are assignable to that base; the abstract bases themselves are skipped. AsSelf makes
            // each group resolvable only by its own type, not by the base.
            builder.RegisterAssemblyTypes(typeof(Api.SystemRoutes).Assembly).AssignableTo<Api.SystemRoutes>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterAssemblyTypes(typeof(Api.SpaceScopedRoutes).Assembly).AssignableTo<Api.SpaceScopedRoutes>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterAssemblyTypes(typeof(Api.MixedScopeRoutes).Assembly).AssignableTo<Api.MixedScopeRoutes>().AsSelf().InstancePerLifetimeScope();

            builder.RegisterAssemblyTypes(typeof(Web.SystemRoutes).Assembly).AssignableTo<Web.SystemRoutes>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterAssemblyTypes(typeof(Web.SpaceScopedRoutes).Assembly).AssignableTo<Web.SpaceScopedRoutes>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterAssemblyTypes(typeof(Web.MixedScopedRoutes).Assembly).AssignableTo<Web.MixedScopedRoutes>().AsSelf().InstancePerLifetimeScope();

            // These are named individually, so they resolve whether or not the scans above pick
            // them up.
            builder.RegisterType<Api.BuiltInFeedRoutes>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<Api.HomeRoutes>().AsSelf().InstancePerLifetimeScope();

            builder.RegisterType<External.UserRoutes>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<Web.DashboardRoutes>().AsSelf().InstancePerLifetimeScope();

            builder.RegisterType<ApiRoutes>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<WebRoutes>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<ExternalRoutes>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<AllRoutes>().AsSelf().InstancePerLifetimeScope();
        }
    }
}
