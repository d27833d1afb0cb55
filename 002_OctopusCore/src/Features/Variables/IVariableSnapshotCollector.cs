using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;

namespace Octopus.Core.Features.Variables;

/// <summary>
/// Finds the variables which belong to a snapshot, including those belonging to its process.
/// </summary>
public interface IVariableSnapshotCollector
{
    /// <summary>
    /// Gets the variables which belong to a snapshot, including those belonging to its process.
    /// </summary>
    Task<List<VariableSet>> Collect(ISnapshot snapshot, CancellationToken cancellationToken);
}
