/*
 * Declares access rules for accounts of any Account subtype: scope comes from their environment
 * and tenant ids, and view, edit, create and delete each need the matching account permission.
 */
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap.AccountRestrictions
{
    public class AccountRestriction<TAccount> : DocumentRestrictions<TAccount> where TAccount:Account
    {
        public AccountRestriction()
        {
            AddEnvironmentsScopeProperty(m => m.EnvironmentIds);
            AddTenantsScopeProperty(m => m.TenantIds);
            AddScopedRestriction(Permission.AccountView, Permission.AccountEdit, Permission.AccountCreate, Permission.AccountDelete);
        }
    }
}
