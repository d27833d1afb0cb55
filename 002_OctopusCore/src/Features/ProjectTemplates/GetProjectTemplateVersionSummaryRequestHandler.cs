/*
 * Answers a request for a project template's version summary: the latest stable version and the
 * latest pre-release version for its slug, and whether the template has only pre-release versions.
 * It checks the feature toggle and then the license, and then asks the version service for each
 * kind of latest version in turn.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.ProjectTemplates;

public class GetProjectTemplateVersionSummaryRequestHandler : IHandleRequest<GetProjectTemplateVersionSummaryRequest, GetProjectTemplateVersionSummaryResponse>
{
    readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
    readonly ProjectTemplateVersionService projectTemplateVersionService;
    readonly ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker;

    public GetProjectTemplateVersionSummaryRequestHandler(ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
                                                          ProjectTemplateVersionService projectTemplateVersionService,
                                                          ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
    {
        this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
        this.projectTemplateVersionService = projectTemplateVersionService;
        this.projectTemplatesLicenseChecker = projectTemplatesLicenseChecker;
    }

    public async Task<GetProjectTemplateVersionSummaryResponse> Handle(GetProjectTemplateVersionSummaryRequest request, CancellationToken cancellationToken)
    {
        if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
        {
            throw new EntityNotFoundException("Project templates feature toggle is not enabled.");
        }

        projectTemplatesLicenseChecker.CheckProjectTemplates();

        // The slug is converted separately for each call. The two lookups run one after the other,
        // and either may return null when no version of that kind exists.
        var latestStableVersion = await projectTemplateVersionService.GetLatestStableVersion(request.Slug.ToProjectTemplateSlug(), cancellationToken);
        var latestPreReleaseVersion = await projectTemplateVersionService.GetLatestPreReleaseVersion(request.Slug.ToProjectTemplateSlug(), cancellationToken);

        // This is true only when there is no stable version but a pre-release exists. A null
        // stable with a present pre-release gives true, two present versions give false, and two
        // nulls give false.
        var usesPreReleaseVersions = latestStableVersion == null && latestPreReleaseVersion != null;

        // Null-conditional access passes a null version through when a lookup found nothing, so
        // the summary can carry neither, either or both versions.
        return new GetProjectTemplateVersionSummaryResponse(new ProjectTemplateVersionSummary(request.Slug, latestPreReleaseVersion?.Version, latestStableVersion?.Version, usesPreReleaseVersions));
    }
}
