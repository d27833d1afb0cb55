using Autofac;
using Octopus.Core.Features.FeatureToggles;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Infrastructure.Hosting;
using Octopus.Core.Modules;

namespace Octopus.Core.Infrastructure.BackgroundServices
{
    public class PeriodicBackgroundServicesModule : Module
    {
        /// <summary>
        /// Found once by scanning assemblies at type initialisation; open generic types are
        /// excluded because they cannot be constructed or resolved.
        /// </summary>
        public static Type[] PeriodicBackgroundServiceTypes { get; } = AppDomainScanner.NonAbstractOctopusTypes
            .Where(t => t.IsAssignableTo<IPeriodicBackgroundService>())
            .Where(t => !t.IsGenericType || t.IsConstructedGenericType) // filter out generic types, but not constructed generic types
            .ToArray();

        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // Discover all implementations of IPeriodicBackgroundService and register them,
            // each with a root scoped Metronome<T> as IOctopusHostedService
            foreach (var backgroundServiceType in PeriodicBackgroundServiceTypes)
            {
                // Each service instance belongs to one lifetime scope, matching the fresh scope
                // the metronome opens for every run.
                builder.RegisterType(backgroundServiceType)
                    .AsSelf()
                    .InstancePerLifetimeScopeOnly();

                // One metronome per service type, held in the root scope so it lives as long as
                // the host.
                var metronomeServiceType = typeof(Metronome<>).MakeGenericType(backgroundServiceType);
                builder.RegisterType(metronomeServiceType)
                    .As<IOctopusHostedService>()
                    .InstancePerRootLifetimeScope();
            }

            // Register the FeatureToggleHeartbeat as itself and as an IOctopusHostedService
            builder.RegisterType<FeatureToggleHeartbeat>()
                .AsSelf()
                .As<IOctopusHostedService>()
                .InstancePerRootLifetimeScope();
        }
    }
}
