/*
 * Builds a machine's communication log as activity log elements, asynchronously.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Machines.Diagnostics;

public interface ICommunicationLogFactory
{
    Task<List<ActivityLogElement>> GetLogs(Machine machine, CancellationToken cancellationToken);
}
