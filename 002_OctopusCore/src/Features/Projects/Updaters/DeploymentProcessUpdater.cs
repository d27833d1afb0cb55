/*
 * Applies an incoming process resource to a stored deployment process and returns a snapshot of
 * the process as it was before the change. It converts the resource's steps and swaps them in
 * together with the project's variable set, then saves that variable set. For projects not
 * persisted in Git, it forces aggregate change detection on the database change tracker before
 * reading the change state. A change event is published only when that state shows the process was
 * actually modified.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.Updaters.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.ChangeTracking;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Database.EntityFramework;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Updaters;

public class DeploymentProcessUpdater
{
    private readonly ProcessStepConverter processStepConverter;
    private readonly IMediator mediator;
    private readonly IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore;
    private readonly IChangesProvider changesProvider;
    private readonly IOctopusDbContextProvider dbContextProvider;

    public DeploymentProcessUpdater(
        ProcessStepConverter processStepConverter,
        IMediator mediator,
        IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore,
        IChangesProvider changesProvider,
        IOctopusDbContextProvider dbContextProvider)
    {
        this.processStepConverter = processStepConverter;
        this.mediator = mediator;
        // The variable set store is wrapped to act with all permissions, so loading and saving the
        // project's variable set here does not depend on the caller's rights.
        this.variableSetDocumentStore = variableSetDocumentStore.AsUserWithAllPermissions();
        this.changesProvider = changesProvider;
        this.dbContextProvider = dbContextProvider;
    }

    public async Task<DeploymentProcess> UpdateProcess(DeploymentProcess deploymentProcess, DeploymentProcessV2Resource resource, Project project, CancellationToken cancellationToken)
    {
        // Cloned before conversion and replacement because ReplaceSteps mutates deploymentProcess
        // in place; the clone is the only copy of the pre-update state, and callers use it to
        // compare old against new.
        var oldProcess = deploymentProcess.DeepClone();

        var newSteps = await processStepConverter.ConvertProcessElements(deploymentProcess, resource.Steps, cancellationToken);

        // Variable set is updated as part of ReplaceSteps
        var variableSet = await variableSetDocumentStore.GetAsync(VariableSetDatabaseId.DeriveFromProjectId(project.Id.ToProjectId()), cancellationToken);

        deploymentProcess.ReplaceSteps(newSteps, variableSet, project);

        // Saved after ReplaceSteps because the step replacement also edits the loaded variable
        // set.
        await variableSetDocumentStore.Update(variableSet, cancellationToken);

        if (project.PersistenceSettings is not GitPersistenceSettings)
        {
            var context = await dbContextProvider.GetAsync(cancellationToken);
            // Forces detection of changes nested inside the aggregate so that the state check
            // below reflects the step replacement; Git-persisted projects skip this step.
            context.ChangeTracker.GetEntryOrThrow(deploymentProcess).DetectAggregateChanges();
        }

        // Because the event is raised only for the Modified state, an update that leaves the
        // process unchanged publishes nothing.
        if (changesProvider.GetEntry<DeploymentProcess, DeploymentProcessIdentifier>(deploymentProcess.Id).State == ChangeEntryState.Modified)
        {
            await mediator.Publish(new DeploymentProcessChangedEventV3(deploymentProcess.Id), cancellationToken);
        }

        return oldProcess;
    }
}
