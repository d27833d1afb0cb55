/*
 * Reorders the global permission set so it follows a posted list of permission ids, then stores
 * and saves it.
 */
using System;
using System.Linq;
using Raven.Client;

namespace Octopus.Portal.Areas.Configuration.Models.Permissions
{
    public class SortPermissionsCommand
    {
        readonly IDocumentSession session;

        public SortPermissionsCommand(IDocumentSession session)
        {
            this.session = session;
        }

        public void Execute(string[] ids)
        {
            var permissionSet = session.Load<Octopus.Core.Model.Security.PermissionSet>(Octopus.Core.Model.Security.PermissionSet.GlobalId);
            // IndexOf gives -1 for ids missing from the array, so those permissions sort first in
            // their existing order; with ids ["b","a"], [a,b,c] becomes [c,b,a].
            var sortedPermissions = permissionSet.Permissions.OrderBy(p => Array.IndexOf(ids, p.Id)).ToList();

            // Re-adds into the same collection so the document keeps its list instance.
            permissionSet.Permissions.Clear();
            foreach (var permission in sortedPermissions)
            {
                permissionSet.Permissions.Add(permission);
            }

            session.Store(permissionSet);
            session.SaveChanges();
        }
    }
}
