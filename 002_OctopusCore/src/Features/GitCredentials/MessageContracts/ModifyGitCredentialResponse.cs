using CalvaDor.MessageContracts.Base;

namespace Octopus.Core.Features.GitCredentials.MessageContracts
{
    /// <summary>
    /// The response from a <see cref="ModifyGitCredentialCommand" />.
    /// </summary>
    // ReSharper disable once UnusedParameter.Global
    public class ModifyGitCredentialResponse : IResponse
    {
        /// <summary>
        /// Constructs a ModifyGitCredentialResponse.
        /// </summary>
        // ReSharper disable once UnusedParameter.Global
        public ModifyGitCredentialResponse()
        {
        }
    }
}
