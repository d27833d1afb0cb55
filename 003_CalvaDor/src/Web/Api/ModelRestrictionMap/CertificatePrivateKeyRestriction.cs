/*
 * Controls who may read certificate private keys. CertificatePrivateKeyRestriction registers each
 * key's environment and tenant ids as scope properties and adds the view restriction. The view
 * restriction checks CertificateExportPrivateKey for the document type as a whole. For each key,
 * its filter reads those scope values through ScopeRestrictionDataGetter and asks ModelAuthorizer
 * whether the principal may read that key.
 */
using Octopus.Core.Certificates;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;
using System;
using System.Linq.Expressions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class CertificatePrivateKeyRestriction : DocumentRestrictions<CertificatePrivateKey>
    {
        public CertificatePrivateKeyRestriction()
        {
            AddEnvironmentsScopeProperty(key => key.EnvironmentIds);
            AddTenantsScopeProperty(key => key.TenantIds);
            Add<CertificatePrivateKeyViewRestriction>();
        }
    }

    public class CertificatePrivateKeyViewRestriction : Restriction<CertificatePrivateKey>, IDocumentPermissions
    {
        readonly ScopeRestrictionDataGetter<CertificatePrivateKey, CertificatePrivateKeyRestriction> scopedValuesGetter;
        /// <summary>
        /// Lazy defers creating the ModelAuthorizer until Value is first read, which happens in
        /// ShouldInclude.
        /// </summary>
        readonly Lazy<ModelAuthorizer> modelAuthorizer;

        public CertificatePrivateKeyViewRestriction(ScopeRestrictionDataGetter<CertificatePrivateKey, CertificatePrivateKeyRestriction> scopedValuesGetter,
            Lazy<ModelAuthorizer> modelAuthorizer)
        {
            this.scopedValuesGetter = scopedValuesGetter;
            this.modelAuthorizer = modelAuthorizer;
        }

        public override RestrictionResult CanViewDocumentType(ISinglePartitionPrincipal principal)
        {
            // The HasPermission result is returned directly as the RestrictionResult; this
            // document-type check passes no environment or tenant values.
            return principal.HasPermission(Permission.CertificateExportPrivateKey);
        }

        /// <summary>
        /// Each read builds a new filter around the same getter and lazy authorizer and wraps it as
        /// Some, so this property never yields an empty Maybe.
        /// </summary>
        public override Maybe<IRestrictionFilter<CertificatePrivateKey>> CanViewFilters => new CertificatePrivateKeyCanViewFilters(scopedValuesGetter,
            modelAuthorizer).AsSome<IRestrictionFilter<CertificatePrivateKey>>();

        /// <summary>
        /// Lists CertificateExportPrivateKey as the single permission exposed through
        /// IDocumentPermissions for the type named by Type.
        /// </summary>
        public Permission[] GetPermissions()
        {
            return new[] {Permission.CertificateExportPrivateKey};
        }

        public Type Type => typeof(CertificatePrivateKey);

        class CertificatePrivateKeyCanViewFilters : IRestrictionFilter<CertificatePrivateKey>
        {
            readonly ScopeRestrictionDataGetter<CertificatePrivateKey, CertificatePrivateKeyRestriction> scopedValuesGetter;
            readonly Lazy<ModelAuthorizer> modelAuthorizer;

            public CertificatePrivateKeyCanViewFilters(ScopeRestrictionDataGetter<CertificatePrivateKey, CertificatePrivateKeyRestriction> scopedValuesGetter,
                Lazy<ModelAuthorizer> modelAuthorizer)
            {
                this.scopedValuesGetter = scopedValuesGetter;
                this.modelAuthorizer = modelAuthorizer;
            }

            public string CreateSqlFilterConditionFor(ISinglePartitionPrincipal principal)
            {
                throw new NotImplementedException("If you are attempting to query this model, you will need to write suitable sql filtering to check all permutations of scopes");
            }

            public RestrictionResult ShouldInclude(CertificatePrivateKey model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                // The getter is parameterised by CertificatePrivateKeyRestriction, whose
                // constructor registers EnvironmentIds and TenantIds as scope properties. The
                // single and multi values are passed separately to the sensitive-read check.
                var data = scopedValuesGetter.FetchData(model);
                return modelAuthorizer.Value.IsAuthorisedForSensitiveRead(principal, Permission.CertificateExportPrivateKey, data.SingleValues, data.MulitValues);
            }
        }
    }
}
