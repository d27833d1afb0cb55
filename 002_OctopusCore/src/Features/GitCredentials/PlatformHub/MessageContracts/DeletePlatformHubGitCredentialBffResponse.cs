using CalvaDor.MessageContracts.Base;

namespace Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts
{
    /// <summary>
    /// The response from a <see cref="DeletePlatformHubGitCredentialBffCommand" />.
    /// </summary>
    // ReSharper disable once UnusedParameter.Global
    public class DeletePlatformHubGitCredentialBffResponse : IResponse
    {
        /// <summary>
        /// Constructs a DeletePlatformHubGitCredentialBffResponse.
        /// </summary>
        public DeletePlatformHubGitCredentialBffResponse()
        {
        }
    }
}
