/*
 * Restriction whose every member throws an InvalidOperationException naming the model type. Any
 * attempt to evaluate it fails loudly instead of quietly granting or denying access.
 */
using System;
using Nevermore;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities;

namespace CalvaDor.Web.Infrastructure.Security
{
    // Use this for environments where security has been handled elsewhere
    public class ShouldNeverExecuteRestriction<TModel> : IRestriction<TModel> where TModel : class
    {
        public RestrictionResult CanViewDocumentType(ISinglePartitionPrincipal principal)
        {
            return Throw<RestrictionResult>();
        }

        public void CaptureUnmodifiedData(TModel model)
        {
            Throw<int>();
        }

        public RestrictionResult CanDelete(TModel model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return Throw<RestrictionResult>();
        }

        public RestrictionResult CanDeleteDocumentType(ISinglePartitionPrincipal principal)
        {
            return Throw<RestrictionResult>();
        }

        /// <summary>
        /// Even reading this property throws, so nothing can obtain a filter from this restriction.
        /// </summary>
        public Maybe<IRestrictionFilter<TModel>> CanViewFilters => Throw<Maybe<IRestrictionFilter<TModel>>>();

        public RestrictionResult CanUpdate(TModel model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return Throw<RestrictionResult>();
        }

        public RestrictionResult CanCreate(TModel model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return Throw<RestrictionResult>();
        }

        /// <summary>
        /// Generic so every member can throw in one expression whatever its return type. The int in
        /// CaptureUnmodifiedData only fills the type parameter, since the call never returns.
        /// </summary>
        T Throw<T>()
        {
            throw new InvalidOperationException($"Restriction for {typeof(TModel).Name} should never be executed.");
        }
    }
}
