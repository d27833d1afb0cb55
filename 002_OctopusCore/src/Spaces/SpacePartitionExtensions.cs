/*
 * Picks one of three handlers depending on whether a model type is space-scoped and which kind of
 * partition the caller is in. GetSpaceId builds on this to get a space id.
 */
using System;
using Octopus.Core.Model;
using Octopus.Core.Model.Spaces;

namespace Octopus.Core.Spaces
{
    public static class SpacePartitionExtensions
    {
        public static T ForModel<T, TModel>(this ISpacePartition spacePartition,
            Func<Space, T> spacePartitionHandler,
            Func<T> mixedScopedModelHandler,
            Func<T> systemModelHandler)
        {
            // Models that do not implement IHaveSpace take the system handler whatever the
            // partition.
            if (!typeof(IHaveSpace).IsAssignableFrom(typeof(TModel)))
            {
                return systemModelHandler();
            }

            return spacePartition.Visit(
                partition => spacePartitionHandler(partition.Space),
                partition =>
                {
                    // Outside a space, only space-scoped models marked with
                    // CanBeInSystemPartitionAttribute are allowed. Any other such model throws.
                    if (CanBeInSystemPartitionAttribute.IsDefinedFor<TModel>())
                    {
                        return mixedScopedModelHandler();
                    }

                    throw new SpaceScopedOperationWithinSystemContextException();
                });
        }

        public static string GetSpaceId<TModel>(this ISpacePartition spacePartition) where TModel : IHaveSpace
        {
            // Gives the space's id inside a space and null for a mixed-scoped model outside one.
            return spacePartition.ForModel<string, TModel>(
                space => space.Id, 
                () => null,
                () => throw new AccessSpaceIdForSystemModelException(typeof(TModel)));
        }
    }
}
