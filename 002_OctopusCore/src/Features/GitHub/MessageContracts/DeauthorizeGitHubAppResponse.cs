/*
 * Empty response to DeauthorizeGitHubAppCommand; it carries no data at all.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class DeauthorizeGitHubAppResponse
{
}
