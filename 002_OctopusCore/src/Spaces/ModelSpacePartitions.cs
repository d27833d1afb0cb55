/*
 * Decides which space partitions a model type belongs to, based on whether the type implements
 * IHaveSpace and whether it carries CanBeInSystemPartitionAttribute. The private Visit sends each
 * type to one of three handlers. Types that don't implement IHaveSpace go to the system handler.
 * IHaveSpace types without the attribute get only the specific-space partitions, and attributed
 * types get every partition from IAllSpacePartitions. AllFor and PartitionFor are built on that
 * dispatch, and PartitionFor matches a document's SpaceId against the candidate partitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Spaces;
using Octopus.CoreUtilities;

namespace Octopus.Core.Spaces
{
    public class ModelSpacePartitions
    {
        private readonly IAllSpacePartitions allSpacePartitions;

        public ModelSpacePartitions(IAllSpacePartitions allSpacePartitions)
        {
            this.allSpacePartitions = allSpacePartitions;
        }

        /// <summary>
        /// Public overload that hands space-scoped handlers the Space of each specific partition
        /// rather than the partitions themselves.
        /// </summary>
        public T Visit<T>(Type modelType,
            Func<IEnumerable<Space>, T> spaceScopedModelHandler,
            Func<IEnumerable<ISpacePartition>, T> mixedScopedModelHandler,
            Func<T> systemPartitionHandler)
        {
            return Visit(modelType,
                partitions => spaceScopedModelHandler(partitions.Select(p => p.Space)),
                mixedScopedModelHandler,
                systemPartitionHandler);
        }

        public IEnumerable<ISpacePartition> AllFor(Type type)
        {
            return CalculateAllFor(type);
        }

        public Maybe<ISpacePartition> PartitionFor<TDocument>(TDocument document)
        {
            // The casts to IHaveSpace appear only in the first two handlers, which Visit calls
            // only for IHaveSpace types. In the mixed handler the system partition maps to a null
            // Id, so a document with a null SpaceId matches it. SingleOrDefault returns null on no
            // match and throws if more than one partition matches.
            return Visit<ISpacePartition>(document.GetType(),
                    spacePartitions => spacePartitions.SingleOrDefault(p => p.Space.Id == ((IHaveSpace)document).SpaceId),
                    partitions => partitions.SingleOrDefault(p => p.Visit(s => s.Space.Id, _ => null) == ((IHaveSpace)document).SpaceId),
                    () => SystemPartition.Instance)
                .ToMaybe();
        }

        T Visit<T>(Type modelType,
            Func<IEnumerable<ISpecificSpacePartition>, T> spaceScopedModelHandler,
            Func<IEnumerable<ISpacePartition>, T> mixedScopedModelHandler,
            Func<T> systemPartitionHandler)
        {
            if (!typeof(IHaveSpace).IsAssignableFrom(modelType))
            {
                return systemPartitionHandler();
            }

            if(!CanBeInSystemPartitionAttribute.IsDefinedFor(modelType))
            {
                return spaceScopedModelHandler(ForSpaceScopedModel());
            }

            return mixedScopedModelHandler(ForMixedScopedModel());
        }

        IEnumerable<ISpacePartition> CalculateAllFor(Type type)
        {
            return Visit(type,
                partitions => partitions,
                partitions => partitions,
                () => new[] {SystemPartition.Instance});
        }

        IEnumerable<ISpecificSpacePartition> ForSpaceScopedModel()
        {
            // Visit maps each specific partition to itself and any other kind to null, so the
            // Where keeps only specific-space partitions.
            return allSpacePartitions.All()
                .Select(p => p.Visit(partition => partition, _ => null))
                .Where(space => space != null);
        }

        IEnumerable<ISpacePartition> ForMixedScopedModel()
        {
            return allSpacePartitions.All();
        }
    }
}
