/*
 * System-scoped request contract for a page of Platform Hub git credentials; Skip, Take and a
 * partial Name filter are all optional, so an empty request asks for the first default-sized page.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;

[MessageContract]
public class GetPlatformHubGitCredentialsRequest : IRequest<GetPlatformHubGitCredentialsRequest, PaginatedCollection<PlatformHubGitCredentialResource>>, ISystemScoped
{
    public GetPlatformHubGitCredentialsRequest()
    {
    }

    [Optional]
    public int? Skip { get; set; }

    [Optional]
    public int? Take { get; set; }

    [Optional]
    public string? Name { get; set; }
}
