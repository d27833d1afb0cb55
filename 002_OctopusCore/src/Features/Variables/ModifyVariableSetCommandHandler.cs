/*
 * Modifies any variable set by database id and returns its resource. If the set is a project's
 * variables and that project's variables are in Git, the command is rejected when it holds any
 * non-sensitive variable. After that it runs the updater and saves the set. It then maps the saved
 * set to a resource, rectifies it, and finally sets IsEditable false on every variable in the
 * response.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Variables.Mapping;
using Octopus.Core.Features.Variables.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using Octopus.Variables;

namespace Octopus.Core.Features.Variables;

class ModifyVariableSetCommandHandler : IHandleCommand<ModifyVariableSetCommand, ModifyVariableSetResponse>
{
    readonly ICreateVariableSetResourceFromVariableSet resourceCreator;
    readonly IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore;
    readonly IDocumentStore<Project, string> projectDocumentStore;
    readonly IVariableUpdater variableUpdater;
    readonly IVariableRectifier variableRectifier;

    public ModifyVariableSetCommandHandler(
        ICreateVariableSetResourceFromVariableSet resourceCreator,
        IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore,
        IDocumentStore<Project, string> projectDocumentStore,
        IVariableUpdater variableUpdater,
        IVariableRectifier variableRectifier)
    {
        this.resourceCreator = resourceCreator;
        this.variableSetDocumentStore = variableSetDocumentStore;
        this.projectDocumentStore = projectDocumentStore;
        this.variableUpdater = variableUpdater;
        this.variableRectifier = variableRectifier;
    }
    public async Task<ModifyVariableSetResponse> Handle(ModifyVariableSetCommand command, CancellationToken cancellationToken)
    {
        var variableSet = await variableSetDocumentStore.GetAsync(new VariableSetDatabaseId(command.Id), cancellationToken);

        // Only project variable sets trigger the project lookup; other set types go straight to
        // the update.
        if (variableSet is ProjectVariables projectVariables)
        {
            var project = await projectDocumentStore.AsUserWithAllPermissions(null).GetAsync(projectVariables.OwnerId, cancellationToken);

            // A Git-persisted project whose variables have not been converted is not restricted
            // here.
            if (project.PersistenceSettings is GitPersistenceSettings { ConversionState.VariablesAreInGit: true })
            {
                //Must not mutate variables that config as code now owns
                if (command.Variables
                    .Where(v => v.Type != VariableType.Sensitive).Any())
                {
                    throw new DomainException(
                        $"This endpoint cannot modify non-sensitive variables for version-controlled projects. Please use the project variables endpoint with a Git reference.");
                }
            }
        }

        // The update and the save both run before mapping, so the resource reflects the saved
        // state.
        await variableUpdater.Update(variableSet, command, cancellationToken);
        await variableSetDocumentStore.Update(variableSet, cancellationToken);

        var resource = resourceCreator.Create(variableSet);

        await variableRectifier.Rectify(resource, variableSet, cancellationToken);

        // Runs after rectifying, so it overrides any IsEditable value set by mapping or by the
        // rectifier.
        MaintainOldBehaviourForIsEditableField(resource);

        return new ModifyVariableSetResponse(resource);
    }
    
    /// <summary>
    /// Changes the resource in place; with no variables there is nothing to change.
    /// </summary>
    void MaintainOldBehaviourForIsEditableField(VariableSetResource resource)
    {
        //Normally we set IsEditable during mapping but we set it false for all variables if we call this endpoint. 
        foreach (var v in resource.Variables)
        {
            v.IsEditable = false;
        }
    }
}
