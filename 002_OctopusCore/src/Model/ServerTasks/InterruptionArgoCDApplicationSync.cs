/*
 * Records, for one interruption, a commit SHA per source index of each Argo CD application on each
 * gateway, along with an optional timeout in seconds. InterruptionId ties the record to an
 * Interruption row, as set up in the entity configuration.
 */
using System.Collections.Generic;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.ServerTasks
{
    public class InterruptionArgoCDApplicationSync : Aggregate,
                                                     IId<InterruptionArgoCDApplicationSyncId>,
                                                     IMayHaveSpace,
                                                     IAmExcludedFromAuditFilterDocumentTypes
    {
        /// <summary>
        /// Starts as an empty list, so it is never null unless a null list is passed to the public
        /// constructor.
        /// </summary>
        public IReadOnlyCollection<ApplicationSourceCommitSha> ApplicationSources { get; private set; } = new List<ApplicationSourceCommitSha>();

        /// <summary>
        /// Leaves ApplicationSources as the empty list from its initializer.
        /// </summary>
        protected InterruptionArgoCDApplicationSync(
            SpaceId spaceId,
            InterruptionArgoCDApplicationSyncId id,
            string interruptionId,
            int? timeoutSeconds)
        {
            SpaceId = spaceId;
            Id = id;
            InterruptionId = interruptionId;
            TimeoutSeconds = timeoutSeconds;
        }
        
        /// <summary>
        /// Stores the caller's list as given and exposes it only through the read-only collection
        /// interface.
        /// </summary>
        public InterruptionArgoCDApplicationSync(
            SpaceId spaceId,
            InterruptionArgoCDApplicationSyncId id,
            string interruptionId,
            int? timeoutSeconds,
            List<ApplicationSourceCommitSha> applicationSources)
        {
            SpaceId = spaceId;
            Id = id;
            InterruptionId = interruptionId;
            TimeoutSeconds = timeoutSeconds;
            ApplicationSources = applicationSources;
        }

        public SpaceId SpaceId { get; private set; }
        public InterruptionArgoCDApplicationSyncId Id { get; private set; }
        public string InterruptionId { get; private set; }
        public int? TimeoutSeconds { get; private set; }
    }
}
