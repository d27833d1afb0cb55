/*
 * Clears the security group ids stored on a single user document. The load, the change, the update
 * and the commit all happen inside one transaction.
 */
using Nevermore;
using Octopus.Core.Model.Users;
using Octopus.Diagnostics;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public class ExternalGroupInvalidator : IInvalidateUserExternalGroupsOnLogout
    {
        private readonly ILog log;
        private readonly IRelationalStore store;

        public ExternalGroupInvalidator(ILog log, IRelationalStore store)
        {
            this.log = log;
            this.store = store;
        }

        public void InvalidateExternalGroups(string username)
        {
            using (var transaction = store.BeginTransaction())
            {
                // The argument is used as the document id. OctopusPrincipalCache.InvalidateFor
                // passes the principal's Id here.
                var user = transaction.Load<User>(username);
                // A missing user is skipped: nothing is logged or written, and the transaction is
                // disposed without a commit.
                if (user != null)
                {
                    user.ClearSecurityGroupIds();
                    log.Info("External groups invalidated for user: " + user.Username);
                    transaction.Update(user);
                    transaction.Commit();
                }
            }
        }
    }
}
