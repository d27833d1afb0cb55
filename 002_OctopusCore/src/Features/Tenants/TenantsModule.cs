/*
 * Registers the tenant feature's services with an Autofac container. Most use
 * InstancePerLifetimeScope, so one instance is shared by everything resolved in the same scope.
 * Registrations with no lifetime call fall back to Autofac's default of a new instance for each
 * resolution.
 */
using Octopus.Core.Features.Tenants.Bff;
using Octopus.Core.Features.Tenants.Mapping;
using Octopus.Core.Features.Tenants.Variables;
using Octopus.Core.Features.Tenants.Variables.Validation;
using Octopus.Core.Features.Tags;
using Autofac;
using Module = Autofac.Module;

namespace Octopus.Core.Features.Tenants;

public class TenantsModule : Module
{
    protected override void Load(global::Autofac.ContainerBuilder builder)
    {
        // Runs the base Module's Load before the registrations below.
        base.Load(builder);
        
        builder.RegisterType<IsMultiTenancyEnabledProvider>().As<IIsMultiTenancyEnabledProvider>().InstancePerLifetimeScope();
        builder.RegisterType<TenantVariableRemover>().As<ITenantVariableRemover>().InstancePerLifetimeScope();
        builder.RegisterType<TenantMissingVariableFinder>().As<ITenantMissingVariableFinder>().InstancePerLifetimeScope();
        
        // AsSelf registrations can be resolved only by their concrete type, not through an
        // interface.
        builder.RegisterType<TenantVariableProvider>().AsSelf().InstancePerLifetimeScope();
        builder.RegisterType<TenantVariableSensitivityConverter>().AsSelf().InstancePerLifetimeScope();
        builder.RegisterType<TenantVariableSynchronizer>().As<ITenantVariableSynchronizer>().InstancePerLifetimeScope();
        builder.RegisterType<TenantMissingVariableCompiler>().As<ITenantMissingVariableCompiler>().InstancePerLifetimeScope();
            
        builder.RegisterType<MissingTenantVariableLoader>().As<IMissingTenantVariableLoader>().InstancePerLifetimeScope();
        builder.RegisterType<TenantVariableLoader>().As<ITenantVariableLoader>().InstancePerLifetimeScope();
        
        builder.RegisterType<TenantDetailsLoader>().AsSelf().InstancePerLifetimeScope();
        builder.RegisterType<TenantTagsLoader>().AsSelf().InstancePerLifetimeScope();

        // Set explicitly per dependency, so every consumer gets its own TenantTagMatcher instead
        // of one shared per scope.
        builder.RegisterType<TenantTagMatcher>().AsSelf().InstancePerDependency();

        // No lifetime given, so Autofac creates a fresh updater, and a fresh project synchronizer
        // on the next line, for each resolution.
        builder.RegisterType<TenantVariableUpdater>().As<ITenantVariableUpdater>();
        builder.RegisterType<TenantProjectVariableSynchronizer>().As<ITenantProjectVariableSynchronizer>();
        builder.RegisterType<TenantCommonVariableSynchronizer>().As<ITenantCommonVariableSynchronizer>().InstancePerLifetimeScope();

        // Also a new instance per resolution; it only holds a reference to the feature toggle.
        builder.RegisterType<TenantVariableCompatibilityValidator>().As<ITenantVariableCompatibilityValidator>();
        builder.RegisterType<TenantVariableValidator>().As<ITenantVariableValidator>().InstancePerLifetimeScope();
        builder.RegisterType<TenantVariableExceptionErrorMapper>().AsSelf().InstancePerLifetimeScope();

        // Per-dependency by default, like the other registrations without a lifetime call.
        builder.RegisterType<CreateTenantResourceFromTenant>().As<ICreateTenantResourceFromTenant>();
    }
}
