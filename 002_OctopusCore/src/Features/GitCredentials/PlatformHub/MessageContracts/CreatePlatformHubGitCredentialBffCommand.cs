using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Base.Attributes;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts
{
    /// <summary>
    /// Command to create a new git credential.
    /// </summary>
    public class CreatePlatformHubGitCredentialBffCommand : ICommand<CreatePlatformHubGitCredentialBffCommand, CreatePlatformHubGitCredentialBffResponse>
    {
        /// <summary>
        /// The parameterless constructor is protected so only a serializer or a derived type can
        /// build an empty command; code paths should use the public constructor.
        /// </summary>
        protected CreatePlatformHubGitCredentialBffCommand() { }

        /// <summary>
        /// Constructs a CreatePlatformHubGitCredentialBffCommand.
        /// </summary>
        /// <param name="name">The user provided name for the git credential.</param>
        /// <param name="details">The new details to be stored against the git credential.</param>
        public CreatePlatformHubGitCredentialBffCommand(string name, NewGitCredentialDetails details)
        {
            // Description is not set here, so a command built this way carries a null description
            // unless the caller assigns it afterwards.
            Name = name;
            Details = details;
        }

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
        /// The new details to be stored against the git credential.
        /// </summary>
        public class NewGitCredentialDetails
        {
            /// <summary>
            /// Protected so deserialization can create the details object before filling Username
            /// and Password.
            /// </summary>
            protected NewGitCredentialDetails() { }

            /// <summary>
            /// Constructor for NewGitCredentialDetails.
            /// </summary>
            /// <param name="username">The supplied username.</param>
            /// <param name="password">The supplied password.</param>
            public NewGitCredentialDetails(string username, SensitiveValue password)
            {
                // The password is required on create, unlike the modify command where it may be
                // null.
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
