using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials.MessageContracts
{
    /// <summary>
    /// The response from a <see cref="GetGitCredentialsRequest" />.
    /// </summary>
    public class GetGitCredentialsResponse : IResponse
    {
        /// <summary>
        /// Constructs a GetGitCredentialsResponse.
        /// </summary>
        /// <param name="gitCredentials">The get git credentials model.</param>
        public GetGitCredentialsResponse(ResourceCollection<GitCredentialResource> gitCredentials)
        {
            // Wraps the results in a resource collection rather than the paginated collection used
            // for platform hub lists.
            this.GitCredentials = gitCredentials;
        }

        /// <summary>
        /// Protected constructor for deserialization.
        /// </summary>
        protected GetGitCredentialsResponse()
        {
        }

        /// <summary>
        /// A paginated collection of git credentials.
        /// </summary>
        [Required]
        public ResourceCollection<GitCredentialResource> GitCredentials { get; set; }
    }
}
