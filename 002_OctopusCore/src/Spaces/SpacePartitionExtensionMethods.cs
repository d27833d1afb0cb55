/*
 * Extension helpers that classify model types and read the space of a space partition. A type
 * counts as a space model when it implements IMayHaveSpace, and as mixed scope when
 * CanBeInSystemPartitionAttribute marks it. The generic GetSpaceId and GetSpaceIdOrNull use that
 * classification to choose between two readers: a strict one, which throws for the system
 * partition, and a lenient one, which returns null there.
 */
using System.Diagnostics.CodeAnalysis;
using System;
using Octopus.Core.Model;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Spaces
{
    public static class SpacePartitionExtensionMethods
    {
        public static bool IsSpaceModel(this Type modelType) => typeof(IMayHaveSpace).IsAssignableFrom(modelType);
        public static bool IsMixedScopeModel(this Type modelType) => CanBeInSystemPartitionAttribute.IsDefinedFor(modelType);

        /// <summary>
        /// Returns the SpaceId for a SpacePartition, when the Model type is relevant for the partition
        /// Will NOT return null for a SpaceModel and throw an exception if used with a non SpaceModel
        /// </summary>
        /// <param name="spacePartition"></param>
        /// <typeparam name="TModel"></typeparam>
        /// <returns></returns>
        /// <exception cref="SpaceScopedOperationWithinSystemContextException"></exception>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public static SpaceId GetSpaceId<TModel>(
            this ISpacePartition spacePartition) where TModel : IMayHaveSpace
        {
            var type = typeof(TModel);
            if (!type.IsSpaceModel())
                throw new AccessSpaceIdForSystemModelException(typeof(TModel));
            // Space-only models use the strict reader, so in the system partition this throws
            // SpaceScopedOperationWithinSystemContextException; mixed-scope models get null there
            // instead.
            return !type.IsMixedScopeModel()
                ? spacePartition.GetSpaceId()
                : spacePartition.GetSpaceIdOrNull();
        }

        public static SpaceId GetSpaceIdOrNull<TModel>(this ISpacePartition spacePartition)
        {
            var type = typeof(TModel);
            // Unlike GetSpaceId<TModel>, a type that is not a space model yields null rather than
            // an exception, and TModel carries no IMayHaveSpace constraint.
            if (!type.IsSpaceModel())
                return null;
            return !type.IsMixedScopeModel()
                ? spacePartition.GetSpaceId()
                : spacePartition.GetSpaceIdOrNull();
        }
        
        /// <summary>
        /// Where GetSpaceIdOrNull returns null for the system partition, this returns
        /// SystemPartition.Key instead; a specific space gives its own SpaceId.
        /// </summary>
        public static SpaceId GetSpaceIdOrSystemId(this ISpacePartition spacePartition)
            => spacePartition switch
        {
            ISpecificSpacePartition specificSpacePartition => specificSpacePartition.SpaceId,
            ISystemSpacePartition => SystemPartition.Key,
            _ => throw new ArgumentOutOfRangeException(nameof(spacePartition), spacePartition, null) //should never happen
        };

        /// <summary>
        /// Gives the Space object for a specific space and null for the system partition; any other
        /// partition type throws.
        /// </summary>
        public static Model.Spaces.Space GetSpaceOrNull(this ISpacePartition spacePartition)
            => spacePartition switch
            {
                ISpecificSpacePartition specificSpacePartition => specificSpacePartition.Space,
                ISystemSpacePartition => null,
                _ => throw new ArgumentOutOfRangeException(nameof(spacePartition), spacePartition,
                    null) //should never happen
            };

        public static SpaceId GetSpaceIdOrNull(this ISpacePartition spacePartition)
            => spacePartition switch
            {
                ISpecificSpacePartition specificSpacePartition => specificSpacePartition.SpaceId,
                ISystemSpacePartition => null,
                _ => throw new ArgumentOutOfRangeException(nameof(spacePartition), spacePartition,
                    null) //should never happen
            };

        public static SpaceId GetSpaceId(this ISpacePartition spacePartition)
            => spacePartition switch
            {
                ISpecificSpacePartition specificSpacePartition => specificSpacePartition.SpaceId,
                ISystemSpacePartition systemSpacePartition => throw new SpaceScopedOperationWithinSystemContextException(),
                _ => throw new ArgumentOutOfRangeException(nameof(spacePartition), spacePartition,
                    null) //should never happen
            };
    }
}
