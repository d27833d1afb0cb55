/*
 * Registers business process animation with Autofac: the open-generic animator, the fallback query
 * filter and configuration, any scanned custom filters and configurations, and one hosted
 * Metronome for each business process entity type found by reflection. Custom implementations are
 * registered after the fallbacks, so for their closed entity types they take precedence. Each
 * Metronome is closed over the animator type for its entity, which ties that hosted service to the
 * matching animator.
 */
using System.Linq;
using System.Reflection;
using Autofac;
using Module = Autofac.Module;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Infrastructure.BackgroundServices;
using Octopus.Core.Infrastructure.Hosting;
using Octopus.Core.Model;
using Octopus.Core.Modules;
using Octopus.Core.Persistence;

namespace Octopus.Core.Infrastructure.BusinessProcesses
{
    public class BusinessProcessesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            // Registered as its own type because the Metronome registrations below name closed
            // animator types directly rather than an interface.
            builder.RegisterGeneric(typeof(BusinessProcessAnimator<,>))
                .AsSelf()
                .InstancePerLifetimeScopeOnly();

            builder.RegisterGeneric(typeof(DefaultAnimatorQueryFilter<,>))
                .As(typeof(IAnimatorQueryFilter<,>))
                .InstancePerRootLifetimeScope();

            // The fallback is left out of the scan because it is already registered above as an
            // open generic.
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes
                    .Where(t => t != typeof(DefaultAnimatorQueryFilter<,>) && t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IAnimatorQueryFilter<,>))))
                .AsImplementedInterfaces()
                .InstancePerRootLifetimeScope();

            builder.RegisterGeneric(typeof(DefaultBusinessProcessAnimatorConfiguration<,>))
                .As(typeof(IBusinessProcessAnimatorConfiguration<,>))
                .InstancePerRootLifetimeScope();

            // Configurations follow the same pattern as query filters.
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes
                    .Where(t => t != typeof(DefaultBusinessProcessAnimatorConfiguration<,>) && t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IBusinessProcessAnimatorConfiguration<,>))))
                .AsImplementedInterfaces()
                .InstancePerRootLifetimeScope();

            var entityTypes = FindBusinessProcessEntityTypes();
            foreach (var entityType in entityTypes)
            {
                // Closes the animator over the entity and its id type; for example, an entity
                // keyed by string yields BusinessProcessAnimator<Entity, string>.
                var animatorServiceType = typeof(BusinessProcessAnimator<,>)
                    .MakeGenericType(entityType, entityType.GetDocumentIdType());

                // To create a BP animator, better to register the animator class as the containing service (e.g an AnimatorService)
                // and new it up from there by passing it a query / filter.
                var metronomeType = typeof(Metronome<>).MakeGenericType(animatorServiceType);
                builder
                    .RegisterType(metronomeType)
                    .As<IOctopusHostedService>()
                    .InstancePerRootLifetimeScope();
            }
        }

        /// <summary>
        /// Finds all non-abstract entity types that implement IBusinessProcess and whose base type is not itself a concrete business process,
        /// excluding types marked for explicit animation.
        /// </summary>
        internal static TypeInfo[] FindBusinessProcessEntityTypes()
        {
            // Only the assembly that declares IBusinessProcess is scanned. For example, if
            // concrete B derives from concrete A, only A gets an animator, while a class deriving
            // from an abstract business process base is kept.
            return typeof(IBusinessProcess).Assembly
                .GetTypes()
                .Where(t => t.IsAbstract == false)
                .Where(t => t.IsAssignableTo<IBusinessProcess>())
                .Where(t => t.BaseType == null || t.BaseType.IsAbstract || !t.BaseType.IsAssignableTo<IBusinessProcess>())
                .Where(x => x.GetCustomAttribute<ExplicitBusinessProcessAnimationAttribute>() is null)
                .Select(t => t.GetTypeInfo())
                .ToArray();
        }
    }
}
