/*
 * Empty response contract returned once a Platform Hub git credential modification completes.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;

[MessageContract]
public class ModifyPlatformHubGitCredentialResponse
{
    public ModifyPlatformHubGitCredentialResponse()
    {
    }
}
