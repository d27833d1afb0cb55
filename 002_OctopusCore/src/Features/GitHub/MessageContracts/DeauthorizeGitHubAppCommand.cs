/*
 * Declares a system-scoped command with no properties, answered by an empty
 * DeauthorizeGitHubAppResponse.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class DeauthorizeGitHubAppCommand : ICommand<DeauthorizeGitHubAppCommand, DeauthorizeGitHubAppResponse>, ISystemScoped;
