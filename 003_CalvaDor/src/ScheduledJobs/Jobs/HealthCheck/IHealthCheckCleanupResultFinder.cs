/*
 * Contract that examines a list of health check tasks and reports, as a CleanupResult, whether one
 * is running or ran recently. It logs under the given identifier.
 */
using System.Collections.Generic;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Model.ServerTasks;
using Serilog;

namespace CalvaDor.ScheduledJobs.Jobs.HealthCheck;

public interface IHealthCheckCleanupResultFinder
{
    CleanupResult FindWhetherItIsRunningOrRecentlyRan(
        List<ServerTask> healthCheckTasks,
        ILogger logger,
        string logIdentifier);
}
