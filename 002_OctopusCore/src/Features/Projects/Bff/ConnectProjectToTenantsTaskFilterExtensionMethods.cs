/*
 * Adds an optional last-modified cutoff to a query of connect-project-to-tenants tasks: with no
 * value the query comes back untouched, otherwise only tasks modified strictly after the cutoff
 * remain.
 */
using System;
using System.Linq;
using Octopus.Core.Model.ProjectAndTenantConnections;

namespace Octopus.Core.Features.Projects.Bff
{
    public static class ConnectProjectToTenantsTaskFilterExtensionMethods
    {
        public static IQueryable<ConnectProjectToTenantsTask> FilterByLastModified(this IQueryable<ConnectProjectToTenantsTask> tasks, DateTimeOffset? datetime)
        {
            if (!datetime.HasValue)
                return tasks;
            return tasks.Where(t => t.LastModified > datetime);
        }
    }
}
