/*
 * Builds the planned step for health checking one machine, labelled as a worker check or a
 * deployment target check. It uses Planned.CreateFutureBlock with the task log and log factory
 * that this planner holds.
 */
using Autofac;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Workers;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public class HealthCheckMachinePlanner : IHealthCheckMachinePlanner
    {
        readonly ITaskLogFactory taskLogFactory;
        readonly ITaskLog taskLog;

        /// <summary>
        /// Autofac delegate factory: callers supply the parent task log, and the container fills in
        /// the log factory.
        /// </summary>
        public delegate IHealthCheckMachinePlanner Factory(ITaskLog taskLog);

        public HealthCheckMachinePlanner(
            ITaskLogFactory taskLogFactory,
            ITaskLog taskLog)
        {
            this.taskLogFactory = taskLogFactory;
            this.taskLog = taskLog;
        }

        public Planned<Machine> Plan(Machine machine)
        {
            var name = machine is Worker ? "Check worker: " + machine.Name : "Check deployment target: " + machine.Name;
            return Planned.CreateFutureBlock(machine, name, taskLog, taskLogFactory);
        }
    }
}
