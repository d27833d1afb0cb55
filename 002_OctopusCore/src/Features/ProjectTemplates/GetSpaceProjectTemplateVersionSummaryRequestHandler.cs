/*
 * Builds the template summary shown for one project that was created from a project template.
 * After the feature toggle and license checks, it loads the project and reads the template slug
 * and upgrade constraint stored on it. It then asks the version service for the latest template
 * version that the constraint's version mask allows. Name, description and icon come from that
 * version's template data, and the version is identified by its Git reference.
 */
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Persistence;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Icons;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectTemplates;

public class GetSpaceProjectTemplateVersionSummaryRequestHandler : IHandleRequest<GetSpaceProjectTemplateVersionSummaryRequest, GetSpaceProjectTemplateVersionSummaryResponse>
{
    private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    private readonly ProjectTemplateVersionService projectTemplateVersionService;
    private readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
    private readonly ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker;

    public GetSpaceProjectTemplateVersionSummaryRequestHandler(IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        ProjectTemplateVersionService projectTemplateVersionService,
        ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
        ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
    {
        this.projectDocumentStore = projectDocumentStore;
        this.projectTemplateVersionService = projectTemplateVersionService;
        this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
        this.projectTemplatesLicenseChecker = projectTemplatesLicenseChecker;
    }

    public async Task<GetSpaceProjectTemplateVersionSummaryResponse> Handle(GetSpaceProjectTemplateVersionSummaryRequest request, CancellationToken cancellationToken)
    {
        // As in the published-and-shared handler, a disabled toggle surfaces as not found before
        // any data is read.
        if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
        {
            throw new EntityNotFoundException("Project templates feature toggle is not enabled.");
        }

        projectTemplatesLicenseChecker.CheckProjectTemplates();

        var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);

        // The null-conditional check rejects both a project without template details and one whose
        // details lack a slug, each with a DomainException.
        if (project.ProjectTemplateDetails?.Slug == null)
        {
            throw new DomainException($"Project {request.ProjectId} is not based on a project template.");
        }

        var templateSlug = project.ProjectTemplateDetails.Slug;
        var upgradeConstraint = project.ProjectTemplateDetails.UpgradeConstraint;

        // A null result means no template version satisfies the mask, which is reported as not
        // found with the mask in the message.
        var version = await projectTemplateVersionService.ResolveLatestVersionByMask(templateSlug, upgradeConstraint, cancellationToken);

        if (version == null)
        {
            throw new EntityNotFoundException($"Could not find project template version for template {templateSlug} given version mask {upgradeConstraint.VersionMask}.");
        }

        // Combine project name and description from the template
        // and the version dependent info from version
        var versionId = version.GitRef.Value;

        // A template without an icon gives a null icon resource instead of failing.
        var iconResource = version.ProjectTemplate.Icon == null
            ? null
            : new IconResource(version.ProjectTemplate.Icon.Id, version.ProjectTemplate.Icon.Color);

        // Argument order matters here: name, then the Git reference as the version id, then slug,
        // description and icon.
        var summary = new SpaceProjectTemplateSummary(
            version.ProjectTemplate.Name,
            versionId,
            templateSlug,
            version.ProjectTemplate.Description,
            iconResource
        );

        return new GetSpaceProjectTemplateVersionSummaryResponse(summary);
    }
}
