using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Base.Attributes;
using CalvaDor.MessageContracts.Features.GitCredentials;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.GitCredentials.MessageContracts
{
    /// <summary>
    /// Command to create a new git credential.
    /// </summary>
    public class CreateGitCredentialCommand : ICommand<CreateGitCredentialCommand, CreateGitCredentialResponse>
    {
        /// <summary>
        /// Protected so an instance without a space, name and details can only come from
        /// deserialization or a subclass.
        /// </summary>
        protected CreateGitCredentialCommand() { }

        /// <summary>
        /// Constructs a CreateGitCredentialCommand.
        /// </summary>
        /// <param name="name">The user provided name for the git credential.</param>
        /// <param name="details">The new details to be stored against the git credential.</param>
        public CreateGitCredentialCommand(SpaceId spaceId, string name, NewGitCredentialDetails details)
        {
            // Description, allow-list settings and EnforceHttps are not set here and stay null
            // unless assigned afterwards.
            SpaceId = spaceId;
            Name = name;
            Details = details;
        }

        /// <summary>
        /// The Id of the parent space.
        /// </summary>
        [Required]
        public SpaceId SpaceId { get; set; }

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
        public NewGitCredentialDetails Details { get; set; }

        /// <summary>
        /// The user provided url allow list settings for the git credential.
        /// </summary>
        [Optional]
        public GitCredentialAllowListSettingsResource? UrlAllowListSettings { get; set; }

        /// <summary>
        /// The supplied value determining whether the git credential should enforce HTTPS.
        /// </summary>
        [Optional]
        public bool? EnforceHttps { get; set; }

        /// <summary>
        /// The new details to be stored against the git credential.
        /// </summary>
        public class NewGitCredentialDetails
        {
            /// <summary>
            /// Protected constructor used by deserialization.
            /// </summary>
            protected NewGitCredentialDetails() { }

            /// <summary>
            /// Constructor for NewGitCredentialDetails.
            /// </summary>
            /// <param name="username">The supplied username.</param>
            /// <param name="password">The supplied password.</param>
            public NewGitCredentialDetails(string username, SensitiveValue password)
            {
                // Both values are required when a credential is created.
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
