/*
 * Builds an absolute link to a project template in the Git repository set up for the Platform Hub
 * connection. Handle first checks the feature toggle and runs the license check. It then reads the
 * stored connection settings and picks the first Git link provider that accepts the repository
 * URI. Finally it resolves the requested ref and asks that provider for the link, returning the
 * link's absolute URI as a string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Git.LinkProviders;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ProjectTemplates
{
    public class GetProjectTemplateLinkRequestHandler : IHandleRequest<GetProjectTemplateLinkRequest, GetProjectTemplateLinkResponse>
    {
        readonly IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationDocumentStore;
        /// <summary>
        /// The handler searches these in enumeration order and takes the first match, so when
        /// several providers accept the same URI, the order they are supplied in decides which one
        /// builds the link.
        /// </summary>
        readonly IEnumerable<IProviderSpecificGitLinkProvider> providers;
        readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
        readonly IGitRefResolver gitRefResolver;
        readonly ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker;

        public GetProjectTemplateLinkRequestHandler(
            IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationDocumentStore,
            IEnumerable<IProviderSpecificGitLinkProvider> providers,
            ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
            IGitRefResolver gitRefResolver,
            ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
        {
            this.platformHubConnectionConfigurationDocumentStore = platformHubConnectionConfigurationDocumentStore;
            this.providers = providers;
            this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
            this.gitRefResolver = gitRefResolver;
            this.projectTemplatesLicenseChecker = projectTemplatesLicenseChecker;
        }

        public async Task<GetProjectTemplateLinkResponse> Handle(
            GetProjectTemplateLinkRequest request,
            CancellationToken cancellationToken)
        {
            // With the toggle off, the handler reports not-found rather than a separate disabled
            // error, so the feature looks absent; nothing after this runs, including the license
            // check.
            if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
                throw new EntityNotFoundException();

            projectTemplatesLicenseChecker.CheckProjectTemplates();

            var settings = await platformHubConnectionConfigurationDocumentStore.GetPersistenceSettingsAsync(cancellationToken);

            // The Uri constructor throws if the stored URL is null, relative or malformed, so bad
            // settings surface here as an exception rather than as an empty link.
            var repoUri = new Uri(settings.Url);

            var provider = providers.FirstOrDefault(p => p.CanProvideLinksFor(repoUri));
            // An unsupported host is not an error: the response carries an empty string, and the
            // Git ref is never resolved.
            if (provider is null)
                return new GetProjectTemplateLinkResponse(string.Empty);

            var azureDevOpsConnectionId = PlatformHubConnectionIdExtensionMethods.ToPlatformHubConnectionId("platformhubconnection");

            // The link is built from the resolver's result, not the raw ref from the request.
            var gitRef = await gitRefResolver.Resolve(azureDevOpsConnectionId, request.GitRef, cancellationToken);

            var link = await provider.GetProjectTemplateLink(repoUri, settings.BasePath, gitRef, request.Slug, cancellationToken);

            return new GetProjectTemplateLinkResponse(link.AbsoluteUri);
        }
    }
}
