/*
 * Registers the tracking pieces with Autofac. It adds the generic resolution flag and the tracker,
 * a single root-scope worker tagged with auto-activate metadata, and every non-abstract
 * ILifeTimerPolicy type from the assembly scanner. The policies are registered as root-scope
 * ILifeTimerPolicy services, so Autofac can fill the worker's policy array with all of them. The
 * worker's polling loop starts only when the worker itself is constructed.
 */
using Autofac;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Infrastructure.ResolutionTracking.LifeTimerPolicies;
using Octopus.Core.Modules;
using Serilog;

namespace Octopus.Core.Infrastructure.ResolutionTracking;

public class ResolutionTrackingModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);
        builder
            .RegisterGeneric(typeof(ResolutionTracker<>))
            .InstancePerLifetimeScopeOnly();

        builder
            .RegisterType<ObjectLifetimeTrackerBackgroundWorker>()
            .AsSelf()
            .WithMetadata("octopus.AutoActivate", true)
            .InstancePerRootLifetimeScope();

        builder
            .RegisterType<ObjectLifetimeTracker>()
            .As<IObjectLifetimeTracker>()
            .InstancePerLifetimeScopeOnly();

        builder
            .RegisterTypes(AppDomainScanner.NonAbstractOctopusTypesInThisRepository
                .Where(t => t.IsAssignableTo<ILifeTimerPolicy>()))
            .As<ILifeTimerPolicy>()
            .InstancePerRootLifetimeScope();
    }
}
