/*
 * Writes the variables reported by an execution back into the variable set of the deployment or
 * runbook run that owns it. Two messages lead here: an event keyed by a modelling execution id and
 * a command keyed by a server task id. Each resolves the owner by trying deployments first and
 * runbook runs second, takes that record's manifest variable set id, and then loads the set,
 * replaces all of its variables and updates it. Only the command publishes a success or failure
 * event; the event handler lets exceptions reach the message pipeline.
 */
using NServiceBus;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables;
using Serilog;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAnExecutionsMachineVariablesAreUpdated;

[Endpoint("CoreEndpoint")]
public class PersistVariableSet(
    IDocumentStore<Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentStore,
    IDocumentStore<RunbookRun, string> runbookRunStore,
    IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore,
    ILogger logger)
    : IHandleMessages<ExecutionMachineVariablesUpdatedServiceBusEvent>,
        IHandleMessages<PersistUpdatedExecutionMachineVariablesCommand>
{
    // This messages is used for locking VariableSet updates during process execution - this is strictly used for the durable orchestrator feature
    public async Task Handle(ExecutionMachineVariablesUpdatedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(ExecutionMachineVariablesUpdatedServiceBusEvent)}");

        // Nothing is caught here, so a DomainException from the lookup propagates to NServiceBus.
        await UpdateVariableSet(fact.ExecutionId, fact.Variables, context.CancellationToken);
    }

    // This command is used for locking VariableSet updates during task queue interruptions
    public async Task Handle(PersistUpdatedExecutionMachineVariablesCommand command, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(PersistUpdatedExecutionMachineVariablesCommand)}");
        try
        {
            // If the lookup or the update throws, the next line is skipped and the catch publishes
            // the failure event instead.
            await UpdateVariableSet(command.ServerTaskId, command.Variables, context.CancellationToken);
            // A variable set that is not found still counts as success, because
            // PersistVariableSetChanges only logs and returns in that case.
            await context.Publish(new VariableSetPersistenceSucceededEvent(command.ServerTaskId, command.SpaceId, command.Id));
        }
        catch (Exception e)
        {
            // Every exception, including the lookup's DomainException, becomes a failure event
            // carrying only its message and is never rethrown.
            await context.Publish(new VariableSetPersistenceFailedEvent(command.ServerTaskId, command.SpaceId, command.Id, e.Message));
        }
    }

    /// <summary>
    /// Server-task-id overload: the owner is found by querying on TaskId rather than by loading a
    /// record by its key.
    /// </summary>
    private async Task UpdateVariableSet(ServerTaskId serverTaskId,
        VariableCollection variableCollection,
        CancellationToken cancellationToken)
    {
        var variableSetId = GetVariableSetIdentifierByServerTaskId(serverTaskId);
        await PersistVariableSetChanges(variableCollection, variableSetId, cancellationToken);
    }

    /// <summary>
    /// Modelling-execution-id overload: the owner is loaded by key, and the lookup is awaited.
    /// </summary>
    private async Task UpdateVariableSet(
        CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType.ModellingExecutionId modellingExecutionId,
        VariableCollection variableCollection,
        CancellationToken cancellationToken)
    {
        var variableSetId = await GetVariableSetIdentifierByModellingExecutionId(modellingExecutionId, cancellationToken);
        await PersistVariableSetChanges(variableCollection, variableSetId, cancellationToken);
    }

    private async Task PersistVariableSetChanges(VariableCollection variableCollection, VariableSetIdentifier variableSetId, CancellationToken cancellationToken)
    {
        // Both overloads finish here, so missing-set handling and the update behave the same for
        // either message.
        var variableSet = await variableSetDocumentStore.GetOrNullAsync(variableSetId, cancellationToken);
        if (variableSet is null)
        {
            // A missing set is logged at Verbose and skipped without any exception being raised.
            logger.Verbose("Could not replace variables for VariableSet {VariableSet} because it could not be found.", variableSetId);
            return;
        }

        variableSet.ReplaceAllVariables(variableCollection);

        // The in-memory change is saved only by this Update call.
        await variableSetDocumentStore.Update(variableSet, cancellationToken);
    }

    private VariableSetIdentifier GetVariableSetIdentifierByServerTaskId(CalvaDor.MessageContracts.Features.ServerTasks.ServerTaskId serverTaskId)
    {
        // The variable starts as null despite its non-nullable type so the check below can detect
        // that nothing matched.
        string variableSetId = null!;
        // If several deployments share the task id, FirstOrDefault takes the first one returned.
        var deployment = deploymentStore.Query()
            .FirstOrDefault(d => d.TaskId == serverTaskId.Value);
        if (deployment is not null)
        {
            // Once a deployment matches, runbook runs are not queried; a null manifest id here
            // leaves the variable null, and the exception below is thrown.
            variableSetId = deployment.ManifestVariableSetId!;
        }
        else
        {
            var runbookRun = runbookRunStore.Query()
                .FirstOrDefault(d => d.TaskId == serverTaskId.Value);

            if (runbookRun is not null)
            {
                variableSetId = runbookRun.ManifestVariableSetId!;
            }
        }

        // The exception is reached when neither store matches or when the matched record has no
        // manifest variable set id.
        if (variableSetId is null)
        {
            throw new DomainException($"Could not find a deployment or runbook run for the given server task ID {serverTaskId.Value}.");
        }

        // The id is wrapped as a database id and returned as the VariableSetIdentifier base type.
        return new VariableSetDatabaseId(variableSetId);
    }

    private async Task<VariableSetIdentifier> GetVariableSetIdentifierByModellingExecutionId(
        CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType.ModellingExecutionId modellingExecutionId,
        CancellationToken cancellationToken)
    {
        string? variableSetId = null;

        // The execution id is converted to a DeploymentId for the deployment lookup.
        var deployment = await deploymentStore.GetOrNullAsync(modellingExecutionId.ToDeploymentId(), cancellationToken);
        if (deployment is not null)
        {
            variableSetId = deployment.ManifestVariableSetId!;
        }
        else
        {
            // The runbook run is looked up by the execution id's raw Value.
            var runbookRun = await runbookRunStore.GetOrNullAsync(modellingExecutionId.Value, cancellationToken);

            if (runbookRun is not null)
            {
                variableSetId = runbookRun.ManifestVariableSetId!;
            }
        }

        if (variableSetId is null)
        {
            // Unlike the task-id path, this message embeds the whole execution id object, not its
            // Value.
            throw new DomainException($"Could not find a deployment or runbook run for the given server task id {modellingExecutionId}.");
        }

        return new VariableSetDatabaseId(variableSetId);
    }
}
