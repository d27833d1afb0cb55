using CalvaDor.MessageContracts.Base;

namespace Octopus.Core.Features.GitCredentials.MessageContracts
{
    /// <summary>
    /// The response from a <see cref="DeleteGitCredentialCommand" />.
    /// </summary>
    // ReSharper disable once UnusedParameter.Global
    public class DeleteGitCredentialResponse : IResponse
    {
        /// <summary>
        /// Constructs a DeleteGitCredentialResponse.
        /// </summary>
        public DeleteGitCredentialResponse()
        {
        }
    }
}
