/*
 * Joins two restrictions over the same document and principal types so that each check needs both
 * to agree. Every permission method goes through CombineWithAnd, which runs the left check and
 * passes the right check to RestrictionResult.And as a callback. View filters are combined
 * separately: if one side has no filter, the other side's filter is used alone. Otherwise a nested
 * filter joins the two query expressions and chains the two in-memory ShouldInclude results with
 * And. Nesting composites extends the AND to more than two restrictions.
 */
using System;
using System.Linq.Expressions;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions
{
    public class CompositeAndRestriction<TDocument, TPrincipal> : IRestriction<TDocument, TPrincipal> where TDocument : class where TPrincipal : ISinglePartitionPrincipal
    {
        readonly IRestriction<TDocument, TPrincipal> leftRestriction;
        readonly IRestriction<TDocument, TPrincipal> rightRestriction;

        public CompositeAndRestriction(IRestriction<TDocument, TPrincipal> leftRestriction, IRestriction<TDocument, TPrincipal> rightRestriction)
        {
            this.leftRestriction = leftRestriction;
            this.rightRestriction = rightRestriction;
        }

        public IRestrictionFilter<TDocument, TPrincipal> CanViewFilters
        {
            get
            {
                // A null filter means that side adds no list narrowing. Example: left null and
                // right F gives F; if both are null, the right side's null is returned, so the
                // composite has no filter either.
                if (leftRestriction.CanViewFilters == null) return rightRestriction.CanViewFilters;
                if (rightRestriction.CanViewFilters == null) return leftRestriction.CanViewFilters;

                // Each side's getter is called again here, and each property read builds a new
                // composite; a getter that creates a new filter on each read, as the restrictions
                // above do, produces fresh instances each time.
                return CreateCompositeFilter(leftRestriction.CanViewFilters, rightRestriction.CanViewFilters);
            }
        }

        public RestrictionResult CanViewDocumentType(TPrincipal principal)
            => CombineWithAnd(r => r.CanViewDocumentType(principal));

        public RestrictionResult CanDeleteDocumentType(TPrincipal principal)
            => CombineWithAnd(r => r.CanDeleteDocumentType(principal));

        public RestrictionResult CanView(TDocument model, TPrincipal principal, IOctopusQueryExecutor queryExecutor)
            => CombineWithAnd(r => r.CanView(model, principal, queryExecutor));

        public RestrictionResult CanDelete(TDocument model, TPrincipal principal, IOctopusQueryExecutor queryExecutor)
            => CombineWithAnd(r => r.CanDelete(model, principal, queryExecutor));

        public RestrictionResult CanUpdate(TDocument model, TPrincipal principal, IOctopusQueryExecutor queryExecutor)
            => CombineWithAnd(r => r.CanUpdate(model, principal, queryExecutor));

        public RestrictionResult CanCreate(TDocument model, TPrincipal principal, IOctopusQueryExecutor queryExecutor)
            => CombineWithAnd(r => r.CanCreate(model, principal, queryExecutor));

        static IRestrictionFilter<TDocument, TPrincipal> CreateCompositeFilter(IRestrictionFilter<TDocument, TPrincipal> leftFilter, IRestrictionFilter<TDocument, TPrincipal> rightFilter)
        {
            return new CompositeAndRestrictionFilter(leftFilter, rightFilter);
        }

        /// <summary>
        /// The left restriction is always evaluated first; the right check is handed to And as a
        /// deferred callback rather than computed up front.
        /// </summary>
        RestrictionResult CombineWithAnd(Func<IRestriction<TDocument, TPrincipal>, RestrictionResult> check)
            => check(leftRestriction).And(() => check(rightRestriction));

        class CompositeAndRestrictionFilter : IRestrictionFilter<TDocument, TPrincipal>
        {
            readonly IRestrictionFilter<TDocument, TPrincipal> leftFilter;
            readonly IRestrictionFilter<TDocument, TPrincipal> rightFilter;

            public CompositeAndRestrictionFilter(IRestrictionFilter<TDocument, TPrincipal> leftFilter, IRestrictionFilter<TDocument, TPrincipal> rightFilter)
            {
                this.leftFilter = leftFilter;
                this.rightFilter = rightFilter;
            }

            /// <summary>
            /// Unlike ShouldInclude, both expressions are built eagerly before they are combined,
            /// so both inner filters are always asked for a condition.
            /// </summary>
            public Expression<Func<TDocument, bool>> CreateExpressionFilterConditionFor(TPrincipal principal, IQueryFactory queryFactory)
            {
                var leftExpression = this.leftFilter.CreateExpressionFilterConditionFor(principal, queryFactory);
                var rightExpression = this.rightFilter.CreateExpressionFilterConditionFor(principal, queryFactory);

                // The combined predicate matches a document only when both sides' conditions hold,
                // through the expression CombineWithAnd extension.
                return leftExpression.CombineWithAnd(rightExpression);
            }
            /// <summary>
            /// The left filter's result is computed first, and the right filter is passed to And as
            /// a callback, matching the order used by CombineWithAnd.
            /// </summary>
            public RestrictionResult ShouldInclude(TDocument model, TPrincipal principal, IOctopusQueryExecutor queryExecutor)
                => leftFilter.ShouldInclude(model, principal, queryExecutor).And(() => rightFilter.ShouldInclude(model, principal, queryExecutor));
        }
    }
}
