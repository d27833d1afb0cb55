using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Base.Attributes;
using CalvaDor.MessageContracts.Features.GitCredentials;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.GitCredentials.MessageContracts
{
    /// <summary>
    /// Command to make modifications to a Git Credential.
    /// </summary>
    public class ModifyGitCredentialCommand : ICommand<ModifyGitCredentialCommand, ModifyGitCredentialResponse>
    {
        /// <summary>
        /// Constructs a ModifyGitCredentialCommand.
        /// </summary>
        /// <param name="spaceId">The Id of the parent <see cref="SpaceResource" />.</param>
        /// <param name="id">The Id of the git credential.</param>
        /// <param name="name">The user provided name for the git credential.</param>
        /// <param name="details">The new details to be stored against the git credential.</param>
        public ModifyGitCredentialCommand(
            SpaceId spaceId,
            GitCredentialId id,
            string name,
            ModifyGitCredentialDetails details)
        {
            // Description, allow-list settings and EnforceHttps are left for the caller to set
            // after construction.
            SpaceId = spaceId;
            Id = id;
            Name = name;
            Details = details;
        }

        /// <summary>
        /// Protected constructor for deserialization.
        /// </summary>
        protected ModifyGitCredentialCommand() { }

        /// <summary>
        /// The Id of the parent space.
        /// </summary>
        [Required]
        public SpaceId SpaceId { get; set; }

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
        /// The user provided url allow list settings for the git credential.
        /// </summary>
        [Optional]
        public GitCredentialAllowListSettingsResource? UrlAllowListSettings { get; set; }

        /// <summary>
        /// The new details to be set for EnforcedHttps
        /// </summary>
        [Optional]
        public bool? EnforceHttps { get; set; }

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
            /// Protected constructor for deserialization.
            /// </summary>
            protected ModifyGitCredentialDetails() { }

            /// <summary>
            /// Constructor for ModifyGitCredentialDetails.
            /// </summary>
            /// <param name="username">The supplied username.</param>
            /// <param name="password">The supplied password.</param>
            public ModifyGitCredentialDetails(string username, SensitiveValue password)
            {
                // Here the password is not nullable, unlike the platform hub modify details.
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
            public SensitiveValue Password { get; set; }
        }
    }
}
