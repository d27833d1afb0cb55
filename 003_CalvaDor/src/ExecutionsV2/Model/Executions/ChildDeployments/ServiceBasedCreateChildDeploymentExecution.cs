/*
 * Starts a child deployment by building a creation command from the action props and passing it
 * straight to an injected service within the start call. Errors from building the command and
 * domain exceptions from the service both become failed outcomes. Otherwise OnDeploymentCreation
 * inspects the service result and chooses between failure and completion.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsRequested;
using Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;
using Octopus.Core.Model.Exceptions;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments;

namespace CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments;

public class ServiceBasedCreateChildDeploymentExecution : BaseCreateChildDeploymentExecution
{
    private readonly ICreateAChildDeploymentService createAChildDeploymentService;

    public ServiceBasedCreateChildDeploymentExecution(ICreateAChildDeploymentService createAChildDeploymentService)
    {
        this.createAChildDeploymentService = createAChildDeploymentService;
    }

    /// <summary>
    /// The command is built before any service call, so invalid props fail without creating
    /// anything. Only DomainException is turned into a failed outcome; other exceptions, including
    /// cancellation, propagate to the caller.
    /// </summary>
    protected override async Task<ExecutionOutcome> StartInternal(DeployReleaseActionHandlerExecutionProps props, IExecutionCancellation executionCancellation)
    {
        var commandResult = BuildCreateChildDeploymentCommand(props);

        if (commandResult.HasError)
        {
            return ExecutionOutcome.Failed(commandResult.Error);
        }

        try
        {
            return await StartChildDeployment(props, commandResult.Value, executionCancellation.OperationCancellationToken);
        }
        catch (DomainException e)
        {
            return ExecutionOutcome.Failed(KnownExecutionError.CreateActivityFailedError(e.Message));
        }
    }

    async Task<ExecutionOutcome> StartChildDeployment(DeployReleaseActionHandlerExecutionProps props, CreateChildDeploymentCommand command, CancellationToken cancellationToken)
    {
        var outcome = await createAChildDeploymentService.CreateDeployment(command, cancellationToken);
        // A non-null error marks the execution failed, and null means it is complete.
        var knownExecutionError = OnDeploymentCreation(props, outcome);

        return knownExecutionError != null ? ExecutionOutcome.Failed(knownExecutionError) : ExecutionOutcome.Complete();
    }

    /// <summary>
    /// Always throws, because StartInternal only ever returns Complete or Failed outcomes.
    /// </summary>
    protected override async Task<ExecutionOutcome> HandleInternal(DeployReleaseActionHandlerExecutionProps props, NServiceBus.IMessage message, IExecutionCancellation executionCancellation)
    {
        // Keeps the method async, so the exception surfaces through the returned task instead of
        // being thrown synchronously.
        await Task.CompletedTask;
        throw new InvalidOperationException("This method should not be called for ServiceBasedCreateChildDeploymentExecution.");
    }
}
