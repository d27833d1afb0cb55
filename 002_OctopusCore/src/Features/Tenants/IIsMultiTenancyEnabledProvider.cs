/*
 * Declares an async check of whether multi-tenancy is enabled, with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Tenants;

public interface IIsMultiTenancyEnabledProvider
{
    Task<bool> IsMultiTenancyEnabled(CancellationToken cancellationToken);
}
