/*
 * Autofac module that wires up space partitioning. IAllSpacePartitions is built once per lifetime
 * scope from the resolved SpacePartitionsDefinition. ISpacePartition and ISpecificSpacePartition
 * are handed out as lazy wrappers that select the single partition only on first use. Definition
 * factories are keyed by RouteScoping, so the factory is chosen by the scope of the route.
 */
using System;
using Autofac;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Infrastructure.Spaces
{
    public class SpacesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<SpaceContextSwitcher>()
                .As<ISpaceContextSwitcher>();

            builder.Register(c =>
                {
                    var spacePartitionsFactory = c.Resolve<ISpacePartitionsFactory>();
                    var spacePartitionsDefinition = c.Resolve<SpacePartitionsDefinition>();
                    return spacePartitionsFactory.FromSpacePartitionsDefinition(spacePartitionsDefinition);
                }).As<IAllSpacePartitions>()
                .InstancePerLifetimeScope();

            builder.RegisterType<SpacePartitionsFactory>()
                .As<ISpacePartitionsFactory>();

            builder.Register(c =>
                {
                    var allPartitions = c.Resolve<IAllSpacePartitions>();
                    // Resolving ISpacePartition does not query the partition set; Single() runs
                    // only on the first Visit.
                    return new LazySpacePartition(new Lazy<ISpacePartition>(() => allPartitions.Single()));
                }).As<ISpacePartition>();

            builder.Register(c =>
                {
                    var allPartitions = c.Resolve<IAllSpacePartitions>();
                    return new LazySpecificSpacePartition(new Lazy<ISpecificSpacePartition>(() => allPartitions.SingleSpecificSpacePartition()));
                }).As<ISpecificSpacePartition>();

            // Open generic registration, so each closed SpacePartitionFilter<T> can be resolved
            // without registering it separately.
            builder.RegisterGeneric(typeof(SpacePartitionFilter<>));

            builder.RegisterType<ModelSpacePartitions>();

            builder.RegisterType<SpaceScopedRequestSpacePartitionsDefinitionFactory>()
                .Keyed<ISpacePartitionsDefinitionFactory>(RouteScoping.Space);
            builder.RegisterType<MixedScopedRequestSpacePartitionsDefinitionFactory>()
                .Keyed<ISpacePartitionsDefinitionFactory>(RouteScoping.Mixed);
            builder.RegisterType<SystemRequestSpacePartitionsDefinitionFactory>()
                .Keyed<ISpacePartitionsDefinitionFactory>(RouteScoping.System);
        }

        /// <summary>
        /// The base Visit and the Space property both read through the same Lazy, so the specific
        /// partition is selected once and shared.
        /// </summary>
        class LazySpecificSpacePartition : LazySpacePartition, ISpecificSpacePartition
        {
            private readonly Lazy<ISpecificSpacePartition> spacePartition;

            public LazySpecificSpacePartition(Lazy<ISpecificSpacePartition> spacePartition) : base(new Lazy<ISpacePartition>(() => spacePartition.Value))
            {
                this.spacePartition = spacePartition;
            }

            public Space Space => spacePartition.Value.Space;
        }

        class LazySpacePartition : ISpacePartition
        {
            private readonly Lazy<ISpacePartition> spacePartition;

            public LazySpacePartition(Lazy<ISpacePartition> spacePartition)
            {
                this.spacePartition = spacePartition;
            }

            public TReturn Visit<TReturn>(
                Func<ISpecificSpacePartition, TReturn> spacePartitionHandler,
                Func<ISystemSpacePartition, TReturn> systemPartitionHandler)
            {
                return spacePartition.Value.Visit(spacePartitionHandler, systemPartitionHandler);
            }
        }
    }
}
