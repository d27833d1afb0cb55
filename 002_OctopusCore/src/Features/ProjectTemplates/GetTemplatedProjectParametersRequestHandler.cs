/*
 * Answers two read requests, one for projects stored in the database and one for projects stored
 * in Git, each returning a project template's parameter definitions together with the project's
 * saved values for them. Both Handle methods load the project, run a storage-route check and build
 * the key of the project's value document, then hand off to HandleInternal. HandleInternal takes
 * the template slug from the project, gets the parameter definitions through
 * LoadProjectTemplateParameterSet, which reads them at the Platform Hub's default branch, and then
 * reads the value document if one exists.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates;

public class GetTemplatedProjectParametersRequestHandler : IHandleRequest<GetTemplatedProjectParametersInDatabaseRequest, GetTemplatedProjectParametersInDatabaseResponse>,
    IHandleRequest<GetTemplatedProjectParametersInGitRequest, GetTemplatedProjectParametersInGitResponse>
{
    /// <summary>
    /// Resolves unresolved Git refs, both for a project's own ref and for the Platform Hub default
    /// branch.
    /// </summary>
    private readonly IGitRefResolver gitRefResolver;
    private readonly IPlatformHubConnectionConfigurationStore platformHubConfigurationDocumentStore;
    private readonly IReadOnlyDocumentStore<ProjectTemplateParameterSet, ProjectTemplateParameterSetIdentifier> projectTemplateParameterSetDocumentStore;
    private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;

    private readonly IReadOnlyDocumentStore<TemplatedProjectValues, TemplatedProjectValuesIdentifier>
        templatedProjectValuesDocumentStore;

    public GetTemplatedProjectParametersRequestHandler(
        IReadOnlyDocumentStore<ProjectTemplateParameterSet, ProjectTemplateParameterSetIdentifier> projectTemplateParameterSetDocumentStore,
        IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        IReadOnlyDocumentStore<TemplatedProjectValues, TemplatedProjectValuesIdentifier> templatedProjectValuesDocumentStore,
        IGitRefResolver gitRefResolver,
        IPlatformHubConnectionConfigurationStore platformHubConfigurationDocumentStore)
    {
        this.gitRefResolver = gitRefResolver;
        this.platformHubConfigurationDocumentStore = platformHubConfigurationDocumentStore;
        this.projectTemplateParameterSetDocumentStore = projectTemplateParameterSetDocumentStore;
        this.projectDocumentStore = projectDocumentStore;
        this.templatedProjectValuesDocumentStore = templatedProjectValuesDocumentStore;
    }

    /// <summary>
    /// Database route: the values key is built from the project id alone, with no Git ref involved.
    /// </summary>
    public async Task<GetTemplatedProjectParametersInDatabaseResponse> Handle(GetTemplatedProjectParametersInDatabaseRequest request, CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);

        if (project is null)
        {
            throw new EntityNotFoundException($"Project with ID {request.ProjectId} not found");
        }

        // Runs after the null check and before any template or value lookup, so a project on the
        // wrong storage route fails without touching the other stores.
        project.ThrowNonVersionControlledRouteErrorIfInGit();

        var templatedProjectValuesIdentifier = new TemplatedProjectValuesDatabaseId(TemplatedProjectValues.GetIdStringForOwner(request.ProjectId));

        var (parameters, parameterValues) = await HandleInternal(project, templatedProjectValuesIdentifier, cancellationToken);
        return new GetTemplatedProjectParametersInDatabaseResponse(parameters, parameterValues);
    }

    public async Task<GetTemplatedProjectParametersInGitResponse> Handle(GetTemplatedProjectParametersInGitRequest request, CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);

        if (project is null)
        {
            throw new EntityNotFoundException($"Project with ID {request.ProjectId} not found");
        }

        project.ThrowVersionControlledRouteErrorIfInDatabase();

        // The caller's ref is resolved against this project before the key is built, so the value
        // document is read at the resolved ref rather than at the raw name given.
        var gitRef = await gitRefResolver.Resolve(request.ProjectId, request.GitRef, cancellationToken);
        var templatedProjectValuesIdentifier = new TemplatedProjectValuesGitId(request.ProjectId, gitRef);

        var (parameters, parameterValues) = await HandleInternal(project, templatedProjectValuesIdentifier, cancellationToken);
        return new GetTemplatedProjectParametersInGitResponse(parameters, parameterValues);
    }

    /// <summary>
    /// Shared by both routes; only the identifier decides where the value document is read from. A
    /// project with no template slug fails with a plain Exception, and a slug whose parameter set
    /// is missing fails with EntityNotFoundException.
    /// </summary>
    private async Task<(IList<ProjectTemplateParameterResource>, Dictionary<string, PropertyValueResource>)> HandleInternal(
        Project project,
        TemplatedProjectValuesIdentifier templatedProjectValuesIdentifier,
        CancellationToken cancellationToken)
    {
        if (project.ProjectTemplateDetails?.Slug == null)
        {
            throw new Exception($"Project {project.Id} is not based on a project template.");
        }

        var parameterSet = await LoadProjectTemplateParameterSet(project.ProjectTemplateDetails.Slug, cancellationToken);

        if (parameterSet is null)
        {
            throw new EntityNotFoundException($"No project parameters set found for project template {project.ProjectTemplateDetails.Slug}");
        }

        var templatedParametersResource = new ProjectTemplateParameterSetResource(parameterSet);
        // A missing value document is not an error: GetOrNullAsync yields null, the conversion is
        // skipped, and the return below substitutes an empty dictionary, so a template with no
        // saved values returns its parameters with {}.
        var templatedProjectParameterValues = (await templatedProjectValuesDocumentStore.GetOrNullAsync(templatedProjectValuesIdentifier, cancellationToken))
            ?.ToTemplatedProjectParameterValuesResource();

        return (templatedParametersResource.Parameters,
            templatedProjectParameterValues?.ParameterValues ?? []
        );
    }

    /// <summary>
    /// Parameter definitions are read at the Platform Hub's default branch, whatever ref the
    /// project's own values came from. Fails with InvalidOperationException when the default branch
    /// is null or empty, and with EntityNotFoundException when the branch does not resolve; a
    /// parameter set absent at that ref comes back as null for the caller to handle.
    /// </summary>
    private async Task<ProjectTemplateParameterSet?> LoadProjectTemplateParameterSet(ProjectTemplateSlug projectTemplateSlug, CancellationToken cancellationToken)
    {
        var persistenceSettings = await platformHubConfigurationDocumentStore.GetPersistenceSettingsAsync(cancellationToken);

        if (string.IsNullOrEmpty(persistenceSettings.DefaultBranch?.Value))
        {
            throw new InvalidOperationException("No default branch configured for the Platform Hub connection");
        }

        var gitUnknownRef = persistenceSettings.DefaultBranch.Value.ToGitUnknownRef();
        // Fixed connection id that scopes the default-branch resolution.
        var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();
        var gitRef = await gitRefResolver.Resolve(platformHubConnectionId, gitUnknownRef, cancellationToken);

        if (gitRef == null)
        {
            throw new EntityNotFoundException("Could not resolve Git reference for the Platform Hub");
        }

        var parameterSetIdentifier = new ProjectTemplateParameterSetIdentifier(projectTemplateSlug, gitRef);

        return await projectTemplateParameterSetDocumentStore.GetAsync(parameterSetIdentifier, cancellationToken);
    }
}
