/*
 * Combines two restrictions so that an action is allowed when either side allows it. Each check
 * runs on the left restriction first, and the right side's check is handed to RestrictionResult.Or
 * as a delegate. Deletes also require each side's document-type delete permission. The nested
 * filter class builds one query predicate by OR-ing the view filters of the sides whose document
 * type the principal may view. It applies the same per-side rule when checking one loaded
 * document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Security.Restrictions
{
    public class CompositeOrRestriction<TDocument, TPrincipal> : IRestriction<TDocument, TPrincipal> where TDocument : class where TPrincipal : ISinglePartitionPrincipal
    {
        /// <summary>
        /// Both restrictions are set once in the constructor and are passed on to every filter that
        /// CanViewFilters creates.
        /// </summary>
        private readonly IRestriction<TDocument, TPrincipal> leftRestriction;
        private readonly IRestriction<TDocument, TPrincipal> rightRestriction;

        public CompositeOrRestriction(IRestriction<TDocument, TPrincipal> leftRestriction, IRestriction<TDocument, TPrincipal> rightRestriction)
        {
            this.leftRestriction = leftRestriction;
            this.rightRestriction = rightRestriction;
        }

        /// <summary>
        /// Each access builds a new filter object over the same two restrictions.
        /// </summary>
        public IRestrictionFilter<TDocument, TPrincipal> CanViewFilters => new CompositeOrRestrictionFilter(leftRestriction, rightRestriction);

        public RestrictionResult CanViewDocumentType(TPrincipal principal)
            => CombineWithOr(r => r.CanViewDocumentType(principal));

        public RestrictionResult CanDeleteDocumentType(TPrincipal principal)
            => CombineWithOr(r => r.CanDeleteDocumentType(principal));

        public RestrictionResult CanView(TDocument model, TPrincipal principal, IOctopusQueryExecutor queryExecutor)
            => CombineWithOr(r => r.CanView(model, principal, queryExecutor));

        public RestrictionResult CanDelete(TDocument model, TPrincipal principal, IOctopusQueryExecutor queryExecutor)
            => CombineWithOr(r => r.CanDeleteDocumentType(principal).And(() => r.CanDelete(model, principal, queryExecutor)));

        public RestrictionResult CanUpdate(TDocument model, TPrincipal principal, IOctopusQueryExecutor queryExecutor)
            => CombineWithOr(r => r.CanUpdate(model, principal, queryExecutor));

        public RestrictionResult CanCreate(TDocument model, TPrincipal principal, IOctopusQueryExecutor queryExecutor)
            => CombineWithOr(r => r.CanCreate(model, principal, queryExecutor));

        /// <summary>
        /// Every public check goes through this method: it applies the check to the left side, then
        /// supplies the right side's check to Or as a delegate rather than as a computed result.
        /// </summary>
        private RestrictionResult CombineWithOr(Func<IRestriction<TDocument, TPrincipal>, RestrictionResult> check)
            => check(leftRestriction).Or(() => check(rightRestriction));
        
        private class CompositeOrRestrictionFilter : IRestrictionFilter<TDocument, TPrincipal>
        {
            private readonly IRestriction<TDocument, TPrincipal> leftRestriction;
            private readonly IRestriction<TDocument, TPrincipal> rightRestriction;

            public CompositeOrRestrictionFilter(IRestriction<TDocument, TPrincipal> leftRestriction, IRestriction<TDocument, TPrincipal> rightRestriction)
            {
                this.leftRestriction = leftRestriction;
                this.rightRestriction = rightRestriction;
            }

            public Expression<Func<TDocument, bool>> CreateExpressionFilterConditionFor(TPrincipal principal, IQueryFactory queryFactory)
            {
                // Materialising the iterator runs each side's document-type check once, so the
                // null test and the indexing below see the same results.
                var expressions = GetPermittedExpressions().ToArray();

                // A null filter from a permitted side, including one with no CanViewFilters at
                // all, means that side does not narrow the query. OR with an unnarrowed side
                // admits every document, so any null makes the whole filter match all.
                if (expressions.Any(x => x == null) || expressions.None())
                {
                    return RestrictionExpressions.MatchAll<TDocument>();
                }

                // The iterator yields at most two items, one per side, so a single expression is
                // returned as is and two are joined; for example x => x.A and x => x.B become x =>
                // x.A || x.B.
                return expressions.Length == 1
                    ? expressions.Single()!
                    : expressions[0].CombineWithOr(expressions[1])!;

                IEnumerable<Expression<Func<TDocument, bool>>?> GetPermittedExpressions()
                {
                    if (leftRestriction.CanViewDocumentType(principal).IsAllowed)
                        yield return leftRestriction.CanViewFilters?.CreateExpressionFilterConditionFor(principal, queryFactory);

                    if (rightRestriction.CanViewDocumentType(principal).IsAllowed)
                    {
                        yield return rightRestriction.CanViewFilters?.CreateExpressionFilterConditionFor(principal, queryFactory);
                    }
                }
            }

            /// <summary>
            /// Checks one loaded document. A side includes it when its document type is viewable
            /// and either its own filter includes it or it has no filter. Either side including it
            /// is enough.
            /// </summary>
            public RestrictionResult ShouldInclude(TDocument model, TPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                return AllowIfRestrictionAllowsViewingModel(leftRestriction)
                    .Or(() => AllowIfRestrictionAllowsViewingModel(rightRestriction));

                RestrictionResult AllowIfRestrictionAllowsViewingModel(IRestriction<TDocument, TPrincipal> restriction)
                    => restriction.CanViewDocumentType(principal)
                        .And(() => restriction.CanViewFilters != null
                            ? restriction.CanViewFilters.ShouldInclude(model, principal, queryExecutor)
                            : RestrictionResult.Allow());
            }
        }
    }
}
