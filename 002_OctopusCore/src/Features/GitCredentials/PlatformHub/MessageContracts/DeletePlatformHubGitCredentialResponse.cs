/*
 * Empty response contract marking that a Platform Hub git credential delete has completed.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;

[MessageContract]
public class DeletePlatformHubGitCredentialResponse
{
    public DeletePlatformHubGitCredentialResponse()
    {
    }
}
