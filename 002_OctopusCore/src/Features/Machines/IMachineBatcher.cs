/*
 * Splits an array of machines into a sequence of machine arrays, asynchronously.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines;

namespace Octopus.Core.Features.Machines
{
    public interface IMachineBatcher
    {
        Task<IEnumerable<Machine[]>> ToBatches(Machine[] machines, CancellationToken cancellationToken);
    }
}
