/*
 * Registers the dashboard services with Autofac, mapping each implementation to the interface it
 * is resolved by. Lifetimes stay at the container default except where set explicitly.
 */
using Autofac;
using Octopus.Core.Features.Dashboard.Bff.Mapping;
using Octopus.Core.Features.Dashboard.DashboardBuilder;
using Octopus.Core.Features.Dashboard.ExternalDashboard;
using Octopus.Core.Features.Dashboard.InternalDashboard;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Mapping.Mappings.DashboardConfigurationMappings;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Dashboard;

public class DashboardModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Fully qualified so the type is not read as the enclosing Dashboard namespace.
        builder.RegisterType<Octopus.Core.Features.Dashboard.InternalDashboard.Dashboard>().As<IDashboard>();
        builder.RegisterType<DeploymentsForReleaseLoader>().As<IDeploymentsForReleaseLoader>();
        // One DashboardFactory is shared per root lifetime scope. ProjectsPageResourceMapper on
        // the next line is explicitly created fresh for every dependency.
        builder.RegisterType<DashboardFactory>().AsSelf().InstancePerRootLifetimeScope();
        builder.RegisterType<DashboardResourceSourceDataFactory>().As<IDashboardResourceSourceDataFactory>();
        builder.RegisterType<ProjectsPageResourceMapper>().AsSelf().InstancePerDependency();
        builder.RegisterType<CreateDashboardConfigurationResourceFromDashboardConfiguration>().As<ICreateDashboardConfigurationResourceFromDashboardConfiguration>();
        // Registered as itself and as all its interfaces, so consumers of
        // IDashboardItemResourceMapper receive this converter.
        builder.RegisterType<DashboardItemConverter>().AsSelf().AsImplementedInterfaces();
        builder.RegisterType<DashboardResourceFactory>().As<IDashboardResourceFactory>();
    }
}
