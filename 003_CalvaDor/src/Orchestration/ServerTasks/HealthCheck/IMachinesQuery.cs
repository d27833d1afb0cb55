/*
 * Returns the machines matching a Func predicate; because the filter is a delegate and not an
 * expression tree, it runs as plain code.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public interface IMachinesQuery
    {
        Task<IReadOnlyList<Machine>> FindWhere(System.Func<Machine, bool> filter, CancellationToken cancellationToken);
    }
}
