/*
 * Turns the results of an IAccessChecker into a thrown UserDoesNotHaveAccessException for callers
 * that must stop on denial. Each of the four per-model asserts calls one checker method and throws
 * with the vetoed RestrictionResult, so its reason and help travel with the exception. The three
 * partition helpers all evaluate CanViewDocumentType, which yields (partition, result) pairs. They
 * differ in what happens when no partition allows viewing: one throws regardless, one throws only
 * if some partition was evaluated, and one throws only in strict mode while also returning the
 * allowed partitions.
 */
using System.Linq;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Security.Permissions
{
    public static class AccessCheckerExtensionMethods
    {
        public static void AssertCanView<TModel>(this IAccessChecker<TModel> accessChecker, TModel model)
            where TModel : class
        {
            var canView = accessChecker.CanView(model);

            if (canView.IsVetoed)
                throw new UserDoesNotHaveAccessException(canView);
        }

        public static void AssertCanUpdate<TModel>(this IAccessChecker<TModel> accessChecker, TModel model)
            where TModel : class
        {
            var canUpdate = accessChecker.CanUpdate(model);

            if (canUpdate.IsVetoed)
                throw new UserDoesNotHaveAccessException(canUpdate);
        }

        public static void AssertCanDelete<TModel>(this IAccessChecker<TModel> accessChecker, TModel model)
            where TModel : class
        {
            var canDelete = accessChecker.CanDelete(model);

            if (canDelete.IsVetoed)
                throw new UserDoesNotHaveAccessException(canDelete);
        }

        public static void AssertCanCreate<TModel>(this IAccessChecker<TModel> accessChecker, TModel model)
            where TModel : class
        {
            var canCreate = accessChecker.CanCreate(model);

            if (canCreate.IsVetoed)
                throw new UserDoesNotHaveAccessException(canCreate);
        }

        public static void AssertCanViewDocumentTypeInAnyPartition<TModel>(
            this IAccessChecker<TModel> accessChecker)
            where TModel : class
        {
            // Materialised once, so Any and First scan the same results; when no partition allows
            // viewing, the first partition's result becomes the exception's payload.
            var canViewInAllPartitions = accessChecker.CanViewDocumentType().ToArray();

            if (!canViewInAllPartitions.Any(p => p.Item2.IsAllowed))
                throw new UserDoesNotHaveAccessException(canViewInAllPartitions.First().Item2);
        }

        public static void ThrowIfCannotViewDocumentType<TModel>(
            this IAccessChecker<TModel> accessChecker)
            where TModel : class
        {
            var partitionRestriction = accessChecker.CanViewDocumentType().ToArray();
            // True when at least one partition was evaluated; with an empty sequence this method
            // returns without throwing.
            var noPartitionsWereConsideredForEvaluation = partitionRestriction.Any();

            var userCanViewInNoPartitions = partitionRestriction.None(r => r.Item2.IsAllowed);
            if (noPartitionsWereConsideredForEvaluation && userCanViewInNoPartitions)
            {
                // Every entry is vetoed at this point because none is allowed, so First always
                // finds one.
                throw new UserDoesNotHaveAccessException(partitionRestriction.First(r => r.Item2.IsVetoed).Item2);
            }
        }

        public static ISpacePartition[] GetPartitionsWithViewAccess<TModel>(this IAccessChecker<TModel> accessChecker, bool strictAssertionsForQueries) where TModel : class
        {
            var partitionRestriction = accessChecker.CanViewDocumentType().ToArray();
            var partitionsWithViewAccess = partitionRestriction.Where(r => r.Item2.IsAllowed)
                .Select(r => r.Item1)
                .ToArray();

            var noPartitionsWereConsideredForEvaluation = partitionRestriction.Any();
            var userCanViewInNoPartitions = partitionsWithViewAccess.None();
            // Example: with two partitions that are both vetoed, strict mode throws with the first
            // veto and non-strict mode returns an empty array; with zero partitions both modes
            // return an empty array.
            if (strictAssertionsForQueries && noPartitionsWereConsideredForEvaluation && userCanViewInNoPartitions)
            {
                throw new UserDoesNotHaveAccessException(partitionRestriction.First(r => r.Item2.IsVetoed).Item2);
            }

            return partitionsWithViewAccess;
        }
    }
}
