/*
 * Guards reading certificate private keys in a space. A principal needs
 * CertificateExportPrivateKey to see the type at all. Each key document is then checked against
 * the key's environment and tenant scopes. The restriction builds its scope readers once and
 * passes them, with the lazily resolved ModelAuthorizer, to a nested filter. That filter's
 * ShouldInclude reads the key's scope values and asks the authorizer for a sensitive-read
 * decision.
 */
#nullable enable
using System.Linq;
using System.Linq.Expressions;
using Octopus.Core.Diagnostics;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

/// <summary>
/// Declares that this permission may be scoped by environments and tenants, matching the two scopes
/// built in the constructor.
/// </summary>
[ApplicableSpacePermissions(Permission.CertificateExportPrivateKey, PermissionScoping.Environments | PermissionScoping.Tenants)]
public class CertificatePrivateKeyViewRestriction : SpaceDocumentRestriction<CertificatePrivateKey>
{
    readonly IDocumentScopes<CertificatePrivateKey> modelScopes;
    /// <summary>
    /// Resolved on first read of Value, which happens inside ShouldInclude.
    /// </summary>
    readonly Lazy<ModelAuthorizer> modelAuthorizer;

    public CertificatePrivateKeyViewRestriction(Lazy<ModelAuthorizer> modelAuthorizer)
    {
        this.modelAuthorizer = modelAuthorizer;
        // Environment and tenant ID lists are read from the key document, and the same scope set
        // is handed to every filter instance.
        modelScopes = new ScopesBuilder<CertificatePrivateKey, string>()
            .Build(s => s.Environments(m => m.EnvironmentIds).Tenants(m => m.TenantIds));
    }

    public override IRestrictionFilter<CertificatePrivateKey, ISpacePartitionPrincipal> CanViewFilters =>
        new CertificatePrivateKeyCanViewFilters(modelAuthorizer, modelScopes);

    /// <summary>
    /// Type-level gate only; per-document scope checks happen in ShouldInclude.
    /// </summary>
    public override RestrictionResult CanViewDocumentType(ISpacePartitionPrincipal principal) =>
        principal.HasPermission(Permission.CertificateExportPrivateKey);

    class CertificatePrivateKeyCanViewFilters : ISpacePartitionRestrictionFilter<CertificatePrivateKey>
    {
        readonly Lazy<ModelAuthorizer> modelAuthorizer;
        readonly IDocumentScopes<CertificatePrivateKey> modelScopes;

        public CertificatePrivateKeyCanViewFilters(
            Lazy<ModelAuthorizer> modelAuthorizer,
            IDocumentScopes<CertificatePrivateKey> modelScopes)
        {
            this.modelAuthorizer = modelAuthorizer;
            this.modelScopes = modelScopes;
        }

        public Expression<Func<CertificatePrivateKey, bool>> CreateExpressionFilterConditionFor(
            ISpacePartitionPrincipal principal,
            IQueryFactory queryFactory)
        {
            throw new NotImplementedException(
                "If you are attempting to query this model, you will need to write suitable sql filtering to check all permutations of scopes");
        }

        public RestrictionResult ShouldInclude(
            CertificatePrivateKey model,
            ISpacePartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor)
        {
            // Null single-value scopes are dropped so that an unset scope is not passed to the
            // authorizer.
            var singleValueScopes = modelScopes.SingleValueScopes
                .Select(s => s.GetPropertyValueFrom(model))
                .Where(x => x != null)
                .ToArray();
            // Multi-value scopes are passed on without filtering, in scope order.
            var multiValueScopes = modelScopes.MultiValueScopes
                .Select(s => s.GetPropertyValueFrom(model))
                .ToArray();

            // Requests a sensitive-read decision on the export permission, using both scope sets.
            return modelAuthorizer.Value.IsAuthorisedForSensitiveRead(
                principal,
                Permission.CertificateExportPrivateKey,
                singleValueScopes!,
                multiValueScopes);
        }
    }
}
