using CalvaDor.MessageContracts.Base;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.GitCredentials;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.GitCredentials.MessageContracts
{
    /// <summary>
    /// The command to delete an git credential.
    /// </summary>
    public class DeleteGitCredentialCommand : ICommand<DeleteGitCredentialCommand, DeleteGitCredentialResponse>
    {
        /// <summary>
        /// Constructs a DeleteGitCredentialCommand.
        /// </summary>
        /// <param name="spaceId">The Id of the space to delete the git credential from.</param>
        /// <param name="id">The Id of the git credential to be deleted.</param>
        public DeleteGitCredentialCommand(SpaceId spaceId, GitCredentialId id)
        {
            // Both ids are needed, as the credential is looked up within the given space.
            SpaceId = spaceId;
            Id = id;
        }

        /// <summary>
        /// Protected constructor for deserialization.
        /// </summary>
        protected DeleteGitCredentialCommand() { }

        /// <summary>
        /// The Id of the space to delete the git credential from.
        /// </summary>
        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// The Id of the git credential to be deleted.
        /// </summary>
        [Required]
        public GitCredentialId Id { get; set; }
    }
}
