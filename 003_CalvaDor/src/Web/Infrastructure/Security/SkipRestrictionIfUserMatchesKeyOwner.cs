/*
 * Wraps an ApiKey restriction so that key owners, system administrators and principals without an
 * Id skip the inner checks when creating, deleting or including a single key, while viewing the
 * key document type is always allowed. For list queries, CanViewFilters wraps the inner SQL filter
 * so the caller's own keys, matched on UserId, are ORed in, and no condition is produced at all
 * for system administrators or when the inner filter adds none. Any other check is left to the
 * decorated restriction through the base class.
 */
using System;
using Nevermore;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class SkipRestrictionIfUserMatchesKeyOwner<TRestriction> : DecoratedRestriction<TRestriction, ApiKey>
        where TRestriction : IRestriction<ApiKey>
    {
        public SkipRestrictionIfUserMatchesKeyOwner(TRestriction innerRestriction) : base(innerRestriction)
        {
        }

        /// <summary>
        /// The wrapper is applied only when the base exposes a filter, so an absent inner filter
        /// stays absent.
        /// </summary>
        public override Maybe<IRestrictionFilter<ApiKey>> CanViewFilters =>
            base.CanViewFilters.Select(f => (IRestrictionFilter<ApiKey>) new SkipRestrictionViewFilter(f));

        /// <summary>
        /// Owners and the other cases accepted by IsKeyOwner are allowed outright, and everyone
        /// else gets the inner restriction's verdict.
        /// </summary>
        public override RestrictionResult CanCreate(ApiKey model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            if (IsKeyOwner(model, principal))
                return RestrictionResult.Allow();
            return base.CanCreate(model, principal, queryExecutor);
        }

        public override RestrictionResult CanViewDocumentType(ISinglePartitionPrincipal principal)
        {
            return RestrictionResult.Allow();
        }

        /// <summary>
        /// Returns true in three cases: the principal holds SystemAdministrator, the principal has
        /// no Id, or the key's UserId equals the principal Id ignoring case, so "Users-1" matches
        /// "users-1".
        /// </summary>
        private static bool IsKeyOwner(ApiKey model, ISinglePartitionPrincipal principal)
        {
            var userIdentifier = principal.Id;

            // The System Administrator can do anything.
            if (principal.IsAuthorizedFor(Permission.SystemAdministrator))
                return true;

            // A principal without a user Id, or the user who owns the key
            if (userIdentifier == null || model.UserId.Equals(userIdentifier, StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }


        public override RestrictionResult CanDelete(ApiKey model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            if (IsKeyOwner(model, principal))
                return RestrictionResult.Allow();
            return base.CanDelete(model, principal, queryExecutor);
        }

        class SkipRestrictionViewFilter : IRestrictionFilter<ApiKey>
        {
            private readonly IRestrictionFilter<ApiKey> innerRestriction;

            public SkipRestrictionViewFilter(IRestrictionFilter<ApiKey> innerRestriction)
            {
                this.innerRestriction = innerRestriction;
            }

            public string CreateSqlFilterConditionFor(ISinglePartitionPrincipal principal)
            {
                var restrictionFilters = innerRestriction.CreateSqlFilterConditionFor(principal);
                // An empty inner condition means the inner filter restricts nothing, so it is kept
                // that way rather than building "[UserId] = ... OR" with nothing after it; system
                // administrators also get no condition.
                if (!string.IsNullOrEmpty(restrictionFilters) && !principal.IsAuthorizedFor(Permission.SystemAdministrator))
                {
                    var builder = new ConditionBuilder();
                    builder.PushOr();
                    // Single quotes in the Id are doubled so the value stays inside the SQL string
                    // literal.
                    builder.Condition($"[UserId] = '{principal.Id?.Replace("'", "''")}'");
                    builder.Condition(restrictionFilters);
                    builder.Pop();
                    return builder.ToString();
                }

                // No condition here means every key row is returned to the later per-document
                // checks.
                return string.Empty;
            }

            public RestrictionResult ShouldInclude(ApiKey model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                // Skip over the permission restrictions if the current principal is the same as this user account, else do the
                // normal thing
                if (IsKeyOwner(model, principal))
                    return RestrictionResult.Allow();

                // Keys not owned by the caller fall back to the inner filter's per-document
                // decision.
                return innerRestriction.ShouldInclude(model, principal, queryExecutor);
            }
        }
    }
}
