/*
 * Filters tenant sequences by view permission or by project link. Each method wraps Where, so the
 * filter runs lazily: the principal and the project ids are checked only when the result is
 * enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Tenants
{
    public static class TenantFilterExtensions
    {
        public static IEnumerable<Tenant> FilterForCanView(this IEnumerable<Tenant> items, ISinglePartitionPrincipal principal)
        {
            return items.Where(e => principal.IsAuthorizedFor(Permission.TenantView, e.Id));
        }

        /// <summary>
        /// Matches on project.Id, so a tenant counts only if its ProjectIds holds that exact id.
        /// </summary>
        public static IEnumerable<Tenant> FilterByConnectedToProject(this IEnumerable<Tenant> items, Project project)
        {
            return items.Where(t => t.ProjectIds.Contains(project.Id));
        }

        public static IEnumerable<Tenant> FilterByConnectedToProject(this IEnumerable<Tenant> items, string projectId)
        {
            return items.Where(t => t.ProjectIds.Contains(projectId));
        }
    }
}
