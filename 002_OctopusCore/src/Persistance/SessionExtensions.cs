/*
 * Adds lookups to a RavenDB session, returning null when nothing matches.
 */
using System.Linq;
using Octopus.Core.Model;
using Raven.Client;

namespace Octopus.Core.Persistance
{
    public static class SessionExtensions
    {
        public static Project LoadProjectBySlug(this IDocumentSession session, string slug)
        {
            return session.Query<Project>().FirstOrDefault(p => p.Slug == slug);
        }

        public static Release LoadReleaseByVersion(this IDocumentSession session, string projectId, string version)
        {
            // If one project has duplicate versions, whichever match the query yields first is
            // returned.
            return session.Query<Release>().FirstOrDefault(r => r.ProjectId == projectId && r.Version == version);
        }
    }
}
