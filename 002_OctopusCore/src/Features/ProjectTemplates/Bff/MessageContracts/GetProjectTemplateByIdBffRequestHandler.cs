/*
 * Returns one project template, looked up by slug and an unresolved Git ref. After the feature
 * toggle check, the handler resolves the ref through the fixed platform hub connection, builds an
 * identifier from the resolved ref and the request slug, reads the template with elevated
 * permissions and copies the mapped fields into a ProjectTemplateResource. The request and
 * response classes are the contract shapes for this call.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Features.Icons;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates.Bff.MessageContracts;

public class GetProjectTemplateByIdBffRequest : IRequest<GetProjectTemplateByIdBffRequest, GetProjectTemplateByIdBffResponse>
{
    protected GetProjectTemplateByIdBffRequest() { }

    public GetProjectTemplateByIdBffRequest(string slug, GitUnknownRef gitRef)
    {
        Slug = slug;
        GitRef = gitRef;
    }

    [Required]
    public string Slug { get; set; }

    [Required]
    public GitUnknownRef GitRef { get; set; }
}

public class GetProjectTemplateByIdBffRequestHandler : IHandleRequest<GetProjectTemplateByIdBffRequest, GetProjectTemplateByIdBffResponse>
{
    readonly IReadOnlyDocumentStore<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateDocumentStore;
    readonly ICreateProjectTemplateResourceFromProjectTemplate projectTemplateResourceCreator;
    readonly IGitRefResolver gitRefResolver;
    readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;

    public GetProjectTemplateByIdBffRequestHandler(
        ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
        IReadOnlyDocumentStore<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateDocumentStore,
        ICreateProjectTemplateResourceFromProjectTemplate projectTemplateResourceCreator,
        IGitRefResolver gitRefResolver)
    {
        this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
        this.projectTemplateDocumentStore = projectTemplateDocumentStore;
        this.projectTemplateResourceCreator = projectTemplateResourceCreator;
        this.gitRefResolver = gitRefResolver;
    }

    public async Task<GetProjectTemplateByIdBffResponse> Handle(GetProjectTemplateByIdBffRequest request, CancellationToken cancellationToken)
    {
        // A disabled toggle is reported as not found, matching the other project template
        // handlers.
        if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
            throw new EntityNotFoundException("Project templates feature toggle is not enabled.");

        var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();
        // The resolved ref is used as returned to build the identifier below.
        var gitRef = await gitRefResolver.Resolve(platformHubConnectionId, request.GitRef, cancellationToken);

        // The request slug is wrapped unchanged, and the read bypasses the PlatformHubView
        // permission.
        var projectTemplate = await projectTemplateDocumentStore.AsUserWithAllPermissions("Project template consumers don't require PlatformHubView").GetAsync(new ProjectTemplateIdentifier(gitRef, new CalvaDor.MessageContracts.Features.Projects.ProjectTemplateSlug(request.Slug)), cancellationToken);

        var resource = projectTemplateResourceCreator.Create(projectTemplate);
        // Only Slug.Value is taken from the mapped slug; the other fields are copied as they are.
        return new GetProjectTemplateByIdBffResponse(new ProjectTemplateResource(resource.Name, resource.GitRef, resource.Slug.Value, resource.Description, resource.Icon));
    }
}

public class GetProjectTemplateByIdBffResponse : IResponse
{
    protected GetProjectTemplateByIdBffResponse() { }

    public GetProjectTemplateByIdBffResponse(ProjectTemplateResource projectTemplate)
    {
        ProjectTemplate = projectTemplate;
    }

    [Required]
    public ProjectTemplateResource ProjectTemplate { get; set; }
}
