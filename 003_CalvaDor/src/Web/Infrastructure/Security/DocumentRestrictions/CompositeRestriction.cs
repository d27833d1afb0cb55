/*
 * Combines several restrictions for one document type into one restriction, so a caller asks one
 * object and gets the joint answer of all of them. Each permission check folds the restrictions'
 * results, starting from Allow, through RestrictionResult.Combine. Data capture is forwarded to
 * every restriction in order. View filters are merged pairwise into nested composite filters. A
 * composite filter ANDs the SQL conditions of its filters and, for in-memory checks, stops at the
 * first veto. The constructor rejects an empty set of restrictions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities;
using CalvaDor.Extensibility.HostServices.Infrastructure;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public class CompositeRestriction<TDocument> : IRestriction<TDocument> where TDocument : class
    {
        /// <summary>
        /// Materialized once in the constructor, so the injected sequence is enumerated a single
        /// time and every later check walks the same fixed order.
        /// </summary>
        private readonly IRestriction<TDocument>[] restrictions;

        public CompositeRestriction(IEnumerable<IRestriction<TDocument>> restrictions)
        {
            this.restrictions = restrictions.ToArray();

            // Besides reporting a missing registration, this guarantees that the seedless
            // Aggregate in AggregateFilters, which throws on an empty sequence, always has an
            // element.
            if (this.restrictions.None())
            {
                throw new NoRestrictionsRegisteredException<TDocument>();
            }
        }

        public RestrictionResult CanViewDocumentType(ISinglePartitionPrincipal principal) => AggregateRestrictionResult(r => r.CanViewDocumentType(principal));

        public RestrictionResult CanDeleteDocumentType(ISinglePartitionPrincipal principal) => AggregateRestrictionResult(r => r.CanDeleteDocumentType(principal));

        public void CaptureUnmodifiedData(TDocument model) => restrictions.ForEach(r => r.CaptureUnmodifiedData(model));

        public RestrictionResult CanDelete(TDocument model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor) => AggregateRestrictionResult(r => r.CanDelete(model, principal, queryExecutor));

        public RestrictionResult CanUpdate(TDocument model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor) => AggregateRestrictionResult(r => r.CanUpdate(model, principal, queryExecutor));

        public RestrictionResult CanCreate(TDocument model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor) => AggregateRestrictionResult(r => r.CanCreate(model, principal, queryExecutor));

        public Maybe<IRestrictionFilter<TDocument>> CanViewFilters => AggregateFilters(
            from maybeFilter in restrictions select maybeFilter.CanViewFilters);

        /// <summary>
        /// Folds left to right: None then Some(c) gives Some(c), Some(p) then None keeps Some(p),
        /// and two values become a composite of both. For filters a, None, b the result is
        /// Some(Composite[a, b]); a further filter c nests it as Composite[Composite[a, b], c]. If
        /// every filter is None, the result is None.
        /// </summary>
        static Maybe<IRestrictionFilter<TDocument>> AggregateFilters(IEnumerable<Maybe<IRestrictionFilter<TDocument>>> maybeFilters)
            => maybeFilters.Aggregate((prev, cur) =>
                prev.SelectValueOr(p => cur.SelectValueOr(c => (IRestrictionFilter<TDocument>)new CompositeRestrictionFilter(new[] { p, c }), p).AsSome(), cur));

        RestrictionResult AggregateRestrictionResult(Func<IRestriction<TDocument>, RestrictionResult> check)
        {
            // Each check is passed to Combine as a delegate rather than being run up front, so
            // whether and when it runs is left to Combine.
            return restrictions.Aggregate(RestrictionResult.Allow(),
                                          (currentResult, restriction) => currentResult.Combine(() => check(restriction)));
        }

        class CompositeRestrictionFilter : IRestrictionFilter<TDocument>
        {
            readonly IReadOnlyList<IRestrictionFilter<TDocument>> restrictionsFilter;

            public CompositeRestrictionFilter(IReadOnlyList<IRestrictionFilter<TDocument>> restrictionsFilter)
            {
                this.restrictionsFilter = restrictionsFilter;
            }

            public string CreateSqlFilterConditionFor(ISinglePartitionPrincipal principal)
            {
                var builder = new ConditionBuilder();

                builder.PushAnd();
                foreach (var condition in restrictionsFilter)
                {
                    var sqlFilterCondition = condition.CreateSqlFilterConditionFor(principal);
                    // Filters that produce no condition are skipped, so the AND group gets no
                    // blank terms.
                    if (!string.IsNullOrEmpty(sqlFilterCondition))
                        builder.Condition(sqlFilterCondition);
                }
                builder.Pop();

                return builder.ToString();
            }

            public RestrictionResult ShouldInclude(TDocument model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                // Once a filter vetoes, that result is carried through and later filters are not
                // called. Otherwise each filter's result replaces the previous one. The outcome is
                // the first veto, or else the last filter's result, or Allow for an empty list.
                return restrictionsFilter.Aggregate(
                    RestrictionResult.Allow(),
                    (currentResult, restriction) => currentResult.IsVetoed ? currentResult : restriction.ShouldInclude(model, principal, queryExecutor));
            }
        }
    }
}
