/*
 * Sets the rules for User documents with two restrictions. The first stops a principal from
 * deleting the account whose ID matches their own. The second is a scoped check: UserView for the
 * first slot and UserEdit for the rest, wrapped in SkipRestrictionIfIsMe.
 */
using System;
using Octopus.Core.Extensions;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources.Validators;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.Upgrade;
using Octopus.Shared.Security;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;
using Octopus.CoreUtilities.Extensions;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class UserRestriction : DocumentRestrictions<User>
    {
        public UserRestriction()
        {
            Add<CannotDeleteYourselfRestriction>();
            Add<SkipRestrictionIfIsMe<UserScopeRestriction>>();
        }
    }

    public class UserScopeRestriction : ScopeRestriction<User, UserRestriction>
    {
        public UserScopeRestriction(UserRestriction modelScopes, RestrictionSqlClause restrictionSqlClause, Lazy<ModelAuthorizer> modelAuthorizer, ScopeRestrictionDataGetter<User, UserRestriction> scopedValuesGetter, RestrictionDataModificationStore<User, ScopeRestrictionUnmodifiedData, ScopeRestrictionDataGetter<User, UserRestriction>> dataModificationStore) : base(modelScopes, restrictionSqlClause, modelAuthorizer, scopedValuesGetter, dataModificationStore)
        {
            // View needs UserView. The other three slots all need UserEdit.
            Initialise(Permission.UserView, Permission.UserEdit, Permission.UserEdit, Permission.UserEdit);
        }
    }

    public class CannotDeleteYourselfRestriction : Restriction<User>
    {
        public override RestrictionResult CanDelete(User model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // The document ID is compared with the principal's ID. A match vetoes the delete with
            // a message telling the user to ask an administrator.
            if (model.Id == principal.Id)
                return RestrictionResult.Veto("You cannot delete your own account. You will need to ask an Octopus Administrator to delete your account.");

            return RestrictionResult.Allow();
        }
    }
}
