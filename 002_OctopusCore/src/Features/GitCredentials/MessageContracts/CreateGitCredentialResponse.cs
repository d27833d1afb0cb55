using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Base;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials.MessageContracts
{
    /// <summary>
    /// The response from a <see cref="CreateGitCredentialCommand" />.
    /// </summary>
    public class CreateGitCredentialResponse : IResponse
    {
        /// <summary>
        /// Constructs a CreateGitCredentialResponse.
        /// </summary>
        /// <param name="id">The new git credential's id.</param>
        /// <param name="links">Links related to new git credential.</param>
        public CreateGitCredentialResponse(GitCredentialId id, LinkCollection links)
        {
            // Unlike the platform hub create response, this returns only the id and links, not the
            // full resource.
            Id = id;
            Links = links;
        }

        /// <summary>
        /// Protected constructor for deserialization; Id and Links stay unset.
        /// </summary>
        protected CreateGitCredentialResponse() { }

        /// <summary>
        /// The Id of the new git credential.
        /// </summary>
        [Required]
        public GitCredentialId Id { get; set; }

        /// <summary>
        /// Links for the new git credential.
        /// </summary>
        [Required]
        public LinkCollection Links { get; set; }
    }
}
