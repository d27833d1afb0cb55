/*
 * Runs all anomaly detection for one server task and returns a single list of strings for the
 * whole pipeline.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility.AnomalyDetection;

public interface IDetectAllServerTaskExecutionAnomaliesPipeline
{
    Task<List<string>> DetectAnomalies(ServerTask serverTask, CancellationToken cancellationToken);
}
