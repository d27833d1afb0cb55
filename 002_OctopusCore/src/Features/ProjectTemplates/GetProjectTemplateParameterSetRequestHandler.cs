/*
 * Loads a project template's parameter set at a given Git ref. After the feature toggle and
 * license checks, it resolves the requested ref against a fixed Platform Hub connection id. It
 * then pairs the resolved ref with the template slug to form the document key, and wraps the
 * fetched document in a resource for the response.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates
{
    public class GetProjectTemplateParameterSetRequestHandler : IHandleRequest<GetProjectTemplateParameterSetRequest, GetProjectTemplateParameterSetResponse>
    {
        readonly IReadOnlyDocumentStore<ProjectTemplateParameterSet, ProjectTemplateParameterSetIdentifier> parameterSetDocumentStore;
        readonly Core.Git.IGitRefResolver gitRefResolver;
        readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
        readonly ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker;

        public GetProjectTemplateParameterSetRequestHandler(
            IReadOnlyDocumentStore<ProjectTemplateParameterSet, ProjectTemplateParameterSetIdentifier> parameterSetDocumentStore,
            Core.Git.IGitRefResolver gitRefResolver,
            ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
            ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
        {
            this.parameterSetDocumentStore = parameterSetDocumentStore;
            this.gitRefResolver = gitRefResolver;
            this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
            this.projectTemplatesLicenseChecker = projectTemplatesLicenseChecker;
        }

        public async Task<GetProjectTemplateParameterSetResponse> Handle(GetProjectTemplateParameterSetRequest request, CancellationToken cancellationToken)
        {
            // A disabled toggle is reported as not-found, and the license check and both lookups
            // are skipped.
            if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
                throw new EntityNotFoundException("Project templates feature toggle is not enabled.");

            projectTemplatesLicenseChecker.CheckProjectTemplates();

            var connectionId = PlatformHubConnectionIdExtensionMethods.ToPlatformHubConnectionId("platformhubconnection");

            // The key is built from what Resolve returns, not from the raw request value, so the
            // resolver decides which stored document is read.
            var gitRef = await gitRefResolver.Resolve(connectionId, request.GitRef, cancellationToken);

            // The key pairs slug and ref, so each ref of a template has its own parameter set, and
            // changing either part reads a different document.
            var id = new ProjectTemplateParameterSetIdentifier(
                request.TemplateSlug,
                gitRef);

            // Unlike the sensitive variable handler, this one has no null fallback; the fetched
            // document goes straight into the resource.
            var document = await parameterSetDocumentStore.GetAsync(id, cancellationToken);

            return new GetProjectTemplateParameterSetResponse(new ProjectTemplateParameterSetResource(document));
        }
    }
}
