/*
 * Applies an edited step list to a deployment process and returns a deep clone of the process as
 * it was before the edit. The variable set is saved first, then, for database-persisted projects,
 * the change tracker is told to detect nested changes, so the change provider can report whether
 * the process was modified. A DeploymentProcessChangedEventV3 is published only when it was.
 */
using Octopus.Core.Features.Projects.Updaters.MessageContracts;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.ChangeTracking;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Database.EntityFramework;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Projects.Updaters;

public class DeploymentProcessUpdater
{
    readonly ProcessStepConverter processStepConverter;
    readonly IMediator mediator;
    readonly IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore;
    readonly IChangesProvider changesProvider;
    readonly IOctopusDbContextProvider dbContextProvider;

    public DeploymentProcessUpdater(ProcessStepConverter processStepConverter, IMediator mediator, IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore, IChangesProvider changesProvider, IOctopusDbContextProvider dbContextProvider)
    {
        this.processStepConverter = processStepConverter;
        this.mediator = mediator;
        this.changesProvider = changesProvider;
        this.dbContextProvider = dbContextProvider;
        // Variable sets are always read and written with all permissions, whatever the caller's
        // rights.
        this.variableSetDocumentStore = variableSetDocumentStore.AsUserWithAllPermissions();
    }

    public async Task<DeploymentProcess> UpdateProcess(DeploymentProcess deploymentProcess, DeploymentProcessV2Resource resource, Project project, CancellationToken cancellationToken)
    {
        // Cloned before conversion because ReplaceSteps mutates deploymentProcess in place.
        var oldProcess = deploymentProcess.DeepClone();
        var newSteps = await processStepConverter.ConvertProcessElements(deploymentProcess, resource.Steps, cancellationToken);

        // The project's variable set is found by an id derived from the project id; ReplaceSteps
        // may alter it alongside the steps.
        var variableSet = await variableSetDocumentStore.GetAsync(VariableSetDatabaseId.DeriveFromProjectId(project.Id.ToProjectId()), cancellationToken);

        deploymentProcess.ReplaceSteps(newSteps, variableSet, project);

        // Persist the updated variable-set before anything else
        // This helps avoid the variable-no-longer-exists exceptions when manipulating steps making references to variables before they are updated/removed
        await variableSetDocumentStore.Update(variableSet, cancellationToken);

        // Git-persisted processes are not in the database change tracker, so detection is skipped
        // for them.
        if (!(project.PersistenceSettings is GitPersistenceSettings))
        {
            var dbContext = await dbContextProvider.GetAsync(cancellationToken);
            // Throws if the process is not tracked by this context.
            var entry = dbContext.ChangeTracker.GetEntryOrThrow(deploymentProcess);
            entry.DetectAggregateChanges();
        }

        var entry2 = changesProvider.GetEntry<DeploymentProcess, DeploymentProcessIdentifier>(deploymentProcess.Id);
        // Publishing depends on the state set by the detection above; without it, nested step
        // changes might not mark the entry as Modified.
        if (entry2.State == ChangeEntryState.Modified)
        {
            await mediator.Publish(new DeploymentProcessChangedEventV3(deploymentProcess.Id), cancellationToken);
        }
        return oldProcess; //clone as the original entity is modified as needed by ReplaceSteps
    }
}
