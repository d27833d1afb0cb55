/*
 * Reads deployment targets: several by id as a read-only list, all of them as a read-only
 * collection, or one by id that may be null.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.ExecutionsV2.Model.Machines;

public interface IDeploymentTargetsReadModel
{
    Task<IReadOnlyList<ExecutionsDeploymentTarget>> TryGetMany(IEnumerable<MachineId> ids, CancellationToken cancellationToken);
    Task<IReadOnlyCollection<ExecutionsDeploymentTarget>> GetAll(CancellationToken cancellationToken);
    Task<ExecutionsDeploymentTarget?> GetOrNull(MachineId id, CancellationToken cancellationToken);
}
