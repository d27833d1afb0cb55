/*
 * Older runbook-snapshot event carrying the snapshot id, the acting principal and the space. Its
 * Obsolete mark has the error flag set, so any reference to the type fails to compile and points
 * to RunbookSnapshotEvent instead.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Users;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Resources.Runbooks.Events
{
    [MessageContract]
    [Obsolete("Use RunbookSnapshotEvent", true)]
    public class RunbookSnapshotCreatedEvent : IEvent
    {
        public RunbookSnapshotCreatedEvent(
            string snapshotId,
            IOctopusPrincipalInternal principal,
            SpaceId spaceId)
        {
            SnapshotId = snapshotId;
            Principal = principal;
            SpaceId = spaceId;
        }

        [Required]
        public string SnapshotId { get; }

        [Required]
        public IOctopusPrincipalInternal Principal { get; }
        
        [Required]
        public SpaceId SpaceId { get; }
    }
}
