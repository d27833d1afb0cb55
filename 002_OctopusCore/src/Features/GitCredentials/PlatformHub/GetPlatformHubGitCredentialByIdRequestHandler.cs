using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;
using Octopus.Core.Features.GitCredentials.Spaces;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.GitCredentials.PlatformHub;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials.PlatformHub;

/// <summary>
/// Reads a single Platform Hub credential once the process templates licence check passes.
/// </summary>
public class GetPlatformHubGitCredentialByIdRequestHandler : IHandleRequest<GetPlatformHubGitCredentialByIdRequest, PlatformHubGitCredentialResource>
{
    readonly IReadOnlyDocumentStore<PlatformHubGitCredential, string> platformHubGitCredentialDocumentStore;
    readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;

    /// <summary>
    ///     This pattern of injecting the store and using it to query documents matches the approach taken throughout
    ///     the entire solution rather than going through a repository to retrieve Platform Hub git credentials using the
    ///     IRepository created through the IOctopusRepository
    /// </summary>
    public GetPlatformHubGitCredentialByIdRequestHandler(IReadOnlyDocumentStore<PlatformHubGitCredential, string> platformHubGitCredentialDocumentStore,
        ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
    {
        this.platformHubGitCredentialDocumentStore = platformHubGitCredentialDocumentStore;
        this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
    }

    public async Task<PlatformHubGitCredentialResource> Handle(GetPlatformHubGitCredentialByIdRequest request, CancellationToken cancellationToken)
    {
        // Runs before the store is touched, so an unlicensed call fails without reading anything.
        processTemplatesLicenseChecker.CheckProcessTemplates();

        var credential = await platformHubGitCredentialDocumentStore.GetAsync(request.Id.Value, cancellationToken);

        return credential.ToPlatformHubGitCredentialResource();
    }
}
