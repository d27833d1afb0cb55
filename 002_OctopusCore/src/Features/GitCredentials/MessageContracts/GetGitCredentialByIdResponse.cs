using CalvaDor.MessageContracts.Base;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials.MessageContracts
{
    /// <summary>
    /// The response from a <see cref="GetGitCredentialByIdRequest" />.
    /// </summary>
    public class GetGitCredentialByIdResponse : IResponse
    {
        /// <summary>
        /// Constructs a GetGitCredentialByIdResponse.
        /// </summary>
        /// <param name="gitCredential">The get git credential Model.</param>
        public GetGitCredentialByIdResponse(GitCredentialResource gitCredential)
        {
            // The resource includes the Self and Usage links built by the space mapping.
            GitCredential = gitCredential;
        }

        /// <summary>
        /// Protected constructor for deserialization.
        /// </summary>
        protected GetGitCredentialByIdResponse() { }

        /// <summary>
        /// The credential for this Git rep.
        /// </summary>
        [Required]
        public GitCredentialResource GitCredential { get; set; }
    }
}
