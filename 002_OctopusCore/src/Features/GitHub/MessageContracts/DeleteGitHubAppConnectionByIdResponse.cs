/*
 * Empty response to DeleteGitHubAppConnectionByIdCommand; success carries no data.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class DeleteGitHubAppConnectionByIdResponse
{
}
