/*
 * Saves manifest sensitive values so that each deployment or runbook run has at most one record.
 * Handle dispatches on the command's concrete type and passes UpsertUniqueSensitiveValues a
 * predicate that matches the execution id, plus a builder for a new entity. If no record of that
 * subtype matches, the upsert allocates an id and adds a new document. Otherwise it merges the
 * command's values into the existing record and updates it. Any other command subtype throws
 * ArgumentOutOfRangeException, and success returns an empty response.
 */
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Kubernetes;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Kubernetes;

namespace Octopus.Core.Features.Kubernetes;

public class
    PersistSensitiveValuesForManifestCommandHandler : IHandleCommand<PersistSensitiveValuesForManifestCommand,
        PersistSensitiveValuesForManifestResponse>
{
    /// <summary>
    /// One store holds both the deployment and the runbook-run subtypes of sensitive values.
    /// </summary>
    private readonly IDocumentStore<KubernetesExecutionSensitiveValues,
        KubernetesExecutionSensitiveValuesId>
        documentStore;

    public PersistSensitiveValuesForManifestCommandHandler(
        IDocumentStore<KubernetesExecutionSensitiveValues, KubernetesExecutionSensitiveValuesId> documentStore)
    {
        this.documentStore = documentStore;
    }

    public async Task<PersistSensitiveValuesForManifestResponse> Handle(
        PersistSensitiveValuesForManifestCommand command,
        CancellationToken cancellationToken)
    {
        switch (command)
        {
            // The predicate finds the record for this deployment id. The builder runs only when no
            // record exists yet.
            case PersistDeploymentSensitiveValuesForManifestCommand deploymentCommand:
                await UpsertUniqueSensitiveValues<KubernetesDeploymentSensitiveValues,
                    PersistDeploymentSensitiveValuesForManifestCommand>(
                    d => d.DeploymentId == deploymentCommand.DeploymentId,
                    id => new KubernetesDeploymentSensitiveValues(id,
                        command.SpaceId,
                        command.SensitiveValues, deploymentCommand.DeploymentId),
                    deploymentCommand, cancellationToken);
                break;
            case PersistRunbookRunSensitiveValuesForManifestCommand runbookRunCommand:
                await UpsertUniqueSensitiveValues<KubernetesRunbookRunSensitiveValues,
                    PersistRunbookRunSensitiveValuesForManifestCommand>(
                    d => d.RunbookRunId == runbookRunCommand.RunbookRunId,
                    id => new KubernetesRunbookRunSensitiveValues(id,
                        command.SpaceId,
                        command.SensitiveValues, runbookRunCommand.RunbookRunId),
                    runbookRunCommand, cancellationToken);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(command));
        }

        return new PersistSensitiveValuesForManifestResponse();
    }

    private async Task UpsertUniqueSensitiveValues<TEntity, TCommand>(
        Expression<Func<TEntity, bool>> predicate,
        Func<KubernetesExecutionSensitiveValuesId, TEntity> entityBuilder,
        TCommand command,
        CancellationToken cancellationToken)
        where TEntity : KubernetesExecutionSensitiveValues
        where TCommand : PersistSensitiveValuesForManifestCommand
    {
        // OfType narrows the query to the entity subtype, so the predicate can use that subtype's
        // id property. A null result means no record exists for this execution.
        var existingValues = await documentStore.Query()
            .OfType<TEntity>()
            .SingleOrDefaultAsync(predicate, cancellationToken);

        if (existingValues is null)
        {
            // An id is allocated only on the create path. Existing records keep their id.
            var id = await documentStore.AllocateId(cancellationToken);
            var kubernetesExecutionSensitiveValues = entityBuilder(id);
            await documentStore.Add(kubernetesExecutionSensitiveValues, cancellationToken);
        }
        else
        {
            // New values are added to what the record already holds, not swapped in for it.
            // Repeated commands for the same execution therefore build up the values in one
            // document.
            existingValues.AddSensitiveValues(command.SensitiveValues);
            await documentStore.Update(existingValues, cancellationToken);
        }
    }
}
