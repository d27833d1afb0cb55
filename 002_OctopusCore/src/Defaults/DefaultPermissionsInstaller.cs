/*
 * Creates the global permission set when it is missing. The set holds a single rule that allows
 * the administrators group to create deployments.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Security;
using Octopus.Core.Persistance;
using Raven.Client;

namespace Octopus.Core.Defaults
{
    public class DefaultPermissionsInstaller : IInitializeDocumentStore
    {
        public void Initialize(IDocumentStore store)
        {
            using (var session = store.OpenSession())
            {
                var permissions = session.Load<PermissionSet>(PermissionSet.GlobalId);
                if (permissions != null)
                    return;

                // The set starts from an empty array, so the one rule added next is the whole
                // default.
                permissions = new PermissionSet(new Permission[0]);
                // The rule names the group only by its fixed id, the same id the groups installer
                // stores under.
                permissions.Permissions.Add(new DeploymentCreatePermission
                {
                    Action = PermissionAction.Allow,
                    GroupId = Group.OctopusAdministratorsGroupId
                });
                session.Store(permissions, PermissionSet.GlobalId);
                session.SaveChanges();
            }
        }
    }
}
