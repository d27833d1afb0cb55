/*
 * Resolves a web link to a process template in the repository that the platform hub connection
 * points at. It reads the stored connection settings and picks the first registered git link
 * provider that recognises the repository URL. It then resolves the requested git ref through the
 * platform hub connection and asks that provider to build the link from the repository URL, base
 * path, resolved ref and slug.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Core.Git.LinkProviders;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using Octopus.Core.Model.PlatformHub;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ProcessTemplates.Bff;

public class GetProcessTemplateLinkBffRequestHandler : IHandleRequest<GetProcessTemplateLinkBffRequest,
    GetProcessTemplateLinkBffResponse>
{
    readonly IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationDocumentStore;
    readonly System.Collections.Generic.IEnumerable<IProviderSpecificGitLinkProvider> providers;
    readonly Core.Git.IGitRefResolver gitRefResolver;

    public GetProcessTemplateLinkBffRequestHandler(
        IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationDocumentStore,
        System.Collections.Generic.IEnumerable<IProviderSpecificGitLinkProvider> providers,
        Core.Git.IGitRefResolver gitRefResolver)
    {
        this.platformHubConnectionConfigurationDocumentStore = platformHubConnectionConfigurationDocumentStore;
        this.providers = providers;
        this.gitRefResolver = gitRefResolver;
    }

    public async Task<GetProcessTemplateLinkBffResponse> Handle(GetProcessTemplateLinkBffRequest request
        , CancellationToken cancellationToken)
    {
        var settings = await platformHubConnectionConfigurationDocumentStore.GetPersistenceSettingsAsync(cancellationToken);
        // The Uri constructor throws on a null or relative string, so a missing or malformed
        // stored Url fails the request instead of producing an empty response.
        var repoUri = new Uri(settings.Url);
        // When several providers accept the same URL, their registration order decides which one
        // is used, because the first match wins.
        var provider = providers.FirstOrDefault(p => p.CanProvideLinksFor(repoUri));

        // With no matching provider the response is built without a link, and the git ref is never
        // resolved.
        if (provider == null)
            return new GetProcessTemplateLinkBffResponse();

        // The ref is resolved against this one fixed connection id, not against anything taken
        // from the request.
        var connectionId = PlatformHubConnectionIdExtensionMethods.ToPlatformHubConnectionId("platformhubconnection");
        var gitRef =
            await gitRefResolver.Resolve(connectionId, request.GitRef, cancellationToken);

        var linkAbsoluteUri = await provider.GetProcessTemplateLink(repoUri, settings.BasePath, gitRef, request.Slug,
            cancellationToken);

        return new GetProcessTemplateLinkBffResponse(linkAbsoluteUri.AbsoluteUri);
    }
}
