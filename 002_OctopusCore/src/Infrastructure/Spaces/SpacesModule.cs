/*
 * Registers the space services with the Autofac container. In each lifetime scope, a partitions
 * factory builds the set of all space partitions from that scope's SpacePartitionsDefinition. Lazy
 * single-partition views are derived from that set. Space caching, deletion and resource creation
 * services are registered alongside.
 */
using System;
using Autofac;
using Octopus.Core.Features.Spaces;
using Octopus.Core.Mapping.Mappings.SpaceMappings;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Spaces;

namespace Octopus.Core.Infrastructure.Spaces
{
    public class SpacesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<SpaceContextSwitcher>().As<ISpaceContextSwitcher>();
            
            builder.RegisterType<SpacePartitionsFactory>().As<ISpacePartitionsFactory>().InstancePerLifetimeScope();
            
            builder.Register(c =>
                {
                    return c.Resolve<ISpacePartitionsFactory>().FromSpacePartitionsDefinition(c.Resolve<SpacePartitionsDefinition>());
                })
                .As<IAllSpacePartitions>().InstancePerLifetimeScope();

            // For compatibility with types that depend on a single partition
            builder.Register(c =>
                {
                    // The partitions are resolved here and not inside the Lazy, because the
                    // component context passed to the delegate can't be used after the delegate
                    // returns. The Lazy then defers the single-partition lookup until Value is
                    // first read.
                    var allSpacePartitions = c.Resolve<IAllSpacePartitions>();
                    return new Lazy<ISpacePartition>(() => allSpacePartitions.Single());
                })
                .As<Lazy<ISpacePartition>>();
            
            builder.Register(c =>
                {
                    var allSpacePartitions = c.Resolve<IAllSpacePartitions>();
                    // Same pattern: the specific-partition lookup runs only when Value is read.
                    return new Lazy<ISpecificSpacePartition>(() => allSpacePartitions.SingleSpecificSpacePartition());
                })
                .As<Lazy<ISpecificSpacePartition>>();


            // Preferred way to get a single space partition
            // The database context is resolved from the space partition, the data is filtered by the appropriate space id
            builder.RegisterGeneric(typeof(SpacePartitionFilter<>));

            builder.RegisterType<SpacesCache>().As<ISpacesCache>().InstancePerLifetimeScope();

            // Each resolve gets a new instance, unlike the per-scope services above.
            builder.RegisterType<SpaceDeleter>().As<ISpaceDeleter>().InstancePerDependency();
            builder.RegisterType<CleanupDeletedSpace>().As<ICleanupDeletedSpace>().InstancePerDependency();

            builder.RegisterType<CreateSpaceResourceFromSpace>().As<ICreateSpaceResourceFromSpace>();
        }
    }
}
