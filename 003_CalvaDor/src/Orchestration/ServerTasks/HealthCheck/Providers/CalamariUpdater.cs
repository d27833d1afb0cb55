/*
 * Decides whether Calamari should be installed or updated on a machine during a health check, and
 * runs one Calamari command on it. Both methods take the current task log from the shared log
 * stack. The decision defers to the machine service's policy checks. The update maps the machine
 * into the shape the ad-hoc action dispatcher expects and then dispatches the command.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration.ServerTasks;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public class CalamariUpdater : ICalamariUpdater
    {
        private readonly IMachineService machineService;
        private readonly IAdHocActionDispatcher adHocActionDispatcher;
        private readonly ITaskLogStackFactory taskLogStackFactory;
        private readonly IEndpointService endpointService;

        public CalamariUpdater(IMachineService machineService, IAdHocActionDispatcher adHocActionDispatcher, ITaskLogStackFactory taskLogStackFactory, IEndpointService endpointService)
        {
            this.machineService = machineService;
            this.adHocActionDispatcher = adHocActionDispatcher;
            this.taskLogStackFactory = taskLogStackFactory;
            this.endpointService = endpointService;
        }

        /// <summary>
        /// A machine with no Health recorded is treated as new, and the method returns true when
        /// the first-health-check rule allows it. Otherwise, or for any machine already checked,
        /// the answer is whatever the any-health-check rule gives.
        /// </summary>
        public async Task<bool> ShouldCalamariBeUpdated(Machine machine, CancellationToken cancellationToken)
        {
            var taskLog = taskLogStackFactory.PeekTaskLog();

            taskLog.Verbose("Checking if Calamari should be installed or updated");

            // The && short-circuits, so the first-health-check query runs only for machines whose
            // Health is null.
            if (machine.Health == null && await machineService.CanCalamariBeUpdatedOnFirstHealthCheck(machine, cancellationToken))
            {
                taskLog.Info("Detected a new machine.  Installing Calamari because the machine policy allows installation on new machines.");
                return true;
            }

            return await machineService.CanCalamariBeUpdatedOnAnyHealthCheck(machine, cancellationToken);
        }
        public async Task<bool> UpdateCalamari(Machine machine, CancellationToken cancellationToken)
        {
            var taskLog = taskLogStackFactory.PeekTaskLog();
            // The dispatcher works on the executions-layer machine, so the model machine is mapped
            // with the endpoint service first.
            var machineForAdHocActions = MapFromMachineToExecutionsMachine.Map(machine, endpointService);
            // Dispatches the standard Calamari flavour with the single argument "version", logging
            // to the current task log.
            var executeResult = await adHocActionDispatcher.Dispatch(machineForAdHocActions, (_) => _.CalamariCommand(CalamariFlavours.CalamariStandard, "version"), taskLog, cancellationToken);
            // Any outcome other than Successful yields false rather than an exception.
            return executeResult.Outcome == CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ExecutionOutcome.Successful;
        }
    }
}
