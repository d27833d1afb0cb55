/*
 * Returns a single project template by ref and slug, after the shared feature-toggle and license
 * checks. The resolved ref and the requested slug form the ProjectTemplateIdentifier. The lookup
 * runs through a store view granted all permissions, so readers need no platform hub view
 * permission. The template found is mapped to a resource for the response.
 */
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ProjectTemplates;

public class GetProjectTemplateByIdRequestHandler : IHandleRequest<GetProjectTemplateByIdRequest, GetProjectTemplateByIdResponse>
{
    readonly IReadOnlyDocumentStore<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateDocumentStore;
    readonly ICreateProjectTemplateResourceFromProjectTemplate projectTemplateResourceCreator;
    readonly IGitRefResolver gitRefResolver;
    readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
    readonly ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker;

    public GetProjectTemplateByIdRequestHandler(
        ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
        IReadOnlyDocumentStore<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateDocumentStore,
        ICreateProjectTemplateResourceFromProjectTemplate projectTemplateResourceCreator,
        IGitRefResolver gitRefResolver,
        ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
    {
        this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
        this.projectTemplateDocumentStore = projectTemplateDocumentStore;
        this.projectTemplateResourceCreator = projectTemplateResourceCreator;
        this.gitRefResolver = gitRefResolver;
        this.projectTemplatesLicenseChecker = projectTemplatesLicenseChecker;
    }

    public async Task<GetProjectTemplateByIdResponse> Handle(GetProjectTemplateByIdRequest request, CancellationToken cancellationToken)
    {
        // A disabled toggle is reported as EntityNotFoundException, matching the other project
        // template handlers, and comes before the license check.
        if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
        {
            throw new EntityNotFoundException("Project templates feature toggle is not enabled.");
        }

        projectTemplatesLicenseChecker.CheckProjectTemplates();

        // Project templates don't carry a PlatformHubView permission requirement.
        // Any user with project read access should be able to consume project templates.
        var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();
        // The identifier is built from the resolved ref, so a request that names a default or
        // symbolic ref reads from the concrete ref the resolver returns.
        var gitReference = await gitRefResolver.Resolve(platformHubConnectionId, request.GitRef, cancellationToken);
        // The string argument is the reason recorded with the permission elevation, and the
        // elevated store view is used only for this one GetAsync call.
        var projectTemplate = await projectTemplateDocumentStore.AsUserWithAllPermissions("Project template consumers don't require PlatformHubView")
            .GetAsync(new ProjectTemplateIdentifier(gitReference, request.Slug), cancellationToken);

        return new GetProjectTemplateByIdResponse(projectTemplateResourceCreator.Create(projectTemplate));
    }
}
