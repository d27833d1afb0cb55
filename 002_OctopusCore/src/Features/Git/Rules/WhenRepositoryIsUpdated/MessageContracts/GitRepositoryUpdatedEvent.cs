using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Git.Rules.WhenRepositoryIsUpdated.MessageContracts
{
    /// <summary>
    /// Signifies that a git repository contains references updated from a fetch.
    /// </summary>
    [MessageContract]
    [Obsolete("Remodelling of GitRepositoryReferences has rendered this event Obsolete.")]
    public class GitRepositoryUpdatedEvent : IEvent
    {
        protected GitRepositoryUpdatedEvent()
        {
        }

        public GitRepositoryUpdatedEvent(Uri uri)
        {
            Uri = uri;
        }

        /// <summary>
        /// Get-only, so the public constructor is the only place Uri is set. The protected
        /// constructor leaves it null.
        /// </summary>
        [Required]
        public Uri Uri { get; }
    }
}
