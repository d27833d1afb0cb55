/*
 * Carries no data. It is the response type paired with DeleteGitCredentialCommand.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitCredentials.Spaces.MessageContracts;

[MessageContract]
public class DeleteGitCredentialResponse
{
     public DeleteGitCredentialResponse()
     {
     }
}
