/*
 * Creates a machine policy for a space, either an empty one or the space's default,
 * asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Policies;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.MachinePolicies
{
    public interface IMachinePolicyFactory
    {
        Task<MachinePolicy> CreateEmpty(SpaceId spaceId, CancellationToken cancellationToken);
        Task<MachinePolicy> CreateDefaultForSpace(SpaceId spaceId, CancellationToken cancellationToken);
    }
}
