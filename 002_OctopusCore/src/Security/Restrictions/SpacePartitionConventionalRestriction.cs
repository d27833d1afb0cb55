/*
 * Authorises space-scoped documents using conventions that name the view, create, edit and delete
 * permissions, with scope values read from document properties through IDocumentScopes. The
 * conventions and modelScopes fields are unset until one of the ConfigurePermissions overloads
 * runs, and every check reads them, so configuration must come first. Document-type checks ask the
 * principal for the convention permission directly. Per-document create, delete and update checks
 * extract single- and multi-value scope values and defer to ModelAuthorizer. Update also loads the
 * stored version of the document, so both the old and the new scope values are passed along.
 * Viewing goes through a nested filter that offers both a query expression and an in-memory check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Octopus.Core.Model;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Data.Model;
using Octopus.Core.Security.Roles;

namespace Octopus.Core.Security.Restrictions
{
    public class SpacePartitionConventionalRestriction<TModel, TKey> : SpaceDocumentRestriction<TModel>, IConventionalSpaceCustomRestriction<TModel> where TModel : class, IMayHaveSpace, IId<TKey>
    {
        readonly RestrictionExpression restrictionExpression;
        readonly ModelAuthorizer modelAuthorizer;
        readonly UnmodifiedDataProvider<TModel, TKey> unmodifiedDataProvider;
        /// <summary>
        /// These two fields are not readonly because ConfigurePermissions assigns them after
        /// construction. Until then they are null.
        /// </summary>
        Conventions conventions;
        IDocumentScopes<TModel> modelScopes;

        public SpacePartitionConventionalRestriction(RestrictionExpression restrictionExpression, ModelAuthorizer modelAuthorizer, 
            UnmodifiedDataProvider<TModel, TKey> unmodifiedDataProvider)
        {
            this.restrictionExpression = restrictionExpression;
            this.modelAuthorizer = modelAuthorizer;
            this.unmodifiedDataProvider = unmodifiedDataProvider;
        }

        /// <summary>
        /// A new filter is built on each CanViewFilters access. It captures the view permission
        /// validator and the scopes that are current at that moment.
        /// </summary>
        class ScopeRestrictionCanViewFilters : ISpacePartitionRestrictionFilter<TModel>
        {
            readonly PermissionValidator validatePermission;
            readonly ModelAuthorizer modelAuthorizer;
            readonly RestrictionExpression restrictionExpression;
            readonly IDocumentScopes<TModel> modelScopes;

            public ScopeRestrictionCanViewFilters(PermissionValidator validatePermission, ModelAuthorizer modelAuthorizer, 
                RestrictionExpression restrictionExpression, IDocumentScopes<TModel> modelScopes)
            {
                this.validatePermission = validatePermission;
                this.modelAuthorizer = modelAuthorizer;
                this.restrictionExpression = restrictionExpression;
                this.modelScopes = modelScopes;
            }

            /// <summary>
            /// The condition depends only on the principal's restricted grants and the document's
            /// scope properties.
            /// </summary>
            public Expression<Func<TModel, bool>> CreateExpressionFilterConditionFor(ISpacePartitionPrincipal principal, IQueryFactory queryFactory)
            {
                return ApplyFilterExpression(principal);
            }

            /// <summary>
            /// This is the in-memory counterpart to the query filter, for a document that is
            /// already loaded. It reads each scope property value and lets ModelAuthorizer decide
            /// read access.
            /// </summary>
            public RestrictionResult ShouldInclude(TModel model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                var singleValueScopedValues = modelScopes.SingleValueScopes.Select(s => s.GetPropertyValueFrom(model)).ToArray();
                var multiValueScopedValues = modelScopes.MultiValueScopes.Select(s => s.GetPropertyValueFrom(model)).ToArray();
                return modelAuthorizer.IsAuthorisedForRead(principal, validatePermission, singleValueScopedValues, multiValueScopedValues);
            }

            Expression<Func<TModel, bool>> ApplyFilterExpression(ISpacePartitionPrincipal principal)
            {
                var singleValueScoping = modelScopes.SingleValueScopes.ToArray();
                var multiValueScoping = modelScopes.MultiValueScopes.ToArray();
                var restrictions = GetRestrictions(principal);

                // When no restricting expression comes back (null), the filter falls back to
                // match-all, so the query is left unnarrowed.
                return restrictionExpression.GetRestrictingExpression(restrictions, singleValueScoping, multiValueScoping) ?? RestrictionExpressions.MatchAll<TModel>();
            }

            IEnumerable<RestrictedGrant> GetRestrictions(ISpacePartitionPrincipal principal)
            {
                // Two of the three MatchType cases supply no restricted grants. Only the third
                // asks the principal for its restrictions under this validator.
                return validatePermission.MatchType(() => Enumerable.Empty<RestrictedGrant>(),
                    () => Enumerable.Empty<RestrictedGrant>(),
                    principal.GetRestrictions);
            }
        }

        /// <summary>
        /// Reading this property uses ViewConvention, so it throws if ConfigurePermissions has not
        /// run yet.
        /// </summary>
        public override IRestrictionFilter<TModel, ISpacePartitionPrincipal> CanViewFilters => new ScopeRestrictionCanViewFilters(conventions.ViewConvention, modelAuthorizer, restrictionExpression, modelScopes);

        /// <summary>
        /// The container registration's activation hook uses this overload, passing in conventions
        /// and scopes it already holds.
        /// </summary>
        public void ConfigurePermissions(Conventions c, IDocumentScopes<TModel> scopes)
        {
            conventions = c;
            modelScopes = scopes;
        }

        /// <summary>
        /// This overload builds the conventions and scopes from fluent definitions instead of
        /// receiving them ready-made.
        /// </summary>
        public void ConfigurePermissions(Func<IConventionalRestrictionView, IConventionalRestrictionComplete> conventionalDefinition, 
            Func<IScopeTo<TModel, TKey>, IScopeTo<TModel, TKey>> scopingDefinition)
        {
            conventions = new ConventionBuilder().Build(conventionalDefinition);
            modelScopes = new ScopesBuilder<TModel, TKey>().Build(scopingDefinition);
        }

        /// <summary>
        /// Document-type checks ignore scopes and only ask whether the principal holds the
        /// convention's permission.
        /// </summary>
        public override RestrictionResult CanDeleteDocumentType(ISpacePartitionPrincipal principal)
        {
            return principal.HasPermission(conventions.DeleteConvention);
        }

        public override RestrictionResult CanViewDocumentType(ISpacePartitionPrincipal principal)
        {
            return principal.HasPermission(conventions.ViewConvention);
        }

        /// <summary>
        /// For delete and create, only the document's current scope values are judged.
        /// </summary>
        public override RestrictionResult CanDelete(TModel model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            var (singleValueScopedValues, multiValueScopedValues) = ExtractScopes(model);
            return modelAuthorizer.IsAuthorisedToDelete(principal, conventions.DeleteConvention, singleValueScopedValues, multiValueScopedValues);
        }

        public override RestrictionResult CanCreate(TModel model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            var (singleValueScopedValues, multiValueScopedValues) = ExtractScopes(model);
            return modelAuthorizer.IsAuthorisedToCreate(principal, conventions.CreateConvention, singleValueScopedValues, multiValueScopedValues);
        }

        public override RestrictionResult CanUpdate(TModel model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // The stored version is fetched so that a change of scope, such as moving a document
            // from project A to project B, passes both A and B to IsAuthorisedToModify.
            var unmodifiedEntity = unmodifiedDataProvider.GetUnmodifiedDataFor(model, queryExecutor);

            var (previousSingleValueScopedValues, previousMultiValueScopedValues) = ExtractScopes(unmodifiedEntity);
            var (singleValueScopedValues, multiValueScopedValues) = ExtractScopes(model);
            return modelAuthorizer.IsAuthorisedToModify(principal, conventions.EditConvention, singleValueScopedValues, multiValueScopedValues,
                previousSingleValueScopedValues, previousMultiValueScopedValues);
        }

        (ScopedValue<string>[], ScopedValue<IEnumerable<string>>[]) ExtractScopes(TModel model)
        {
            // Values follow the order of modelScopes, with single-value results first in the tuple
            // and multi-value results second.
            return (modelScopes.SingleValueScopes.Select(s => s.GetPropertyValueFrom(model)).ToArray(),
                modelScopes.MultiValueScopes.Select(s => s.GetPropertyValueFrom(model)).ToArray());
        }
    }
}
