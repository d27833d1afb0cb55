using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Accounts;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.HostServices.Web;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Infrastructure.Security
{
    /// <summary>
    /// Limits accounts by their environment and tenant scopes, both when querying lists and when a
    /// single account is loaded, mapped or stored.
    /// </summary>
    public class AccountPermissionRequiredRule : PersistenceRule<Account, AccountResource>, ILoadRule, IQueryRule
    {
        private readonly Permission permission;
        private readonly bool _anyEnv;

        public AccountPermissionRequiredRule(Permission permission)
        {
            this.permission = permission;
            // Only AccountView needs a match in just one scope. Every other permission needs
            // access in all of the account's environments and tenants.
            _anyEnv = permission == Permission.AccountView;
        }

        public override string Description
        {
            get { return "If the account is limited to one or more environments and/or tenants, users can only view accounts where they have permission to at least one of those environments and/or tenants, and only modify accounts where they have access in all of the account's environments/tenants."; }
        }

        public bool InvalidatesETag
        {
            get { return false; }
        }

        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context) where TModel : class
        {
            // The casts below depend on this guard, because only Account queries can be rewritten.
            if (typeof (TModel) != typeof (Account))
                throw new InvalidOperationException("This rule acts only on the Account model type.");

            // Note: we need to check that the user has the permission in at least one environment and/or tenant, to
            // avoid returning 404 rather than 403 in all_environments and all_tenants scopes
            context.Principal.VerifyAuthorizedFor(permission, "environments-*", "tenants-*");
            // Restrictions that list the environment and tenant ids this permission is granted
            // for.
            var grants = context.Principal.GetRestrictions(permission);

            return (IQueryBuilder<TModel>) CustomizeAccounts((IQueryBuilder<Account>) query, grants);
        }

        private IQueryBuilder<Account> CustomizeAccounts(IQueryBuilder<Account> query, IEnumerable<RestrictedGrant> grants)
        {
            var grantsList = grants.ToList();
            var environmentIds = grantsList.SelectMany(r => r.For("environments")).ToList();
            var tenantIds = grantsList.SelectMany(r => r.For("tenants")).ToList();

            // Any grants that are unscoped should see everything
            if (grantsList.Any(r => !r.Scopes.Any()) || !environmentIds.Any() && !tenantIds.Any())
                return query;

            // The environment group and the tenant group must both match. Each group matches when
            // its column is empty or holds any one granted id; the per-account check decides
            // whether the permission is held in all of the account's environments and tenants.
            var where = new ConditionBuilder();
            where.PushAnd();

            // The pattern expects ids stored with a pipe on each side, so '%|Environments-1|%'
            // cannot match "Environments-10".
            if (environmentIds.Any())
            {
                where.PushOr();
                where.Condition("[EnvironmentIds] = ''");
                foreach (var env in environmentIds)
                    where.Condition("[EnvironmentIds] LIKE '%|", env, "|%'");
                where.Pop();
            }
            if (tenantIds.Any())
            {
                where.PushOr();
                where.Condition("[TenantIds] = ''");
                foreach (var tenant in tenantIds)
                    where.Condition("[TenantIds] LIKE '%|", tenant, "|%'");
                where.Pop();
            }

            where.Pop();

            return query.Where(where.ToString());
        }

        /// <summary>
        /// The same per-account check runs after a load, before a resource is mapped onto the
        /// model, and after a store.
        /// </summary>
        public void Loaded(object model, object resource, ISpecialRuleContext context)
        {
            RestrictOnModel(model);
        }

        protected override void BeforeMap(Account model, AccountResource resource, ISpecialRuleContext context)
        {
            RestrictOnModel(model);
        }

        protected override void AfterStore(Account model, AccountResource resource, ISpecialRuleContext context)
        {
            RestrictOnModel(model);
        }

        private void RestrictOnModel(object model)
        {
            // Nothing to check when the load found no account.
            if (model == null)
                return;

            VerifyAuthorizedFor((Account) model);
        }

        /// <summary>
        /// Verify the model is authorized for the permission. Some resources contain
        /// sets of scopes that can't be represented using the permission filter
        /// </summary>
        /// <param name="account"></param>
        public void VerifyAuthorizedFor(Account account)
        {
            if (!IsAuthorizedForEnvironments(account, permission))
                OctopusPrincipal.Current.NotAllowed(permission, "You don't have the required permission in the environments that the account is limited to.");
            // Tenant access is always checked with TenantView, whatever permission this rule was
            // built for.
            if (!IsAuthorizedForTenants(account, Permission.TenantView))
                OctopusPrincipal.Current.NotAllowed(Permission.TenantView, "You don't have the required permission in the tenants that the account is limited to.");
        }

        private bool IsAuthorizedForEnvironments(Account account, Permission permission)
        {
            // A null or empty list means the account is not limited by environment, so it passes.
            var environmentIds = account.EnvironmentIds ?? new ReferenceCollection();

            if (environmentIds.Count == 0)
                return true;

            if (_anyEnv)
            {
                // Check if we have at least one of the environments
                return environmentIds.Any(e => OctopusPrincipal.Current.IsAuthorizedFor(permission, e));
            }

            return environmentIds.All(e => OctopusPrincipal.Current.IsAuthorizedFor(permission, e));
        }

        private bool IsAuthorizedForTenants(Account account, Permission permission)
        {
            // A null or empty list means the account is not limited by tenant, so it passes.
            var tenantIds = account.TenantIds ?? new ReferenceCollection();

            if (tenantIds.Count == 0)
                return true;

            if (_anyEnv)
            {
                // Check if we have at least one of the tenants
                return tenantIds.Any(e => OctopusPrincipal.Current.IsAuthorizedFor(permission, e));
            }

            return tenantIds.All(e => OctopusPrincipal.Current.IsAuthorizedFor(permission, e));
        }
    }
}
