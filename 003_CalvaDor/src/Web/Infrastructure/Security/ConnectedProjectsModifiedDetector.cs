/*
 * Keeps a tenant's connected projects from before an update and compares them as sets with a later
 * collection, so order and repeats are not changes. StoreUnmodifiedConnectedProjects must be
 * called first; until then the stored field is null.
 */
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class ConnectedProjectsModifiedDetector
    {
        private ReferenceCollection unmodifiedConnectedProjects;

        public void StoreUnmodifiedConnectedProjects(ReferenceCollection connectedProjects)
        {
            unmodifiedConnectedProjects = connectedProjects;
        }

        public bool AreConnectedProjectsModified(ReferenceCollection newConnectedProjects)
        {
            return !unmodifiedConnectedProjects.SetEquals(newConnectedProjects);
        }
    }
}
