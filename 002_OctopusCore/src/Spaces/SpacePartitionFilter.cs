/*
 * Builds a LINQ predicate that limits queries over TDocument to the rows visible from a
 * SpacePartitionsDefinition. CreateSpaceFilterExpressions yields one condition per part of the
 * definition: a null-SpaceId test for the system partition and a SpaceId test for the selected
 * spaces. FilterConditionExpression then joins them with OR. The model kind decides which
 * conditions apply: system models get none, or fail for a space-only request, while space models
 * and mixed-scope models are matched by SpaceId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Security.Restrictions;
using Octopus.Core.ShouldNeverHappen;
using Octopus.Core.Util.Expressions;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Shared.Diagnostics;

namespace Octopus.Core.Spaces
{
    public class SpacePartitionFilter<TDocument>
    {
        readonly SpacePartitionsDefinition spacePartitionsDefinition;

        public SpacePartitionFilter(SpacePartitionsDefinition spacePartitionsDefinition)
        {
            this.spacePartitionsDefinition = spacePartitionsDefinition;
        }

        // Returns an expression for the documents that should be included for the given set of space parittions
        public Expression<Func<T, bool>> FilterConditionExpression<T>() where T : class
        {
            var filters = CreateSpaceFilterExpressions<T>();
            Expression<Func<T, bool>> returnExpression = null;
            foreach (var filter in filters)
            {
                // The first condition seeds the result and each later one is OR-ed onto it; for a
                // mixed model with the system partition and spaces A and B, the result reads
                // SpaceId == null OR SpaceId in (A, B).
                returnExpression = returnExpression?.CombineWithOr(filter) ?? filter;
            }

            // No conditions means no restriction, which happens for system models in a system
            // request.
            return returnExpression ?? (_ => true);
        }

        IEnumerable<Expression<Func<T, bool>>> CreateSpaceFilterExpressions<T>() where T : class
        {
            var type = typeof(TDocument);
            var isMixedScopeModel = type.IsMixedScopeModel();
            // Classification uses TDocument, not T; T only supplies the lambda parameter, which
            // each condition casts to IMayHaveSpace.
            if (!type.IsSpaceModel() && !isMixedScopeModel)
            {
                if (spacePartitionsDefinition.IncludeSystemPartition)
                    yield break;

                throw new DomainException("Cannot filter system model for space-scoped request");
            }

            // Only mixed-scope models can hold system rows, which are the ones whose SpaceId is
            // null.
            if (isMixedScopeModel && spacePartitionsDefinition.IncludeSystemPartition)
                yield return x => ((IMayHaveSpace)x).SpaceId == null;

            var specificSpaceIdsArray = spacePartitionsDefinition.SpecificSpaceIds.ToArray();
            var hasSpecificSpaces = specificSpaceIdsArray.Any();

            switch (spacePartitionsDefinition.SpaceSelection)
            {
                case SpaceSelection.AllSpaces:
                    // All spaces means any non-null SpaceId, with no limit to the listed ids.
                    yield return x => ((IMayHaveSpace)x).SpaceId != null;
                    break;
                case SpaceSelection.SpecificSpaces:
                    // A mixed model with no specific spaces keeps only the null-SpaceId condition,
                    // or matches nothing when the system partition is not included either.
                    if (!isMixedScopeModel || hasSpecificSpaces)
                    {
                        // A space-only model with no spaces selected can't match system rows, so a
                        // request that includes the system partition is rejected.
                        if (spacePartitionsDefinition.IncludeSystemPartition && !hasSpecificSpaces)
                            throw new DomainException("Cannot filter space model for system-scoped request");

                        if (hasSpecificSpaces)
                            yield return ExpressionUtil.ParameterisedContains(specificSpaceIdsArray, (T x) => ((IMayHaveSpace)x).SpaceId);
                        else
                            yield return _ => false;

                        break;
                    }

                    if (!spacePartitionsDefinition.IncludeSystemPartition)
                        yield return _ => false;

                    yield break;
                case SpaceSelection.DefaultSpace:
                {
                    // The default space's id is taken as the first specific id in the definition.
                    var defaultSpaceId = specificSpaceIdsArray.FirstOrDefault();

                    if (defaultSpaceId == null)
                    {
                        ThisShouldNeverHappen
                            .Since("2022-08-16")
                            .But("We tried to filter based on the Default Space without providing the default space's Id");
                        throw new InvalidOperationException("We tried to filter based on the Default Space without providing the default space's Id");
                    }

                    yield return x => defaultSpaceId == ((IMayHaveSpace)x).SpaceId;
                    break;
                }
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
