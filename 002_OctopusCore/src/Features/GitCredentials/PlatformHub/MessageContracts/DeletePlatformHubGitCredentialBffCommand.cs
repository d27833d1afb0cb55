using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Features.GitCredentials;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts
{
    /// <summary>
    /// The command to delete an git credential.
    /// </summary>
    public class DeletePlatformHubGitCredentialBffCommand : ICommand<DeletePlatformHubGitCredentialBffCommand, DeletePlatformHubGitCredentialBffResponse>
    {
        /// <summary>
        /// Constructs a DeletePlatformHubGitCredentialBffCommand.
        /// </summary>
        /// <param name="id">The Id of the git credential to be deleted.</param>
        public DeletePlatformHubGitCredentialBffCommand(GitCredentialId id)
        {
            // Only the credential id is needed because platform hub credentials are not scoped to
            // a space.
            Id = id;
        }

        /// <summary>
        /// Protected so only serialization or subclasses can create an instance without an id.
        /// </summary>
        protected DeletePlatformHubGitCredentialBffCommand() { }

        /// <summary>
        /// The Id of the git credential to be deleted.
        /// </summary>
        [Required]
        public GitCredentialId Id { get; set; }
    }
}
