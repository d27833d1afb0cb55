/*
 * Flattens a tenant-connection task into its API resource, keeping its id, process state and
 * last-modified time.
 */
#nullable enable
using Octopus.Core.Model.ProjectAndTenantConnections;
using Octopus.Core.Resources.Projects.MessageContracts;

namespace Octopus.Core.Features.Projects.Mapping
{
    public static class ConnectProjectToTenantsTaskExtensionMethods
    {
        public static ConnectProjectToTenantsTaskResource ToConnectProjectToTenantsTaskResource(
            this ConnectProjectToTenantsTask source)
        {
            // Only the counts of completed, requested and failed connections go into the resource,
            // so the individual connections cannot be read back from it.
            return new ConnectProjectToTenantsTaskResource(
                source.Id,
                source.CompletedConnections.Count,
                source.RequestedConnections.Count,
                source.FailedConnections.Count,
                source.BusinessProcessState,
                source.LastModified
            );
        }
    }
}
