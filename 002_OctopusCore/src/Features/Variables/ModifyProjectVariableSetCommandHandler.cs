/*
 * Updates a project's variables through two commands, one for database storage and one for a Git
 * ref, both ending in HandleInternal. The database route derives the set id from the project id.
 * The Git route first checks the project, then resolves the ref, records a commit message and
 * builds a Git-keyed id. HandleInternal loads the project variables, rejects variable types that
 * do not belong on that path, builds a generic ModifyVariableSetCommand and gives it to the
 * variable updater. It then saves the same object back to the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Variables.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.Resources;
using Octopus.Core.VersionControlSystemStorage;
using CalvaDor.Extensibility.Mediator;
using Octopus.Variables;

namespace Octopus.Core.Features.Variables;

public class ModifyProjectVariableSetCommandHandler
    : IHandleCommand<ModifyProjectVariableSetInDatabaseCommand, ModifyProjectVariableSetInDatabaseResponse>,
        IHandleCommand<ModifyProjectVariableSetInGitCommand, ModifyProjectVariableSetInGitResponse>
{
    readonly IDocumentStore<Project, string> projectDocumentStore;
    readonly IDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesDocumentStore;
    readonly IVariableUpdater variableUpdater;
    readonly IGitRefResolver gitRefResolver;
    readonly IGitTransactionMetadata gitTransactionMetadata;

    public ModifyProjectVariableSetCommandHandler(
        IDocumentStore<Project, string> projectDocumentStore,
        IDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesDocumentStore,
        IVariableUpdater variableUpdater,
        IGitRefResolver gitRefResolver,
        IGitTransactionMetadata gitTransactionMetadata)
    {
        this.projectDocumentStore = projectDocumentStore;
        this.projectVariablesDocumentStore = projectVariablesDocumentStore;
        this.variableUpdater = variableUpdater;
        this.gitRefResolver = gitRefResolver;
        this.gitTransactionMetadata = gitTransactionMetadata;
    }

    public async Task<ModifyProjectVariableSetInDatabaseResponse> Handle(ModifyProjectVariableSetInDatabaseCommand command, CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);

        var variableSetId = VariableSetDatabaseId.DeriveFromProjectId(command.ProjectId);

        await HandleInternal(project, variableSetId, command, cancellationToken);

        return new();
    }

    public async Task<ModifyProjectVariableSetInGitResponse> Handle(ModifyProjectVariableSetInGitCommand command, CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);

        // Runs before ref resolution, so a project that fails this check never reaches the Git
        // lookup or sets a commit message.
        project.ThrowVersionControlledRouteErrorIfInDatabase();

        var gitRef = await gitRefResolver.Resolve(command.ProjectId, command.GitRef, cancellationToken);
        // A null, empty or whitespace-only description falls back to the default, so "  " becomes
        // "Update variables".
        gitTransactionMetadata.SetCommitMessage(command.ChangeDescription.NullIfNullOrWhitespace() ?? "Update variables");

        var variableSetId = new VariableSetGitId(command.ProjectId, gitRef);

        await HandleInternal(project, variableSetId, command, cancellationToken);

        return new();
    }

    /// <summary>
    /// Validation comes before any write, so a rejected request changes nothing. The store update
    /// follows the updater and saves the same projectVariables object, so changes the updater makes
    /// to it are persisted.
    /// </summary>
    async Task HandleInternal(Project project, VariableSetIdentifier variableSetId, IModifyProjectVariableSetCommand command, CancellationToken cancellationToken)
    {
        var projectVariables = await projectVariablesDocumentStore.GetAsync(variableSetId, cancellationToken);

        EnsureVariableTypesAreValidForProjectPath(project, projectVariables, command.Variables);

        // Id comes from the project, not from variableSetId, so the database and Git routes send
        // the same Id to the updater.
        var variableCommand = new ModifyVariableSetCommand
        {
            Id = VariableSet.GetIdStringForOwner<Project, string>(project),
            SpaceId = project.SpaceId,
            Version = command.Version ?? 0,
            OwnerId = command.ProjectId.Value,
            Variables = command.Variables,
            ScopeValues = command.ScopeValues,
        };

        await variableUpdater.Update(projectVariables, variableCommand, cancellationToken);
        await projectVariablesDocumentStore.Update(projectVariables, cancellationToken);
    }

    /// <summary>
    /// Projects that are not Git-persisted, or whose variables are not yet in Git, skip all checks.
    /// Otherwise a Git-ref path accepts only non-sensitive variables and a bare path accepts only
    /// sensitive ones. For example, a list with one Text and one Sensitive variable fails on either
    /// path. An empty list passes both, because each Any returns false.
    /// </summary>
    void EnsureVariableTypesAreValidForProjectPath(Project project, ProjectVariables projectVariables, IList<VariableResource> variables)
    {
        if (project.PersistenceSettings is not GitPersistenceSettings gitPersistenceSettings || !gitPersistenceSettings.ConversionState.VariablesAreInGit)
        {
            return;
        }

        //If writing to Git then the route is not allowed to write sensitive variables

        if (projectVariables.ProjectPath is ProjectPathWithGitRef && variables.Any(v => v.Type == VariableType.Sensitive))
        {
            throw new DomainException($"Sensitive variables can not be saved in Git. Use the non-Git route for sensitive variables.");
        }

        // If writing outside Git the route is not allowed to write anything but sensitive variables
        if (projectVariables.ProjectPath is BareProjectPath && variables.Any(v => v.Type != VariableType.Sensitive))
        {
            throw new DomainException("Text variables must be written to the Git repository. Use the Git route for text variables.");
        }
    }
}
