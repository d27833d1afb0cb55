using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials.MessageContracts
{
    /// <summary>
    /// This event is raised when a git credential is modified.
    /// </summary>
    [Obsolete("Remodelling of Git credential management has rendered this event Obsolete.")]
    public class GitCredentialModifiedEvent : IEvent
    {
        /// <summary>
        /// Constructs a GitCredentialModifiedEvent.
        /// </summary>
        /// <param name="id">The Id of the git credential.</param>
        public GitCredentialModifiedEvent(GitCredentialId id)
        {
            // Id has only a getter, so it can be set only from a constructor.
            Id = id;
        }

        /// <summary>
        /// Protected constructor; with a getter-only Id, an instance built this way keeps a default
        /// id.
        /// </summary>
        protected GitCredentialModifiedEvent() { }

        /// <summary>
        /// The Id of the git credential.
        /// </summary>
        [Required]
        public GitCredentialId Id { get; }
    }
}
