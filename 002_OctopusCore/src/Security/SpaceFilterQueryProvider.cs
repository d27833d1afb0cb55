using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Model;
using Octopus.Core.Security.Restrictions;

namespace Octopus.Core.Security
{
    public class SpaceFilterQueryProvider : ISpaceFilterQueryProvider
    {
        /// <summary>
        /// Builds a predicate that ORs one clause per partition kind. A System partition plus
        /// Spaces-1 and Spaces-2 yields SpaceId == null || SpaceId in [Spaces-1, Spaces-2].
        /// </summary>
        public Expression<Func<TModel,bool>> GetExpression<TModel>(ICollection<ISpacePartition> spacePartitions) where TModel : class
        {
            // Only supporting IMayHaveSpace models, so we can stop here
            if (!typeof(TModel).IsSpaceModel())
            {
                return RestrictionExpressions.MatchAll<TModel>();
            }

            Expression<Func<TModel, bool>>? expr = null;
            
            // If there's a System partition, match anything with a null SpaceId
            if (spacePartitions.OfType<ISystemSpacePartition>().Any())
            {
                // A system partition is allowed only for models that can exist both inside and
                // outside a space. Space-only models throw here.
                if (!typeof(TModel).IsMixedScopeModel())
                {
                    throw new SpaceScopedOperationWithinSystemContextException();
                }
                
                expr = expr.CombineWithOr(x => ((IMayHaveSpace)x).SpaceId == null);
            }
            
            // If there are any space-specific partitions, match each space ID
            var spaceIds = spacePartitions.OfType<ISpecificSpacePartition>()
                .Select(x => x.SpaceId)
                .ToList();

            // This is a pretty niche micro-opzimisation. In practice, specific space partitions
            // will always have 0 or 1 items, however we want to generate a simpler lambda for the 
            // 1 case and there's also a case to have 0. We could still have the lambda just be 
            // false, but we don't really need to do it. This is also valuable as an example for now.
            switch (spaceIds.Count)
            {
                case 0:
                    break;
                case 1:
                    // Copied to a local so the single-id lambda compares against one value instead
                    // of indexing the list.
                    var spaceId = spaceIds[0];
                    expr = expr.CombineWithOr(x => ((IMayHaveSpace)x).SpaceId == spaceId);
                    break;
                default:
                    expr = expr.CombineWithOr(x => spaceIds.Contains(((IMayHaveSpace)x).SpaceId));
                    break;
            }

            return expr ?? RestrictionExpressions.MatchAll<TModel>();
        }
    }
}
