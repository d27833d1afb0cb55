/*
 * Resolves permission restrictions and all-partition filters for a model type from an Autofac
 * lifetime scope. GetRestriction picks the system or space restriction by the principal's runtime
 * type, checks that the model belongs to that partition, and wraps the result in an adapter so
 * callers see one principal-agnostic IRestriction. The adapter and its filter adapter cast the
 * principal back to the concrete principal type on every call. GetAllPartitionsFilter returns a
 * filter only when a feature toggle for that model is registered and enabled, and null otherwise.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autofac;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using Octopus.FeatureToggles;

namespace Octopus.Core.Security.Restrictions
{
    public class RestrictionResolver : IRestrictionResolver
    {
        /// <summary>
        /// Container scope used for every lookup; restrictions, filters and toggles are resolved on
        /// each call, not cached here.
        /// </summary>
        readonly ILifetimeScope lifetimeScope;

        public RestrictionResolver(ILifetimeScope lifetimeScope)
        {
            this.lifetimeScope = lifetimeScope;
        }

        /// <summary>
        /// Switch arms are tried in order, so a principal implementing both partition interfaces
        /// gets the system restriction; any other ISinglePartitionPrincipal throws
        /// InvalidOperationException.
        /// </summary>
        public IRestriction<TModel, ISinglePartitionPrincipal> GetRestriction<TModel>(ISinglePartitionPrincipal principal) where TModel : class
        {
            // This will trip us up if we ever need to perform filtered queries on documents without a space or system partition...
            return principal switch
            {
                ISystemPartitionPrincipal p => new RestrictionTypeAdapter<TModel, ISystemPartitionPrincipal>(GetRestrictionForSystemPrincipal<TModel>()),
                ISpacePartitionPrincipal p => new RestrictionTypeAdapter<TModel, ISpacePartitionPrincipal>(GetRestrictionForSpacePrincipal<TModel>()),
                _ => throw new InvalidOperationException()
            };
        }

        /// <summary>
        /// Null means no all-partitions filter applies to TModel, either because no toggle targets
        /// it or because the toggle is off; when the toggle is on, Autofac throws if no filter is
        /// registered.
        /// </summary>
        public IAllPartitionsFilter<TModel>? GetAllPartitionsFilter<TModel>() where TModel : class
        {
            if (!IsFeatureToggleEnabled<TModel>())
            {
                return null;
            }
            return lifetimeScope.Resolve<IAllPartitionsFilter<TModel>>();
        }

        bool IsFeatureToggleEnabled<TModel>() where TModel : class
        {
            // Takes the first registered toggle that implements the optimized-query marker for
            // TModel; any later matches are ignored.
            var featureToggle = lifetimeScope
                                .Resolve<IEnumerable<OctopusFeatureToggle>>()
                                .FirstOrDefault(t => t is ModelRestrictionMap.IOptimizedPermissionQueryFeatureToggle<TModel>);

            // If the optimized permission query feature toggle doesn't exist for this model, declare that it isn't enabled.
            if (featureToggle == null)
            {
                return false;
            }

            // The asynchronous toggle check is run to completion synchronously and cannot be
            // cancelled.
            return featureToggle.IsEnabled(CancellationToken.None).AsSync();
        }

        IRestriction<TModel, ISystemPartitionPrincipal> GetRestrictionForSystemPrincipal<TModel>() where TModel : class
        {
            // Mixed-scope space models pass, so a system principal can query documents that may
            // live in either partition; only models that are purely space models throw here.
            var type = typeof(TModel);

            // Defensive: This should NEVER happen because system principals can see anything and shouldn't ever need to query
            if (type.IsSpaceModel() && !type.IsMixedScopeModel())
                throw new Exception("Attempted to access a system restriction for a space only document. This should never happen.");

            return GetSystemRestriction<TModel>();
        }

        IRestriction<TModel, ISpacePartitionPrincipal> GetRestrictionForSpacePrincipal<TModel>() where TModel : class
        {
            // Any space model passes, mixed-scope ones included; models without a space throw.
            if (!typeof(TModel).IsSpaceModel())
                throw new Exception("Attempted to access a space restriction for a system only document. This should never happen.");
            return GetSpaceRestriction<TModel>();
        }

        IRestriction<TModel, ISpacePartitionPrincipal> GetSpaceRestriction<TModel>() where TModel : class
        {
            return lifetimeScope.Resolve<IRestriction<TModel, ISpacePartitionPrincipal>>();
        }

        IRestriction<TModel, ISystemPartitionPrincipal> GetSystemRestriction<TModel>() where TModel : class
        {
            return lifetimeScope.Resolve<IRestriction<TModel, ISystemPartitionPrincipal>>();
        }

        // Used by the abstraction code - we have #docs principal combos, so wanted a principal agnostic signature
        class RestrictionTypeAdapter<TModel, TPrincipal> : IRestriction<TModel, ISinglePartitionPrincipal>
            where TModel : class
            where TPrincipal : ISinglePartitionPrincipal
        {
            /// <summary>
            /// Wrapped typed restriction; each forwarding method casts the principal, which throws
            /// InvalidCastException if a principal of the other partition type is passed.
            /// </summary>
            readonly IRestriction<TModel, TPrincipal> inner;

            public RestrictionTypeAdapter(IRestriction<TModel, TPrincipal> inner)
            {
                this.inner = inner;
            }

            /// <summary>
            /// Null passes through unchanged so callers can tell a restriction with no view filter
            /// from one that has one; otherwise the filter gets the same casting wrapper.
            /// </summary>
            public IRestrictionFilter<TModel, ISinglePartitionPrincipal>? CanViewFilters => inner.CanViewFilters == null ? null : new RestrictionFilterTypeAdapter<TModel, TPrincipal>(inner.CanViewFilters);

            public RestrictionResult CanViewDocumentType(ISinglePartitionPrincipal principal)
            {
                return inner.CanViewDocumentType((TPrincipal)principal);
            }

            public RestrictionResult CanDeleteDocumentType(ISinglePartitionPrincipal principal)
            {
                return inner.CanDeleteDocumentType((TPrincipal)principal);
            }

            public RestrictionResult CanView(TModel model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                return inner.CanView(model, (TPrincipal)principal, queryExecutor);
            }

            public RestrictionResult CanDelete(TModel model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                return inner.CanDelete(model, (TPrincipal)principal, queryExecutor);
            }

            public RestrictionResult CanUpdate(TModel model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                return inner.CanUpdate(model, (TPrincipal)principal, queryExecutor);
            }

            public RestrictionResult CanCreate(TModel model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                return inner.CanCreate(model, (TPrincipal)principal, queryExecutor);
            }
        }

        class RestrictionFilterTypeAdapter<TModel, TPrincipal> : IRestrictionFilter<TModel, ISinglePartitionPrincipal>
            where TModel : class
            where TPrincipal : ISinglePartitionPrincipal
        {
            /// <summary>
            /// Typed filter whose expression and in-memory checks receive the principal after it is
            /// cast to TPrincipal.
            /// </summary>
            readonly IRestrictionFilter<TModel, TPrincipal> inner;

            public RestrictionFilterTypeAdapter(IRestrictionFilter<TModel, TPrincipal> inner)
            {
                this.inner = inner;
            }

            public System.Linq.Expressions.Expression<System.Func<TModel, bool>> CreateExpressionFilterConditionFor(ISinglePartitionPrincipal principal, IQueryFactory queryFactory)
            {
                return inner.CreateExpressionFilterConditionFor((TPrincipal)principal, queryFactory);
            }

            public RestrictionResult ShouldInclude(TModel model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                return inner.ShouldInclude(model, (TPrincipal)principal, queryExecutor);
            }
        }
    }
}
