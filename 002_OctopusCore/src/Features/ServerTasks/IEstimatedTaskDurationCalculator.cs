/*
 * Estimates how long a server task will take, returned as a TimeSpan.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Core.Features.ServerTasks;

public interface IEstimatedTaskDurationCalculator
{
    Task<TimeSpan> Calculate(ServerTask serverTask, CancellationToken cancellationToken);
}
