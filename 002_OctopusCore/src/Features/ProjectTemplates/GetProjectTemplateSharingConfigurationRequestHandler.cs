/*
 * Reports which spaces a project template is shared with. After the toggle and license checks, it
 * queries the share documents for the first one whose template slug matches the request. It
 * flattens that document's space entries into space ids and returns them together with the
 * shared-to-all-spaces flag.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectTemplates
{
    public class GetProjectTemplateSharingConfigurationRequestHandler : IHandleRequest<GetProjectTemplateSharingConfigurationRequest, GetProjectTemplateSharingConfigurationResponse>
    {
        readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
        readonly IReadOnlyDocumentStore<ProjectTemplateShare, ProjectTemplateShareId> projectTemplateShareDocumentStore;
        readonly ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker;

        public GetProjectTemplateSharingConfigurationRequestHandler(
            ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
            IReadOnlyDocumentStore<ProjectTemplateShare, ProjectTemplateShareId> projectTemplateShareDocumentStore,
            ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
        {
            this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
            this.projectTemplateShareDocumentStore = projectTemplateShareDocumentStore;
            this.projectTemplatesLicenseChecker = projectTemplatesLicenseChecker;
        }

        public async Task<GetProjectTemplateSharingConfigurationResponse> Handle(GetProjectTemplateSharingConfigurationRequest request, CancellationToken cancellationToken)
        {
            // When the toggle is off, the handler reports not-found, and neither the license check
            // nor the query runs.
            if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
                throw new EntityNotFoundException("Project Templates feature toggle");

            projectTemplatesLicenseChecker.CheckProjectTemplates();

            // Only the first matching share is used; if more than one document carries the same
            // slug, the query's ordering decides which one is returned.
            var projectTemplateShare = await projectTemplateShareDocumentStore.Query()
                .Where(pts => pts.ProjectTemplateSlug == request.Slug)
                .FirstOrDefaultAsync(cancellationToken);

            // No share document means the template is not shared: the response holds an empty
            // space list and false rather than null, so callers need no null check.
            return projectTemplateShare == null
                ? new GetProjectTemplateSharingConfigurationResponse(Array.Empty<SpaceId>(), false)
                : new GetProjectTemplateSharingConfigurationResponse(projectTemplateShare.Spaces.Select(s => s.SpaceId).ToArray(),
                    projectTemplateShare.SharedToAllSpaces);
        }
    }
}
