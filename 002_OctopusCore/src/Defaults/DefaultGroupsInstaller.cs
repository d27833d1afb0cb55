/*
 * Ensures that the administrators group exists under its fixed id, and creates it when missing.
 */
using Octopus.Core.Model;
using Octopus.Core.Persistance;
using Raven.Client;

namespace Octopus.Core.Defaults
{
    public class DefaultGroupsInstaller : IInitializeDocumentStore
    {
        public void Initialize(IDocumentStore store)
        {
            using (var session = store.OpenSession())
            {
                var group = session.Load<Group>(Group.OctopusAdministratorsGroupId);
                if (group != null)
                    return;

                // CanBeDeleted is false so this group stays present for the permissions that refer
                // to it by id.
                group = new Group("Octopus Administrators")
                {
                    CanBeDeleted = false
                };
                session.Store(group, Group.OctopusAdministratorsGroupId);
                session.SaveChanges();
            }
        }
    }
}
