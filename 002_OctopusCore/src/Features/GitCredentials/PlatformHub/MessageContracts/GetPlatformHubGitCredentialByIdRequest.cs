/*
 * System-scoped request contract asking for one Platform Hub git credential by its required id,
 * answered with a PlatformHubGitCredentialResource as its IRequest type arguments declare.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;

[MessageContract]
public class GetPlatformHubGitCredentialByIdRequest : IRequest<GetPlatformHubGitCredentialByIdRequest, PlatformHubGitCredentialResource>, ISystemScoped
{
    public GetPlatformHubGitCredentialByIdRequest(GitCredentialId id)
    {
        Id = id;
    }

    protected GetPlatformHubGitCredentialByIdRequest()
    {
    }

    [Required]
    public GitCredentialId Id { get; set; }
}
