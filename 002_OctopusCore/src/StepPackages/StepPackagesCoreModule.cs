/*
 * Registers the step package services with Autofac and sets the lifetime for each. Root-scoped
 * components act as one shared instance, per-scope components are shared within a lifetime scope,
 * and per-dependency components are created on every resolve. The local, remote and dev step
 * package sources are wrapped in compatibility-checking decorators. A caching repository is wired
 * to two distinct named memory caches.
 */
using Autofac;
using Autofac.Features.Decorators;
using Octopus.Core.Features.ActionTemplates;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Model.Projects;
using Octopus.Core.Modules;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Repositories.MemoryCache;
using Octopus.Core.Serialization;
using Octopus.Core.StepPackages.Compatibility;
using Octopus.Core.StepPackages.Repository;
using Octopus.Core.Validation;
using Jint;

namespace Octopus.Core.StepPackages
{
    public class StepPackagesCoreModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Registrations below run only when ModuleGuard.Add returns true for this builder and
            // module.
            if (!ModuleGuard.Add(builder, this))
                return;

            base.Load(builder);

            builder.RegisterModule<JsonSerializationModule>();

            builder.RegisterType<StepPackageInitializer>().As<IStepPackageInitializer>().InstancePerRootLifetimeScope();
            builder.RegisterType<StepPackageProcessor>().As<IStepPackageProcessor>().InstancePerDependency();

            builder.RegisterType<StepPackageRegistrar>().As<IStepPackageRegistrar>().InstancePerLifetimeScope();
            builder.RegisterType<StepPackageAcquirer>().As<IStepPackageAcquirer>().InstancePerLifetimeScope();

            builder.RegisterType<StepPackageRegistry>().As<IStepPackageRegistry>().InstancePerLifetimeScope();
            // The index is shared across the whole container while the registry that uses it is
            // created per lifetime scope.
            builder.RegisterType<StepPackageRegistryIndex>().AsSelf().InstancePerRootLifetimeScope();

            // One per-scope instance backs both interfaces, so within a scope both resolve to the
            // same repository.
            builder.RegisterType<ReadOnlyStepPackageRepository>().As<IReadOnlyStepPackageRepository>().As<IIndexableReadOnlyStepPackageRepository>().InstancePerLifetimeScope();
            builder.RegisterType<ReadWriteStepPackageRepository>().As<IReadWriteStepPackageRepository>().InstancePerLifetimeScope();

            RegisterCachingStepPackageRepository(builder);

            builder.RegisterType<LocalStepPackageSource>().As<ILocalStepPackageSource>().InstancePerDependency();
            builder.RegisterType<RemoteStepPackageSourceConfiguration>().As<IRemoteStepPackageSourceConfiguration>().InstancePerLifetimeScope();
            builder.RegisterType<RemoteStepPackageSource>().As<IRemoteStepPackageSource>().InstancePerLifetimeScope();
            builder.RegisterType<DevStepPackageSource>().As<IDevStepPackageSource>().InstancePerLifetimeScope();

            builder.RegisterType<StepPackageStore>().AsSelf().AsImplementedInterfaces().InstancePerLifetimeScope();
            builder.RegisterType<StepPackageDeploymentTargetRegistry>().As<IStepPackageDeploymentTargetRegistry>().InstancePerRootLifetimeScope();

            builder.RegisterType<StepPackageMetadataReader>().AsSelf().InstancePerRootLifetimeScope();
            builder.RegisterType<StepPackageContentsReader>().As<IStepPackageContentsReader>().InstancePerRootLifetimeScope();

            builder.RegisterType<StepApiCompatibilityChecker>().As<IStepApiCompatibilityChecker>().InstancePerRootLifetimeScope();

            builder.RegisterType<StepPackageCompatibilityChecker>().As<IStepPackageCompatibilityChecker>().InstancePerRootLifetimeScope();
            builder.RegisterType<StepPackageIsCompatibleWithSupportedApiVersionsCheck>().InstancePerRootLifetimeScope();
            builder.RegisterType<StepPackageHasCompatibleDependenciesCheck>().InstancePerRootLifetimeScope();
            builder.RegisterType<StepPackageDeprecatedCheck>().As<IStepPackageDeprecatedCheck>().InstancePerRootLifetimeScope();

