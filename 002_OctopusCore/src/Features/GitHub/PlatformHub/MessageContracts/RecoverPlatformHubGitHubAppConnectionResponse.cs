/*
 * Empty response to RecoverPlatformHubGitHubAppConnectionCommand; completion carries no data.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;

[MessageContract]
public class RecoverPlatformHubGitHubAppConnectionResponse
{
}
