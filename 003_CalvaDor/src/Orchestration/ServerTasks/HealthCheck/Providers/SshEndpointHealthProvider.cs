/*
 * Health-checks SSH targets by plugging two SSH-specific steps into the shared
 * MachineHealthProvider base. The precheck dispatches a bash-exists command to the machine as an
 * ad hoc action. GetMachineEntityUpdater supplies an SshEndpointEntityUpdater, built from the
 * script result and the execution target details, which writes the outcome onto the machine.
 */
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.Targets.Tentacles;
using Octopus.Variables;
using Octopus.Versioning;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;

public class SshEndpointHealthProvider : MachineHealthProvider
{
    /// <summary>
    /// Kept here as well as passed to the base, because ExecutePreCheckScript needs it to map the
    /// machine.
    /// </summary>
    private readonly IEndpointService endpointService;

    public SshEndpointHealthProvider(SshHealthCheckScriptLoader scriptLoader, IMachineUpdater machineUpdater,
        IFailureDetector failureDetector, ICalamariUpdater calamariUpdater,
        IPlatformDeprecationChecker platformDeprecationChecker, IUnitOfWorkExecutor executor,
        IAdHocActionDispatcher adHocActionDispatcher, ITaskLogStackFactory taskLogStackFactory, IEndpointService endpointService, IPrecheckServiceMessageProcessor precheckServiceMessageProcessor)
        : base(scriptLoader, machineUpdater, failureDetector, calamariUpdater, platformDeprecationChecker, executor, adHocActionDispatcher, taskLogStackFactory, endpointService, precheckServiceMessageProcessor)
    {
        this.endpointService = endpointService;
    }

    protected override IMachineEntityUpdater GetMachineEntityUpdater(IScriptRunResult scriptResult, ExecutionTargetDetails executionTargetDetails)
    {
        return new SshEndpointEntityUpdater(scriptResult, executionTargetDetails);
    }

    protected override async Task<IActionHandlerResult> ExecutePreCheckScript(Machine machine, TimeSpan cancellationTimeout, CancellationToken cancellationToken)
    {
        var executionsMachine = MapFromMachineToExecutionsMachine.Map(machine, endpointService);
        var taskLog = TaskLogStackFactory.PeekTaskLog();

        // Runs a raw Bash shell command that checks bash exists, logging to the task log on top of
        // the stack; the handler result is returned as is.
        return await AdHocActionDispatcher.Dispatch(
            executionsMachine,
            new ActionHandlerCommandBuilder(context => context.RawShellCommand().WithScript(ScriptSyntax.Bash, StartScriptCommandBuilderExtensionMethods.CheckBashExistsCommand)),
            taskLog,
            cancellationToken);
    }

    /// <summary>
    /// Captures the result of a single script run, so a new instance is created for each check.
    /// </summary>
    private class SshEndpointEntityUpdater : IMachineEntityUpdater
    {
        private readonly IScriptRunResult scriptResult;
        private readonly ExecutionTargetDetails executionTargetDetails;

        public SshEndpointEntityUpdater(IScriptRunResult scriptResult, ExecutionTargetDetails executionTargetDetails)
        {
            this.scriptResult = scriptResult;
            this.executionTargetDetails = executionTargetDetails;
        }

        public async Task UpdateWhenOnline(Machine machine, MachineStatus machineStatus, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            var os = scriptResult.GetOperatingSystemDetails();
            var calamariVersion = scriptResult.HasLatestCalamariVersion();

            // If the OS section is missing, the machine's stored OS details stay as they were
            // rather than being cleared.
            if (os != null)
                machine.UpdateOperatingSystemDetails(os);

            var precheck = MapFromExecutionTargetDetailsToMachinePrecheck.Map(executionTargetDetails);
            
            // The status comes from the script result, not the machineStatus argument. No version
            // is recorded, while the Calamari flag and the precheck mapped from the target details
            // are stored.
            machine.Online(scriptResult.GetMachineStatus(), null, UpgradeStatus.Unknown, calamariVersion, null, null, precheck);
        }
    }
}
