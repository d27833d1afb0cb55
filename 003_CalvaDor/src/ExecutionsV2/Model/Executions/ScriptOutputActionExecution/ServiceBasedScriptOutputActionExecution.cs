/*
 * Processes the output actions in process inside a unit of work, returning the outcome and the
 * result from the start call itself. No later messages are expected, so HandleInternal throws.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.MessageContracts.Features.Users;

namespace CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution;

public class ServiceBasedScriptOutputActionExecution
    : BaseScriptOutputActionExecution
{
    private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public ServiceBasedScriptOutputActionExecution(
        ScriptOutputActionExecutionId id,
        IUnitOfWorkExecutor unitOfWorkExecutor)
        : base(id)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }
    
    protected override async Task<(ExecutionOutcome, ScriptOutputActionProcessResult?)> StartProcessingScriptOutputActions(
        ScriptOutputActionExecutionProps props,
        IExecutionCancellation executionCancellation)
    {
        var newActionDispatcherExecutionProps = props.NewActionDispatcherExecutionProps;
        // The lambda below captures and sets this. If the work fails before the assignment, it
        // stays null alongside the outcome that was produced.
        ScriptOutputActionProcessResult? scriptOutputActionProcessResult = null;

        // The processor is resolved and run inside a unit of work. The operation's cancellation
        // token flows through as ct and then ct2.
        var executionOutcome = await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(async ct =>
        {
            scriptOutputActionProcessResult =
                await unitOfWorkExecutor.Execute<IActionCommandServiceMessageProcessor, ScriptOutputActionProcessResult>(
                    async (actionCommandServiceMessageProcessor, ct2) => await actionCommandServiceMessageProcessor.Process(
                        props.OutputActions.ToList(),
                        newActionDispatcherExecutionProps.TargetManifest.VariableCollection.AsReadOnly().ToVariableCollection(),
                        newActionDispatcherExecutionProps.DispatcherExecutionProps.ActionCommand.Deployment.DeployedById.ToUserId(),
                        newActionDispatcherExecutionProps.DispatcherExecutionProps.ActionCommand.ConnectivityPolicy,
                        newActionDispatcherExecutionProps.DispatcherExecutionProps.ActionCommand.Deployment.ManifestVariableSetId,
                        newActionDispatcherExecutionProps.DispatcherExecutionProps.TaskLogForActionAndTarget,
                        ct2),
                    ct,
                    nameof(StartProcessingScriptOutputActions));
        }, executionCancellation.OperationCancellationToken);

        return (executionOutcome, scriptOutputActionProcessResult);
    }

    protected override Task<ExecutionOutcome> HandleInternal(
        ScriptOutputActionExecutionProps props,
        IMessage message,
        IExecutionCancellation executionCancellation)
    {
        // This execution completes during start, so any call here means a message was routed to
        // the wrong kind of execution.
        throw new InvalidOperationException($"This should not happen! This method should not be called in the V1 Executions pipeline.");
    }
}
