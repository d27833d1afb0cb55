/*
 * Enforces scope-based permissions for one document type. Type-level checks use the plain
 * permissions set by Initialise. Per-document checks read the model's scope values and pass them
 * to a lazily created ModelAuthorizer. Updates compare the current values with the unmodified
 * values held by the modification store. View filtering works in two ways: as a SQL clause built
 * from the principal's view restrictions, and as an in-memory check per model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Data.Model;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    /// <summary>
    /// Holds a snapshot of a model's scope values, taken either from the live model or from stored
    /// unmodified data.
    /// </summary>
    public class ScopeRestrictionUnmodifiedData
    {
        public ScopedValue<string>[] SingleValues { get; set; }
        public ScopedValue<IEnumerable<string>>[] MulitValues { get; set; }
    }

    /// <summary>
    /// TDocumentScopes fixes which scope properties are read from TModel.
    /// </summary>
    public class ScopeRestriction<TModel, TDocumentScopes> : Restriction<TModel>, IDocumentPermissions, IScopeRestriction where TModel : class, IId
                                                                                                                            where TDocumentScopes : IDocumentScopes<TModel>
    {
        readonly IDocumentScopes<TModel> modelScopes;
        readonly RestrictionSqlClause restrictionSqlClause;
        /// <summary>
        /// Lazy means the authorizer is only created the first time a per-document check needs it.
        /// </summary>
        readonly Lazy<ModelAuthorizer> modelAuthorizer;
        readonly ScopeRestrictionDataGetter<TModel, TDocumentScopes> scopedValuesGetter;
        readonly RestrictionDataModificationStore<TModel, ScopeRestrictionUnmodifiedData, ScopeRestrictionDataGetter<TModel, TDocumentScopes>> dataModificationStore;

        /// <summary>
        /// These fields stay at their default values until Initialise is called, so Initialise must
        /// run before any check.
        /// </summary>
        protected Permission viewPermission;
        protected Permission updatePermission;
        Permission createPermission;
        Permission deletePermission;

        public ScopeRestriction(TDocumentScopes modelScopes,
                                RestrictionSqlClause restrictionSqlClause,
                                Lazy<ModelAuthorizer> modelAuthorizer,
                                ScopeRestrictionDataGetter<TModel, TDocumentScopes> scopedValuesGetter,
                                RestrictionDataModificationStore<TModel, ScopeRestrictionUnmodifiedData, ScopeRestrictionDataGetter<TModel, TDocumentScopes>> dataModificationStore)
        {
            this.modelScopes = modelScopes;
            this.restrictionSqlClause = restrictionSqlClause;
            this.modelAuthorizer = modelAuthorizer;
            this.scopedValuesGetter = scopedValuesGetter;
            this.dataModificationStore = dataModificationStore;
        }

        public void Initialise(Permission viewPermission, Permission updatePermission, Permission createPermission, Permission deletePermission)
        {
            this.viewPermission = viewPermission;
            this.updatePermission = updatePermission;
            this.createPermission = createPermission;
            this.deletePermission = deletePermission;
        }

        /// <summary>
        /// Order is view, update, create, delete.
        /// </summary>
        public virtual Permission[] GetPermissions()
        {
            return new[]
            {
                viewPermission,
                updatePermission,
                createPermission,
                deletePermission,
            };
        }

        public Type Type => typeof(TModel);

        /// <summary>
        /// This type-level check passes the permission without any scope values.
        /// </summary>
        public override RestrictionResult CanDeleteDocumentType(ISinglePartitionPrincipal principal)
        {
            return principal.HasPermission(deletePermission);
        }

        public override RestrictionResult CanViewDocumentType(ISinglePartitionPrincipal principal)
        {
            return principal.HasPermission(viewPermission);
        }

        /// <summary>
        /// A new filter is built on each read and captures the view permission as it is at that
        /// moment.
        /// </summary>
        public override Maybe<IRestrictionFilter<TModel>> CanViewFilters => new ScopeRestrictionCanViewFilters(viewPermission, modelAuthorizer, restrictionSqlClause, scopedValuesGetter, modelScopes).AsSome<IRestrictionFilter<TModel>>();

        /// <summary>
        /// Keeps the pre-change scope values so CanUpdate can compare old and new values later.
        /// </summary>
        public override void CaptureUnmodifiedData(TModel model)
        {
            dataModificationStore.KeepUnmodifiedDataFor(model);
        }

        /// <summary>
        /// Delete and create are checked against the current scope values only.
        /// </summary>
        public override RestrictionResult CanDelete(TModel model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            var currentValues = scopedValuesGetter.FetchData(model);
            return modelAuthorizer.Value.IsAuthorisedToDelete(principal, deletePermission, currentValues.SingleValues, currentValues.MulitValues);
        }

        public override RestrictionResult CanCreate(TModel model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            var currentValues = scopedValuesGetter.FetchData(model);
            return modelAuthorizer.Value.IsAuthorisedToCreate(principal, createPermission, currentValues.SingleValues, currentValues.MulitValues);
        }

        public override RestrictionResult CanUpdate(TModel model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // The previous values are looked up by model Id, and the executor is passed in for
            // that lookup. Both old and new values go to IsAuthorisedToModify, so moving a
            // document between scopes can be judged on both sides.
            var unmodifiedValues = dataModificationStore.GetUnmodifiedDataFor(model.Id, queryExecutor);
            var currentValues = scopedValuesGetter.FetchData(model);

            return modelAuthorizer.Value.IsAuthorisedToModify(principal, updatePermission,
                                                              currentValues.SingleValues, currentValues.MulitValues,
                                                              unmodifiedValues.SingleValues, unmodifiedValues.MulitValues);
        }

        /// <summary>
        /// Applies the view permission in two ways: as SQL for queries and as an in-memory test for
        /// a single model.
        /// </summary>
        class ScopeRestrictionCanViewFilters : IRestrictionFilter<TModel>
        {
            private readonly Permission viewPermission;
            private readonly Lazy<ModelAuthorizer> modelAuthorizer;
            private readonly RestrictionSqlClause restrictionSqlClause;
            private readonly ScopeRestrictionDataGetter<TModel, TDocumentScopes> scopedValuesGetter;
            private readonly IDocumentScopes<TModel> modelScopes;

            public ScopeRestrictionCanViewFilters(Permission viewPermission,
                                                  Lazy<ModelAuthorizer> modelAuthorizer,
                                                  RestrictionSqlClause restrictionSqlClause,
                                                  ScopeRestrictionDataGetter<TModel, TDocumentScopes> scopedValuesGetter,
                                                  IDocumentScopes<TModel> modelScopes)
            {
                this.viewPermission = viewPermission;
                this.modelAuthorizer = modelAuthorizer;
                this.restrictionSqlClause = restrictionSqlClause;
                this.scopedValuesGetter = scopedValuesGetter;
                this.modelScopes = modelScopes;
            }

            public string CreateSqlFilterConditionFor(ISinglePartitionPrincipal principal)
            {
                return ApplyFilter(principal);
            }

            public RestrictionResult ShouldInclude(TModel model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                // Despite the variable name, these are the model's current values, not stored
                // unmodified data.
                var unmodifiedValues = scopedValuesGetter.FetchData(model);
                return modelAuthorizer.Value.IsAuthorisedForRead(principal, viewPermission, unmodifiedValues.SingleValues, unmodifiedValues.MulitValues);
            }

            string ApplyFilter(ISinglePartitionPrincipal principal)
            {
                // The clause is built from the principal's restrictions for the view permission
                // and from every single-value and multi-value scope property of the model.
                return restrictionSqlClause.AddRestrictingClause<TModel>(principal.GetRestrictions(viewPermission), modelScopes.SingleValueScopes.ToArray(), modelScopes.MultiValueScopes.ToArray());
            }
        }
    }
}
