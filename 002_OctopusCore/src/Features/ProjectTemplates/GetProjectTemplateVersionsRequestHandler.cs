/*
 * Returns one page of the published versions of a project template, newest first. After the
 * feature toggle and license checks, it queries the version store by slug, sorts and pages inside
 * the query, and then maps each stored version to a resource through the injected creator.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ProjectTemplates;

public class GetProjectTemplateVersionsRequestHandler : IHandleRequest<GetProjectTemplateVersionsRequest, GetProjectTemplateVersionsResponse>
{
    readonly ProjectTemplatesFeatureToggle featureToggle;
    readonly IReadOnlyDocumentStore<ProjectTemplateVersion, ProjectTemplateVersionId> versionStore;
    readonly ICreateProjectTemplateVersionResourceFromProjectTemplateVersion resourceCreator;
    readonly ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker;

    public GetProjectTemplateVersionsRequestHandler(ProjectTemplatesFeatureToggle featureToggle,
                                                    IReadOnlyDocumentStore<ProjectTemplateVersion, ProjectTemplateVersionId> versionStore,
                                                    ICreateProjectTemplateVersionResourceFromProjectTemplateVersion resourceCreator,
                                                    ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
    {
        this.featureToggle = featureToggle;
        this.versionStore = versionStore;
        this.resourceCreator = resourceCreator;
        this.projectTemplatesLicenseChecker = projectTemplatesLicenseChecker;
    }

    public async Task<GetProjectTemplateVersionsResponse> Handle(GetProjectTemplateVersionsRequest request, CancellationToken cancellationToken)
    {
        if (!await featureToggle.IsEnabled(cancellationToken))
        {
            // Unlike the other project template handlers, this not-found error carries no message.
            throw new EntityNotFoundException();
        }

        projectTemplatesLicenseChecker.CheckProjectTemplates();

        var versions = await versionStore
                             .Query()
                             .Where(v => v.ProjectTemplate.Slug.Value == request.Slug)
                             .OrderByDescending(v => v.PublishedDate)
                             .Skip(request.Skip)
                             .Take(request.Take)
                             .ToListAsync(cancellationToken);

        // Resources are created in the same order as the queried versions, so the array keeps the
        // newest-first order.
        var response = new GetProjectTemplateVersionsResponse(versions.Select(v => resourceCreator.Create(v)).ToArray());
        return response;
    }
}
