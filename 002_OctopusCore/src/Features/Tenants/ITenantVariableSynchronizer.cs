/*
 * Declares an async sync that takes a tenant variable resource and returns a resource of that
 * type.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Tenants;

public interface ITenantVariableSynchronizer
{
    Task<TenantVariableResource> SyncVariables(TenantVariableResource resource,
        CancellationToken cancellationToken);
}