            // Every resolution of ILocalStepPackageSource receives the registered source wrapped
            // in a compatibility checker. The checker and the logger are resolved from the same
            // context.
            builder.RegisterDecorator<ILocalStepPackageSource>((context, _, source) =>
                new CompatibilityCheckingStepPackageSource(
                    source,
                    context.Resolve<IStepPackageCompatibilityChecker>(),
                    context.Resolve<Serilog.ILogger>()));

            builder.RegisterDecorator<IRemoteStepPackageSource>((context, _, source) =>
                new CompatibilityCheckingStepPackageSource(
                    source,
                    context.Resolve<IStepPackageCompatibilityChecker>(),
                    context.Resolve<Serilog.ILogger>()));

            // The dev source uses its own decorator type, unlike the local and remote sources,
            // which share CompatibilityCheckingStepPackageSource.
            builder.RegisterDecorator<IDevStepPackageSource>((context, _, source) =>
                new CompatibilityCheckingDevStepPackageSource(
                    source,
                    context.Resolve<IStepPackageCompatibilityChecker>(),
                    context.Resolve<Serilog.ILogger>()));

            builder.RegisterType<BuiltinStepComparer>().AsImplementedInterfaces().InstancePerLifetimeScopeOnly();
            builder.RegisterType<StepComparer>().AsImplementedInterfaces().InstancePerLifetimeScopeOnly();

            // Step Inputs
            builder.RegisterType<StepPackageInputProcessor>().As<IStepPackageInputProcessor>().InstancePerDependency();
            builder.RegisterType<StepPackageInputSchemaQuery>().As<IStepPackageInputSchemaQuery>().InstancePerRootLifetimeScope();

            builder.RegisterType<StepPackageInputsService>().As<IStepPackageInputsService>().InstancePerDependency();
            builder.RegisterType<StepPackageSchemaParser>().InstancePerDependency();
            builder.RegisterType<StepPackageEndpointMapper>().InstancePerLifetimeScope();

            builder.RegisterType<StepPackageEndpointValidator>().InstancePerDependency();
            builder.RegisterType<StepPackageInputsValidator>().As<IStepPackageInputsValidator>().InstancePerDependency();
            builder.RegisterType<StepPackageInputsJsonConverterFactory>().As<IStepPackageInputsJsonConverterFactory>().InstancePerDependency();
            builder.RegisterType<StepPackagesRelationalStorageSerializationConvertersProvider>().As<IRelationalStorageSerializationConvertersProvider>().InstancePerDependency();
            builder.RegisterType<StepPackageInputsSchemaValidator>().InstancePerDependency();
            builder.RegisterType<StepPackageInputsMigrator>().As<IStepPackageInputsMigrator>().InstancePerDependency();

            // A Jint engine is shared by everything resolved within one lifetime scope.
            builder.RegisterType<Jint.Engine>().InstancePerLifetimeScope();
        }

        private static void RegisterCachingStepPackageRepository(ContainerBuilder builder)
        {
            builder.RegisterModule<MemoryCacheModule>();

            // Two separate MemoryCache registrations under different names give the repository two
            // distinct instances. The repository constructor throws if both caches are the same
            // object.
            builder.RegisterType<Microsoft.Extensions.Caching.Memory.MemoryCache>()
                .Named<Microsoft.Extensions.Caching.Memory.IMemoryCache>("StepPackageMetadataCache")
                .InstancePerRootLifetimeScope();
            builder.RegisterType<Microsoft.Extensions.Caching.Memory.MemoryCache>()
                .Named<Microsoft.Extensions.Caching.Memory.IMemoryCache>("StepPackageContentsCache")
                .InstancePerRootLifetimeScope();

            builder.RegisterType<CachingStepPackageRepository>().InstancePerRootLifetimeScope();
            // The NamedParameter names must match the constructor parameter names, or the caches
            // would not be bound. Because the concrete type is root-scoped, these parameters only
            // take effect when the single instance is first created.
            builder.Register<ICachingReadOnlyStepPackageRepository>((c, _) => c.Resolve<CachingStepPackageRepository>(
                new NamedParameter("metadataCache", c.ResolveNamed<Microsoft.Extensions.Caching.Memory.IMemoryCache>("StepPackageMetadataCache")),
                new NamedParameter("contentsCache", c.ResolveNamed<Microsoft.Extensions.Caching.Memory.IMemoryCache>("StepPackageContentsCache")))).InstancePerRootLifetimeScope();
        }
    }
}
