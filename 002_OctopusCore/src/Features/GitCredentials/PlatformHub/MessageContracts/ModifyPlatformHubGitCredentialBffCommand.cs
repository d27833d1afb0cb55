using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Base.Attributes;
using CalvaDor.MessageContracts.Features.GitCredentials;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts
{
    /// <summary>
    /// Command to make modifications to a Git Credential.
    /// </summary>
    public class ModifyPlatformHubGitCredentialBffCommand : ICommand<ModifyPlatformHubGitCredentialBffCommand, ModifyPlatformHubGitCredentialBffResponse>
    {
        /// <summary>
        /// Constructs a ModifyPlatformHubGitCredentialBffCommand.
        /// </summary>
        /// <param name="id">The Id of the git credential.</param>
        /// <param name="name">The user provided name for the git credential.</param>
        /// <param name="details">The new details to be stored against the git credential.</param>
        public ModifyPlatformHubGitCredentialBffCommand(
            GitCredentialId id,
            string name,
            ModifyGitCredentialDetails details)
        {
            // Description is not a constructor argument, so callers must assign it separately or
            // it stays null.
            Id = id;
            Name = name;
            Details = details;
        }

        /// <summary>
        /// Protected so deserialization can build the command before binding its properties.
        /// </summary>
        protected ModifyPlatformHubGitCredentialBffCommand() { }

        /// <summary>
        /// The Id of the git credential.
        /// </summary>
        [Required]
        public GitCredentialId Id { get; set; }

        /// <summary>
        /// The user provided name for the git credential.
        /// </summary>
        [Required]
        public string Name { get; set; }

        /// <summary>
        /// The user provided description for the git credential.
        /// </summary>
        [Optional]
        public string? Description { get; set; }

        /// <summary>
        /// The new details to be stored against the git credential.
        /// </summary>
        [Required]
        public ModifyGitCredentialDetails Details { get; set; }

        /// <summary>
        /// The new details to be stored against the git credential.
        /// </summary>
        public class ModifyGitCredentialDetails
        {
            /// <summary>
            /// Protected constructor used only by deserialization.
            /// </summary>
            protected ModifyGitCredentialDetails() { }

            /// <summary>
            /// Constructor for ModifyGitCredentialDetails.
            /// </summary>
            /// <param name="username">The supplied username.</param>
            /// <param name="password">The supplied password.</param>
            public ModifyGitCredentialDetails(string username, SensitiveValue? password)
            {
                // The password is nullable in the signature, but the handler rejects a null, unset
                // or empty password with a validation error.
                Username = username;
                Password = password;
            }

            /// <summary>
            /// The supplied username.
            /// </summary>
            [Required]
            public string Username { get; set; }

            /// <summary>
            /// The supplied password.
            /// </summary>
            [Required]
            public SensitiveValue? Password { get; set; }
        }
    }
}
