using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model;
using Octopus.Core.Security.Permissions;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Infrastructure.Security
{
    /// <summary>
    /// Filters certificate queries and checks each loaded or stored certificate against the user's
    /// environment and tenant grants. View needs access to any one listed environment or tenant,
    /// other permissions need access to all of them.
    /// </summary>
    public class CertificatePermissionRequiredRule : PersistenceRule<Certificate, Core.Resources.CertificateResource>, IAuthorizationRule, IQueryRule, ILoadRule
    {
        private readonly Core.Resources.Permission permission;

        public CertificatePermissionRequiredRule(Core.Resources.Permission permission)
        {
            this.permission = permission;
        }

        public override string Description => "If the certificate is limited to one or more environments and/or tenants, " +
                                              "users can only view certificates where they have permission to at least one of " +
                                              "those environments and/or tenants, and only modify certificates where they have " +
                                              "access in all of the certificate's environments/tenants.";

        public void AuthorizeAction(ISpecialRuleContext context)
        {
            // Nothing to do here, this cannot restrict the entire action.
        }

        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context) where TModel : class
        {
            if (typeof(TModel) != typeof(Certificate))
                throw new InvalidOperationException("This rule only operates on Certificate model type");

            // Fails the whole query up front when the user holds the permission in no environment
            // or tenant at all.
            context.Principal.VerifyAuthorizedFor(permission, "environments-*", "tenants-*");

            return (IQueryBuilder<TModel>)CustomizeQuery(
                (IQueryBuilder<Certificate>)query,
                context.Principal.GetRestrictions(permission));
        }

        public bool InvalidatesETag => false;

        public void Loaded(object model, object resource, ISpecialRuleContext context)
        {
            VerifyAuthorizedFor((Certificate)model);
        }

        IQueryBuilder<Certificate> CustomizeQuery(IQueryBuilder<Certificate> query, IEnumerable<RestrictedGrant> grants)
        {
            // Materialised once because the grants are enumerated three times below.
            var grantList = grants.ToList();

            var environments = grantList.SelectMany(r => r.For("environments")).ToList();
            var tenants = grantList.SelectMany(r => r.For("tenants")).ToList();

            // Nothing to restrict if there are no restrictable aspects or if the principal has a non-restricted grant
            if (grantList.Any(r => r.Scopes.Any() == false) || (!environments.Any() && !tenants.Any()))
            {
                return query;
            }

            // Builds (unrestricted certificate) OR (matches on the user's granted ids). For
            // example, grants for Env-1 and Env-2 under view give EnvironmentIds LIKE '%|Env-1|%'
            // OR EnvironmentIds LIKE '%|Env-2|%'.
            var builder = new ConditionBuilder();
            builder.PushOr();
            builder.PushAnd();
            // An unrestricted certificate has both id lists empty, so it is visible to anyone who
            // reached this point.
            builder.Condition("[EnvironmentIds] = ''");
            builder.Condition("[TenantIds] = ''");
            builder.Pop();

            
            // For EDIT certificates we need all the certificates where the user has permission to ALL environments.
            // Return certificates where there is no environment restriction,
            // Or the user has permission to at least one environment in EVERY restricted environment prefix...

            // For VIEW certificates we need all the certificates where the user has permission to at least one environment.
            // Return certificates where there is no environment restriction,
            // Or the user has permission to at least one environment...
            if (permission == Core.Resources.Permission.CertificateView)
            {
                builder.PushOr();
            }
            else
            {
                // AND requires the certificate to list every granted environment and tenant. This
                // is a coarse pre-filter; the per-row checks in VerifyAuthorizedFor enforce the
                // exact all-of rule.
                builder.PushAnd();
            }
            foreach (var envId in environments)
            {
                // The id columns are stored pipe-delimited, so the surrounding pipes stop one id
                // matching inside a longer one.
                builder.Condition("[EnvironmentIds] LIKE '%|", envId, "|%'");
            }
            foreach (var tenantId in tenants)
            {
                builder.Condition("[TenantIds] LIKE '%|", tenantId, "|%'");
            }
            builder.Pop();
            builder.Pop();

            return query.Where(builder.ToString());
        }

        protected override void BeforeMap(Certificate model, Core.Resources.CertificateResource resource, ISpecialRuleContext context)
        {
            // A missing model has nothing to check, and the null case is left to the caller.
            if (Equals(model, null)) return;
            VerifyAuthorizedFor(model);
        }

        protected override void AfterStore(Certificate model, Core.Resources.CertificateResource resource, ISpecialRuleContext context)
        {
            VerifyAuthorizedFor(model);
        }

        public void VerifyAuthorizedFor(Certificate certificate)
        {
            OctopusPrincipal.Current.VerifyAuthorizedFor(permission, "environments-*", "tenants-*");

            // A null id list is treated as empty, meaning the certificate is not restricted on
            // that aspect.
            if (!IsAuthorizedFor(permission, certificate.EnvironmentIds ?? new ReferenceCollection()))
                OctopusPrincipal.Current.NotAllowed(permission, "You don't have the required permissions for the environments that the certificate is restricted to.");

            if (!IsAuthorizedFor(permission, certificate.TenantIds ?? new ReferenceCollection()))
                OctopusPrincipal.Current.NotAllowed(permission, "You don't have the required permissions for the tenants that the certificate is restricted to.");
        }

        // For EDIT certificates we need all the certificates where the user has permission to ALL environments.
        // For VIEW certificates we need all the certificates where the user has permission to at least one environment.
        static bool IsAuthorizedFor(Core.Resources.Permission permission, ReferenceCollection documents)
        {
            // An empty list means no restriction on this aspect, so it always passes.
            if (documents.Count == 0)
            {
                return true;
            }

            if (permission != Core.Resources.Permission.CertificateView)
            {
                // Each id is checked on its own. For edit, a certificate in Env-1 and Env-2 fails
                // if the user lacks either one.
                return documents.All(env => OctopusPrincipal.Current.IsAuthorizedFor(permission, new[] { env }));
            }

            return documents.Any(env => OctopusPrincipal.Current.IsAuthorizedFor(permission, new[] { env }));
        }
    }
}
