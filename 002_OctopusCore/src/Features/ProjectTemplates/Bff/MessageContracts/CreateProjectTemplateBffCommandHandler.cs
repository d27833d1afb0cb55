/*
 * Handles the command that creates a project template in the Git repository reached through a
 * fixed platform hub connection. The flow is a feature toggle check, resolving the requested ref
 * to a concrete ref, reading the templates already on that ref to collect their slugs, building a
 * template whose slug is generated against those slugs, adding it to the store and reading it
 * back. The read-back copy, not the built object, is mapped into the response resource. The
 * resolved ref is shared by the slug lookup, the new identifier and the store write.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Git;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Features.Icons;
using CalvaDor.MessageContracts.Git;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.ProjectTemplates.Bff.MessageContracts;

public class CreateProjectTemplateBffCommandHandler : IHandleCommand<CreateProjectTemplateBffCommand, CreateProjectTemplateBffResponse>
{
    readonly IGitRefResolver gitReferenceResolver;
    readonly IReadOnlyGitDocumentQuery<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateQuery;
    readonly ICreateProjectTemplateResourceFromProjectTemplate projectTemplateResourceCreator;
    readonly IDocumentStore<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateDocumentStore;
    readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
    /// <summary>
    /// The same connection id is used for resolving the ref and querying existing templates, so
    /// slugs are compared within one repository.
    /// </summary>
    readonly PlatformHubConnectionId platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();

    public CreateProjectTemplateBffCommandHandler(
        IGitRefResolver gitReferenceResolver,
        IReadOnlyGitDocumentQuery<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateQuery,
        ICreateProjectTemplateResourceFromProjectTemplate projectTemplateResourceCreator,
        IDocumentStore<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateDocumentStore,
        ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle)
    {
        this.gitReferenceResolver = gitReferenceResolver;
        this.projectTemplateQuery = projectTemplateQuery;
        this.projectTemplateResourceCreator = projectTemplateResourceCreator;
        this.projectTemplateDocumentStore = projectTemplateDocumentStore;
        this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
    }

    public async Task<CreateProjectTemplateBffResponse> Handle(CreateProjectTemplateBffCommand command, CancellationToken cancellationToken)
    {
        // A disabled toggle is reported as not found, so the feature looks absent.
        if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
            throw new EntityNotFoundException("Project templates feature toggle is not enabled.");

        // The ref must be resolved first because the existing slugs are read per ref.
        var gitReference = await ResolveGitReference(command.GitRef, cancellationToken);

        var existingProjectTemplateSlugs = await LoadExistingProjectTemplateSlugs(gitReference, cancellationToken);

        var checkedOutProjectTemplate = await SaveProjectTemplate(command, gitReference, existingProjectTemplateSlugs, cancellationToken);

        var created = projectTemplateResourceCreator.Create(checkedOutProjectTemplate);
        return new CreateProjectTemplateBffResponse(new ProjectTemplateResource(created.Name, created.GitRef, created.Slug.Value, created.Description, created.Icon));
    }

    /// <summary>
    /// A null result from the resolver becomes a DomainException, and nothing is written.
    /// </summary>
    async Task<CalvaDor.MessageContracts.Git.GitRef> ResolveGitReference(GitUnknownRef gitRef, CancellationToken cancellationToken)
    {
        var gitReference = await gitReferenceResolver.Resolve(platformHubConnectionId, gitRef, cancellationToken);
        if (gitReference is null)
            throw new DomainException("Cannot add a project template without a Git reference");

        return gitReference;
    }

    /// <summary>
    /// The set is only used for membership tests; duplicate slugs collapse.
    /// </summary>
    async Task<HashSet<string>> LoadExistingProjectTemplateSlugs(CalvaDor.MessageContracts.Git.GitRef gitReference, CancellationToken cancellationToken)
    {
        var existing = await projectTemplateQuery.QueryAsync(platformHubConnectionId, gitReference, cancellationToken);

        return existing.Select(pt => pt.Slug).ToHashSet();
    }

    /// <summary>
    /// Returns the copy fetched by Id after Add, so the caller sees what the store holds.
    /// </summary>
    async Task<ProjectTemplate> SaveProjectTemplate(
        CreateProjectTemplateBffCommand command,
        CalvaDor.MessageContracts.Git.GitRef gitReference,
        HashSet<string> existingProjectTemplateSlugs,
        CancellationToken cancellationToken)
    {
        var projectTemplate = BuildNewProjectTemplate(gitReference, command.Name, command.Description, existingProjectTemplateSlugs);

        await projectTemplateDocumentStore.Add(projectTemplate, cancellationToken);

        return await projectTemplateDocumentStore.GetAsync(projectTemplate.Id, cancellationToken);
    }

    static ProjectTemplate BuildNewProjectTemplate(
        CalvaDor.MessageContracts.Git.GitRef gitReference,
        string name,
        string description,
        HashSet<string> existingProjectTemplateSlugs)
    {
        // The set's Contains is passed to the generator as the test for slugs already taken on
        // this ref.
        var slug = new CalvaDor.MessageContracts.Features.Projects.ProjectTemplateSlug(SlugGenerator.GenerateSlug(name, existingProjectTemplateSlugs.Contains));

        // The identifier pairs the ref with the slug, so the same slug on another ref is a
        // different document.
        return new ProjectTemplate(
            new ProjectTemplateIdentifier(gitReference, slug),
            name,
            slug,
            description
        );
    }
}

public class CreateProjectTemplateBffResponse : IResponse
{
    public CreateProjectTemplateBffResponse(ProjectTemplateResource resource)
    {
        Resource = resource;
    }

    [Required]
    public ProjectTemplateResource Resource { get; set; }
}
