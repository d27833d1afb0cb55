/*
 * A message contract event, marked obsolete, that records a repository URI, the time its
 * references were fetched and a hash of those references. All three are marked required.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Git.Rules.WhenReferencesAreFetchedForARepository.MessageContracts
{
    [MessageContract]
    [Obsolete("Remodelling of GitRepositoryReferences has rendered this event Obsolete.")]
    public class ReferencesFetchedForGitRepositoryEvent : IEvent
    {
        protected ReferencesFetchedForGitRepositoryEvent()
        {
        }

        /// <summary>
        /// The byte array is stored as given, so the event shares it with the caller.
        /// </summary>
        public ReferencesFetchedForGitRepositoryEvent(Uri uri, DateTimeOffset fetchTime, byte[] referenceHash)
        {
            Uri = uri;
            FetchTime = fetchTime;
            ReferenceHash = referenceHash;
        }

        [Required]
        public Uri Uri { get; }
        [Required]
        public DateTimeOffset FetchTime { get; }
        [Required]
        public byte[] ReferenceHash { get; }
    }
}
