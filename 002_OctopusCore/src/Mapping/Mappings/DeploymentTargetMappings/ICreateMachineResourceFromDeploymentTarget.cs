/*
 * Declares an asynchronous mapper from deployment targets to MachineResource, either one at a time
 * or as a batch. The batch form takes a read-only list and returns an array; both forms accept a
 * cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines.DeploymentTargets;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Mapping.Mappings.DeploymentTargetMappings
{
    public interface ICreateMachineResourceFromDeploymentTarget
    {
        Task<MachineResource> Create(DeploymentTarget source, CancellationToken cancellationToken);
        Task<MachineResource[]> CreateMany(IReadOnlyList<DeploymentTarget> targets, CancellationToken cancellationToken);
    }
}
