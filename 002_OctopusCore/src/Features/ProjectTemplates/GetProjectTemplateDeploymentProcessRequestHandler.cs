/*
 * Returns the deployment process of a project template at a given ref, after the shared
 * feature-toggle and license checks. The ref is resolved, then
 * LoadProjectTemplateDeploymentProcess looks the process up by slug and ref, and the result is
 * mapped to a resource. A template ref with no stored process yields an empty process instead of
 * an error.
 */
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates;

public class GetProjectTemplateDeploymentProcessRequestHandler : IHandleRequest<GetProjectTemplateDeploymentProcessRequest, GetProjectTemplateDeploymentProcessResponse>
{
    readonly IReadOnlyDocumentStore<ProjectTemplateDeploymentProcess, ProjectTemplateDeploymentProcessIdentifier> projectTemplateDeploymentProcessDocumentStore;
    readonly ICreateProjectTemplateDeploymentProcessResourceFromProjectTemplateDeploymentProcess resourceCreator;
    readonly IGitRefResolver gitRefResolver;
    readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
    readonly ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker;

    public GetProjectTemplateDeploymentProcessRequestHandler(
        ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
        IReadOnlyDocumentStore<ProjectTemplateDeploymentProcess, ProjectTemplateDeploymentProcessIdentifier> projectTemplateDeploymentProcessDocumentStore,
        ICreateProjectTemplateDeploymentProcessResourceFromProjectTemplateDeploymentProcess resourceCreator,
        IGitRefResolver gitRefResolver,
        ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
    {
        this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
        this.projectTemplateDeploymentProcessDocumentStore = projectTemplateDeploymentProcessDocumentStore;
        this.resourceCreator = resourceCreator;
        this.gitRefResolver = gitRefResolver;
        this.projectTemplatesLicenseChecker = projectTemplatesLicenseChecker;
    }

    public async Task<GetProjectTemplateDeploymentProcessResponse> Handle(GetProjectTemplateDeploymentProcessRequest request, CancellationToken cancellationToken)
    {
        // A disabled toggle is reported as EntityNotFoundException before the license check or any
        // store access.
        if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
        {
            throw new EntityNotFoundException("Project templates feature toggle is not enabled.");
        }

        projectTemplatesLicenseChecker.CheckProjectTemplates();

        var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();
        // The resolved ref, not the ref in the request, is what keys the process lookup.
        var gitReference = await gitRefResolver.Resolve(platformHubConnectionId, request.GitRef, cancellationToken);

        var projectTemplateDeploymentProcess = await LoadProjectTemplateDeploymentProcess(
            request.Slug,
            gitReference,
            cancellationToken);

        // By this point the process is never null, so resourceCreator always receives a process,
        // either stored or defaulted.
        return new GetProjectTemplateDeploymentProcessResponse(resourceCreator.Create(projectTemplateDeploymentProcess));
    }

    /// <summary>
    /// The lookup uses GetOrNullAsync with an identifier built from slug and ref, so a missing
    /// document comes back as null instead of failing.
    /// </summary>
    async Task<ProjectTemplateDeploymentProcess> LoadProjectTemplateDeploymentProcess(
        ProjectTemplateSlug projectTemplateSlug,
        GitRef gitRef,
        CancellationToken cancellationToken)
    {
        var deploymentProcessIdentifier = new ProjectTemplateDeploymentProcessIdentifier(projectTemplateSlug, gitRef);
        var deploymentProcess = await projectTemplateDeploymentProcessDocumentStore.GetOrNullAsync(deploymentProcessIdentifier, cancellationToken);

        // If no stored process found, return a default one with empty steps
        deploymentProcess ??= new ProjectTemplateDeploymentProcess(deploymentProcessIdentifier, []);

        // The fallback exists only in memory and is never written back, since this handler holds a
        // read-only store. Its empty step list matches what the create handler writes for a new
        // template, so a client sees the same shape either way.
        return deploymentProcess;
    }
}
