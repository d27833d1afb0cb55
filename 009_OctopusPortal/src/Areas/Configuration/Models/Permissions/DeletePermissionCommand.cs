/*
 * Removes one permission entry from the global permission set and saves at once.
 */
using System.Linq;
using Octopus.Core.Model.Security;
using Raven.Client;
using Octopus.Shared.Extensions;

namespace Octopus.Portal.Areas.Configuration.Models.Permissions
{
    public class DeletePermissionCommand
    {
        readonly IDocumentSession session;

        public DeletePermissionCommand(IDocumentSession session)
        {
            this.session = session;
        }

        public void Execute(string id)
        {
            var permissionSet = session.Load<PermissionSet>(PermissionSet.GlobalId);
            // First throws when no entry has the given id, so an unknown id ends in an exception
            // and nothing is saved.
            var item = permissionSet.Permissions.First(p => p.Id == id);
            permissionSet.Permissions.Remove(item);
            session.SaveChanges();
        }
    }
}
