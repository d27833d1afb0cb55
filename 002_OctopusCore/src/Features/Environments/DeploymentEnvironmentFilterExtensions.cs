/*
 * Narrows environment sequences to those the principal may view, or those in which it may create
 * deployments for one project under the "tenants-*" scope. Both filters are lazy, so the
 * permission checks run on each enumeration.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Environments;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Environments
{
    public static class DeploymentEnvironmentFilterExtensions
    {
        public static IEnumerable<DeploymentEnvironment> FilterForCanView(this IEnumerable<DeploymentEnvironment> items, ISinglePartitionPrincipal principal)
        {
            return items.Where(e => principal.IsAuthorizedFor(Permission.EnvironmentView, e.Id));
        }

        public static IEnumerable<DeploymentEnvironment> FilterForCanCreateDeployment(this IEnumerable<DeploymentEnvironment> items, ISinglePartitionPrincipal principal, string projectId)
        {
            return items.Where(e => principal.IsAuthorizedFor(Permission.DeploymentCreate, projectId, e.Id, "tenants-*"));
        }
    }
}
