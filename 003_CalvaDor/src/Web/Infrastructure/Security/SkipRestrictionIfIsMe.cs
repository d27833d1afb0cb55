using System.Linq;
using Nevermore;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Infrastructure.Security
{
    /// <summary>
    /// Decorates a User restriction so the current principal can always see and update their own
    /// user record, whatever the inner restriction says.
    /// </summary>
    public class SkipRestrictionIfIsMe<TRestriction> : DecoratedRestriction<TRestriction, User>
        where TRestriction : IRestriction<User>
    {
        private readonly TRestriction innerRestriction;

        public SkipRestrictionIfIsMe(TRestriction innerRestriction) : base(innerRestriction)
        {
            this.innerRestriction = innerRestriction;
        }

        public override RestrictionResult CanViewDocumentType(ISinglePartitionPrincipal principal)
        {
            // Any one can see the [Id] and the [Username] - these users will be users with a smaller set of
            // Restrictions.  Not Administrators.  Administrators should see all the users
            return RestrictionResult.Allow();
        }

        /// <summary>
        /// Wraps each inner view filter so the caller's own row is kept in the SQL filter and in
        /// the per-document check.
        /// </summary>
        public override Maybe<IRestrictionFilter<User>> CanViewFilters =>
            base.CanViewFilters.Select(inner => (IRestrictionFilter<User>) new SkipRestrictionViewFilter(inner, innerRestriction));

        public override RestrictionResult CanUpdate(User model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // Updating your own record bypasses the inner restriction; any other record is decided
            // by the inner restriction.
            if (IsMe(model, principal))
                return RestrictionResult.Allow();

            return base.CanUpdate(model, principal, queryExecutor);
        }

        /// <summary>
        /// Exact, case-sensitive comparison of the user Id with the principal Id.
        /// </summary>
        private static bool IsMe(User user, ISinglePartitionPrincipal principal)
        {
            return user.Id == principal.Id;
        }

        class SkipRestrictionViewFilter : IRestrictionFilter<User>
        {
            private readonly IRestrictionFilter<User> innerRestrictionFilter;
            private readonly TRestriction innerRestriction;

            public SkipRestrictionViewFilter(IRestrictionFilter<User> innerRestrictionFilter, TRestriction innerRestriction)
            {
                this.innerRestrictionFilter = innerRestrictionFilter;
                this.innerRestriction = innerRestriction;
            }

            public string CreateSqlFilterConditionFor(ISinglePartitionPrincipal principal)
            {
                // if I am the user always see me.
                var currentUserIdFilter = $"[Id] = '{principal.Id?.Replace("'", "''")}'";

                // if the restriction checks to see if we can view the document type and allows it, then
                // return the users id and the restricted filter.
                if (innerRestriction.CanViewDocumentType(principal).IsAllowed)
                {
                    // we can see all the documents.. so see what we pass in
                    var restrictionFilters = innerRestrictionFilter.CreateSqlFilterConditionFor(principal);

                    // if there are no restrictions on what you can view then return no filter at all
                    // this will avoid returning the filter "[Id] = MyUsersId OR <INVALID SQL>"
                    if (string.IsNullOrEmpty(restrictionFilters))
                        return string.Empty;

                    // Either condition is enough: the caller's own row OR whatever the inner
                    // filter allows.
                    var builder = new ConditionBuilder();
                    builder.PushOr();
                    builder.Condition(currentUserIdFilter);
                    builder.Condition(restrictionFilters);
                    builder.Pop();
                    return builder.ToString();
                }

                // When the inner restriction denies the document type, the caller sees only their
                // own row.
                return currentUserIdFilter;
            }

            public RestrictionResult ShouldInclude(User model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                // Skip over the permission restrictions if the current principal is the same as this user account, else do the
                // normal thing
                if (IsMe(model, principal))
                    return RestrictionResult.Allow();

                return innerRestrictionFilter.ShouldInclude(model, principal, queryExecutor);
            }
        }
    }
}
