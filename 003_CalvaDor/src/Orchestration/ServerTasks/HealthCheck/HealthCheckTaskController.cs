/*
 * Runs a health-check server task on top of MachineTaskController, which calls Cleanup,
 * GetApplicableMachines, GetMachinePlans, the per-machine check and LogSummary in that order.
 * Machines are chosen by a query looked up under the applicability value in the task arguments.
 * Each machine is planned with a planner built for the task log. Parallelism can be raised or
 * lowered through an environment variable. After the base class writes the summary, the success
 * and failure counts are added to metric counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac.Features.Indexed;
using Octopus.Core.Infrastructure;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.ServerTasks.HealthChecks;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Properties;
using Octopus.Core.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    /// <summary>
    /// The attribute pairs this controller with the task name "Health" and with
    /// HealthCheckTaskArguments as its argument type.
    /// </summary>
    [TaskController("Health", typeof(HealthCheckTaskArguments))]
    public class HealthCheckTaskController : MachineTaskController
    {
        /// <summary>
        /// MaxParallelism reads this variable, and only a positive integer in it replaces the
        /// default limit.
        /// </summary>
        const string HealthCheckMaxParallelismEnvVar = "OCTOPUS__Feature__HealthCheckMaxParallelism";
        readonly HealthCheckTaskArguments arguments;
        readonly ServerTaskId serverTaskId;
        readonly HealthCheckMachinePlanner.Factory healthCheckMachinePlanner;
        readonly HealthCheckMetricProducer healthCheckMetricProducer;
        /// <summary>
        /// This is a keyed lookup of machine queries; each run takes one entry, chosen by
        /// arguments.HealthCheckApplicability.
        /// </summary>
        readonly IIndex<HealthCheckApplicability, IHealthCheckApplicableMachinesQuery> healthCheckApplicableMachinesQueries;

        public HealthCheckTaskController(HealthCheckTaskArguments arguments,
            ServerTaskId serverTaskId,
            ITaskLogFactory taskLogFactory,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IIndex<HealthCheckApplicability, IHealthCheckApplicableMachinesQuery> healthCheckApplicableMachinesQueries,
            HealthCheckMachinePlanner.Factory healthCheckMachinePlanner,
            ITaskLogStack taskLogStack,
            HealthCheckMetricProducer healthCheckMetricProducer,
            IMachineHealthProviderFactory healthProviderFactory,
            IHealthCheckCleanUnavailableMachines cleanUnavailableMachines,
            IHealthResultSummaryLogger healthResultSummaryLogger)
            : base(taskLogFactory,
                healthProviderFactory,
                unitOfWorkExecutor,
                taskLogStack,
                cleanUnavailableMachines,
                healthResultSummaryLogger)
        {
            this.arguments = arguments;
            this.serverTaskId = serverTaskId;
            this.healthCheckApplicableMachinesQueries = healthCheckApplicableMachinesQueries;
            this.healthCheckMachinePlanner = healthCheckMachinePlanner;
            this.healthCheckMetricProducer = healthCheckMetricProducer;
        }


        /// <summary>
        /// The base class passes the applicable machine count as argument 0, and both placeholders
        /// format that one number.
        /// </summary>
        protected override string AffectedMachineCountMessage => "Performing health check on {0:n0} {0:p:machine}.";

        protected override string NoMachinesMessage => "There are no active machines to check";

        /// <summary>
        /// Two placeholders take the completed count and the total, in that order.
        /// </summary>
        protected override string ProgressMessage => "{0:n0} of {1:n0} health checks complete";

        protected override string FatalSummaryMessage => "One or more machines were not available. Please see the output Log for details.";

        protected override string ExceptionMessage => "The health check failed. One or more machines were not available.";

        protected override IEnumerable<Planned<Machine>> GetMachinePlans(List<Machine> availableMachines, ITaskLog taskLog)
        {
            // Select is lazy, so the planner factory is called with the task log for each machine
            // only as the base class's parallel loop enumerates the plans.
            return availableMachines.Select(m => healthCheckMachinePlanner(taskLog).Plan(m));
        }

        protected override async Task<List<Machine>> GetApplicableMachines(ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var machines = await healthCheckApplicableMachinesQueries[arguments.HealthCheckApplicability].Get(serverTaskId, arguments, taskLog, cancellationToken);
            return machines;
        }

        protected override int MaxParallelism()
        {
            // TryGet yields a nullable int, and a null value compares false with 0. A missing
            // value, zero or a negative all fall through to the default; for example "8" gives 8,
            // while "0" gives DefaultForMixedTasks.
            var maxParallelism = EnvironmentVariables.TryGet<int>(HealthCheckMaxParallelismEnvVar);
            if (maxParallelism > 0)
                return maxParallelism.Value;

            return Octopus.Core.Tasks.MaxParallelism.DefaultForMixedTasks;
        }

        /// <summary>
        /// A health check has nothing to clear before machines are selected, so this completes at
        /// once.
        /// </summary>
        protected override async Task Cleanup(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }

        protected override async Task LogSummary(IReadOnlyCollection<Machine> machines, IHealthResultCollator healthResultCollator, CancellationToken cancellationToken)
        {
            // The base class writes the summary log first, so the metrics are recorded only after
            // the summary block exists.
            await base.LogSummary(machines, healthResultCollator, cancellationToken);

            // Online and HasWarnings count as successes, and Unhealthy and Unavailable count as
            // failures; any other state falls in neither count. For example, 3 Online, 1
            // HasWarnings and 2 Unavailable give 4 successes and 2 failures.
            var successfulChecks = healthResultCollator.Results.Count(x => x.State == MachineStatus.Online || x.State == MachineStatus.HasWarnings);
            var failedChecks = healthResultCollator.Results.Count(x => x.State == MachineStatus.Unhealthy || x.State == MachineStatus.Unavailable);

            // A counter is touched only when its count is positive, so a category with no results
            // adds nothing.
            if (successfulChecks > 0)
                healthCheckMetricProducer.SuccessfulHealthChecks.Add(successfulChecks);

            if (failedChecks > 0)
                healthCheckMetricProducer.FailedHealthChecks.Add(failedChecks);
        }
    }
}
