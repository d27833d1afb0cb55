/*
 * Restricts API key documents through a ScopeRestriction subclass, which ApiKeyRestriction
 * registers wrapped in SkipRestrictionIfUserMatchesKeyOwner. The scope restriction takes an
 * ApiKeyRestriction as its model scopes, which links the two types to each other.
 */
using System;
using Octopus.Core.Model.Users;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class ApiKeyRestriction : DocumentRestrictions<ApiKey>
    {
        public ApiKeyRestriction()
        {
            // The scope restriction is added as the wrapper's type argument, not directly.
            Add<SkipRestrictionIfUserMatchesKeyOwner<ApiKeyScopeRestriction>>();
        }
    }

    public class ApiKeyScopeRestriction : ScopeRestriction<ApiKey, ApiKeyRestriction>
    {
        public ApiKeyScopeRestriction(ApiKeyRestriction modelScopes, RestrictionSqlClause restrictionSqlClause, Lazy<ModelAuthorizer> modelAuthorizer, ScopeRestrictionDataGetter<ApiKey, ApiKeyRestriction> scopedValuesGetter, RestrictionDataModificationStore<ApiKey, ScopeRestrictionUnmodifiedData, ScopeRestrictionDataGetter<ApiKey, ApiKeyRestriction>> dataModificationStore) : base(modelScopes, restrictionSqlClause, modelAuthorizer, scopedValuesGetter, dataModificationStore)
        {
            // ApiKeyView comes first, and ApiKeyCreate fills the other three arguments.
            Initialise(Core.Resources.Permission.ApiKeyView, Core.Resources.Permission.ApiKeyCreate, Core.Resources.Permission.ApiKeyCreate, Core.Resources.Permission.ApiKeyCreate);
        }
    }
}
